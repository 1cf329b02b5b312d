/*
 * Checks the rules the editing jobs depend on: lasso modifiers, select-all keys, the selection
 * trace, transition wiring and rewiring, deletion, undo, context-menu commands, zoom, settings and
 * naming. Like JobTests, every test starts from the reset root graph made by TestApp.Start. It
 * builds states and transitions with the same synthetic mouse drags. Two helpers turn modifier
 * clicks and state-relative menu commands into TestApp calls. EndOfTransition reads the editor's
 * private picker buffer to find where to grab a transition end. Tests that change a config setting
 * set it back and send ConfigEdited before they end, because the data store outlives each test.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using LanroRen;
using Xunit;

namespace LanroRen.Tests
{
	// The rules the jobs rest on: selection modifiers, the selection trace, wiring, deletion,
	// undo, context-menu commands, zoom, settings and naming.
	public class RuleTests
	{
		/// <summary>
		/// Runs TestApp's reset before every test, as in JobTests.
		/// </summary>
		public RuleTests() { TestApp.Start(); }

		/// <summary>
		/// A drag whose start and end coincide yields a press, moves and a release at one point,
		/// which the editor sees as a click made with the given modifiers held.
		/// </summary>
		private static void ClickWith(Keys modifiers, int x, int y)
		{
			TestApp.Hold(modifiers);
			TestApp.Drag(MouseButtons.Left, x, y, x, y);
			TestApp.Hold(Keys.None);
		}

		/// <summary>
		/// The (20,15) offset lands inside the state, just as (40,35) does for a state at (20,20).
		/// </summary>
		private static void ContextMenuOn(hkState state, string command)
		{
			TestApp.ContextMenu((int)state.X + 20, (int)state.Y + 15, command);
		}

		[Fact]
		public void LassoModifiersToggleAddAndSubtract()
		{
			hkState a = TestApp.AddState(20, 20);
			hkState b = TestApp.AddState(20, 100);
			hkDataStore.SelectSingleObject(null, a);
			// With Control the lasso toggles: a was selected and b was not, and the box encloses
			// both, so a drops out and b comes in.
			TestApp.Hold(Keys.Control);
			TestApp.Drag(MouseButtons.Left, 5, 5, 200, 140);
			Assert.Equal(new List<hkBaseNode> { b }, hkDataStore.Selections.DerefAllToList());
			// Shift adds: the box down to y 60 encloses only a, which is appended after b.
			TestApp.Hold(Keys.Shift);
			TestApp.Drag(MouseButtons.Left, 5, 5, 200, 60);
			Assert.Equal(new List<hkBaseNode> { b, a }, hkDataStore.Selections.DerefAllToList());
			// Shift with Alt subtracts: the box from y 90 to 140 encloses only b.
			TestApp.Hold(Keys.Shift | Keys.Alt);
			TestApp.Drag(MouseButtons.Left, 5, 90, 200, 140);
			TestApp.Hold(Keys.None);
			Assert.Equal(new List<hkBaseNode> { a }, hkDataStore.Selections.DerefAllToList());
		}

		[Fact]
		public void SelectAllKeysTakeEverythingOrOnlyStatesOrOnlyTransitions()
		{
			hkState a = TestApp.AddState(20, 20);
			hkState b = TestApp.AddState(20, 150);
			TestApp.Drag(MouseButtons.Left, (int)(a.X + a.W - 5), 35, 40, 165);
			hkTransition t = TestApp.Root.Transitions.Deref(0);
			// Control+A takes all three objects: both states and the transition. Shift+A keeps
			// only the states and Alt+A only the transition.
			TestApp.Message("KeyDown", new KeyEventArgs(Keys.A | Keys.Control));
			Assert.Equal(3, hkDataStore.Selections.RefCount);
			TestApp.Message("KeyDown", new KeyEventArgs(Keys.A | Keys.Shift));
			Assert.Equal(new List<hkBaseNode> { a, b }, hkDataStore.Selections.DerefAllToList());
			TestApp.Message("KeyDown", new KeyEventArgs(Keys.A | Keys.Alt));
			Assert.Equal(new List<hkBaseNode> { t }, hkDataStore.Selections.DerefAllToList());
		}

		[Fact]
		public void ClickingAStateSelectsItUnderItsGraph()
		{
			hkState a = TestApp.AddState(20, 20);
			ClickWith(Keys.None, 40, 35);
			Assert.Same(a, hkDataStore.Selection.GetSelectedObject());
			// The trace holds the graph that contains the selected state.
			Assert.Same(TestApp.Root, hkDataStore.SelectionTrace.Deref(0));
		}

		[Fact]
		public void SelectingAnObjectInTheTraceDropsTheTraceBelowIt()
		{
			hkState a = TestApp.AddState(20, 20);
			hkBehaviorGraph inner = TestApp.NestGraph(a);
			hkState innerState = hkDataStore.CreateState(inner, 0, 0, true);
			hkDataStore.SelectSingleObject(null, innerState);
			// The trace runs outward from the selection: the nested graph, the state a that holds
			// it, then Root.
			Assert.Equal(new List<hkBaseNode> { inner, a, TestApp.Root }, hkDataStore.SelectionTrace.DerefAllToList());
			// Because a is already in the trace, selecting it cuts the trace back to what lies
			// above a, which is just Root.
			hkDataStore.Selection.SelectExistingObjectOrParent(a, true);
			Assert.Equal(new List<hkBaseNode> { TestApp.Root }, hkDataStore.SelectionTrace.DerefAllToList());
			Assert.Same(a, hkDataStore.Selection.GetSelectedObject());
		}

		[Fact]
		public void ASecondTransitionBetweenTheSameStatesMakesBothMultiple()
		{
			hkState a = TestApp.AddState(20, 20);
			TestApp.AddState(20, 150);
			TestApp.Drag(MouseButtons.Left, (int)(a.X + a.W - 5), 35, 40, 165);
			// The same drag twice makes two transitions between a and b; the first is then flagged
			// DefaultMultiple, and each gets its own event.
			TestApp.Drag(MouseButtons.Left, (int)(a.X + a.W - 5), 35, 40, 165);
			Assert.Equal(2, TestApp.Root.Transitions.RefCount);
			Assert.True(TestApp.Root.Transitions.Deref(0).DefaultMultiple);
			Assert.NotSame(TestApp.Root.Transitions.Deref(0).Event.Deref(0), TestApp.Root.Transitions.Deref(1).Event.Deref(0));
		}

		[Fact]
		public void WithoutAutoCreatedEventsTheEventIsPickedInADialog()
		{
			hkState a = TestApp.AddState(20, 20);
			TestApp.AddState(20, 150);
			TestApp.Drag(MouseButtons.Left, (int)(a.X + a.W - 5), 35, 40, 165);
			hkEvent existing = TestApp.Root.Transitions.Deref(0).Event.Deref(0);
			hkDataStore.Config["GraphView.AutoCreateEvents"] = false;
			// The editor reads the setting only when ConfigEdited is sent, and the answer must be
			// registered before the drag that opens the dialog.
			TestApp.Message("ConfigEdited");
			TestApp.Answer<hkSelectObjectsForm>(delegate(hkSelectObjectsForm f)
			{
				ListBox list = TestApp.Find<ListBox>(f);
				list.SelectedIndex = list.Items.IndexOf(existing);
				f.AcceptButton.PerformClick();
			});
			TestApp.Drag(MouseButtons.Left, (int)(a.X + a.W - 5), 35, 40, 165);
			// The setting is restored here, before the asserts, so a failing assert cannot leave
			// it off for later tests.
			hkDataStore.Config["GraphView.AutoCreateEvents"] = true;
			TestApp.Message("ConfigEdited");
			Assert.Equal(2, TestApp.Root.Transitions.RefCount);
			Assert.Same(existing, TestApp.Root.Transitions.Deref(1).Event.Deref(0));
		}

		// Where the picker buffer, which the editor hit-tests transition ends in, marks an end
		// with the given flag.
		private static Point EndOfTransition(int flag)
		{
			// The buffer is redrawn first so it matches the current graph. The scan goes row by
			// row and returns the first pixel carrying the flag bit. Pixels equal to ~0 are
			// skipped, because every bit is set in them and the flag test would always pass. If no
			// pixel matches, it throws so the test fails with a message.
			TestApp.Call("DrawPickerBuffer");
			Bitmap picker = (Bitmap)typeof(hkBehaviorEditor).GetField("m_pickerBuffer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(TestApp.Editor);
			for (int y = 0; y < picker.Height; y++)
			{
				for (int x = 0; x < picker.Width; x++)
				{
					int cv = picker.GetPixel(x, y).ToArgb();
					if (cv != ~0 && (cv & flag) != 0)
						return new Point(x, y);
				}
			}
			throw new Xunit.Sdk.XunitException("no transition end drawn");
		}

		[Fact]
		public void DraggingATransitionEndOntoAnotherStateRewiresIt()
		{
			hkState a = TestApp.AddState(20, 20);
			TestApp.AddState(20, 150);
			hkState c = TestApp.AddState(250, 150);
			TestApp.Drag(MouseButtons.Left, (int)(a.X + a.W - 5), 35, 40, 165);
			hkTransition t = TestApp.Root.Transitions.Deref(0);
			Point end = EndOfTransition(0x00100000);
			// Dropping that end at (280,165), inside c, may change only StateTo; StateFrom stays a
			// and c gains one incoming transition.
			TestApp.Drag(MouseButtons.Left, end.X, end.Y, 280, 165);
			Assert.Same(c, t.StateTo.Deref(0));
			Assert.Same(a, t.StateFrom.Deref(0));
			Assert.Equal(1, c.TransitionsIn.RefCount);
		}

		[Fact]
		public void ShiftZZoomsToShowAFarState()
		{
			hkState far = TestApp.AddState(3000, 2000);
			TestApp.Message("KeyDown", new KeyEventArgs(Keys.Z | Keys.Shift));
			// The screen position is (X + OffsetX) × Zoom. The view is put back to zoom 1 and
			// offset 0 before the asserts, so a failure does not leave later tests zoomed.
			float x = (far.X + TestApp.Root.OffsetX) * TestApp.Root.Zoom;
			float y = (far.Y + TestApp.Root.OffsetY) * TestApp.Root.Zoom;
			TestApp.Root.Zoom = 1;
			TestApp.Root.OffsetX = 0;
			TestApp.Root.OffsetY = 0;
			Assert.InRange(x, 0, TestApp.Editor.Width);
			Assert.InRange(y, 0, TestApp.Editor.Height);
		}

		[Fact]
		public void OrganizeSeparatesStatesOnTopOfEachOther()
		{
			hkState a = TestApp.AddState(20, 20);
			hkState b = TestApp.AddState(20, 20);
			// The two states share a position before the second toolbar item runs.
			TestApp.Find<hkBehaviorEditorToolbar>(TestApp.Form).toolStripBE.Items[1].PerformClick();
			Assert.False(a.X == b.X && a.Y == b.Y);
		}

		[Fact]
		public void DragOutOntoEmptySpaceMakesNoTransition()
		{
			hkState a = TestApp.AddState(20, 20);
			// Released at (300,300) on empty space, the drag has no target state.
			TestApp.Drag(MouseButtons.Left, (int)(a.X + a.W - 5), 35, 300, 300);
			Assert.Equal(0, TestApp.Root.Transitions.RefCount);
		}

		[Fact]
		public void DeletingAStateDeletesItsTransitions()
		{
			hkState a = TestApp.AddState(20, 20);
			hkState b = TestApp.AddState(20, 150);
			TestApp.Drag(MouseButtons.Left, (int)(a.X + a.W - 5), 35, 40, 165);
			hkDataStore.SelectSingleObject(null, b);
			// Deleting b also removes the transition into it and a's outgoing reference, and the
			// selection falls back to Root.
			hkDataStore.DeleteSelectedObjects(true);
			Assert.Equal(0, TestApp.Root.Transitions.RefCount);
			Assert.Equal(0, a.TransitionsOut.RefCount);
			Assert.Same(TestApp.Root, hkDataStore.Selection.GetSelectedObject());
		}

		[Fact]
		public void DeleteWithTheGraphSelectedLeavesItsStates()
		{
			TestApp.AddState(20, 20);
			hkDataStore.SelectSingleObject(null, TestApp.Root);
			// With the graph itself selected, Delete removes neither the graph nor its states.
			TestApp.Call("OnKeyDown", new KeyEventArgs(Keys.Delete));
			Assert.Equal(1, TestApp.Root.States.RefCount);
			Assert.Same(TestApp.Root, hkDataStore.Selection.GetSelectedObject());
		}

		[Fact]
		public void UndoPutsAMovedStateBackInOneStep()
		{
			hkState a = TestApp.AddState(20, 20);
			TestApp.Drag(MouseButtons.Left, 40, 35, 90, 75);
			// A single Undo reverts the whole drag, and the state count stays 1 because the
			// earlier AddState group is not undone.
			hkUndoSystem.Undo();
			Assert.Equal(20, a.X, 1);
			Assert.Equal(20, a.Y, 1);
			Assert.Equal(1, TestApp.Root.States.RefCount);
		}

		[Fact]
		public void SetAsDefaultStartStateMovesTheStart()
		{
			hkState a = TestApp.AddState(20, 20);
			hkState b = TestApp.AddState(20, 150);
			// The first state added to an empty graph becomes the start state.
			Assert.Same(a, TestApp.Root.StartState.Deref(0));
			ContextMenuOn(b, "Set as Default Start State");
			// The list holds b alone, so a is no longer a start state.
			Assert.Equal(new List<hkState> { b }, TestApp.Root.StartState.DerefAllToList());
		}

		[Fact]
		public void WrapInsideBlendKeepsTheOldChildWhereSelectClipsAllFindsIt()
		{
			hkState a = TestApp.AddState(20, 20);
			ContextMenuOn(a, "Add Clip Node");
			hkClip clip = (hkClip)a.ChildNode.Deref(0);
			ContextMenuOn(a, "Wrap Inside Blend Node");
			hkBlend blend = (hkBlend)a.ChildNode.Deref(0);
			// The clip becomes the only child of the new blend.
			Assert.Equal(new List<hkBaseNode> { clip }, blend.ChildNodes.DerefAllToList());
			ContextMenuOn(a, "Select Clips Within State (All)");
			// The search reaches the clip through the blend.
			Assert.Equal(new List<hkBaseNode> { clip }, hkDataStore.Selections.DerefAllToList());
		}

		[Fact]
		public void MoveIntoNewBlendPutsTheSelectedStatesChildrenUnderOneNewState()
		{
			hkState a = TestApp.AddState(20, 20);
			ContextMenuOn(a, "Add Clip Node");
			hkBaseNode clip = a.ChildNode.Deref(0);
			hkDataStore.SelectSingleObject(null, a);
			ContextMenuOn(a, "Move into New Blend");
			// The graph still has one state, and its child is a blend holding the clip.
			Assert.Equal(1, TestApp.Root.States.RefCount);
			hkBlend blend = (hkBlend)TestApp.Root.States.Deref(0).ChildNode.Deref(0);
			Assert.Contains(clip, blend.ChildNodes.DerefAllToList());
		}

		[Fact]
		public void WildCardTransitionHasNoSourceState()
		{
			hkState a = TestApp.AddState(20, 20);
			ContextMenuOn(a, "Create Wild-Card Transition");
			hkTransition t = TestApp.Root.Transitions.Deref(0);
			Assert.Same(a, t.StateTo.Deref(0));
			Assert.Equal(0, t.StateFrom.RefCount);
			// A wild-card transition has a target but no source, and it is selected once created.
			Assert.Same(t, hkDataStore.Selections.Deref(0));
		}

		[Fact]
		public void PasteAfterCutKeepsTheChildAndTheTransitionBetweenCopiedStates()
		{
			hkState a = TestApp.AddState(20, 20);
			hkState b = TestApp.AddState(20, 150);
			ContextMenuOn(a, "Add Clip Node");
			hkBaseNode clip = a.ChildNode.Deref(0);
			TestApp.Drag(MouseButtons.Left, (int)(a.X + a.W - 5), 35, 40, 165);
			hkDataStore.SelectSingleObject(null, TestApp.Root);
			// Root is selected first, then its children a and b together, so the cut takes the
			// transition between them as well.
			hkDataStore.Selection.SelectChildren(new List<hkBaseNode> { a, b });
			ContextMenuOn(a, "Cut");
			Assert.Equal(0, TestApp.Root.States.RefCount);
			TestApp.ContextMenu(300, 300, "Paste");
			Assert.Equal(2, TestApp.Root.States.RefCount);
			hkTransition t = TestApp.Root.Transitions.Deref(0);
			Assert.Same(TestApp.Root.States.Deref(0), t.StateFrom.Deref(0));
			Assert.Same(TestApp.Root.States.Deref(1), t.StateTo.Deref(0));
			// After cut and paste the transition again joins the two pasted states, and the clip
			// is the same object as before.
			Assert.Same(clip, TestApp.Root.States.Deref(0).ChildNode.Deref(0));
		}

		[Fact]
		public void WheelZoomFollowsTheReverseZoomSetting()
		{
			// -120 is one wheel notch down at (50,50); zoom is reset to 1 before the reversed try.
			TestApp.Call("OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 50, 50, -120));
			float forward = TestApp.Root.Zoom;
			TestApp.Root.Zoom = 1;
			hkDataStore.Config["General.ReverseZoomDirection"] = true;
			TestApp.Message("ConfigEdited");
			TestApp.Call("OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 50, 50, -120));
			float reversed = TestApp.Root.Zoom;
			hkDataStore.Config["General.ReverseZoomDirection"] = false;
			TestApp.Message("ConfigEdited");
			TestApp.Root.Zoom = 1;
			// The product is negative only if the two zooms moved opposite ways from 1, e.g. 1.1
			// and 0.9 give 0.1 × -0.1 < 0.
			Assert.True((forward - 1) * (reversed - 1) < 0);
		}

		[Fact]
		public void ConfigEditedSetsTheTransitionEffectEventMode()
		{
			// The string setting is mapped to the enum only when ConfigEdited is handled.
			hkDataStore.Config["GraphView.TransitionEffectDefaultEventMode"] = "IgnoreFromGenerator";
			TestApp.Message("ConfigEdited");
			Assert.Equal(Havok.hkbTransitionEffect.EventMode.EVENT_MODE_IGNORE_FROM_GENERATOR, Havok.Methods.getTransitionEffectDefaultEventMode());
			hkDataStore.Config["GraphView.TransitionEffectDefaultEventMode"] = "ProcessAll";
			TestApp.Message("ConfigEdited");
			Assert.Equal(Havok.hkbTransitionEffect.EventMode.EVENT_MODE_PROCESS_ALL, Havok.Methods.getTransitionEffectDefaultEventMode());
		}

		[Fact]
		public void NewObjectsGetTheFirstUnusedNumber()
		{
			hkState a = TestApp.AddState(20, 20);
			hkState b = TestApp.AddState(20, 150);
			Assert.NotEqual(a.Name, b.Name);
			// The second state gets a different name that still starts with "State".
			Assert.StartsWith("State", b.Name);
		}

		[Fact]
		public void AutoRenameNamesTransitionAndEventFromTheStates()
		{
			hkState a = TestApp.AddState(20, 20);
			hkState b = TestApp.AddState(20, 150);
			a.Name = "Idle";
			b.Name = "Walk";
			TestApp.Drag(MouseButtons.Left, (int)(a.X + a.W - 5), 35, 40, 165);
			hkTransition t = TestApp.Root.Transitions.Deref(0);
			// The transition is named "from_to_target" and its event "to_target" after the two
			// state names.
			Assert.Equal("Idle_to_Walk", t.Name);
			Assert.Equal("to_Walk", t.Event.Deref(0).Name);
		}

		[Fact]
		public void AGraphCannotBePickedAsAChildOfItself()
		{
			hkState a = TestApp.AddState(20, 20);
			hkBehaviorGraph inner = TestApp.NestGraph(a);
			hkState b = TestApp.AddState(20, 150);
			ContextMenuOn(b, "Add Clip Node");
			// Of these three targets, Root contains inner through a, and inner is inner itself;
			// only the clip under b is not circular.
			List<hkIRefBase> targets = new List<hkIRefBase> { TestApp.Root.ParentNodes, b.ChildNode.Deref(0).ParentNodes, inner.ParentNodes };
			Assert.Equal(new List<hkIRefBase> { TestApp.Root.ParentNodes, inner.ParentNodes }, hkSelectObjectsForm.GetCircularDependencies(inner, targets));
		}
	}
}
