/*
 * Runs each editing job of the behaviour editor end to end through the shared TestApp harness.
 * Each test starts from an empty root graph and builds states with TestApp.AddState. It then
 * drives the editor with synthetic mouse, key, context-menu, drag-and-drop and message-pump input.
 * Finally it checks the graph, the selection, the undo history or the rendered pixels. All tests
 * share one window and one data store, so each depends on the constructor's reset running first.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LanroRen;
using Xunit;

namespace LanroRen.Tests
{
	// One test for each job the editor offers, run through the started program.
	public class JobTests
	{
		/// <summary>
		/// xUnit builds a new instance per test, so this runs before every test: Start makes the
		/// window only once, then clears Root's states and transitions and reselects Root in one
		/// undo group.
		/// </summary>
		public JobTests() { TestApp.Start(); }

		[Fact]
		public void DrawsStatesOverTheBackground()
		{
			TestApp.AddState(20, 20);
			// The corner pixel lies far from the only state, while (40, 35) falls inside the state
			// placed at (20, 20); differing colours show the state was drawn over the background.
			using (Bitmap bmp = TestApp.Render())
				Assert.NotEqual(bmp.GetPixel(bmp.Width - 5, bmp.Height - 5), bmp.GetPixel(40, 35));
		}

		[Fact]
		public void LassoSelectsTheStatesItEncloses()
		{
			hkState a = TestApp.AddState(20, 20);
			hkState b = TestApp.AddState(20, 80);
			TestApp.AddState(300, 300);
			// Starting on empty space makes this a lasso: the box from (5,5) to (200,150) encloses
			// the states at (20,20) and (20,80) but not the one at (300,300).
			TestApp.Drag(MouseButtons.Left, 5, 5, 200, 150);
			List<hkBaseNode> selected = hkDataStore.Selections.DerefAllToList();
			Assert.Equal(2, selected.Count);
			Assert.Contains(a, selected);
			Assert.Contains(b, selected);
		}

		[Fact]
		public void DraggingAStateMovesIt()
		{
			hkState a = TestApp.AddState(20, 20);
			// Pressing inside the state at (40,35) and releasing at (90,75) moves it by (50,40),
			// so its corner goes from (20,20) to (70,60), compared to one decimal place.
			TestApp.Drag(MouseButtons.Left, 40, 35, 90, 75);
			Assert.Equal(70, a.X, 1);
			Assert.Equal(60, a.Y, 1);
		}

		[Fact]
		public void ControlRightClickAddsAState()
		{
			// Control stays held for the click and is released afterwards so later input does not
			// see it.
			TestApp.Hold(Keys.Control);
			TestApp.Click(MouseButtons.Right, 50, 60);
			TestApp.Hold(Keys.None);
			Assert.Equal(1, TestApp.Root.States.RefCount);
			Assert.Same(TestApp.Root.States.Deref(0), hkDataStore.Selections.Deref(0));
		}

		[Fact]
		public void DragOutOfAStateOntoAnotherMakesATransitionWithAnEvent()
		{
			hkState a = TestApp.AddState(20, 20);
			hkState b = TestApp.AddState(20, 150);
			// The press starts 5 pixels inside a's right edge, not at its middle as in the move
			// test, and is released at (40,165) inside b, which sits at (20,150).
			TestApp.Drag(MouseButtons.Left, (int)(a.X + a.W - 5), 35, 40, 165);
			Assert.Equal(1, TestApp.Root.Transitions.RefCount);
			hkTransition t = TestApp.Root.Transitions.Deref(0);
			Assert.Same(a, t.StateFrom.Deref(0));
			Assert.Same(b, t.StateTo.Deref(0));
			// With the default configuration an event is made for the new transition without
			// asking.
			Assert.NotNull(t.Event.Deref(0));
		}

		[Fact]
		public void DeleteKeyRemovesSelectionAndUndoRestoresIt()
		{
			hkState a = TestApp.AddState(10, 10);
			hkDataStore.SelectSingleObject(null, a);
			// The key goes straight to the editor's OnKeyDown, not through the message pump.
			TestApp.Call("OnKeyDown", new KeyEventArgs(Keys.Delete));
			Assert.Equal(0, TestApp.Root.States.RefCount);
			// One Undo brings back the very same state object, not a copy.
			hkUndoSystem.Undo();
			Assert.Same(a, TestApp.Root.States.Deref(0));
		}

		[Fact]
		public void CopyAndPasteFromTheContextMenuDuplicatesAState()
		{
			hkState a = TestApp.AddState(10, 10);
			// The Copy click at (30,25) lands on the state at (10,10); the Paste click at
			// (300,300) is on empty space.
			TestApp.ContextMenu(30, 25, "Copy");
			TestApp.ContextMenu(300, 300, "Paste");
			Assert.Equal(2, TestApp.Root.States.RefCount);
			Assert.Equal(a.Name, TestApp.Root.States.Deref(1).Name);
		}

		[Fact]
		public void AddStatesWithClipNodesMakesAStatePerChosenAnimation()
		{
			// The answer must be registered before the menu command, because the dialog opens
			// inside the command and is only reached from the Idle handler while it runs.
			TestApp.Answer<hkChooseAnimationForm>(delegate(hkChooseAnimationForm f)
			{
				ListBox list = TestApp.Find<ListBox>(f);
				list.SetSelected(0, true);
				list.SetSelected(1, true);
				f.AcceptButton.PerformClick();
			});
			TestApp.ContextMenu(300, 300, "Add States with Clip Nodes...");
			// The asserts expect the first pick to become a state named Run and the second a clip
			// of Walk.hkx, the two animation files Start loads.
			Assert.Equal(2, TestApp.Root.States.RefCount);
			Assert.Equal("Run", TestApp.Root.States.Deref(0).Name);
			Assert.Equal("Walk.hkx", ((hkClip)TestApp.Root.States.Deref(1).ChildNode.Deref(0)).Animation.Deref(0).Name);
		}

		[Fact]
		public void ControlShift7ConnectsAllStates()
		{
			TestApp.AddState(10, 10);
			TestApp.AddState(10, 100);
			TestApp.AddState(200, 10);
			// With three states, connecting every ordered pair gives 3 × 2 = 6 transitions.
			TestApp.Message("KeyDown", new KeyEventArgs(Keys.D7 | Keys.Control | Keys.Shift));
			Assert.Equal(6, TestApp.Root.Transitions.RefCount);
		}

		[Fact]
		public void RKeyRenamesTheSelectedStateAfterItsAnimation()
		{
			hkAnimation run = (hkAnimation)hkDataStore.Behaviors.EnumItems(-1, typeof(hkAnimation), "Run", 1, -1)[0];
			hkState a = TestApp.AddState(10, 10);
			hkUndoSystem.BeginGroup("Clip");
			((hkClip)hkDataStore.AddNewNodeToState(a, hkClassEnum.Clip, true)).Animation.AddRef(run.ParentNodes);
			hkUndoSystem.EndGroup();
			hkDataStore.SelectSingleObject(null, a);
			// The state takes the animation's name without its extension, so Run.hkx gives "Run",
			// as Walk.hkx gives "Walk" in the drop test.
			TestApp.Message("KeyDown", new KeyEventArgs(Keys.R));
			Assert.Equal("Run", a.Name);
		}

		[Fact]
		public void DoubleClickZoomsIntoANestedGraphAndBackToTheParent()
		{
			hkState a = TestApp.AddState(20, 20);
			hkBehaviorGraph inner = TestApp.NestGraph(a);
			// Down, double-click and up all at (40,35), inside a, whose child is the nested graph.
			TestApp.Call("OnMouseDown", new MouseEventArgs(MouseButtons.Left, 2, 40, 35, 0));
			TestApp.Call("OnMouseDoubleClick", new MouseEventArgs(MouseButtons.Left, 2, 40, 35, 0));
			TestApp.Call("OnMouseUp", new MouseEventArgs(MouseButtons.Left, 2, 40, 35, 0));
			Assert.Same(inner, TestApp.Editor.CurrentBehaviorGraph);
			hkBehaviorEditorToolbar toolbar = TestApp.Find<hkBehaviorEditorToolbar>(TestApp.Form);
			// The first toolbar item is enabled only once the editor is inside a nested graph, and
			// clicking it returns to the parent.
			Assert.True(toolbar.toolStripBE.Items[0].Enabled);
			toolbar.toolStripBE.Items[0].PerformClick();
			Assert.Same(TestApp.Root, TestApp.Editor.CurrentBehaviorGraph);
		}

		[Fact]
		public void DroppingAnAnimationMakesAStateWithAClipNamedAfterIt()
		{
			hkAnimation walk = (hkAnimation)hkDataStore.Behaviors.EnumItems(-1, typeof(hkAnimation), "Walk", 1, -1)[0];
			hkRefMaker<hkBaseNode> data = new hkRefMaker<hkBaseNode>();
			data.AddRef(walk.RefEntryPoint);
			// DragEventArgs carries screen coordinates, so the view point (60,60) is converted
			// first.
			Point screen = TestApp.Editor.PointToScreen(new Point(60, 60));
			TestApp.Call("behaviorEditor_DragDrop", TestApp.Editor, new DragEventArgs(new DataObject(data), 0, screen.X, screen.Y, DragDropEffects.Copy, DragDropEffects.Copy));
			hkState state = TestApp.Root.States.Deref(0);
			Assert.Same(walk, ((hkClip)state.ChildNode.Deref(0)).Animation.Deref(0));
			Assert.Equal("Walk", state.Name);

			// A file dragged over the view or dropped on it is refused and adds nothing.
			DragEventArgs files = new DragEventArgs(new DataObject(DataFormats.FileDrop, new string[] { "Walk.hkx" }), 0, screen.X, screen.Y, DragDropEffects.Copy, DragDropEffects.None);
			// Both handlers get the same arguments, so the Effect the first one sets is what gets
			// checked.
			TestApp.Call("behaviorEditor_DragEffect", TestApp.Editor, files);
			TestApp.Call("behaviorEditor_DragDrop", TestApp.Editor, files);
			Assert.Equal(DragDropEffects.None, files.Effect);
			Assert.Equal(1, TestApp.Root.States.RefCount);
		}

		[Fact]
		public void FixStateWidthsMessageWidensALongNamedState()
		{
			hkState a = TestApp.AddState(10, 10);
			float before = a.W;
			a.Name = "A state with a very long name indeed, longer than the default width";
			// The longer name only takes effect on the width once this message is handled.
			TestApp.Message("FixStateWidths");
			Assert.True(a.W > before);
		}

		[Fact]
		public void SettingsDialogChangesTransitionLabelsAndKeepsANumberThatDoesNotConvert()
		{
			hkState a = TestApp.AddState(20, 20);
			TestApp.AddState(20, 150);
			TestApp.Drag(MouseButtons.Left, (int)(a.X + a.W - 5), 35, 40, 165);
			hkDataStore.SelectSingleObject(null, TestApp.Root);
			// The first picture is taken with the default labels and the graph selected.
			Bitmap eventNames = TestApp.Render();
			using (hkConfigForm settings = new hkConfigForm(hkDataStore.Config))
			{
				settings.Show();
				TableLayoutPanel table = TestApp.Find<TableLayoutPanel>(settings);
				// Each setting's editor follows its label.
				((ComboBox)table.Controls[table.Controls.GetChildIndex(TestApp.FindText(table, "GraphView.TransitionLabel")) + 1]).SelectedItem = "None";
				// "abc" cannot convert to a number, so accepting must keep the factor's previous
				// value.
				table.Controls[table.Controls.GetChildIndex(TestApp.FindText(table, "GraphView.TransitionLabelShowFactor")) + 1].Text = "abc";
				settings.AcceptButton.PerformClick();
			}
			Bitmap noLabels = TestApp.Render();
			// The label setting is put back so later tests draw with the default labels.
			hkDataStore.Config["GraphView.TransitionLabel"] = "EventName";
			TestApp.Message("ConfigEdited");
			// 0.75 is the value the factor held before the dialog; "abc" left it unchanged.
			Assert.Equal(0.75f, hkDataStore.Config["GraphView.TransitionLabelShowFactor"]);
			Assert.False(TestApp.SamePixels(eventNames, noLabels));
		}

		[Fact]
		public void ResetButtonOfTheRandomSeedSettingRestoresTheDefaultSeed()
		{
			// A seed of 7 differs from the default, so the later assert can only pass if Reset
			// restored it.
			Havok.Methods.setRandomSeed(7);
			using (hkConfigForm settings = new hkConfigForm(hkDataStore.Config))
			{
				settings.Show();
				((Button)TestApp.FindText(TestApp.Find<TableLayoutPanel>(settings), "Reset")).PerformClick();
			}
			Assert.Equal(Havok.Methods.getDefaultRandomSeed(), Havok.Methods.getRandomSeed());
		}
	}
}
