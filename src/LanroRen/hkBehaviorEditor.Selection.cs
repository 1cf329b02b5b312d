/*
 * Handles selection, graph switching and picking for the behaviour editor canvas. Selection
 * changes go into the shared hkDataStore selection inside named hkUndoSystem groups and are then
 * announced with a "SelectionChange" message. Switching the current graph rebuilds the breadcrumb
 * string and the per-state and per-transition flag caches, in that order. Several helpers walk
 * ParentNodes chains or the selection trace. Picking reads m_pickerBuffer after DrawPickerBuffer
 * has repainted it, where each pixel's colour encodes a state or transition index. A context menu
 * lists parallel transitions between the same two states and lets the user pick one or mark a
 * default.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.Collections;

namespace LanroRen
{
	public partial class hkBehaviorEditor : System.Windows.Forms.UserControl, hkIRefMessage, hkIMessageListeningDistance
	{
		/// <summary>
		/// Only "states", "transitions" or "all" add children. Any other string still selects the
		/// graph itself and sends SelectionChange, with an empty child list.
		/// </summary>
		public void Select(string which)
		{

			if (CurrentBehaviorGraph == null)
			{
				return;
			}

			hkUndoSystem.BeginGroup("Select " + which);

			// The graph is selected first so that SelectChildren below adds the states and
			// transitions beneath it.
			hkDataStore.Selection.SelectExistingObjectOrParent(m_currentBehaviorGraph, true);

			// Null entries from QuickDeref are skipped, so missing references never reach
			// SelectChildren.
			List<hkBaseNode> NodestoSelect = new List<hkBaseNode>();

			if (which == "transitions" || which == "all")
			{
				for (int i = 0; i < CurrentBehaviorGraph.Transitions.RefCount; i++)
				{
					hkTransition t = CurrentBehaviorGraph.Transitions.QuickDeref(i);

					if (t != null)
					{
						NodestoSelect.Add(t);
					}
				}
			}

			if (which == "states" || which == "all")
			{
				for (int i = 0; i < CurrentBehaviorGraph.States.RefCount; i++)
				{
					hkState s = CurrentBehaviorGraph.States.QuickDeref(i);

					if (s != null)
					{
						NodestoSelect.Add(s);
					}
				}
			}

			hkDataStore.Selection.SelectChildren(NodestoSelect);

			hkMessagePump.Send(this, "SelectionChange", null, null, null);

			hkUndoSystem.EndGroup("Select " + which);
		}

		/// <summary>
		/// Each state's entry point is added without an undo group, and one SelectionChange message
		/// is sent per state. An empty list sends none.
		/// </summary>
		public void SelectStates(List<hkState> statesToSelect)
		{
			foreach (hkState s in statesToSelect)
			{
				hkDataStore.Selections.AddRef(s.RefEntryPoint);
				hkMessagePump.Send(this, "SelectionChange", null, null, null);
			}
		}

		/// <summary>
		/// Returns the position in CurrentBehaviorGraph.States that indexes m_stateFlags. Callers
		/// treat -1 as not found.
		/// </summary>
		int GetStateIdx(hkState s)
		{
			return CurrentBehaviorGraph.States.IndexOfRef(s.ParentNodes);
		}

		int GetTransitionIdx(hkTransition t)
		{
			return CurrentBehaviorGraph.Transitions.IndexOfRef(t.ParentNodes);
		}

		/// <summary>
		/// Rebuilds m_stateFlags and m_transFlags so that there is one entry per state and per
		/// transition of the current graph, then sets flags from the global selection. When the
		/// graph has no states it returns before touching either list, transitions included.
		/// </summary>
		private void SyncFlagCache()
		{
			if (NoGraph())
			{
				return;
			}

			if (CurrentBehaviorGraph.States.RefCount == 0)
			{
				return;
			}

			// List<T>.Capacity cannot be set below Count, so a list that is too large is cleared
			// first. For example, 5 flags and a graph now holding 3 states gives clear, capacity
			// 3, then three None entries added.
			if (m_stateFlags.Capacity > CurrentBehaviorGraph.States.RefCount)
			{
				m_stateFlags.Clear();
			}
			m_stateFlags.Capacity = CurrentBehaviorGraph.States.RefCount;
			// Reused entries are reset, because flags from the previous selection would otherwise
			// remain.
			for (int i = 0; i < m_stateFlags.Count; i++)
			{
				m_stateFlags[i] = FlagEnum.None;
			}
			while (m_stateFlags.Count < m_stateFlags.Capacity)
			{
				m_stateFlags.Add(FlagEnum.None);
			}

			if (m_transFlags.Capacity > CurrentBehaviorGraph.Transitions.RefCount)
			{
				m_transFlags.Clear();
			}
			m_transFlags.Capacity = CurrentBehaviorGraph.Transitions.RefCount;
			for (int i = 0; i < m_transFlags.Count; i++)
			{
				m_transFlags[i] = FlagEnum.None;
			}
			while (m_transFlags.Count < m_transFlags.Capacity)
			{
				m_transFlags.Add(FlagEnum.None);
			}

			int stateIdx;
			int transIdx;
			hkBaseNode parent;
			int parentStateIdx;
			// Selected items of other class types are ignored. Indices of -1 are skipped so that a
			// node from another graph cannot index the lists.
			for (int i = 0; i < hkDataStore.Selections.RefCount; i++)
			{
				hkBaseNode selection = hkDataStore.Selections.Deref(i);

				// mark this item selected
				if (selection.ClassType == hkClassEnum.hkBehaviorGraphStateMachineState)
				{
					stateIdx = GetStateIdx((hkState)selection);
					if (stateIdx != -1)
					{
						m_stateFlags[stateIdx] |= FlagEnum.Selected;
					}
				}
				else if (selection.ClassType == hkClassEnum.hkBehaviorGraphStateMachineTransitionInfo)
				{
					transIdx = GetTransitionIdx((hkTransition)selection);
					if (transIdx != -1)
					{
						m_transFlags[transIdx] |= FlagEnum.Selected;
					}
				}
				else if (selection.ClassType == hkClassEnum.hkbAttributeSetting || selection.ClassType == hkClassEnum.hkbVariableSetting || selection.ClassType == hkClassEnum.hkbEventSetting)
				{
					// An attribute, variable or event setting lights up its nearest owning state,
					// found through first parents and skipping the setting itself. That state is
					// marked both Selected and ChildSelected.
					parent = FindParent(selection, hkClassEnum.hkBehaviorGraphStateMachineState, true);
					if (parent != null)
					{
						parentStateIdx = GetStateIdx((hkState)parent);
						if (parentStateIdx != -1)
						{
							m_stateFlags[parentStateIdx] |= FlagEnum.Selected;
							m_stateFlags[parentStateIdx] |= FlagEnum.ChildSelected;
						}
					}
				}
			}
		}

		public hkBehaviorGraph CurrentBehaviorGraph
		{
			get
			{
				return m_currentBehaviorGraph;
			}
		}

		/// <summary>
		/// Unlike SetCurrentBehaviorGraph, this accepts null and skips the zoom, toolbar and
		/// zoom-extents steps. The graph field must be assigned first, because the breadcrumb and
		/// the flag sync both read CurrentBehaviorGraph.
		/// </summary>
		public void RedrawCurrentBehaviorGraph(hkBehaviorGraph g)
		{
			m_currentBehaviorGraph = g;
			FigureOutTraceParentsString();
			SyncFlagCache();

			InvalidateActiveStateHilite();
			RecomputeActiveStateHilite();
		}

		// changes the current bgsmi
		public void SetCurrentBehaviorGraph(hkBehaviorGraph g)
		{
			// A null graph leaves the current graph and every derived state unchanged.
			if (g == null)
			{
				return;
			}

			m_currentBehaviorGraph = g;
            FigureOutTraceParentsString();
            SyncFlagCache();
            InvalidateActiveStateHilite();
            RecomputeActiveStateHilite();

			UpdateZoomDependentVariables();

            // The first toolbar item is treated as the Go To Parent button. Enabled is written
            // only when it differs from the wanted value.
            bool NestedGraph = InNestedGraph();

            // If this isn't a nested graph, disable the Go To Parent button in the breadcrumb toolbar
            if (SiblingBehaviorEditorToolbar.toolStripBE.Items.Count > 0)
            {
                ToolStripItem goToParentButton = SiblingBehaviorEditorToolbar.toolStripBE.Items[0];
                if (goToParentButton.Enabled != NestedGraph) { goToParentButton.Enabled = NestedGraph; }
            }

			if (m_zoomExtentsOnGraphChange)
			{
				ZoomExtentsAll(m_currentBehaviorGraph);
			}
        }
        public string TraceParentsString
        {
            get
            {
                return m_traceParentsString;
            }
            set
            {
                m_traceParentsString = value;
            }
        }

        // returns true if the current indicated graph is a sub graph within a nested graph (one with a parent)
        public bool InNestedGraph()
        {
            // Are we currently indicating the graph?
            if (CurrentBehaviorGraph != null)
            {
                // Is this graph a child of another graph?
                if (CurrentBehaviorGraph.ParentNodes.RefCount > 0)
                {
                    return true;
                }
            }

            // As a second measure, do a find parent on the graph through the selection trace
            if (FindParentUsingSelectionTrace(CurrentBehaviorGraph, typeof(hkBehaviorGraph)) != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Picks the graph to show from the selection in priority order. A selected graph is used
        /// first, then a selected character's first behaviour, then the nearest hkBehaviorGraph in
        /// the selection trace.
        /// </summary>
        private void FigureOutWhichGraph()
		{
            if (hkDataStore.Selection.IsSingleSelection())
            {
                hkBaseNode o = (hkBaseNode)(hkDataStore.Selection.GetSelectedObject());
                // Try to find an hkCharacter
                if (o is hkBehaviorGraph)
                {
                    SetCurrentBehaviorGraph(o as hkBehaviorGraph);
                    return;
                }
                else if (o is hkCharacter)
                {
                    hkCharacter c = o as hkCharacter;
                    // A character with no behaviour reference yields null, and lookup then falls
                    // through to the selection trace.
                    var bg = c.Behavior.QuickDeref(0);
                    if (bg != null)
                    {
                        SetCurrentBehaviorGraph(bg);
                        return;
                    }
                }
            }

            // Try to find an hkbBehaviorGraph
            int i = hkDataStore.Selection.IndexOfParentOfType(typeof(hkBehaviorGraph));
			if (i != -1)
			{
				hkBehaviorGraph g = hkDataStore.Selection.SelectionTrace.QuickDeref(i) as hkBehaviorGraph;
				SetCurrentBehaviorGraph(g);
				return; 
			}
            else if (hkDataStore.Selection.IsSingleSelection())
            {
                hkBaseNode o = (hkBaseNode)(hkDataStore.Selection.GetSelectedObject());
                // If we're currently in an animation, just set it to a non-linkable graph
                if (o is hkAnimation)
                {
                    SetCurrentBehaviorGraph(null);
                }
            }
		}

		/// <summary>
		/// Follows only the first parent at each level and returns the node whose first parent has
		/// the given class type. For example, for a state whose first parent is a graph, asking for
		/// the graph type returns the state itself. It returns null when the chain ends first.
		/// </summary>
		public static hkBaseNode FindChildOfParent(hkBaseNode node, hkClassEnum parentType)
		{
			if (node == null)
			{
				return null;
			}
			if (node.ParentNodes.RefCount == 0)
			{
				return null;
			}
			if (node.ParentNodes.Deref(0).ClassType == parentType)
			{
				return node;
			}
			return FindChildOfParent(node.ParentNodes.Deref(0), parentType);
		}

		/// <summary>
		/// Collects every ancestor of the given type through all parents, not only the first, so it
		/// differs from FindParent on nodes shared by several parents. Duplicates are dropped with
		/// Contains, and skipFirst excludes the starting node.
		/// </summary>
		private static void FindRenderedParents(hkBaseNode node, hkClassEnum parentType, bool skipFirst, ref List<hkBaseNode> outList)
		{
			if (outList == null)
			{
				outList = new List<hkBaseNode>();
			}

			if (node == null)
			{
				return;
			}

			if (!skipFirst && node.ClassType == parentType && !outList.Contains(node))
			{
				outList.Add(node);
			}

			if (node.ParentNodes.RefCount > 0)
			{
				for (int i = 0; i < node.ParentNodes.RefCount; i++)
				{
					FindRenderedParents(node.ParentNodes.Deref(i), parentType, false, ref outList);
				}
			}
		}

		/// <summary>
		/// Returns the nearest node of the given type along the first-parent chain. With skipFirst
		/// the starting node is never returned even if it matches, and null comes back when the
		/// chain runs out.
		/// </summary>
		private static hkBaseNode FindParent(hkBaseNode node, hkClassEnum parentType, bool skipFirst)
		{
			if (node == null)
			{
				return null;
			}

			if (!skipFirst && node.ClassType == parentType)
			{
				return node;
			}

			if (node.ParentNodes.RefCount == 0)
			{
				return null;
			}

			return FindParent(node.ParentNodes.Deref(0), parentType, false);
		}

		/// <summary>
		/// The search starts at trace index 0 when the node is itself selected, or just past its
		/// position when it is in the selection trace. A node that is in neither returns null.
		/// </summary>
		private static hkBaseNode FindParentUsingSelectionTrace(hkBaseNode pNode, System.Type pType)
		{
			if (pNode == null)
				return null;

			int startIndex = -1;
			if (hkDataStore.Selection.IndexOfSelectedObject(pNode) >= 0)
				startIndex = 0;
			else if (hkDataStore.Selection.IndexOfParent(pNode) >= 0)
				startIndex = hkDataStore.Selection.IndexOfParent(pNode) + 1;

			if (startIndex < 0)
				return null;

			int topParentIndex = hkDataStore.Selection.IndexOfParentOfType(pType, startIndex);
			// Only a match at an index above 0 is returned.
			if (topParentIndex > 0)
				return hkDataStore.Selection.SelectionTrace.QuickDeref(topParentIndex);

			return null;
		}

		/// <summary>
		/// Joins names from the root down along first parents with " : ". For example, a state "S"
		/// under graph "G" gives "G : S". An ancestor chain that builds an empty string is left
		/// out, along with its separator.
		/// </summary>
		public static string BuildString(hkBaseNode node)
		{
			if (node == null)
			{
				return "";
			}
			string selfName = node.Name;
			string parentName = "";
			if (node.ParentNodes.RefCount > 0)
			{
				parentName = BuildString(node.ParentNodes.Deref(0));
			}
			if (parentName != "")
			{
				return parentName + " : " + selfName;
			}
			return selfName;
		}

		/// <summary>
		/// Builds the breadcrumb text from the selection trace. It sets m_onlyGraphSelected first,
		/// then handles the single-selection cases, trims the list and joins the remaining names.
		/// </summary>
		protected void FigureOutTraceParentsString()
		{
			FigureOutIfOnlyGraphSelected();
            
            if (CurrentBehaviorGraph == null)
			{
                m_traceParentsString = "*** no graph loaded ***";
			}
			else
			{
				StringBuilder def = new StringBuilder();
				List<hkBaseNode> nodes = hkDataStore.Selection.SelectionTrace.DerefAllToList();
				if (hkDataStore.Selection.Selections.RefCount == 1)
                {
                    hkBaseNode selectedNode = hkDataStore.Selection.Selections.QuickDeref(0);
					// Selecting the graph itself puts it in the list, so the breadcrumb still ends
					// at the graph.
					if (selectedNode == CurrentBehaviorGraph)
					{
						nodes.Insert(0, selectedNode);
					}

                    // A selected character short-circuits to just the graph's name.
                    if (selectedNode is hkCharacter)
                    {
                        m_traceParentsString = CurrentBehaviorGraph.Name;
                        return;
                    }
				}
				
				// once you select in another bg, stop rendering the farther tree nodes 
				// i.e. bigger graphs look cleaner if you dont see everything that you are selecting :]
				for (int i = 0; i < nodes.Count; i++)
				{
					if (nodes[i] is hkBehaviorGraph)
					{
						if (i > 0)
						{
							// Everything before the first behaviour graph in the list is dropped.
							// For example, [X, G1, G0] becomes [G1, G0].
							nodes.RemoveRange(0, i);
						}
						break;
					}
				}

				// Skip hkChar nodes
				for (int i = nodes.Count - 1; i >= 0; i--)
				{
					if (!(nodes[i] is hkCharacter))
					{
						if (def.Length != 0)
						{
							def.Append(" : ");
						}
						def.Append(nodes[i].Name);
					}
				}

				m_traceParentsString = def.ToString();

			}
		}

		/// <summary>
		/// True only when exactly one object is selected and it is a behaviour graph.
		/// </summary>
		protected void FigureOutIfOnlyGraphSelected()
		{
			if (hkDataStore.Selections.RefCount == 1 && hkDataStore.Selections.Deref(0).ClassType == hkClassEnum.hkbBehaviorGraph)
			{
				m_onlyGraphSelected = true;
			}
			else
			{
				m_onlyGraphSelected = false;
			}
		}

		/// <summary>
		/// Membership is tested by the node's RefEntryPoint, the same key SelectStates adds.
		/// </summary>
		private bool AlreadySelected(hkBaseNode s)
		{
			if (hkDataStore.Selections.ContainsRef(s.RefEntryPoint))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Replaces the selection with the given children of the current graph, as one undo group.
		/// </summary>
		private void LocalToGlobalSelectionReplace(List<hkBaseNode> selectionList)
		{
			hkUndoSystem.BeginGroup("Select Object(s)");

			// If a node in the currentBehaviorGraph is not already selected
			if (!hkDataStore.Selection.ObjectExistsInSelectionOrTrace(m_currentBehaviorGraph))
			{
				// Try to find one in the selection history
				for (int i = hkScratchPadBar.BackList.Count - 1; i >= 0; i--) // search backwards, want the most recent match
				{
					if (hkScratchPadBar.BackList[i].ObjectExistsInSelectionOrTrace(m_currentBehaviorGraph))
					{
						// Found one! Restore the selection
						List<hkBaseNode> sel = hkScratchPadBar.BackList[i].SelectionTrace.DerefAllToList();
						List<hkBaseNode> backtr = hkScratchPadBar.BackList[i].Selections.DerefAllToList();
						hkDataStore.Selection.SelectFromScratch(backtr, sel);

						break;
					}
				}
			}

			// Select the graph
			hkDataStore.Selection.SelectExistingObjectOrParent(m_currentBehaviorGraph, true);

			// Select the children
			hkDataStore.Selection.SelectChildren(selectionList);

			hkMessagePump.Send(this, "SelectionChange", null, null, null);

			hkUndoSystem.EndGroup("Select Object(s)");
		}

		/// <summary>
		/// Builds a menu of all transitions between the same from and to states as t. The menu is
		/// centred horizontally on the last mouse-down point.
		/// </summary>
		private void MultiTransContextMenu(hkTransition t, bool raiseEvent, bool stateShiftClick)
		{
			List<hkTransition> twl = BuildMultiTransitionList(t.StateFrom.QuickDeref(0), t.StateTo.QuickDeref(0));

			// For a shift-click on a transition that has a from state, transitions with no from
			// state into the same target are appended, but only when there are two or more of
			// them.
			if (stateShiftClick && t.StateFrom.QuickDeref(0) != null)
			{
				List<hkTransition> twl2 = BuildMultiTransitionList(null, t.StateTo.QuickDeref(0));
				if (twl2.Count > 1)
				{
					foreach (hkTransition tr in twl2)
					{
						twl.Add(tr);
					}
				}
			}

			ContextMenuStrip cms = new ContextMenuStrip();

			cms.AutoSize = true;
			bool separatorAdded = false;

			for (int i = 0; i < twl.Count; i++)
			{
				hkTransition tr = twl[i];

				// Null-from transitions come last in the list, so a single separator is placed
				// before the first one.
				if (tr.StateFrom.QuickDeref(0) == null && !separatorAdded)
				{
					separatorAdded = true;
					ToolStripSeparator tss = new ToolStripSeparator();
					cms.Items.Add(tss);
				}

                ToolStripMenuItem ti = new ToolStripMenuItem();
                ti.ForeColor = Color.Black;
                ti.Text = tr.Name;

                // In EventName display mode the item shows the event's name instead of the
                // transition's, when the event reference exists and is not missing.
                if (m_transitionDisplay == hkTransitionDisplayEnum.EventName
                        && tr.Event.RefCount > 0
                        && !(tr.Event.RefMissing(0)))
                {
                    ti.Text = tr.Event.Deref(0).Name;
                }


                if (!tr.ValidCLI)
                {
                    ti.ForeColor = Color.Red;
                }

				if (raiseEvent)
				{
					ti.MouseDown += new MouseEventHandler(ContextMenuStripMultiTransition_ClickAndRaiseEvent);
				}
				else
				{
					ti.MouseDown += new MouseEventHandler(ContextMenuStripMultiTransition_ClickAndSelect);
				}
				ti.Tag = tr;

				// The check mark shows which parallel transition is the default.
				ti.Checked = tr.DefaultMultiple;

				cms.Items.Add(ti);
			}

			Point p = new Point(downXi - cms.Width / 2, downYi);
            cms.Show(this, p);
		}

		private void ContextMenuStripMultiTransition_ClickAndSelect(object sender, MouseEventArgs e)
		{
			ToolStripMenuItem ti = sender as ToolStripMenuItem;
			hkTransition t = ti.Tag as hkTransition;

			// A click at item-relative X above 25 selects the transition. A click at 25 or less
			// toggles the default flag instead.
			if (e.X > 25)
			{
				hkDataStore.SelectSingleObject(this, t);
			}
			else
			{
				List<hkTransition> twl = BuildMultiTransitionList(t.StateFrom.QuickDeref(0), t.StateTo.QuickDeref(0));

				// Makes the clicked transition the only default, or clears all defaults if it
				// already was one. For example, with B as default, clicking A sets A and clears B;
				// clicking A again clears every flag.
				foreach (hkTransition tr in twl)
				{
					if (tr == t && tr.DefaultMultiple == false)
					{
						tr.DefaultMultiple = true;
					}
					else
					{
						tr.DefaultMultiple = false;
					}
				}
			}
		}

		/// <summary>
		/// Same toggle rule as ClickAndSelect, but instead of selecting, both branches request the
		/// transition's first event when it has one.
		/// </summary>
		private void ContextMenuStripMultiTransition_ClickAndRaiseEvent(object sender, MouseEventArgs e)
		{
			ToolStripMenuItem ti = sender as ToolStripMenuItem;
			hkTransition t = ti.Tag as hkTransition;

			if (e.X > 25)
			{
				hkEvent ev = t.Event.QuickDeref(0);
				if (ev != null)
				{
					hkMessagePump.Send(this, "EventRequest", ev, null, null);
				}
			}
			else
			{
				List<hkTransition> twl = BuildMultiTransitionList(t.StateFrom.QuickDeref(0), t.StateTo.QuickDeref(0));

				foreach (hkTransition tr in twl)
				{
					if (tr == t && tr.DefaultMultiple == false)
					{
						tr.DefaultMultiple = true;
					}
					else
					{
						tr.DefaultMultiple = false;
					}
				}

				// If this transition has an event attached
				hkEvent ev = t.Event.QuickDeref(0);
				if (ev != null)
				{
					hkMessagePump.Send(this, "EventRequest", ev, null, null);
				}
			}
		}


		/// <summary>
		/// Linear scan comparing first from and to references. A null fromState therefore matches
		/// transitions whose from reference is empty or null.
		/// </summary>
		private List<hkTransition> BuildMultiTransitionList(hkState fromState, hkState toState)
		{
			List<hkTransition> twl = new List<hkTransition>();

			for (int i = 0; i < CurrentBehaviorGraph.Transitions.RefCount; i++)
			{
				if (CurrentBehaviorGraph.Transitions.Deref(i).StateFrom.QuickDeref(0) == fromState && CurrentBehaviorGraph.Transitions.Deref(i).StateTo.QuickDeref(0) == toState)
				{
					twl.Add(CurrentBehaviorGraph.Transitions.Deref(i));
				}
			}
			return twl;
		}

		/// <summary>
		/// A null list skips the undo group and the selection change, but SelectionChange is still
		/// sent. The same holds for Add and Subtract below.
		/// </summary>
		private void LocalToGlobalSelectionXor(List<hkBaseNode> selectionList)
		{
			if (selectionList != null)
			{
				hkUndoSystem.BeginGroup("Toggle Selection");

				hkDataStore.Selection.SelectionXOR(selectionList);

				hkUndoSystem.EndGroup("Toggle Selection");
			}

			hkMessagePump.Send(this, "SelectionChange", null, null, null);
		}

		private void LocalToGlobalSelectionAdd(List<hkBaseNode> selectionList)
		{
			if (selectionList != null)
			{
				hkUndoSystem.BeginGroup("Add to Selection");

				hkDataStore.Selection.SelectionAdd(selectionList);

				hkUndoSystem.EndGroup("Add to Selection");
			}

			hkMessagePump.Send(this, "SelectionChange", null, null, null);
		}

		private void LocalToGlobalSelectionSubtract(List<hkBaseNode> selectionList)
		{
			if (selectionList != null)
			{
				hkUndoSystem.BeginGroup("Remove from Selection");

				hkDataStore.Selection.SelectionSubtract(selectionList);

				hkUndoSystem.EndGroup("Remove from Selection");
			}

			hkMessagePump.Send(this, "SelectionChange", null, null, null);
		}

		static private int ClampInt(int val, int min, int max)
		{
			if (val < min) { return min; }
			if (val > max) { return max; }
			return val;
		}

		/// <summary>
		/// Swaps corners so that x1 &lt;= x2 and y1 &lt;= y2. For example, (10, 5, 2, 8) becomes
		/// (2, 5, 10, 8).
		/// </summary>
		static private void NormalizeRectInt(ref int x1, ref int y1, ref int x2, ref int y2)
		{
			if (x2 < x1)
			{
				int swap = x1;
				x1 = x2;
				x2 = swap;
			}
			if (y2 < y1)
			{
				int swap = y1;
				y1 = y2;
				y2 = swap;
			}
		}

		/// <summary>
		/// Bounds are inclusive, so callers pass Width - 1 and Height - 1.
		/// </summary>
		static private void ClampRectInt(ref int x1, ref int y1, ref int x2, ref int y2, int rx1, int ry1, int rx2, int ry2)
		{
			x1 = ClampInt(x1, rx1, rx2);
			x2 = ClampInt(x2, rx1, rx2);
			y1 = ClampInt(y1, ry1, ry2);
			y2 = ClampInt(y2, ry1, ry2);
		}

		/// <summary>
		/// Decodes a picker-buffer pixel. ARGB -1 means no node. When bit 0x800000 is set, the low
		/// 16 bits index States; for example 0x00800005 gives state 5. Otherwise, any of bits
		/// 0x700000 selects Transitions by the same low 16 bits.
		/// </summary>
		public hkBaseNode GetNodeAtPixel(int x, int y)
		{
			Color col = m_pickerBuffer.GetPixel(x, y);

			int zi = col.ToArgb();

			if (zi != -1)
			{
				if ((zi & 0x800000) != 0)
				{
					return CurrentBehaviorGraph.States.Deref(zi & 0xffff);
				}
				if ((zi & 0x700000) != 0)
				{
					return CurrentBehaviorGraph.Transitions.Deref(zi & 0xffff);
				}
			}
			return null;
		}

		/// <summary>
		/// Tries the exact pixel, then square rings of radius 1 to 10 around it, returning the
		/// first node found as a one-item list, or null.
		/// </summary>
		public List<hkBaseNode> HitTestPoint(int x, int y)
		{
			DrawPickerBuffer();

			int l = 0;
			int t = 0;
			int r = m_pickerBuffer.Width - 1;
			int b = m_pickerBuffer.Height - 1;

			int dx = 0;
			int dy = 0;

			hkBaseNode node = null;

			node = GetNodeAtPixel(x, y);
			if (node != null)
			{
				List<hkBaseNode> x1 = new List<hkBaseNode>();
				x1.Add(node);
				return x1;
			}

			// Each ring walks its four edges, each with half-open ranges, so every perimeter pixel
			// is visited once. For example, radius 1 visits 8 pixels. Pixels outside the buffer
			// are skipped.
			for (int i = 1; i < 11; i++)
			{
				//top edge
				dy = y - i;
				for (dx = x - i; dx < x + i; dx++)
				{
					if (dy < t || dy > b || dx < l || dx > r)
					{
						continue;
					}
					node = GetNodeAtPixel(dx, dy);
					if (node != null)
					{
						List<hkBaseNode> x1 = new List<hkBaseNode>();
						x1.Add(node);
						return x1;
					}
				}

				//right edge
				dx = x + i;
				for (dy = y - i; dy < y + i; dy++)
				{
					if (dy < t || dy > b || dx < l || dx > r)
					{
						continue;
					}
					node = GetNodeAtPixel(dx, dy);
					if (node != null)
					{
						List<hkBaseNode> x1 = new List<hkBaseNode>();
						x1.Add(node);
						return x1;
					}
				}

				//bottom edge
				dy = y + i;
				for (dx = x + i; dx > x - i; dx--)
				{
					if (dy < t || dy > b || dx < l || dx > r)
					{
						continue;
					}
					node = GetNodeAtPixel(dx, dy);
					if (node != null)
					{
						List<hkBaseNode> x1 = new List<hkBaseNode>();
						x1.Add(node);
						return x1;
					}
				}

				//left edge
				dx = x - i;
				for (dy = y + i; dy > y - i; dy--)
				{
					if (dy < t || dy > b || dx < l || dx > r)
					{
						continue;
					}
					node = GetNodeAtPixel(dx, dy);
					if (node != null)
					{
						List<hkBaseNode> x1 = new List<hkBaseNode>();
						x1.Add(node);
						return x1;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Returns every state and transition with at least one pixel inside the drag rectangle, or
		/// null when none is hit.
		/// </summary>
		public List<hkBaseNode> HitTestRegion(int x1, int y1, int x2, int y2)
		{
			DrawPickerBuffer();

			NormalizeRectInt(ref x1, ref y1, ref x2, ref y2);
			ClampRectInt(ref x1, ref y1, ref x2, ref y2, 0, 0, m_pickerBuffer.Width - 1, m_pickerBuffer.Height - 1);

			// The rectangle is normalised and clamped first, so width and height are at least 1
			// and the locked area stays inside the bitmap.
			BitmapData data = m_pickerBuffer.LockBits(new Rectangle(x1, y1, (x2 - x1) + 1, (y2 - y1) + 1), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);

			// Based on the total numer of states and transitions, fiddle with the BitVector sizes
			int numStates = CurrentBehaviorGraph.States.RefCount;
			// Each count is raised to 1 when zero, so neither BitArray is created empty.
			if (numStates == 0) { numStates = 1; }
			int numTransitions = CurrentBehaviorGraph.Transitions.RefCount;
			if (numTransitions == 0) { numTransitions = 1; }

			BitArray stateHitList = new BitArray(numStates, false);
			BitArray transHitList = new BitArray(numTransitions, false);

            unsafe
            {
                byte* r = (byte*)(void*)data.Scan0;

                for (int row = 0; row < data.Height; row++)
                {
                    for (int col = 0; col < data.Width; col++)
                    {
                        // In 32bppArgb the four bytes read as an int give the same ARGB value that
                        // GetNodeAtPixel gets from ToArgb.
                        int zi = *(int*)r;
                        if (zi != -1)
                        {
                            if ((zi & 0x800000) != 0)
                            {
                                stateHitList[zi & 0xffff] = true;
                            }
                            else if ((zi & 0x400000) != 0)
                            {
                                transHitList[zi & 0xffff] = true;
                            }
                        }
                        r += 4;
                    }
                    // Stride can exceed Width * 4, so the padding at the end of each row is
                    // skipped.
                    r += data.Stride - (data.Width * 4);
                }
            }

			m_pickerBuffer.UnlockBits(data);

			List<hkBaseNode> hitList = new List<hkBaseNode>();
			hitList.Clear();

			// States are listed before transitions, each in index order.
			for (int StateIdx = 0; StateIdx < numStates; StateIdx++)
			{
				if (stateHitList[StateIdx])
				{
					hitList.Add(CurrentBehaviorGraph.States.Deref(StateIdx));
				}
			}

			for (int TransIdx = 0; TransIdx < numTransitions; TransIdx++)
			{
				if (transHitList[TransIdx])
				{
					hitList.Add(CurrentBehaviorGraph.Transitions.Deref(TransIdx));
				}
			}

			// A hit multi-transition pulls in the transitions returned by MultiTransitionList for
			// its from and to states. These are collected separately so hitList is not modified
			// while it is being enumerated.
			if (hitList.Count > 0)
			{
				// If any transitions are multi-trans, add those as well.
				List<hkBaseNode> toAdd = new List<hkBaseNode>();

				foreach (hkBaseNode hb in hitList)
				{
					if (hb is hkTransition)
					{
						hkTransition t = hb as hkTransition;
						if (t.Multiple)
						{
							List<hkTransition> tl = MultiTransitionList(t.StateFrom.QuickDeref(0), t.StateTo.QuickDeref(0));

							foreach (hkTransition mt in tl)
							{
								if (!hitList.Contains(mt))
								{
									toAdd.Add(mt);
								}
							}
						}
					}
				}

				foreach (hkBaseNode ba in toAdd)
				{
					hitList.Add(ba);
				}

				return hitList;
			}
			return null;
		}

		/// <summary>
		/// Edges are inclusive, so rectangles that only touch count as intersecting.
		/// </summary>
		private bool RectsIntersect(float ax, float ay, float aw, float ah, float bx, float by, float bw, float bh)
		{
			if (ax + aw < bx || ay + ah < by || ax > bx + bw || ay > by + bh)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Inclusive on all four edges.
		/// </summary>
		private bool HitTestRect(float x, float y, float rx, float ry, float rw, float rh)
		{
			if (x < rx)
			{
				return false;
			}
			if (x > rx + rw)
			{
				return false;
			}
			if (y < ry)
			{
				return false;
			}
			if (y > ry + rh)
			{
				return false;
			}
			return true;
		}

		// return code: 0 no hit, 1 from port, 2 to port
		//-----------------------------------------------------------------------
		private int HitTestTransitionEnds(float x, float y, hkTransition t)
		{
			if (t == null)
			{
				return 0;
			}
			if (t.ParentNodes.Deref(0) != CurrentBehaviorGraph)
			{
				return 0;
			}

			// The from port sits at the right edge of the source state, the to port at the left
			// edge of the target, both at mid-height.
			float stateFrom_x = t.StateFrom.Deref(0).X + t.StateFrom.Deref(0).W;
			float stateFrom_y = (t.StateFrom.Deref(0).Y) + t.StateFrom.Deref(0).H / 2.0f;

			float stateTo_x = t.StateTo.Deref(0).X;
			float stateTo_y = (t.StateTo.Deref(0).Y) + t.StateTo.Deref(0).H / 2.0f;
			
			// The test box is 13 by 13, starting 6 pixels up and left of the mouse. For example,
			// with the mouse at (100, 50) the box spans 94 to 107 and 44 to 57. A from state at X
			// 40, W 50, Y 40, H 20 has its port at (97, 50), which hits and returns 1.
			float FromX = x - 6.0f;
			float FromY = y - 6.0f;

            // Make all transitions the same size, regardless of multitransition status 
			float ArrowSize = 13.0f;
			float ArrowSize2 = 13.0f;

			// Ports are pushed 7 pixels outward from the state edges. When both ports fall in the
			// box, the from port wins.
			stateFrom_x += 7.0f;
			stateTo_x -= 7.0f;

			// hit test to see if the mouse is on top of a previously drawn transition endpoint arrow, in an attempt to draw blending arcs
			if (HitTestRect(stateFrom_x, stateFrom_y, FromX, FromY, ArrowSize, ArrowSize2))
			{
				return 1;
			}
			else if (HitTestRect(stateTo_x, stateTo_y, FromX, FromY, ArrowSize, ArrowSize2))
			{
				return 2;
			}

			return 0;
		}
	}
}
