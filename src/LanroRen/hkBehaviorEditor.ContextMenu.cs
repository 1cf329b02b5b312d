/*
 * Builds and handles the right-click menu of a state-machine graph editor, and tracks and redraws
 * the item now playing in each behavior graph. DoContextMenu hit-tests the click, adjusts the
 * global selection, picks a menu by what was hit, stores the hit list in contextMenuSelection and
 * shows the menu. Every ordinary item goes through the static OnContextMenuClick to
 * DoContextMenuClick, which dispatches on the item's exact text inside one undo group and places
 * new states at the fields downX and downY. For highlighting, m_allActiveItems maps each behavior
 * graph to its playing state or transition. RecomputeActiveStateHilite compares the shown graph's
 * entry with the cached m_activeState and m_activeTransition, and DrawActiveStateOrTransition
 * erases the old highlight from m_buffer and paints the new one.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Collections.Generic;
using System.Windows.Forms;

namespace LanroRen
{
    public partial class hkBehaviorEditor : UserControl, hkIRefMessage, hkIMessageListeningDistance
    {
        #region Paint helper methods


        /// <summary>
        /// Shows the menu at control coordinates (x, y). The menu depends on whether the click hit
        /// nothing, a state or a transition, and on how many items are selected.
        /// </summary>
        protected void DoContextMenu(int x, int y)
        {
            // A null result means empty canvas. Otherwise hit[0] is the item that the rest of this
            // method classifies.
            List<hkBaseNode> hit = HitTestPoint(x, y);
            // A click on empty space or on an unselected item replaces the global selection with
            // the hit list. A click on an item already selected keeps a multi-selection, so group
            // commands act on all of it.
            if (hit == null || (!AlreadySelected(hit[0])))
            {
                LocalToGlobalSelectionReplace(hit);
            }

            // Only empty space, states and transitions get a menu. Right-clicking any other node
            // class shows nothing and leaves contextMenuSelection and mouseState unchanged.
            if ((hit == null) ||
                (hit[0].ClassType == hkClassEnum.State) ||
                (hit[0].ClassType == hkClassEnum.Transition))
            {
                ContextMenu q = new ContextMenu();
                // The Tag carries this editor, so the static OnContextMenuClick can find the
                // instance through mi.Parent.Tag.
                q.Tag = this;
                EventHandler handler = new EventHandler(OnContextMenuClick);

                if (hit == null)
                {
                    // Captions double as command keys, because DoContextMenuClick compares exact
                    // text. A caption changed here must be changed there too, or the item silently
                    // does nothing.
                    q.MenuItems.Add("Add States with Clip Nodes...", handler);
                    q.MenuItems.Add("Add State with Blend Node...", handler);
                    q.MenuItems.Add("Add State with Behavior Node...", handler);
                    q.MenuItems.Add("Add State with Other Node...", handler);
                    q.MenuItems.Add("Add State with Modifier Generator Node", handler);
                    q.MenuItems.Add("Add Empty State", handler);
                    q.MenuItems.Add("-");
                    AddCutCopyPasteDeleteMenuItems(q, handler);
                }
                else if (hkDataStore.Selections.RefCount > 1)
                {
                    // When more than one item is selected, the selection may still include the
                    // item just hit. These group commands are offered whatever the class of
                    // hit[0].
                    q.MenuItems.Add("Create Wild-Card Transitions", handler);
                    q.MenuItems.Add("-");
                    q.MenuItems.Add("Auto-Rename", handler);
                    q.MenuItems.Add("-");
                    q.MenuItems.Add("Move into New Blend", handler);
                    q.MenuItems.Add("Move into New Behavior", handler);
                    q.MenuItems.Add("Move into Parent Behavior", handler);
                    q.MenuItems.Add("-");
                    q.MenuItems.Add("Select Clips Within States (Root Only)", handler);
                    q.MenuItems.Add("Select Clips Within States (All)", handler);
                    q.MenuItems.Add("-");
                    AddCutCopyPasteDeleteMenuItems(q, handler);
                }
                else if (hit[0].ClassType == hkClassEnum.Transition)
                {
                    hkTransition trans = hit[0] as hkTransition;
                    // A plain transition gets the usual edit items. A Multiple transition stands
                    // for several transitions between the same two states, so a Delete submenu
                    // lists each one separately.
                    if (trans.Multiple == false)
                    {
                        q.MenuItems.Add("Auto-Rename", handler);
                        q.MenuItems.Add("-");
                        AddCutCopyPasteDeleteMenuItems(q, handler);
                    }
                    else
                    {
                        // Submenu entries use their own handler and carry their transition in Tag,
                        // so they bypass the text dispatch in DoContextMenuClick. The parent
                        // "Delete" item has no handler of its own.
                        EventHandler handler2 = new EventHandler(OnMultiTransDeleteItemClick);
                        MenuItem m = new MenuItem();
                        m.Text = "Delete";

                        // The list is looked up from the two end states of the clicked transition.
                        // Each name becomes one submenu entry.
                        List<hkTransition> list = MultiTransitionList(trans.StateFrom.QuickDeref(0), trans.StateTo.QuickDeref(0));
                        foreach (hkTransition t in list)
                        {
                            m.MenuItems.Add(t.Name, handler2);
                            m.MenuItems[m.MenuItems.Count - 1].Tag = t;
                        }
                        q.MenuItems.Add(m);
                        q.MenuItems.Add("-");
                        AddCutCopyPasteDeleteMenuItems(q, handler);
                    }
                }
                else if (hit[0].ClassType == hkClassEnum.State)
                {
                    hkState state = hit[0] as hkState;
                    // A state with no child node offers items that create its first child. A state
                    // that already has a child gets move, wrap and modifier commands instead.
                    if (state.ChildNode.RefCount == 0)
                    {
                        q.MenuItems.Add("Set as Default Start State", handler);
                        q.MenuItems.Add("-");
                        q.MenuItems.Add("Add Clip Node", handler);
                        q.MenuItems.Add("Add Blend Node", handler);
                        q.MenuItems.Add("Add Behavior Node", handler);
                        q.MenuItems.Add("Add Other Node", handler);
                        q.MenuItems.Add("Add Modifier Generator Node", handler);
                        q.MenuItems.Add("-");
                        q.MenuItems.Add("Create Wild-Card Transition", handler);
                        q.MenuItems.Add("-");
                        AddCutCopyPasteDeleteMenuItems(q, handler);
                    }
                    else
                    {
                        q.MenuItems.Add("Set as Default Start State", handler);
                        q.MenuItems.Add("-");
                        q.MenuItems.Add("Move into New Blend", handler);
                        q.MenuItems.Add("Move into New Behavior", handler);
                        q.MenuItems.Add("Move into Parent Behavior", handler);
                        q.MenuItems.Add("-");
                        q.MenuItems.Add("Wrap Inside Blend Node", handler);
                        q.MenuItems.Add("Wrap Inside Behavior Node", handler);
                        q.MenuItems.Add("Wrap Inside Modifier Generator Node...", handler);
                        q.MenuItems.Add("-");
                        q.MenuItems.Add("Add Modifier...", handler);
                        q.MenuItems.Add("-");
                        q.MenuItems.Add("Create Wild-Card Transition", handler);

                        // Auto-Rename is offered for a single state only when its direct child is
                        // a clip.
                        hkBaseNode baseNode = state.ChildNode.QuickDeref(0);
                        if( baseNode is hkClip )
                        {
                            q.MenuItems.Add("-");
                            q.MenuItems.Add("Auto-Rename", handler);
                        }

                        q.MenuItems.Add("-");
                        q.MenuItems.Add("Select Clip Within State (Root Only)", handler);
                        q.MenuItems.Add("Select Clips Within State (All)", handler);
                        q.MenuItems.Add("-");
                        AddCutCopyPasteDeleteMenuItems(q, handler);
                    }
                }
                // Saved so that the set-start, add-node and wrap handlers can reach the
                // right-clicked state after the menu closes. It is null for an empty-canvas click.
                // The mouse mode is reset before the menu is shown.
                contextMenuSelection = hit;
                mouseState = MouseStateEnum.None;
                q.Show(this, new Point(x, y));
            }
        }

        #endregion

        #region Context menu

        /// <summary>
        /// The shared handler for all text-dispatched items. It returns quietly if the sender is
        /// not a MenuItem or if its parent menu's Tag is not an editor.
        /// </summary>
        public static void OnContextMenuClick(Object sender, EventArgs e)
        {
            MenuItem mi = sender as MenuItem;
            if (mi == null)
            {
                return;
            }

            hkBehaviorEditor q = mi.Parent.Tag as hkBehaviorEditor;
            if (q == null)
            {
                return;
            }

            q.DoContextMenuClick(mi);
        }

        /// <summary>
        /// Every branch runs between BeginGroup and the final EndGroup with the same text, so one
        /// command undoes as one step. The only early return, in the modifier-generator wrap,
        /// closes the group itself. Text that matches no branch yields an empty group.
        /// </summary>
        public void DoContextMenuClick(MenuItem i)
        {
            hkUndoSystem.BeginGroup(i.Text);
            if (i.Text == "Cut")
            {
                hkCutCopyPaste.Cut();
            }
            else if (i.Text == "Copy")
            {
                hkCutCopyPaste.Copy();
            }
            else if (i.Text == "Paste")
            {
                hkCutCopyPaste.Paste();
            }
            else if (i.Text == "Paste Special...")
            {
                hkCutCopyPaste.PasteSpecial();
            }
            else if (i.Text == "Delete")
            {
                // Deletes the whole current selection, not just the right-clicked item. After
                // DoContextMenu, that is either the hit list or the multi-selection that was kept.
                hkDataStore.DeleteSelectedObjects(true);
            }
            else if (i.Text == "Auto-Rename")
            {
                // The form is disposed explicitly, because WinForms does not dispose a form shown
                // with ShowDialog when it closes.
                hkAutoRenameForm arForm = new hkAutoRenameForm();
                arForm.ShowDialog();
                arForm.Dispose();
            }
            else if (i.Text == "Create Wild-Card Transitions" || i.Text == "Create Wild-Card Transition")
            {
                // The new transitions replace the selection. SelectionChange is broadcast so that
                // listeners showing the selection can update.
                hkRefMaker<hkBaseNode> newTrans = this.CreateWildCardTransitions();
                hkDataStore.Selections.ClearRefs();
                for (int x = 0; x < newTrans.RefCount; x++)
                {
                    hkDataStore.Selections.AddRef(newTrans.GetRef(x));
                }
                hkMessagePump.Send(this, "SelectionChange", null, null, null);
            }
            else if (i.Text == "Select Clips Within States (Root Only)" ||
                     i.Text == "Select Clip Within State (Root Only)")
            {
                // Collects the clip that is the direct child of each selected state. Non-state
                // selections and states with no child or a non-clip child contribute nothing.
                List<hkBaseNode> clips = new List<hkBaseNode>();
                for (int x = 0; x < hkDataStore.Selections.RefCount; x++)
                {
                    hkState state = hkDataStore.Selections.QuickDeref(x) as hkState;

                    if (state != null)
                    {
                        hkClip clip = state.ChildNode.QuickDeref(0) as hkClip;
                        if (clip != null)
                        {
                            clips.Add(clip);
                        }
                    }
                }

                // With zero or several clips, the selection becomes their entry points, and is
                // empty for zero. With exactly one clip, SelectChildren is used instead. For
                // example, three selected states of which two hold clips give a count of 2, so the
                // selection is replaced by two references.
                if (clips.Count != 1)
                {
                    hkDataStore.Selections.ClearRefs();
                    for (int x = 0; x < clips.Count; x++)
                    {
                        hkClip c = clips[x] as hkClip;
                        hkDataStore.Selections.AddRef(c.RefEntryPoint);
                    }
                }
                else
                {
                    hkDataStore.Selection.SelectChildren(clips);
                }
                hkMessagePump.Send(this, "SelectionChange", null, null, null);
            }
            else if (i.Text == "Select Clips Within States (All)" ||
                     i.Text == "Select Clips Within State (All)")
            {
                // The deep search is left to whichever listener handles this message; nothing is
                // selected here.
                hkMessagePump.Send(this, "SelectAllClipsUnderSelectedStates", null, null, null);
            }
            else if (i.Text == "Add States with Clip Nodes...")
            {
                List<hkClip> list;
                DialogResult result;
                // The chooser turns the picked animations into clips in the current graph's file.
                // The dialog result is examined only after that call returns.
                this.CreateMultipleClips( this.m_currentBehaviorGraph.ParentFile.QuickDeref(0), out list, out result);
                
                if( result == DialogResult.OK)
                {
                    List<hkBaseNode> nodes = new List<hkBaseNode>();
                    if (list.Count == 0)
                    {
                        // An OK with no animations picked still creates one state, holding a
                        // freshly created clip. The 50 is passed to CreateObject as it stands.
                        hkState state = CreateStateNoMessages(downX, downY);
                        hkClip clip = hkDataStore.CreateObject(typeof(hkClip), state.ParentFile.QuickDeref(0), 50) as hkClip;
                        state.ChildNode.AddRef(clip.ParentNodes);
                        hkDataStore.SendObjectsAddedMessage(state, false);

                        nodes.Add(state);
                    }
                    else
                    {
                        for(int x=0; x<list.Count; x++)
                        {
                            // States are stacked 35 units apart below the click. The third clip (x
                            // = 2) lands at downY + 70.
                            hkState state = CreateStateNoMessages(downX, downY + x*35);
                            state.ChildNode.AddRef(list[x].ParentNodes);
                            hkDataStore.SendObjectsAddedMessage(state, false);

                            // Renaming happens only when both config keys exist and are true. A
                            // missing key counts as off.
                            if (hkDataStore.Config["AutoRenameForm.PersistentlyRenameUsingAnims"] != null &&
                                ((bool)hkDataStore.Config["AutoRenameForm.PersistentlyRenameUsingAnims"]) == true &&
                                hkDataStore.Config["AutoRenameForm.RenameStatesWithClipNodes"] != null &&
                                ((bool)hkDataStore.Config["AutoRenameForm.RenameStatesWithClipNodes"]) == true)
                            {
                                hkAutoRenameUtils.RenameStateOrClipUsingAnimName(state, true, false);
                                // Widths are refixed after each rename, since the new names can
                                // change the text length.
                                hkMessagePump.Send(null, "FixStateWidths", null, null, null);
                            }

                            nodes.Add(state);
                        }
                    }
                    // The selection is first reset to the current graph and then to the new states
                    // as its children, so only the new states end up selected.
                    hkDataStore.Selection.SelectExistingObjectOrParent(this.m_currentBehaviorGraph, true);
                    hkDataStore.Selection.SelectChildren(nodes);
                    hkMessagePump.Send(this, "SelectionChange", null, null, null);
                }
            }
            else if (i.Text == "Add State with Blend Node...")
            {
                List<hkClip> list;
                DialogResult result;
                this.CreateMultipleClips(this.m_currentBehaviorGraph.ParentFile.QuickDeref(0), out list, out result);

                if (result == DialogResult.OK)
                {
                    List<hkState> nodes = new List<hkState>();;
                    hkState state = null;
                    hkBlend blend = null;

                    // Create the state.
                    {
                        state = CreateStateNoMessages(downX, downY);
                        // Here the state is announced once, after the blend holds every clip. The
                        // single-node commands further down pass true and send no added message
                        // themselves.
                        blend = hkDataStore.AddNewNodeToState(state, hkClassEnum.Blend, false) as hkBlend;
                        for (int x = 0; x < list.Count; x++)
                        {                            
                            // Each chosen clip becomes one blend input. An empty list leaves the
                            // blend with no inputs.
                            blend.AddNodeToBlend( list[x] );
                        }

                        hkDataStore.SendObjectsAddedMessage(state, false);
                    }

                    // Select children.
                    hkDataStore.Selection.SelectExistingObjectOrParent(this.m_currentBehaviorGraph, true);
                    hkDataStore.Selection.SelectChild(state);
                    hkMessagePump.Send(this, "SelectionChange", null, null, null);
                }
            }
            else if (i.Text == "Add State with Behavior Node...")
            {
                List<hkClip> list;
                DialogResult result;
                this.CreateMultipleClips(this.m_currentBehaviorGraph.ParentFile.QuickDeref(0), out list, out result);

                if (result == DialogResult.OK)
                {                    
                    hkBehaviorGraph newBehavior = null;
                    hkState parentState = null;

                    // Create the state.
                    {
                        parentState = CreateStateNoMessages(downX, downY);
                        newBehavior = hkDataStore.AddNewNodeToState(parentState, hkClassEnum.BehaviorGraph, false) as hkBehaviorGraph;
                        for (int x = 0; x < list.Count; x++)
                        {
                            // Inner states sit in the new graph's own space at x 75 and y 75 + 35
                            // per clip. For example, the second clip is placed at (75, 110).
                            hkState state = hkDataStore.CreateState(newBehavior, 75f, 75 + x * 35, false);
                            state.ChildNode.AddRef(list[x].ParentNodes);

                            if (hkDataStore.Config["AutoRenameForm.PersistentlyRenameUsingAnims"] != null &&
                                ((bool)hkDataStore.Config["AutoRenameForm.PersistentlyRenameUsingAnims"]) == true &&
                                hkDataStore.Config["AutoRenameForm.RenameStatesWithClipNodes"] != null &&
                                ((bool)hkDataStore.Config["AutoRenameForm.RenameStatesWithClipNodes"]) == true)
                            {
                                hkAutoRenameUtils.RenameStateOrClipUsingAnimName(state, true, false);
                            }
                        }
                        // FixStateWidths is sent once with the new graph as an argument, after all
                        // inner states exist. The clip-node path above sends it with null after
                        // each renamed state.
                        hkMessagePump.Send(null, "FixStateWidths", newBehavior, null, null);
                        hkDataStore.SendObjectsAddedMessage(parentState, false);
                    }

                    // Select children.
                    hkDataStore.Selection.SelectExistingObjectOrParent(this.m_currentBehaviorGraph, true);
                    hkDataStore.Selection.SelectChild(parentState);
                    hkMessagePump.Send(this, "SelectionChange", null, null, null);
                }
            }
            else if (i.Text == "Add State with Other Node...")
            {
                // Get node
                hkRefFile parentFile = this.CurrentBehaviorGraph.ParentFile.QuickDeref(0);
                // The picker lists generator items from the current file, sorted. Items found by
                // GetCircularDependencies for the current graph are put in IgnoreList.
                hkSelectObjectsForm picker = new hkSelectObjectsForm("Select Node", false, false, true, hkClassEnum.Clip, parentFile);
                List<hkIRefFileItem> childList = parentFile.LooselyEnumItems(typeof(hkIGeneratorCLI), "", 1, -1);
                childList.Sort(new hkIRefFileItemComparer());
                hkSelectObjectsForm.AppendList(picker.TargetList, childList);
                picker.IgnoreList = hkSelectObjectsForm.GetCircularDependencies(this.CurrentBehaviorGraph, picker.TargetList);

                // A state is created only on OK with at least one pick, and only if the first pick
                // is owned by a base node. Otherwise nothing changes.
                if (picker.ShowDialog() == DialogResult.OK && 
                    picker.NewSelectionTargets.Count > 0 &&                         
                    picker.NewSelectionTargets[0] != null && 
                    picker.NewSelectionTargets[0].OwnerObj is hkBaseNode )
                {
                    hkState state = CreateStateNoMessages(downX, downY);

                    state.ChildNode.AddRef( picker.NewSelectionTargets[0] );
                    hkDataStore.SendObjectsAddedMessage(state, false);

                    // Select children.
                    hkDataStore.Selection.SelectExistingObjectOrParent(this.m_currentBehaviorGraph, true);
                    hkDataStore.Selection.SelectChild(state);
                    hkMessagePump.Send(this, "SelectionChange", null, null, null);
                }
                picker.Dispose();
            }
            else if (i.Text == "Add State with Modifier Generator Node")
            {
                hkState state = CreateStateNoMessages(downX, downY);
                hkDataStore.AddNewNodeToState(state, hkClassEnum.ModifierGenerator, false);
                hkDataStore.SendObjectsAddedMessage(state, false);

                // Select children.
                hkDataStore.Selection.SelectExistingObjectOrParent(this.m_currentBehaviorGraph, true);
                hkDataStore.Selection.SelectChild(state);
                hkMessagePump.Send(this, "SelectionChange", null, null, null);
            }
            else if (i.Text == "Add Empty State")
            {
                hkState state = CreateStateNoMessages(downX, downY);
                hkDataStore.SendObjectsAddedMessage(state, false);

                // Select children.
                hkDataStore.Selection.SelectExistingObjectOrParent(this.m_currentBehaviorGraph, true);
                hkDataStore.Selection.SelectChild(state);
                hkMessagePump.Send(this, "SelectionChange", null, null, null);
            }
            else if (i.Text == "Set as Default Start State")
            {
                // contextMenuSelection[0] is the right-clicked state. StartState is cleared before
                // the add so it holds exactly one reference, and Invalidate repaints the editor.
                if (CurrentBehaviorGraph != null)
                {
                    hkState newStartState = contextMenuSelection[0] as hkState;
                    CurrentBehaviorGraph.StartState.ClearRefs();
                    CurrentBehaviorGraph.StartState.AddRef(newStartState.RefEntryPoint);
                    Invalidate();
                }
            }
            else if (i.Text == "Add Clip Node")
            {
                // The single-node additions act on the right-clicked state from
                // contextMenuSelection and pass true. Unlike the batch creators above, they send
                // no added message here.
                hkState state = contextMenuSelection[0] as hkState;
                hkDataStore.AddNewNodeToState(state, hkClassEnum.Clip, true);
            }
            else if (i.Text == "Add Blend Node")
            {
                hkState state = contextMenuSelection[0] as hkState;
                hkDataStore.AddNewNodeToState(state, hkClassEnum.Blend, true);
            }
            else if (i.Text == "Add Behavior Node")
            {
                hkState state = contextMenuSelection[0] as hkState;
                hkDataStore.AddNewNodeToState(state, hkClassEnum.BehaviorGraph, true);
            }
            else if (i.Text == "Add Other Node")
            {
                hkState state = contextMenuSelection[0] as hkState;
                hkDataStore.AddNewNodeToState(state, hkClassEnum.Generator, true);
            }
            else if (i.Text == "Add Modifier Generator Node")
            {
                hkState state = contextMenuSelection[0] as hkState;                               
                hkDataStore.AddNewNodeToState(state, hkClassEnum.ModifierGenerator, true);
            }
            else if (i.Text == "Wrap Inside Blend Node")
            {
                hkState state = contextMenuSelection[0] as hkState;
                // Wrapping acts only on the right-clicked state, even if more states are selected.
                hkDataStore.WrapInsideNewNode(state, hkClassEnum.Blend, true);
            }
            else if (i.Text == "Wrap Inside Behavior Node")
            {
                hkState state = contextMenuSelection[0] as hkState;
                hkDataStore.WrapInsideNewNode(state, hkClassEnum.BehaviorGraph, true);
            }
            else if (i.Text == "Move into New Blend")
            {
                // The move commands do nothing unless the selection contains a state. A new
                // container state is created at the click point, and the selection is moved into
                // its new child.
                if (hkDataStore.SelectionContainsState())
                {
                    hkState newState = CreateStateNoMessages(downX, downY);
                    hkBlend newBlend = hkDataStore.AddNewNodeToState(newState, hkClassEnum.Blend, false) as hkBlend;
                    AddSelectionToBlend(newBlend);
                    hkDataStore.SendObjectsAddedMessage(newState, true);
                }
            }
            else if (i.Text == "Move into New Behavior")
            {
                if (hkDataStore.SelectionContainsState())
                {
                    hkState newState = CreateStateNoMessages(downX, downY);
                    hkBehaviorGraph newBehavior = hkDataStore.AddNewNodeToState(newState, hkClassEnum.BehaviorGraph, false) as hkBehaviorGraph;
                    AddSelectionToBehavior(newBehavior);
                    hkDataStore.SendObjectsAddedMessage(newState, true);

                    // Zooms so that the moved items inside the new behavior are in view.
                    ZoomExtentsAll(newBehavior);
                }
            }
            else if (i.Text == "Move into Parent Behavior")
            {
                if (hkDataStore.SelectionContainsState())
                {
                    // The search starts at the current graph's parent node and looks for an
                    // enclosing behavior graph. If FindParent yields none, nothing is moved.
                    hkBehaviorGraph newBehavior = FindParent(this.CurrentBehaviorGraph.ParentNodes.QuickDeref(0), hkClassEnum.BehaviorGraph, true) as hkBehaviorGraph;
                    if (newBehavior != null)
                    {
                        AddSelectionToBehavior(newBehavior);
                        ZoomExtentsAll(newBehavior);
                    }
                }
            }
            else if (i.Text == "Wrap Inside Modifier Generator Node...")
            {
                {
                    // Takes the first selected item rather than contextMenuSelection. If it is not
                    // a state, the outer group is closed here, because the return skips the final
                    // EndGroup.
                    hkState state = hkDataStore.Selections.QuickDeref(0) as hkState;
                    
                    if (state == null)
                    {
                        hkUndoSystem.EndGroup(i.Text);
                        return;                     
                    }

                    // Opens an inner undo group nested inside the outer one opened on entry.
                    hkUndoSystem.BeginGroup("Wrap Inside Modifier Generator Node");

                    hkIRefBase baseNode = hkSelectObjectsForm.PickSingleChild("Modifier Generator", state, "Modifier", null, hkClassEnum.Modifier, typeof(hkCustomModifier), false);
                    // The wrap happens only after a modifier is picked, so a cancelled picker
                    // leaves the state unchanged.
                    if (baseNode != null)
                    {
                        hkModifierGenerator gen = (hkModifierGenerator)hkDataStore.WrapInsideNewNode(state, hkClassEnum.ModifierGenerator, true);
                        gen.ChildModifier.AddRef(baseNode);
                    }
                    hkUndoSystem.EndGroup("Wrap Inside Modifier Generator Node");
                }
            }
            else if (i.Text == "Add Modifier...")
            {
                // As with the wrap above, the target is the first selected item, and nothing
                // happens unless it is a state.
                hkState state = hkDataStore.Selections.QuickDeref(0) as hkState;
                if (state != null)
                {
                    hkIRefBase baseNode = hkSelectObjectsForm.PickSingleChild("State", state, "Modifier", null, hkClassEnum.Modifier, typeof(hkCustomModifier), false);
                    if (baseNode != null)
                    {
                        // The picked reference's owner is cast to hkCustomModifier before it is
                        // added to the state.
                        hkDataStore.AddModifierToState(state, baseNode.OwnerObj as hkCustomModifier);
                    }
                }
            }

            hkUndoSystem.EndGroup(i.Text);
        }

        /// <summary>
        /// Handles one entry of the multi-transition Delete submenu. The selection is narrowed to
        /// just the tagged transition, so DeleteSelectedObjects removes only that one, in its own
        /// undo group.
        /// </summary>
        void OnMultiTransDeleteItemClick(object sender, EventArgs e)
        {
            MenuItem m = sender as MenuItem;
            hkTransition t = m.Tag as hkTransition;
            hkUndoSystem.BeginGroup("Delete Transition From Multi Transition");

            hkDataStore.Selections.ClearRefs();
            hkDataStore.Selections.AddRef(t.RefEntryPoint);
            hkDataStore.DeleteSelectedObjects(true);

            hkUndoSystem.EndGroup("Delete Transition From Multi Transition");
        }

        #endregion
        #region Active Items

        /// <summary>
        /// Shows the animation chooser modally and returns its result through dialogResult. It then
        /// asks the dialog to fill clips for parentFile, whatever the result; callers act only on
        /// OK.
        /// </summary>
        public void CreateMultipleClips(hkRefFile parentFile, out List<hkClip> clips, out DialogResult dialogResult )
        {
            clips = new List<hkClip>();
            hkChooseAnimationForm dialog = new hkChooseAnimationForm("", true);
            dialogResult = dialog.ShowDialog();

            dialog.CreateMultipleClips(parentFile, clips);
            dialog.Dispose();
        }

        /// <summary>
        /// The three lists are parallel: index x of each describes the same behavior. A non-null
        /// state wins; otherwise the transition at that index is stored. The state and transition
        /// lists must be at least as long as the behaviors list. Entries for behaviors not listed
        /// are kept.
        /// </summary>
        private void UpdateActiveItems(
            List<hkBehaviorGraph> activeBehaviorsChanged,
            List<hkState> activeStatesChanged,
            List<hkTransition> activeTransitionsChanged)
        {
            for (int x = 0; x < activeBehaviorsChanged.Count; x++)
            {
                hkBehaviorGraph behavior = activeBehaviorsChanged[x];
                hkState state = activeStatesChanged[x];

                if (state != null)
                {
                    m_allActiveItems[behavior] = state;
                }
                else
                {
                    hkTransition transition = activeTransitionsChanged[x];
                    m_allActiveItems[behavior] = transition;
                }
            }
        }

		/// <summary>
		/// Empties the map and the cached pair, then erases the old highlight if one was cached.
		/// Because m_activeState and m_activeTransition are already null, no new highlight is
		/// drawn.
		/// </summary>
		public void ClearActiveItems()
		{
            m_allActiveItems.Clear();

			hkState state = m_activeState;
			hkTransition transition = m_activeTransition;

            m_activeState = null;
			m_activeTransition = null;

			if( state!=null || transition!=null )
			{
				this.DrawActiveStateOrTransition(null, state, transition);
			}
		}

        /// <summary>
        /// Call this when the active state or transition changes.
        /// </summary>
        public void RebuildActiveItems()
        {
            // Rebuilds the map from scratch from every behavior graph item in the data store. The
            // cached pair is dropped without redrawing.
            m_activeState = null;
            m_activeTransition = null;
            m_allActiveItems.Clear();

            List<hkIRefFileItem> newBehaviorList = hkDataStore.Behaviors.EnumItems(-1, typeof(hkBehaviorGraph), "", 1, -1);

             hkBehaviorGraph behavior;
             foreach (hkIRefFileItem behaviorItem in newBehaviorList)
            {
                behavior = behaviorItem as hkBehaviorGraph;

                // Each graph's playing index is range-checked against the list it is used with
                // before being stored. An index of -1 or one past the end leaves that graph
                // without an entry.
                if (behavior.IsInTransitionCLI == true)
                {
                    int activeTransit = behavior.GetActiveTransitionIdx();
                    if (activeTransit > -1 && activeTransit < behavior.Transitions.RefCount)
                    {
                        m_allActiveItems[behavior] = behavior.Transitions.Deref(activeTransit);
                    }
                }
                else if (behavior.ActiveStateIdxCLI != -1)
                {
                    int animIdx = behavior.GetActiveStateIdx();
                    if (animIdx != -1 && animIdx < behavior.States.RefCount)
                    {
                        m_allActiveItems[behavior] = behavior.States.Deref(animIdx);
                    }
                }
            }
        }
        #endregion
        #region Recompute Activestate Hilite

        /// <summary>
        /// Forgets the cached pair without drawing. The next RecomputeActiveStateHilite then treats
        /// any mapped item as new and has nothing to erase.
        /// </summary>
        private void InvalidateActiveStateHilite()
        {
            m_activeState = null;
            m_activeTransition = null;
        }

        /// <summary>
        /// Syncs the cached highlight with the map entry for the shown graph. It returns early when
        /// no graph is shown, during the zoom effect, or when ValidCLI is false.
        /// </summary>
        private void RecomputeActiveStateHilite()
        {
            hkBehaviorGraph behavior = this.CurrentBehaviorGraph;
            if (behavior == null)
            {
                return;
            }

            if (m_doingZoomEffect == true)
            {
                return;
            }

            if (!behavior.ValidCLI)
            {
                return;
            }

            hkState oldState = m_activeState;
            hkTransition oldTransition = m_activeTransition;
            bool changed = false;

            // A state or transition that differs by reference from the cached one replaces the
            // cache, clearing the other kind. In any other case, if something was cached, a redraw
            // still happens, which repaints the cached item in place.
            hkBaseNode item = m_allActiveItems[behavior] as hkBaseNode;
            if (item is hkState && !object.ReferenceEquals(item, m_activeState))
            {
                changed = true;
                m_activeState = item as hkState;
                m_activeTransition = null;
            }
            else if (item is hkTransition && !object.ReferenceEquals(item, m_activeTransition))
            {
                changed = true;
                m_activeTransition = item as hkTransition;
                m_activeState = null;
            }
            else if (oldState != null || oldTransition != null)
            {
                changed = true;
            }

            if (changed)
            {
                this.DrawActiveStateOrTransition(null, oldState, oldTransition);
            }
        }

        /// <summary>
        /// Returns the screen-pixel box to erase, padded by 7 pixels on each side. For example, a
        /// state at screen (100, 50) of size 80x30 gives (93, 43, 94, 44).
        /// </summary>
        private Rectangle ComputeActiveStateOrTransitionBounds(hkState state, hkTransition transition)
        {
            if (state != null)
            {
                float x = state.X;
                float y = state.Y;
                float w = state.W;
                float h = state.H;

                Internal2Screen(ref x, ref y, ref w, ref h);

                return new Rectangle((int)x - 7, (int)y - 7, (int)w + 14, (int)h + 14);
            }
            else if (transition != null)
            {
                hkState from = transition.StateFrom.QuickDeref(0);
                hkState to = transition.StateTo.QuickDeref(0);

                // Early-out, in case the state is being deleted.
                if (from == null && to == null)
                {
                    // A 1x1 box at the origin is used when neither end state remains.
                    return new Rectangle(0, 0, 1, 1);
                }

                RectangleF transRect;
                if (from != null)
                {
                    transRect = new RectangleF(from.X, from.Y, from.W, from.H);
                }
                else
                {
                    // Without a from-state, a zero-size point 30 left of and 25 above the target
                    // stands in for the source. For a target at (200, 100, 80, 30), the point is
                    // (170, 75) and the union is (170, 75, 110, 55).
                    transRect = new RectangleF(to.X - 30, to.Y - 25, 0, 0);
                }

                RectangleF newStateRect = new RectangleF(to.X, to.Y, to.W, to.H);
                RectangleF totalRect = RectangleF.Union(transRect, newStateRect);

                float x = totalRect.Left;
                float y = totalRect.Top;
                float w = totalRect.Width;
                float h = totalRect.Height;

                Internal2Screen(ref x, ref y, ref w, ref h);

                return new Rectangle((int)x - 7, (int)y - 7, (int)w + 14, (int)h + 14);
            }
            return new Rectangle(0, 0, 1, 1);
        }

        /// <summary>
        /// Erases the old highlight and draws the current one. A null gr means this call creates
        /// its own Graphics and disposes it. Nothing is done before m_buffer exists.
        /// </summary>
        private void DrawActiveStateOrTransition(Graphics gr, hkState oldState, hkTransition oldTransition)
        {
            if ( m_buffer == null )
			{
				return;
			}
            bool needsDispose = false;
            if (gr == null)
            {
                gr = this.CreateGraphics();
                needsDispose = true;
            }
            gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            Rectangle rect = ComputeActiveStateOrTransitionBounds(oldState, oldTransition);
            // Source and destination are the same rectangle, so the buffered pixels are copied
            // back 1:1 over the old highlight.
            gr.DrawImage(m_buffer, rect, rect, GraphicsUnit.Pixel);

            // The old transition is drawn again, in its normal form, over the restored pixels.
            this.DrawTransition(gr, oldTransition, false, false, false, -1);

            gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

            // Set the clip to not extend into state menu; otherwise we get a ghosting behind the state menu.
            Rectangle clipRect = new Rectangle(0, 42, this.Width, this.Height - 42);
            // The top 42 pixels are excluded so the highlight does not paint behind the state
            // menu.
            Region clipRegion = new Region(clipRect);
            gr.Clip = clipRegion;
            clipRegion.Dispose();

            // Now draw the new
            if (m_activeState != null)
            {
                this.DrawState(gr, m_activeState, false, true, false, false, false, -1);
            }
            else if (m_activeTransition != null)
            {
                this.DrawTransition(gr, m_activeTransition, false, true, false, -1);
            }
            if (needsDispose)
            {
                gr.Dispose();
            }
        }

        #endregion

        /// <summary>
        /// These colour properties return their m_ fields unchanged. None of the fields is assigned
        /// in this file.
        /// </summary>
        public Color DropShadowColor 
        { 
            get 
            { 
                return m_dropShadowColor; 
            }
        }

        public Color BackgroundColor 
        { 
            get 
            { 
                return m_backgroundColor; 
            } 
        }
        
        public Color LineColor 
        { 
            get 
            { 
                return m_lineColor; 
            }
        }

        public Color TriangleColor
        {
            get 
            { 
                return m_triangleColor; 
            }
        }

        public Color StateTextColor
        {
            get 
            { 
                return m_stateTextColor; 
            }
        }

        public Color TransitionTextColor
        {
            get 
            { 
                return m_transitionTextColor; 
            }
        }
        
        public Color StateOutlineColor 
        { 
            get 
            { 
                return m_stateOutlineColor; 
            }
        }

        public Color HiliteColor 
        { 
            get 
            { 
                return m_hiliteColor; 
            }
        }
        
        public Color SecondaryHiliteColor 
        { 
            get 
            { 
                return m_secondaryHiliteColor; 
            }
        }

        public Color HiliteDimColor 
        { 
            get 
            { 
                return m_hiliteDimColor; 
            }
        }

        public Color NowPlayingColor 
        { 
            get 
            { 
                return m_nowPlayingColor; 
            }
        }

        public Color BlendColor 
        { 
            get 
            { 
                return m_blendColor; 
            }
        }
        
        public Color BehaviorColor
        {
            get 
            { 
                return m_behaviorColor; 
            }
        }
        
        public Color ClipColor 
        { 
            get 
            { 
                return m_clipColor; 
            }
        }

        public Color AddBlendColor 
        { 
            get 
            { 
                return m_addBlendColor; 
            }
        }

        public Color EmptyNodeColor 
        { 
            get 
            { 
                return m_emptyNodeColor; 
            }
        }

		public Color WhiteStripColor 
		{ 
			get 
			{ 
				return m_whiteStripColor; 
			}
		}

		public Color MenuColor 
		{ 
			get 
			{ 
				return m_menuColor; 
			}
		}

		public Color MissingCLIColor 
		{ 
			get 
			{ 
				return m_missingCLIColor; 
			}
		}
		
		public Color TitleColor
		{
			get 
			{ 
				return m_titleColor; 
			}
		}

        public Color CustomGeneratorColor
        {
            get
            {
                return m_customGeneratorColor;
            }
        }

        public Color ModifierGeneratorColor
        {
            get
            {
                return m_modifierGeneratorColor;
            }
        }

        public Color BehaviorFileReferenceColor
        {
            get
            {
                return m_behaviorFileReferenceColor;
            }
        }


        /// <summary>
        /// True when there is nothing to draw on or from: no current behavior graph, or no
        /// m_buffer.
        /// </summary>
        protected bool NoGraph()
        {
            return (CurrentBehaviorGraph == null) || (m_buffer == null);
        }


    }
}
