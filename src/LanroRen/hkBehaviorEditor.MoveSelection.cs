/*
 * Hit-tests transition ends through an offscreen picker buffer and state drag handles by
 * rectangle. It also moves the selected states and transitions out of the current behaviour graph
 * into a target blend or nested behaviour graph. Each move runs inside one undo group. Within that
 * group, the move removes references from the source graph and then deletes leftover objects
 * between "DeletingObjects" and "ObjectsDeleted" messages. Both moves then repoint the source
 * graph's start state to its first remaining state, or leave it empty.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using Havok;

namespace LanroRen
{
	public partial class hkBehaviorEditor : System.Windows.Forms.UserControl, hkIRefMessage, hkIMessageListeningDistance
	{
		/// <summary>
		/// Returns 1 when a pixel has bit 0x00200000 set and 2 when it has bit 0x00100000 set;
		/// otherwise it returns 0 with idx 0. On a hit, idx holds the pixel's low 16 bits. For
		/// example, ARGB 0xFF200005 gives 1 with idx 5. Rows are scanned from top-left and the
		/// first marked pixel wins, so the nearest end is not preferred.
		/// </summary>
		int HitTestAllTransitionEnds(float xf, float yf, out int idx)
		{
			Internal2Screen(ref xf, ref yf);
			int x = (int)xf;
			int y = (int)yf;

			// The picker buffer is redrawn on every call before any pixel is sampled.
			DrawPickerBuffer();

			int minY = y - 4;
			int maxY = y + 4;
			int minX = x - 4;
			int maxX = x + 4;

			// Clamping keeps GetPixel inside the bitmap, so the 9x9 window shrinks near edges; at
			// x = 2 only columns 0 to 6 are read.
			minY = ClampInt(minY, 0, m_pickerBuffer.Height - 1);
			maxY = ClampInt(maxY, 0, m_pickerBuffer.Height - 1);
			minX = ClampInt(minX, 0, m_pickerBuffer.Width - 1);
			maxX = ClampInt(maxX, 0, m_pickerBuffer.Width - 1);

			for (int i = minY; i <= maxY; i++)
			{
				for (int j = minX; j <= maxX; j++)
				{
					Color c = m_pickerBuffer.GetPixel(j, i);

					int cv = c.ToArgb(); ;
					// ~0 is -1, which is opaque white, and such pixels are skipped as empty.
					if (cv != (~0))
					{
						// This bit is tested first, so a pixel carrying both bits returns 1.
						if ((cv & 0x00200000) != 0)
						{
							idx = (cv & 0x00ffff);
							return 1;
						}

						if ((cv & 0x00100000) != 0)
						{
							idx = (cv & 0x00ffff);
							return 2;
						}
					}
				}
			}
			idx = 0;
			return 0;
		}
		/// <summary>
		/// The handle is a strip 15 units wide along the state's right edge, spanning its full
		/// height.
		/// </summary>
		private bool HitTestStateDragout(float x, float y, hkState s)
		{
			if (s == null)
			{
				return false;
			}

			float dragW = 15;

			if (HitTestRect(x, y, s.X + s.W - dragW, s.Y, dragW, s.H))
			{
				return true;
			}

			return false;
		}

		//
		// HAVOK SPECIFIC
		//
		enum FlagEnum
		{
			/// <summary>
			/// The values are distinct bits, so they can be combined.
			/// </summary>
			None = 0,
			StartState = 1,
			Selected = 2,
			ChildSelected = 4,
			DraggingEnd1 = 8,
			DraggingEnd2 = 16
		}
		enum MouseStateEnum
		{
			None = 0,
			Premove = 1,
			Pan = 2,
			Zoom = 3,
			Drag = 4,
			DragT1 = 5,
			DragT2 = 6,
			CreateT = 7,
			Lasso = 8
		}
		/// <summary>
		/// Each selected state's child is reparented to the blend. The state and any selected
		/// transitions are then removed from the graph and deleted. Unselected transitions are not
		/// touched here.
		/// </summary>
		void AddSelectionToBlend(hkBlend targetBlend)
		{
			if (targetBlend == null || this.CurrentBehaviorGraph == null)
			{
				return;
			}

			List<hkBaseNode> toDelete = new List<hkBaseNode>();
			bool hasStart = false;
			hkUndoSystem.BeginGroup("Add Selection To Blend");
			hkMessagePump.Send(null, "DeletingObjects", null, null, null);
			for (int i = 0; i < hkDataStore.Selections.RefCount; i++)
			{
				if (hkDataStore.Selections.QuickDeref(i) is hkState)
				{
					hkState state = hkDataStore.Selections.QuickDeref(i) as hkState;
					if (this.CurrentBehaviorGraph.StartState.QuickDeref(0) == state)
					{
						hasStart = true;
					}
					hkBaseNode child = state.ChildNode.QuickDeref(0);
					if (child != null)
					{
						child.ParentNodes.ClearRefs();
						child.ParentNodes.AddRef(targetBlend.RefEntryPoint);
						targetBlend.AddNodeToBlend(child);
					}
					this.CurrentBehaviorGraph.States.RemoveRef(state.ParentNodes);
					toDelete.Add(state);
				}
				if (hkDataStore.Selections.QuickDeref(i) is hkTransition)
				{
					hkTransition transition = hkDataStore.Selections.QuickDeref(i) as hkTransition;
					this.CurrentBehaviorGraph.Transitions.RemoveRef(transition.ParentNodes);
					toDelete.Add(transition);
				}
			}
			// If the start state was moved, the start passes to the first remaining state, or
			// stays empty when none remain.
			if (hasStart)
			{
				this.CurrentBehaviorGraph.StartState.ClearRefs();
				if (this.CurrentBehaviorGraph.States.RefCount > 0)
				{
					this.CurrentBehaviorGraph.StartState.AddRef(this.CurrentBehaviorGraph.States.Deref(0).RefEntryPoint);
				}
			}
			hkMessagePump.Send(null, "DeletingObjects", null, null, null);
			foreach (hkBaseNode todelete in toDelete)
			{
				hkDataStore.DeleteObject(todelete);
			}
			hkMessagePump.Send(null, "ObjectsDeleted", null, null, null);
			hkUndoSystem.EndGroup("Add Selection To Blend");
		}

		/// <summary>
		/// Returns early with the undo group closed when no states are selected.
		/// </summary>
		void AddSelectionToBehavior(hkBehaviorGraph targetGraph)
		{
			if (targetGraph == null || this.CurrentBehaviorGraph == null)
			{
				return;
			}

			bool setEmptyStart = false;
			bool hasStart = false;
			bool checkDoubleStart = false;
			// Is set when the target had no states before the move, so it takes the first moved
			// state as start unless the old start state was moved.
			if (targetGraph.States.RefCount == 0)
			{
				setEmptyStart = true;
			}
			hkUndoSystem.BeginGroup("Add Selection To Behavior");
			List<hkState> states = new List<hkState>();
			List<hkTransition> transitions = new List<hkTransition>();
			List<object> tobedeleted = new List<object>();

			int i = 0;
			for (i = 0; i < hkDataStore.Selections.RefCount; i++)
			{
				if (hkDataStore.Selections.QuickDeref(i) is hkState)
				{
					states.Add(hkDataStore.Selections.QuickDeref(i) as hkState);
				}
				else if (hkDataStore.Selections.QuickDeref(i) is hkTransition)
				{
					transitions.Add(hkDataStore.Selections.QuickDeref(i) as hkTransition);
				}
			}

			if (states.Count == 0)
			{
				hkUndoSystem.EndGroup("Add Selection To Behavior");
				return;
			}

			foreach (hkState state in states)
			{
				if (state != null)
				{
					this.CurrentBehaviorGraph.States.RemoveRef(state.ParentNodes);
					targetGraph.States.AddRef(state.ParentNodes);
				}

				// Moving the source start clears it. The target adopts that state only if it has
				// no start of its own.
				if (this.CurrentBehaviorGraph.StartState.QuickDeref(0) == state && !hasStart)
				{
					hasStart = true;
					checkDoubleStart = true;
					this.CurrentBehaviorGraph.StartState.ClearRefs();
					if (targetGraph.StartState.RefCount == 0)
					{
						targetGraph.StartState.ClearRefs();
						targetGraph.StartState.AddRef(state.RefEntryPoint);
					}
				}

				// Transitions into or out of a moved state that are not selected are queued for
				// deletion.
				if (state.TransitionsIn != null && state.TransitionsIn.RefCount > 0)
				{
					for (i = 0; i < state.TransitionsIn.RefCount; ++i)
					{
						hkTransition trans = state.TransitionsIn.QuickDeref(i);
						if (!transitions.Contains(trans))
						{
							tobedeleted.Add(trans);
						}
					}
				}
				if (state.TransitionsOut != null && state.TransitionsOut.RefCount > 0)
				{
					for (i = 0; i < state.TransitionsOut.RefCount; ++i)
					{
						hkTransition trans = state.TransitionsOut.QuickDeref(i);
						if (!transitions.Contains(trans))
						{
							tobedeleted.Add(trans);
						}
					}
				}

			}

			if (!hasStart)
			{
				if (setEmptyStart)
				{
					targetGraph.StartState.ClearRefs();
					targetGraph.StartState.AddRef(states[0].RefEntryPoint);
				}
			}

			// A selected transition moves when both its ends were moved, or when it has no source
			// and its target was moved. It is deleted when only one end was moved or it has no
			// target. A sourceless transition whose target stays behind is neither moved nor
			// deleted.
			foreach (hkTransition t in transitions)
			{
				if (t != null)
				{
					if (t.StateFrom.RefCount > 0 && t.StateTo.RefCount > 0)
					{
						if (states.Contains(t.StateFrom.QuickDeref(0)) && states.Contains(t.StateTo.QuickDeref(0)))
						{
							this.CurrentBehaviorGraph.Transitions.RemoveRef(t.ParentNodes);
							targetGraph.Transitions.AddRef(t.ParentNodes);
						}
						else
						{
							tobedeleted.Add(t);
						}
					}
					else
					{
						if (t.StateFrom.RefCount == 0 && t.StateTo.RefCount > 0)
						{
							if (states.Contains(t.StateTo.QuickDeref(0)))
							{
								this.CurrentBehaviorGraph.Transitions.RemoveRef(t.ParentNodes);
								targetGraph.Transitions.AddRef(t.ParentNodes);
							}
						}
						else
						{
							tobedeleted.Add(t);
						}
					}
				}
			}

			// Refills the start that was cleared above with the first state still in the source
			// graph.
			if (checkDoubleStart)
			{
				if (this.CurrentBehaviorGraph.States.RefCount >= 1)
				{
					this.CurrentBehaviorGraph.StartState.AddRef(this.CurrentBehaviorGraph.States.Deref(0).RefEntryPoint);
				}
			}

			if (this.CurrentBehaviorGraph.States.RefCount == 0)
			{
				this.CurrentBehaviorGraph.StartState.ClearRefs();
			}

			hkMessagePump.Send(null, "DeletingObjects", null, null, null);

			hkRefUtils.DeleteObjects(tobedeleted);

			hkMessagePump.Send(null, "ObjectsDeleted", null, null, null);
			hkUndoSystem.EndGroup("Add Selection To Behavior");
		}
	}
}
