/*
 * Turns mouse releases and double clicks in the graph view into edits of the current behavior
 * graph. OnMouseUp branches on the mouseState field, which earlier mouse handlers set. A click
 * replaces the selection or asks for an event. A lasso merges hit objects into the global
 * selection according to the modifier keys. Dragging a transition end rewires it to the state
 * under the cursor. The create gesture discards the temporary transition and calls
 * CreateTransitions. CreateTransitions, ConnectAll and CreateWildCardTransitions build each
 * transition the same way: pick or auto-create an event, flag parallel transitions as multiple,
 * link states and graph, and attach a blending effect with m_defaultTransitionDuration.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Timers;

namespace LanroRen
{
	public partial class hkBehaviorEditor : UserControl, hkIRefMessage, hkIMessageListeningDistance
	{
		// Mouse Event Handlers (public methods)

		protected override void OnMouseUp(MouseEventArgs e)
		{
			// Returning here skips the state reset and the undo collection end at the bottom of
			// the method.
			if ( NoGraph() ) // force user to manually open a behavior file before clicking in the window
				return;
			StopAntsTimer();

			// A right-button release while still in Premove, meaning no drag has started, opens
			// the context menu at the press point and returns at once. The mouseState reset at the
			// end of the method is skipped.
			if ( this.mouseState == MouseStateEnum.Premove && this.buttons == (int)MouseButtons.Right ) // right mouse click goes to context menu
			{
				DoContextMenu(downXi, downYi);
                return;
			}

			// These blocks are separate ifs, not else-ifs, so a state that the move handler leaves
			// behind is handled by the checks below in the same release.
			if ( mouseState == MouseStateEnum.Premove )
				DoOnMouseMove(e, true);

			// A Drag counts as a click only when the release is exactly at the press pixel.
			// ModifierKeys is compared by equality, so only Control alone or Alt alone blocks it;
			// Control with Shift still passes.
			if ( mouseState == MouseStateEnum.Drag )
			{
				// mouse click selection on a node or transition

				if ( (e.X == downXi) && (e.Y == downYi) &&
					(ModifierKeys != Keys.Control) && (ModifierKeys != Keys.Alt) )
				{
					// clear selection and set to whatever was clicked on
					List<hkBaseNode> HitObjs = HitTestPoint(e.X, e.Y);
					// Shift-click asks for an event for one hit object and leaves the selection
					// unchanged. With zero hits or several hits nothing happens.
					if ( ModifierKeys == Keys.Shift )
					{
						if ( HitObjs != null && HitObjs.Count == 1 && HitObjs[0] != null )
						{
							hkMessagePump.Send(this, "EventRequest", HitObjs[0], null, null); // select an event or an event reference
						}
					}
					else if ( HitObjs != null && HitObjs.Count > 0 )
					{
						// Only the first hit is inspected. The cast yields null for states, so a
						// state hit goes to the replace branch.
						hkTransition transition = HitObjs[0] as hkTransition;
						// A lone hit on a transition flagged Multiple opens a menu to pick one of
						// the parallel transitions instead of selecting it.
						if ( transition != null && HitObjs.Count == 1 && transition.Multiple )
							MultiTransContextMenu(HitObjs[0] as hkTransition, false, false); // select from a set of multiple transitions
						else
							LocalToGlobalSelectionReplace(HitObjs);
					}
				}

				// This test runs whether or not the release was a click. It needs exactly Control
				// and Alt together.
				if ( ModifierKeys == (Keys.Control | Keys.Alt) )
				{
					DragAndDropSelectionIntoBehaviorOrBlend();
				}
			}

			if ( mouseState == MouseStateEnum.DragT1 || mouseState == MouseStateEnum.DragT2 )
			{
				// The hit test uses the last tracked position currXi/currYi, not e, and only the
				// first hit decides whether a state was hit. DragT1 moves the source end; DragT2
				// moves the destination end.
				List<hkBaseNode> HitObjs = HitTestPoint(currXi, currYi);
				if ( HitObjs != null && HitObjs[0].ClassType == hkClassEnum.State )
				{
					// change the endpoint of an existing transition

					hkTransition transition    = draggingTrans;
					hkState      oldFromState  = transition.StateFrom.QuickDeref(0);
					hkState      oldToState    = transition.StateTo.QuickDeref(0);
					hkState      newState      = HitObjs[0] as hkState;
					hkState      transFromState = transition.StateFrom.QuickDeref(0);
					hkState      transToState   = transition.StateTo.QuickDeref(0);

					// For a Multiple transition, every transition with the same from/to pair is
					// gathered before any end is rewired, so all of them move together; the list
					// includes the dragged one. Example: three parallel A→B transitions and a tail
					// dropped on C become three C→B transitions.
					List<hkTransition> MultTrans = null;
					if ( transition.Multiple )
						MultTrans = MultiTransitionList(oldFromState, oldToState);

					// The drop is ignored unless the target state reports ValidCLI. The ghost is
					// still erased below.
					if ( newState.ValidCLI )
					{
						if ( mouseState == MouseStateEnum.DragT1 )
						{
							if ( transition.Multiple ) // Modify the hit point and all other multiple transition points
							{
								foreach ( hkTransition t in MultTrans )
								{
									// ClearRefs comes before AddRef so the end refers to a single
									// state; AddRef links the transition into the new state's
									// outgoing list.
									t.StateFrom.ClearRefs();
									t.StateFrom.AddRef( newState.TransitionsOut );
								}
							}
							else // Modify just the one transition
							{
								transition.StateFrom.ClearRefs();
								transition.StateFrom.AddRef( newState.TransitionsOut );
							}
						}
						else if ( mouseState == MouseStateEnum.DragT2 )
						{
							if ( transition.Multiple ) // Modify the hit point and all other multiple transition points
							{
								foreach ( hkTransition t in MultTrans )
								{
									// Same pattern for the head: the old destination is cleared
									// and the transition joins the new state's incoming list.
									t.StateTo.ClearRefs();
									t.StateTo.AddRef( newState.TransitionsIn );
								}
							}
							else // Modify just the one transition
							{
								transition.StateTo.ClearRefs();
								transition.StateTo.AddRef( newState.TransitionsIn );
							}
						}

						hkMessagePump.Send(this, "SelectionChange", null, null, null);
					}
				}
				// Runs whether or not a state was hit, so a drop on empty space also erases the
				// dragged preview.
				Invalidate();	// render to erase the ghosts
			}

			// The lasso rectangle spans from the press point to the last tracked move point.
			if ( mouseState == MouseStateEnum.Lasso )
			{
				// commit a selection to the hkDataStore

				List<hkBaseNode> HitObjs = HitTestRegion(downXi, downYi, currXi, currYi);
				// Modifiers are matched exactly. Control xors, Shift+Alt subtracts and Shift adds;
				// any other combination, such as Control+Shift, falls through to replace.
				if ( ModifierKeys == Keys.Control )
				{
					LocalToGlobalSelectionXor(HitObjs); // xor
				}
				else if ( ModifierKeys == (Keys.Shift | Keys.Alt) )
				{
					LocalToGlobalSelectionSubtract(HitObjs); // subtract
				}
				else if ( ModifierKeys == Keys.Shift )
				{
					LocalToGlobalSelectionAdd(HitObjs);	// add
				}
				else
				{
					// A plain lasso over nothing selects the current behavior graph itself instead
					// of leaving the selection empty.
					if ( HitObjs == null )
					{
						hkDataStore.Selection.SelectExistingObjectOrParent(CurrentBehaviorGraph, true); // null selection goes to be CurrentBehaviorGraph
						hkMessagePump.Send(this, "SelectionChange", null, null, null);
						Invalidate();
					}
					else
						LocalToGlobalSelectionReplace(HitObjs); // replace
				}
			}

			// tempTrans is the rubber-band transition drawn during the drag. Its source state is
			// read here, before its refs are cleared.
			if ( mouseState == MouseStateEnum.CreateT )
			{
				// create a state transition using existing states

				hkState fromState = tempTrans.StateFrom.Deref(0);

				// Undo is disabled around the clearing so that removing the temporary transition
				// is not recorded as a user edit.
				hkUndoSystem.Disable();

				List<hkIRefBase> toClear = new List<hkIRefBase>();
				// EnumAllRefs collects every ref held by tempTrans; clearing all of them unlinks
				// it from its states and the graph.
				hkRefUtils.EnumAllRefs(tempTrans, toClear, null);
				foreach ( hkIRefBase a in toClear )
					a.ClearRefs(); // this will destroy temporary transition
				tempTrans = null;

				hkUndoSystem.Enable();

				List<hkBaseNode> HitObjs = HitTestPoint(currXi, currYi);
				if ( HitObjs != null && HitObjs[0].ClassType == hkClassEnum.State )
				{
					hkState toState = HitObjs[0] as hkState;

					// Dropping back on the source state makes a self transition only if the
					// release is more than 10 left of the press. Example: press at x=200, release
					// at 185 creates a loop, while a release at 195 does not.
					if ( !Object.ReferenceEquals(fromState, toState) || currXi < downXi - 10 )
					{
						// Data change messages stay off while the transitions are built.
						// CreateOneTransition turns them on briefly for the event hookup and then
						// restores this setting.
						hkDataStore.DisableDataChangeMessages();
						CreateTransitions(fromState, toState);
						hkDataStore.EnableDataChangeMessages();
					}
				}

				Invalidate();
			}

			// Every path that reaches this point resets the gesture state and closes the undo
			// collection, including drops that made no edit.
			mouseState = MouseStateEnum.None;
			Cursor.Current = Cursors.Default;

			// end of undo group
			hkUndoSystem.EndCollecting();
		}

		protected override void OnMouseDoubleClick(MouseEventArgs e)
		{
			if ( NoGraph() ) // force user to manually open a behavior file before clicking in the window
				return;
			// Only acts when the press left the state at Premove, that is, no drag was started.
			if ( mouseState == MouseStateEnum.Premove )
			{
				List<hkBaseNode> HitObjs = HitTestPoint(currXi, currYi);
				// Needs exactly one hit, and it must be a state; a state without a child, or with
				// a missing child ref, is skipped.
				if ( HitObjs != null && HitObjs.Count == 1 && HitObjs[0].ClassType == hkClassEnum.State )
				{
					{
						hkState hkState = HitObjs[0] as hkState;
						if ( hkState.ChildNode.RefCount > 0 && !hkState.ChildNode.RefMissing(0) )
						{
							// found records whether a branch below already made a selection. When
							// none did, the fallback at the end selects the child node itself,
							// unless Alt is held.
							bool found = false;

							// double clicking a state containing behaviorgraph
							if ( hkState.ChildNode.Deref(0).ClassType == hkClassEnum.BehaviorGraph && 
								ModifierKeys != Keys.Alt )
							{ 
								float x = hkState.X;
								float y = hkState.Y;
								float w = hkState.W;
								float h = hkState.H;
								// The state's internal rectangle is converted to screen space so
								// the zoom effect starts from where the state is drawn.
								Internal2Screen(ref x, ref y, ref w, ref h);
								ZoomInGraphAnimationEffect(hkState.ChildNode.Deref(0) as hkBehaviorGraph,
									x, y, w, h);

								// With Shift the child graph becomes the editor's current graph
								// and the active-state highlight is redrawn; without Shift it is
								// only selected.
								if ( ModifierKeys == Keys.Shift )
								{
									// double mode: zoom into child graph
									SetCurrentBehaviorGraph(hkState.ChildNode.Deref(0) as hkBehaviorGraph); // set this current graph as the behavior editor's default behavior graph
									InvalidateActiveStateHilite();
									DrawActiveStateOrTransition(null, null, null);
								}
								else
								{
									// single mode: select state child node's behaviorgraph
									hkDataStore.SelectSingleObject(this, hkState.ChildNode.Deref(0));
								}
								found = true;
							}
							else if ( hkState.ChildNode.Deref(0).ClassType == hkClassEnum.Blend )
							{
								// Without Shift, or with no first child node, found stays false
								// and the blend itself is selected by the fallback.
								hkBlend hBlend = hkState.ChildNode.QuickDeref(0) as hkBlend;
								if ( ModifierKeys == Keys.Shift && hBlend.ChildNodes.QuickDeref(0) != null ) // double mode: select first node
								{
									hkDataStore.SelectSingleObject(this, hBlend.ChildNodes.Deref(0));
									found = true;
								}
							}
							else if ( hkState.ChildNode.Deref(0).ClassType == hkClassEnum.BehaviorFileReference &&
								ModifierKeys == Keys.Shift && ModifierKeys != Keys.Alt ) // double mode: zoom into child graph
							{
								// Selects the graph of the referenced file only when that file's
								// first child item is a behavior graph; otherwise the fallback
								// selects the reference node.
								hkBehaviorFileReference behaviorFileReference = hkState.ChildNode.Deref(0) as hkBehaviorFileReference;
								if ( behaviorFileReference != null && behaviorFileReference.BehaviorFile.QuickDeref(0) != null )
								{
									hkRefFile hBehaviorFile = behaviorFileReference.BehaviorFile.QuickDeref(0);
									if ( (hBehaviorFile.ChildItems.QuickDeref(0) as hkBehaviorGraph) != null )
									{
										hkDataStore.SelectSingleObject(this, hBehaviorFile.ChildItems.QuickDeref(0) as hkBehaviorGraph);
										found = true;
									}
								}
							}
							else if ( hkState.ChildNode.Deref(0).ClassType == hkClassEnum.ModifierGenerator &&
								ModifierKeys == Keys.Shift && ModifierKeys != Keys.Alt ) // double mode: zoom into child graph
							{
								hkModifierGenerator hModGen = hkState.ChildNode.Deref(0) as hkModifierGenerator;
								if ( ! ( hModGen == null || hModGen.ChildModifier.QuickDeref(0) == null ) )
								{
									// The generator is selected first and its child modifier
									// second, so the child is selected with the generator as its
									// parent context.
									hkDataStore.QuickSelectSingle( hModGen );
									hkDataStore.SelectSingleObject( this, hModGen.ChildModifier.Deref(0) );
									found = true;
								}
							}

							// Alt suppresses any selection change from a double click on a state.
							if ( found == false && ModifierKeys != Keys.Alt )
							{
								hkDataStore.SelectSingleObject(this, hkState.ChildNode.Deref(0));
							}
						}
					}
				}
				else if ( HitObjs != null && HitObjs.Count == 1 && HitObjs[0].ClassType == hkClassEnum.Transition )
				{
					// double clicking on transition selects the transition's CustomTransitionEffect child
					hkTransition transition = HitObjs[0] as hkTransition;
					// Only Shift with an attached effect selects the effect; a plain double click
					// on a transition changes nothing.
					if ( ModifierKeys == Keys.Shift && 
						transition.TransitionEffect.QuickDeref(0) != null )
					{
						hkDataStore.SelectSingleObject(this, transition.TransitionEffect.Deref(0));
					}
				}

			}
			// Cleared on every path, including when the first click did not leave Premove.
			mouseState = MouseStateEnum.None;
		}

		// Virtual Key Presses 

		void DragAndDropSelectionIntoBehaviorOrBlend()
		{
			// Looks for unselected states whose internal rectangle contains the internal cursor
			// point currX/currY. Every matching state is handled, so overlapping matches each get
			// their own prompt.
			for ( int i = 0; i < CurrentBehaviorGraph.States.RefCount; i++ )
			{
				hkState state = CurrentBehaviorGraph.States.QuickDeref(i);

				if ( !hkDataStore.Selections.ContainsRef(state.RefEntryPoint) // state isn't selected
					&& currX <= state.X + state.W && currX >= state.X
					&& currY <= state.Y + state.H && currY >= state.Y ) // mouse is overtop
				{
					// A state's single child cannot be both a behavior graph and a blend, so at
					// most one of the two prompts appears per state.
					if ( state.ChildNode.QuickDeref(0) is hkBehaviorGraph )
					{
						hkBehaviorGraph dstBehavior = state.ChildNode.QuickDeref(0) as hkBehaviorGraph;

						DialogResult response =
							MessageBox.Show("Move the selected items into this behavior?",
							"Behavior Reorganization",
							MessageBoxButtons.YesNo, MessageBoxIcon.Question);

						if ( response == DialogResult.Yes)
						{
							AddSelectionToBehavior(dstBehavior);
							// After the move, the state is refreshed, the selection falls back to
							// the current graph, and the view zooms to fit the destination graph.
							hkMessagePump.Send(null, "FrameworkDataChange", state, "StateCLI", -1); // Ensure the state gets refreshed, since it might have new nested states
							hkDataStore.Selection.SelectExistingObjectOrParent(CurrentBehaviorGraph, true);
							ZoomExtentsAll(dstBehavior); // zoom all in new behavior
						}
					}

					if ( state.ChildNode.QuickDeref(0) is hkBlend )
					{
						hkBlend dstBlend = state.ChildNode.QuickDeref(0) as hkBlend;

						DialogResult response =
							MessageBox.Show("Move the nodes from the selected states into this blend?",
							"Behavior Reorganization",
							MessageBoxButtons.YesNo, MessageBoxIcon.Question);

						if ( response == DialogResult.Yes)
						{
							// Unlike the behavior case, the view is not re-zoomed after nodes move
							// into the blend.
							AddSelectionToBlend(dstBlend);
							hkMessagePump.Send(null, "FrameworkDataChange", state, "StateCLI", -1); // Ensure the state gets refreshed, since it might have new nested states
							hkDataStore.Selection.SelectExistingObjectOrParent(CurrentBehaviorGraph, true);
						}
					}
				}
			}
		}


		/// <summary>
		/// Differs from CreateState only in passing false as the last argument to
		/// hkDataStore.CreateState.
		/// </summary>
		hkState CreateStateNoMessages(float x, float y)
		{
			hkState hState = hkDataStore.CreateState(CurrentBehaviorGraph, x, y, false );
			return hState;
		}

		hkState CreateState(float x, float y)
		{
			hkState hState = hkDataStore.CreateState(CurrentBehaviorGraph, x, y, true );
			return hState;
		}

		private bool TransitionAlreadyExists(hkState fromState, hkState toState)
		{
			// Scans every transition in the current graph and reports true on the first one whose
			// from and to ends match by ==.
			for (int i = 0; i < CurrentBehaviorGraph.Transitions.RefCount; i++ )
				if (CurrentBehaviorGraph.Transitions.Deref(i).StateFrom.QuickDeref(0) == fromState &&
					CurrentBehaviorGraph.Transitions.Deref(i).StateTo.QuickDeref(0) == toState)
					return true;
			return false;
		}

		private List<hkTransition> MultiTransitionList(hkState fromState, hkState toState)
		{
			List<hkTransition> transitions = new List<hkTransition>();

			// Collects, in graph order, every transition with the given pair; the list is empty,
			// not null, when none match.
			for (int i = 0; i < CurrentBehaviorGraph.Transitions.RefCount; i++)
				if ( CurrentBehaviorGraph.Transitions.Deref(i).StateFrom.QuickDeref(0) == fromState &&
					CurrentBehaviorGraph.Transitions.Deref(i).StateTo.QuickDeref(0) == toState )
					transitions.Add(CurrentBehaviorGraph.Transitions.QuickDeref(i));

			return transitions;
		}

		/// <summary>
		/// create one transition between the supplied states
		/// </summary>
		hkTransition CreateOneTransition(hkState fromState, hkState toState,
			bool allowLoopback, bool enableAbort,
			out DialogResult dialogResult)
		{
			hkEvent newEvent = null;
			dialogResult = DialogResult.None;

			// A self transition is refused unless allowLoopback is set. The result is null and
			// dialogResult stays None.
			if ( !allowLoopback && fromState == toState )
				return null;

			int transitionCount = CurrentBehaviorGraph.Transitions.RefCount;

			// Snapshot of the file's events taken before any event is created, used below to tell
			// a new event from an existing one.
			List<hkIRefFileItem> events = toState.ParentFile.Deref(0).EnumItems(typeof(hkEvent), "", 1,1);

			bool creatingEvent = AutoCreateEvent();

			// deal with asking for what event to use, if not in auto-event creation mode
			if (!creatingEvent)
			{
				// Abort or Cancel returns null and no objects are created. OK with no pick leaves
				// newEvent null, so the transition gets no event.
				dialogResult = ChooseEvent(toState.ParentFile.Deref(0), enableAbort, out newEvent);
				if (dialogResult == DialogResult.Abort || dialogResult == DialogResult.Cancel)
					return null;
			}

			// Check to see if a transition already exists between the two states.  If so, make multiple.
			List<hkTransition> MultTrans = MultiTransitionList(fromState, toState);
			// When exactly one parallel transition exists, it is flagged DefaultMultiple as the
			// new one joins it. With none or several, the flags are left as they are.
			if ( MultTrans.Count == 1 ) // Make sure he existing one is multiple
				MultTrans[0].DefaultMultiple = true;

			hkTransition newTransition = hkDataStore.CreateObject(typeof(hkTransition), CurrentBehaviorGraph.ParentFile.Deref(0), 50) as hkTransition;
			// The from end joins fromState's outgoing list and the to end joins toState's incoming
			// list, before the transition is added to the graph.
			newTransition.StateFrom.AddRef(fromState.TransitionsOut);
			newTransition.StateTo.  AddRef(toState.TransitionsIn);

			// Config entries are null-checked before unboxing, since casting a null object to bool
			// throws.
			if ( hkDataStore.Config["AutoRenameForm.PersistentlyRenameUsingStates"] != null && (bool)hkDataStore.Config["AutoRenameForm.PersistentlyRenameUsingStates"] &&
				hkDataStore.Config["AutoRenameForm.RenameTransitions"] != null && (bool)hkDataStore.Config["AutoRenameForm.RenameTransitions"] )
				hkAutoRenameUtils.RenameTransOrEventsUsingStateName(newTransition, true, false);

			CurrentBehaviorGraph.Transitions.AddRef(newTransition.ParentNodes);

			if ( creatingEvent )
			{
				newEvent = (hkEvent)hkDataStore.CreateObject(typeof(hkEvent), CurrentBehaviorGraph.ParentFile.Deref(0), 1);
				hkDataStore.SendObjectsAddedMessage(newEvent, false); // make sure objects get correctly added via undo system
			}

			// Connect event reference

			// enable data change messages so that the event is properly selected
			bool oldmsg = hkDataStore.DataChangeMessagesEnabled;
			// Messages are forced on so the event hookup is announced, then restored at the end so
			// a caller's suspension, such as in OnMouseUp, survives.
			hkDataStore.DataChangeMessagesEnabled = true;

			if ( newEvent != null )
			{
				newTransition.Event.ClearRefs();
				newTransition.Event.AddRef(newEvent.ParentNodes);

				// An auto-created event is not in the snapshot. The rename also requires
				// creatingEvent, so events picked in the dialog keep their names.
				if ( !events.Contains(newEvent) ) // rename the new event if it is chosen and doesn't already exist in the level 
				{
					if ( creatingEvent 
						&& hkDataStore.Config["AutoRenameForm.PersistentlyRenameUsingStates"] != null && (bool)hkDataStore.Config["AutoRenameForm.PersistentlyRenameUsingStates"] 
						&& hkDataStore.Config["AutoRenameForm.RenameEvents"] != null && (bool)hkDataStore.Config["AutoRenameForm.RenameEvents"] )
					{
						hkAutoRenameUtils.RenameTransOrEventsUsingStateName(newTransition, false, true);
					}
				}
			}

			hkDataStore.DataChangeMessagesEnabled = oldmsg;

			// Set Default Plug-in

			// set a default blend plug-in transition effect
			hkCustomTransitionEffect newCustom = hkDataStore.CreateObject(
				typeof(hkCustomTransitionEffect), CurrentBehaviorGraph.ParentFile.Deref(0), 50) as hkCustomTransitionEffect;

			// The effect is attached only if the created object casts to hkCustomTransitionEffect.
			// Its duration comes from m_defaultTransitionDuration.
			if ( newCustom != null )
			{
				newCustom.CustomNodeType = "Blending Transition Effect";
				newCustom.CustomNodeParmList.Add("m_duration", m_defaultTransitionDuration);

				newTransition.TransitionEffect.ClearRefs();
				newTransition.TransitionEffect.AddRef(newCustom.ParentNodes);
			}

			return newTransition;
		}


		/// <summary>
		/// depending on the the existing count of transitions,
		/// 
		///    1) 0 - no dialog for multiple transitions, no dialog for choosing an event (if an existing event is desired)
		///    2) 1 - dialog for multiple transitions (choose 1 or many), no dialog for choosing an event 
		///    3) N - dialog for multiple transitions (choose 1 or many), no dialog for choosing an event (uses same event)
		/// 
		/// </summary>
		private void CreateTransitions(hkState fromState, hkState toState)
		{
			// fill selected states list
			List<hkState> selectedStates = new List<hkState>();
			// Only State entries of the global selection are kept; other selected objects are
			// ignored.
			selectedStates.Clear();
			for ( int i = 0; i < hkDataStore.Selections.RefCount; i++ )
			{
				if ( hkDataStore.Selections.Deref(i).ClassType == hkClassEnum.State )
					selectedStates.Add(hkDataStore.Selections.Deref(i) as hkState);
			}

			// do the work!

			List<hkBaseNode> newObjs = new List<hkBaseNode>();
			newObjs.Clear();

			// handle wildcard connections (unlikely case: many source states to a single destination state)
			DialogResult dr;
			// Source selected and target not: each selected state gets a transition to toState.
			// Cancel skips that one, and Abort, which the dialog offers here, stops the rest.
			if ( selectedStates.Contains(fromState) && !selectedStates.Contains(toState) )
			{
				foreach ( hkState state in selectedStates )
				{
					hkTransition t = CreateOneTransition( state, toState, false, true, out dr );
					if ( dr == DialogResult.Cancel )
						continue;
					else if ( dr == DialogResult.Abort )
						break;

					if ( t != null )
						newObjs.Add(t);
				}
			}
			// handle wildcard connections (likely case: one source to many destinations)
			else if ( !selectedStates.Contains(fromState) && selectedStates.Contains(toState) )
			{
				foreach ( hkState state in selectedStates )
				{
					hkTransition t = CreateOneTransition( fromState, state, false, true, out dr );
					if ( dr == DialogResult.Cancel )
						continue;
					else if ( dr == DialogResult.Abort )
						break;

					if ( t != null )
						newObjs.Add(t);
				}
			}
			// handle all other cases, drop out if there is no transition 
			// 1) from a state to itself 
			// 2) from an unselected state to another unselected state
			else
			{
				hkTransition t = CreateOneTransition(fromState, toState, true, false, out dr);
				if ( t != null && dr != DialogResult.Cancel )
					newObjs.Add(t);
			}

			// finally, add the new objects to the current selection list
			if ( newObjs.Count > 0 )
			{
				// The graph is selected first and then the new transitions are selected as its
				// children, so the selection ends up holding just the new transitions.
				hkDataStore.Selection.SelectExistingObjectOrParent(m_currentBehaviorGraph, true);
				hkDataStore.Selection.SelectChildren(newObjs);
				hkMessagePump.Send(this, "SelectionChange", null, null, null);
			}
		}

		hkRefMaker<hkBaseNode> CreateWildCardTransitions()
		{
			// For each selected state, builds a transition that has only a To end and returns them
			// in a ref maker used for layout.
			hkRefMaker<hkBaseNode> hTransitions = new hkRefMaker<hkBaseNode>();

			int selectionCount = hkDataStore.Selections.RefCount;
			// isMulti is passed as enableAbort, so Abort is offered only when more than one item
			// is selected.
			bool isMulti = (hkDataStore.Selections.RefCount > 1) ? true : false;

			for ( int i = 0; i < hkDataStore.Selections.RefCount; i++ ) // iterate over selected (to) states
			{
				hkState toState = hkDataStore.Selections.QuickDeref(i) as hkState;
				if ( toState == null )
					continue;
				List<hkIRefFileItem> events = toState.ParentFile.Deref(0).EnumItems(typeof(hkEvent), "", 1,1);

				hkEvent newEvent = null;
				DialogResult result;
				if ( !AutoCreateEvent() ) // Only ask for a specific event if multiple transitions are being created
				{
					result = ChooseEvent(toState.ParentFile.Deref(0), isMulti, out newEvent);
					if ( result == DialogResult.Abort )
						break;
					if ( result == DialogResult.Cancel )
						continue;
				}

				// Check to see if a transition already exists between the two states.  If so, make multiple.
				List<hkTransition> MultTrans = MultiTransitionList(null, toState);
				if ( MultTrans.Count == 1 ) // Make sure he existing one is multiple
					MultTrans[0].DefaultMultiple = true;

				hkTransition newTransition = hkDataStore.CreateObject(typeof(hkTransition), m_currentBehaviorGraph.ParentFile.Deref(0), 50) as hkTransition;
				newTransition.StateTo.AddRef(toState.TransitionsIn);

				if ( hkDataStore.Config["AutoRenameForm.PersistentlyRenameUsingStates"] != null && (bool)hkDataStore.Config["AutoRenameForm.PersistentlyRenameUsingStates"] &&
					hkDataStore.Config["AutoRenameForm.RenameTransitions"] != null && (bool)hkDataStore.Config["AutoRenameForm.RenameTransitions"] )
					hkAutoRenameUtils.RenameTransOrEventsUsingStateName(newTransition, true, false);

				m_currentBehaviorGraph.Transitions.AddRef(newTransition.ParentNodes);

				// Unlike CreateOneTransition, the transition itself is announced here through
				// SendObjectsAddedMessage.
				hkDataStore.SendObjectsAddedMessage(newTransition, false); // make sure objects are correctly added via undo system

				if ( AutoCreateEvent() ) // checkbox or alt for event autocreation
				{
					newEvent = (hkEvent)hkDataStore.CreateObject(typeof(hkEvent), m_currentBehaviorGraph.ParentFile.Deref(0), 1);
					hkDataStore.SendObjectsAddedMessage(newEvent, false); // make sure objects are correctly added via undo system
				}

				if ( newEvent != null )
				{
					newTransition.Event.ClearRefs();
					newTransition.Event.AddRef(newEvent.ParentNodes);

					if ( !events.Contains(newEvent) ) // rename the new event if it is chosen and doesn't already exist in the level 
					{
						// This rename does not require auto-creation, unlike the matching step in
						// CreateOneTransition.
						if ( hkDataStore.Config["AutoRenameForm.PersistentlyRenameUsingStates"] != null && (bool)hkDataStore.Config["AutoRenameForm.PersistentlyRenameUsingStates"]
							&& hkDataStore.Config["AutoRenameForm.RenameEvents"] != null && (bool)hkDataStore.Config["AutoRenameForm.RenameEvents"] )
						{
							hkAutoRenameUtils.RenameTransOrEventsUsingStateName(newTransition, false, true);
						}
					}
				}

				// set a default blend plug-in transition effect
				hkCustomTransitionEffect custom = hkDataStore.CreateObject(
					typeof(hkCustomTransitionEffect), CurrentBehaviorGraph.ParentFile.Deref(0), 50) as hkCustomTransitionEffect;

				if ( custom != null )
				{
					custom.CustomNodeType = "Blending Transition Effect";
					custom.CustomNodeParmList.Add("m_duration", m_defaultTransitionDuration);

					newTransition.TransitionEffect.ClearRefs();
					newTransition.TransitionEffect.AddRef(custom.ParentNodes);
				}

				// for autolayout (only) put the transition into the refmaker
				hTransitions.AddRef(newTransition.RefEntryPoint);
				// A data change end message is sent once for each transition created, not once for
				// the whole batch.
				hkMessagePump.Send(null, "FrameworkDataChangeEnd", null, null, null);
			}

			return hTransitions;
		}

		/// <summary>
		/// should the editor automatically create events for the user when creating transitions?
		/// </summary>
		private bool AutoCreateEvent()
		{
			// Alt alone flips the configured default. Example: with m_autoCreateEvents true, Alt
			// gives false; with it false, Alt gives true. Alt combined with other keys does not
			// flip it.
			bool doingAlt = (ModifierKeys == Keys.Alt);
			bool autoCreate = m_autoCreateEvents ^ doingAlt;
			return autoCreate;
		}

		private DialogResult ChooseEvent(hkRefFile file, bool enableAbort, out hkEvent newEvent)
		{
			newEvent = null;

			hkSelectObjectsForm f = new hkSelectObjectsForm("Select Event",
				true, false, true, hkClassEnum.Event, file);
			f.EnableAbort = enableAbort;
			// Lists the file's events sorted by hkIRefFileItemComparer.
			List<hkIRefFileItem> items = file.EnumItems(typeof(hkEvent), "", 1,1);
			items.Sort(new hkIRefFileItemComparer());
			hkSelectObjectsForm.AppendList(f.TargetList, items);

			DialogResult r = f.ShowDialog();
			// The raw dialog result is returned so callers can tell OK, Cancel and Abort apart.
			// newEvent is set only on OK when the first target is an hkEvent.
			if ( r == DialogResult.OK )
			{
				if ( f.NewSelectionTargets.Count > 0 && f.NewSelectionTargets[0] != null )
					newEvent = f.NewSelectionTargets[0].OwnerObj as hkEvent;
			}
			f.Dispose();
			return r;
		}

		void ConnectAll()
		{
			// The whole batch forms one undo group. n states give n*(n-1) ordered pairs; for
			// example, 3 states make 6 calls, and each may show the event dialog unless events are
			// auto-created.
			hkUndoSystem.BeginGroup("Connect All States");
			List<hkBaseNode> newObjs = new List<hkBaseNode>();
			newObjs.Clear();
			for (int i = 0; i < CurrentBehaviorGraph.States.RefCount; i++ )
			{
				for (int j = 0; j < CurrentBehaviorGraph.States.RefCount; j++ )
				{
					if (i != j)
					{					
						hkState from = CurrentBehaviorGraph.States.QuickDeref(i);
						hkState to   = CurrentBehaviorGraph.States.QuickDeref(j);
						if ( from != null && to != null)
						{
							DialogResult dr;
							// The dialog result is ignored and Abort is not offered, so Cancel
							// skips only that pair.
							hkTransition t = CreateOneTransition(from, to, false, false, out dr);
							if (t != null)
								newObjs.Add(t);
						}
					}
				}
			}

			// The selection is set only if at least one transition was created.
			if ( newObjs.Count > 0 )
			{
				hkDataStore.Selection.SelectExistingObjectOrParent(m_currentBehaviorGraph, true);
				hkDataStore.Selection.SelectChildren(newObjs);
				hkMessagePump.Send(this, "SelectionChange", null, null, null);
			}
			hkUndoSystem.EndGroup("Connect All States");
		}
		// Custom Properties

		public hkBehaviorEditorToolbar SiblingBehaviorEditorToolbar
		{
			// Only stores the reference; nothing here reacts to the change.
			set
			{
				m_behaviorEditorToolbar = value;
			}
			get
			{
				return m_behaviorEditorToolbar;
			}
		}
	}

}
