/*
 * Implements a user control that shows one behavior graph at a time and keeps it in step with the
 * shared selection and the global message pump. The constructor registers OnMessage with the pump
 * and ties three reference makers (selection, character, graph) to this control, so reference
 * notifications come back through OnRefMessage. OnRefMessage only raises the selection, graph and
 * name dirty flags. The real work waits for the EndOuterUndo message, which reads and clears those
 * flags and then either picks the graph to show, runs a full refresh, or just refits state widths.
 * Other messages reload config values, update the highlight of active items, or route keys and
 * context menu commands, and drag and drop turns a dropped animation into a new state holding a
 * clip node.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace LanroRen
{
    public partial class hkBehaviorEditor : UserControl, hkIRefMessage, hkIMessageListeningDistance
    {
        /// <summary>
        /// Builds the designer controls and drawing resources first, then registers OnMessage with
        /// the message pump, so project, undo, config and selection messages reach this control
        /// from this point on.
        /// </summary>
        public hkBehaviorEditor()
        {
            InitializeComponent();

            InitializeDrawingObjects();

            hkMessagePump.AddReceiver(OnMessage);

            // Organize and SelectAll do selection things, but don't want them undoable because they're done during graph editting anyway.
            bool doingSelection = hkUndoSystem.Disable();
            // Disable returns the earlier undo state and Enable restores exactly that state
            // afterwards, so an undo system that was already off is not switched back on here.
            m_selectionRef.AddRef(hkDataStore.Selection.Connections);
            // SetOwner links the maker to this control; OnRefMessage tells the three makers apart
            // by comparing the sender against each of them.
            m_selectionRef.SetOwner(this);
            hkUndoSystem.Enable(doingSelection);

            // The character and graph makers start empty; the EndOuterUndo branch of OnMessage
            // fills them when a character or a graph is selected.
            m_characterRef.SetOwner(this);

            m_graphRef.SetOwner(this);
        }

        // local data members
        private float m_antsOffset = 1000000;

        // mouse tracking across several frames of motion
        private int downXi = -1;
        /// <summary>
        /// Like downXi, every tracking position in this group, integer or float, starts at -1
        /// before any mouse press is recorded.
        /// </summary>
        private int downYi = -1;
        private int prevXi = -1;
        private int prevYi = -1;
        private int currXi = -1;
        private int currYi = -1;
        private float downX = -1;
        private float downY = -1;
        private float prevX = -1;
        private float prevY = -1;
        private float currX = -1;
        private float currY = -1;

        // utility mouse handling
        private float initialDownXInternal = -1;
        private float initialDownYInternal = -1;

        // Remember which objects are selected
        protected hkRefMaker<hkSelection> m_selectionRef = new hkRefMaker<hkSelection>();

        // For the characters with graphs that are visible, indexed by the character
        protected hkRefMaker<hkCharacter> m_characterRef = new hkRefMaker<hkCharacter>();

        // The graph being displayed
        protected hkRefMaker<hkBehaviorGraph> m_graphRef = new hkRefMaker<hkBehaviorGraph>();

        // options for displaying text on transitions
        hkTransitionDisplayEnum m_transitionDisplay = hkTransitionDisplayEnum.TransitionName;

        // config stuff
        float m_transitionDisplayShowFactor = 1.25f;
        /// <summary>
        /// Replaced by GraphView.DefaultTransitionDuration on ConfigLoaded or ConfigEdited, as the
        /// show factor above is by GraphView.TransitionLabelShowFactor; both initial values hold
        /// only until config arrives.
        /// </summary>
        float m_defaultTransitionDuration = 0.5f;

        /// <summary>
        /// The member names match the three choices listed in the GraphView.TransitionLabel enum
        /// attribute, which is what lets GetValueAsEnum turn the stored setting back into this type
        /// on config load.
        /// </summary>
        public enum hkTransitionDisplayEnum
        {
            None,
            TransitionName,
            EventName
        }

        // The color of the drop shadow.
        private Color m_dropShadowColor = Color.FromArgb(125, 125, 125);

        // The color of the background for the view.
        private Color m_backgroundColor = Color.FromArgb(155, 155, 155);

        // The color of the lines.
        private Color m_lineColor = Color.FromArgb(0, 0, 0);

        // The color of transition direction and connect triangles.
        private Color m_triangleColor = Color.FromArgb(0, 0, 0);

        // The color of the state text.
        private Color m_stateTextColor = Color.FromArgb(0, 0, 0);

        // The color of the transition text.
        private Color m_transitionTextColor = Color.FromArgb(0, 0, 0);

        // The color of the state outlines.
        private Color m_stateOutlineColor = Color.FromArgb(255, 255, 255);

        // The color of highlights.
        private Color m_hiliteColor = Color.FromArgb(0, 0, 255);

        // The color of secondary highlights.
        private Color m_secondaryHiliteColor = Color.FromArgb(115, 177, 216);

        // The color of dim highlights.
        private Color m_hiliteDimColor = Color.FromArgb(0, 0, 150);

        // The color of the Now Playing highlight.
        private Color m_nowPlayingColor = Color.FromArgb(0, 255, 128);

        // The color of blend nodes.
        private Color m_blendColor = Color.FromArgb(111, 167, 255);

        // The color of behavior nodes.
        private Color m_behaviorColor = Color.FromArgb(218, 253, 220);

        // The color of clip nodes.
        private Color m_clipColor = Color.FromArgb(209, 229, 253);

        // The color of a BinaryOp node.
        private Color m_addBlendColor = Color.FromArgb(255, 200, 128);

        // The color of empty (unset) nodes.
        private Color m_emptyNodeColor = Color.FromArgb(234, 234, 234);

        // The color of the little bit of uncolored space above the nodes.
        private Color m_whiteStripColor = Color.FromArgb(255, 255, 255);

        // The color of the menus, used to merge the scrollbars into menubar.
        private Color m_menuColor = Color.FromArgb(155, 155, 155);

        // The color of the msg that we're missing some files
        private Color m_missingCLIColor = Color.FromArgb(255, 0, 0);

        // The color of behavior titles.
        private Color m_titleColor = Color.FromArgb(96, 255, 255);

        // The color of a generator
        private Color m_customGeneratorColor = Color.FromArgb(240, 240, 120);

        // The color of modifier generator nodes.
        private Color m_modifierGeneratorColor = Color.FromArgb(240, 170, 120);

        // The color of behavior file reference nodes.
        private Color m_behaviorFileReferenceColor = Color.FromArgb(75, 215, 175);

        List<FlagEnum> m_stateFlags = new List<FlagEnum>();
        List<FlagEnum> m_transFlags = new List<FlagEnum>();

        Hashtable m_allActiveItems = new Hashtable(); // keyed by object, value is true

        #region IMessageListeningDistance
        /// <summary>
        /// Fixed at 2 for every instance; nothing in this control changes it.
        /// </summary>
        public int MessageListeningDistance { get { return 2; } }
        #endregion

        #region hkIRefMessage implementation
        // This method is called when any object receives a message.
        public object OnRefMessage(object sender, hkRefMessage msg)
        {
            int distance = msg.Distance;

            if (sender == m_selectionRef)
            {
                // Only notifications at distance 1 from the selection maker count, and only adds
                // or removes mark the selection dirty.
                if (msg.Distance == 1)
                {
                    if (msg.Message == "RefAdded" || msg.Message == "RefRemoved")
                    {
                        m_selectionDirty = true;
                    }
                }
            }
            else if (sender == m_characterRef)
            {
                if (msg.Distance == 1)
                {
                    if (msg.Message == "RefAdded" || msg.Message == "RefRemoved")
                    {
                        // For the character, only added or removed behavior graph makers count,
                        // and only when makers are notified; any other reference change on the
                        // character is ignored.
                        if (msg.NotifyMakers && msg.Parm1 is hkRefMaker<hkBehaviorGraph>)
                        {
                            m_selectionDirty = true;
                        }
                    }
                }
            }
            else if (sender == m_graphRef)
            {
                // Structure changes count at distance 1 or 2, and only when the added or removed
                // maker holds transitions, states or events.
                if (msg.Distance == 1 || msg.Distance == 2)
                {
                    if (msg.Message == "RefAdded" || msg.Message == "RefRemoved")
                    {
                        if (msg.NotifyMakers)
                        {
                            // any state, transition, or event add/remove affects the graph
                            if (msg.Parm1 is hkRefMaker<hkTransition> ||
                                msg.Parm1 is hkRefMaker<hkState> ||
                                msg.Parm1 is hkRefMaker<hkEvent>)
                            {
                                m_graphDirty = true;
                            }
                        }
                    }
                }

                // A ValidCLI data change anywhere from distance 1 to 3 forces the full graph
                // refresh.
                if (msg.Distance >= 1 && msg.Distance <= 3 && msg.Message == "DataChangeDontDirty" && msg.Parm2 as string == "ValidCLI")
                {
                    m_graphDirty = true;
                }

                // At distance 2 the same change also sets the name flag, but EndOuterUndo tests
                // m_graphDirty first, so when both are set the full refresh wins and the name flag
                // is simply cleared.
                if (msg.Distance == 2 && msg.Message == "DataChangeDontDirty" && msg.Parm2 as string == "ValidCLI")
                {
                    m_nameDirty = true; // don't need to redraw everything, just adjust the states sizes
                }

                // A Name change within distance 3 sets only the name flag, which makes
                // EndOuterUndo refit state widths and repaint without resyncing flags or active
                // items.
                if (msg.Distance >= 1 && msg.Distance <= 3 && msg.Message == "DataChange" && msg.Parm2 as string == "Name")
                {
                    m_nameDirty = true;
                }
            } // end if graph sent the message

            return null;
        }

        // This method is called when any object sends a message.
        public object OnMessage(object sender, string message, object parm1, object parm2, object parm3)
        {
            if (message == "ProjectChange")
            {
                // Reapplies the current graph after a project change so the view rebuilds from it;
                // Update then paints the invalidated area at once instead of waiting for the next
                // paint cycle.
                SetCurrentBehaviorGraph(CurrentBehaviorGraph);
                Invalidate();
                Update();
            }
            else if (message == "ShowGraphView")
            {
                ShowBehaviorEditor();
            }
            else if (message == "OrganizeBehaviorEditor")
            {
                Organize();
                return true;
            }
            else if (message == "FixStateWidths")
            {
                // A graph passed in parm1 has its widths refit alone; any other parm1, null
                // included, uses the parameterless overload.
                if (parm1 != null && parm1 is hkBehaviorGraph)
                {
                    FixStateWidths(parm1 as hkBehaviorGraph);
                }
                else
                {
                    FixStateWidths();
                }
                Invalidate();
                Update();
            }
            else if (message == "BeforeProjectChange")
            {
                // Both makers are emptied and the view set to null before the project changes, so
                // the editor keeps no references into the outgoing project.
                m_graphRef.ClearRefs();
                m_characterRef.ClearRefs();
                SetCurrentBehaviorGraph(null);
                Invalidate();
                Update();
            }
            else if (message == "Undo")
            {
                // After an undo the graph maker reflects whatever the undo restored, so its first
                // entry becomes the shown graph.
                SetCurrentBehaviorGraph(m_graphRef.QuickDeref(0));
                Invalidate();
                Update();
            }
            else if (message == "EndOuterUndo")
            {
                // While an undo is replayed the dirty flags are dropped and nothing is redrawn
                // here; the Undo branch above refreshes the view from m_graphRef instead.
                if (hkUndoSystem.DoingUndo)
                {
                    // record what changed, but undo will work off of that, so do nothing right now
                    m_selectionDirty = false;
                    m_graphDirty = false;
                    m_nameDirty = false;
                }
                else
                {
                    // A selection change takes priority over graph and name changes, and all three
                    // flags are cleared together so a later EndOuterUndo does not act on them
                    // again.
                    if (m_selectionDirty)
                    {
                        m_selectionDirty = false;
                        m_graphDirty = false;
                        m_nameDirty = false;

                        // The character maker is emptied first and refilled only if the new
                        // selection is a single character.
                        m_characterRef.ClearRefs();

                        FigureOutIfOnlyGraphSelected();

                        #region only a character selected
                        // only a character is selected
                        if (hkDataStore.Selection.IsSingleSelection())
                        {
                            // A single selected character shows its first behavior graph;
                            // m_graphRef is cleared even when the character has no graph, in which
                            // case SetCurrentBehaviorGraph receives null and the view is emptied.
                            hkCharacter character = hkDataStore.Selection.Selections.QuickDeref(0) as hkCharacter;
                            if (character != null)
                            {
                                m_characterRef.AddRef(character.RefEntryPoint);
                                hkBehaviorGraph graph = character.Behavior.QuickDeref(0);

                                // always use the first graph found during a character's reference traversal
                                m_graphRef.ClearRefs();
                                if (graph != null)
                                {
                                    m_graphRef.AddRef(graph.RefEntryPoint);
                                }

                                SetCurrentBehaviorGraph(graph);
                                Invalidate();
                                Update();

                                return null;
                            }
                        }
                        #endregion

                        #region only a behavior graph node selected
                        // Tested again because the character block above returns only when the
                        // single selection really is a character.
                        if (hkDataStore.Selection.IsSingleSelection())
                        {
                            hkBehaviorGraph graph = hkDataStore.Selection.Selections.QuickDeref(0) as hkBehaviorGraph;
                            if (graph != null)
                            {
                                // The graph reference is replaced only when the selected graph
                                // differs from the shown one, but RedrawCurrentBehaviorGraph runs
                                // in both cases, so reselecting the shown graph still refreshes
                                // it.
                                if (graph != CurrentBehaviorGraph)
                                {
                                    m_graphRef.ClearRefs();
                                    m_graphRef.AddRef(graph.RefEntryPoint);

                                    SetCurrentBehaviorGraph(graph);
                                }

                                RedrawCurrentBehaviorGraph(graph);
                                Invalidate();
                                Update();

                                return null;
                            }

                            hkAnimation anim = hkDataStore.Selection.Selections.QuickDeref(0) as hkAnimation;
                            // A selected animation with an empty selection trace returns early, so
                            // the current graph stays visible instead of reaching the clearing
                            // step below.
                            if (anim != null && hkDataStore.Selection.SelectionTrace.RefCount == 0)
                            {
                                return null;
                            }
                        }
                        else
                        {
                            // Same test for a multiple selection; only the first selected object
                            // is examined.
                            hkAnimation anim = hkDataStore.Selection.Selections.QuickDeref(0) as hkAnimation;
                            if (anim != null && hkDataStore.Selection.SelectionTrace.RefCount == 0)
                            {
                                return null;
                            }
                        }
                        #endregion

                        #region nothing selectable was selected, clear the editor
                        // With an empty trace there is no parent chain to search, so the view is
                        // cleared.
                        if (hkDataStore.Selection.SelectionTrace.RefCount == 0)
                        {
                            SetCurrentBehaviorGraph(null);
                            Invalidate();
                            Update();
                            return null;
                        }
                        #endregion

                        // something changed, see if it affected the behavior editor
                        int index = hkDataStore.Selection.IndexOfParentOfType(typeof(hkBehaviorGraph));
                        // IndexOfParentOfType searches the selection trace for a behavior graph;
                        // -1 means none was found, and then the view stays as it is with no
                        // repaint.
                        if (index != -1)
                        {
                            hkBehaviorGraph currBehavior = hkDataStore.Selection.SelectionTrace.QuickDeref(index) as hkBehaviorGraph;
                            if (currBehavior != null)
                            {
                                if (currBehavior != CurrentBehaviorGraph)
                                {
                                    m_graphRef.ClearRefs();
                                    m_graphRef.AddRef(currBehavior.RefEntryPoint);

                                    SetCurrentBehaviorGraph(currBehavior);
                                }
                                Invalidate();
                                Update();
                            }
                        }
                    }
                    else
                    {
                        // A graph change runs the full refresh: flag cache, state widths, active
                        // items and their highlight, in that order, followed by one repaint.
                        if (m_graphDirty)
                        {
                            m_selectionDirty = false;
                            m_graphDirty = false;
                            m_nameDirty = false;

                            // If a transition or animation changed within a selected behavior, redraw the view
                            SyncFlagCache();
                            FixStateWidths();
                            RebuildActiveItems();
                            RecomputeActiveStateHilite();
                            Invalidate();
                            Update();
                        }
                        else if (m_nameDirty)
                        {
                            // A name-only change just refits state widths and repaints, the
                            // lightest of the three refreshes.
                            m_selectionDirty = false;
                            m_graphDirty = false;
                            m_nameDirty = false;

                            FixStateWidths();
                            Invalidate();
                            Update();
                        }
                    }
                }
            }
            else if (message == "KeyDown")
            {
                // Returning true reports the key as handled to the sender; otherwise control falls
                // through to the final return null.
                if (OnGlobalKeyDown(parm1 as KeyEventArgs))
                {
                    return true;
                }
            }
            else if (message == "NowPlayingChange")
            {
                ClearActiveItems();
            }
            else if (message == "StateOrTransitionChanged")
            {
                // parm1 to parm3 carry lists of graphs, states and transitions; a parameter of any
                // other type reaches UpdateActiveItems as null because of the as casts. The
                // highlight is recomputed right after.
                UpdateActiveItems(parm1 as List<hkBehaviorGraph>, parm2 as List<hkState>, parm3 as List<hkTransition>);
                RecomputeActiveStateHilite();
            }
            else if (message == "ConfigInit")
            {
                // ConfigInit only registers keys with their descriptions, defaults, ranges and
                // choices; the values are read later, on ConfigLoaded or ConfigEdited.
                hkDataStore.Config.SetAttributes("GraphView.TransitionLabel", new hkExposeToUserAttrib(),
                                                                              new hkDescriptionAttrib("Determines what name (if any) is shown on the transition wires."),
                                                                              new hkDefaultAttrib("EventName"),
                                                                              new hkEnumAttrib("None", "TransitionName", "EventName"));
                hkDataStore.Config.SetAttributes("GraphView.TransitionLabelShowFactor", new hkExposeToUserAttrib(),
                                                                                        new hkDescriptionAttrib("Determines the zoom level required to show the name labels on the transition wires."),
                                                                                        new hkDefaultAttrib(0.75f),
                                                                                        new hkFloatRangeAttrib(0.5f, 10.0f));
                hkDataStore.Config.SetAttributes("GraphView.DefaultTransitionDuration", new hkExposeToUserAttrib(),
                                                                                        new hkDescriptionAttrib("The default number of seconds used when a transition is first created."),
                                                                                        new hkDefaultAttrib(0.5f),
                                                                                        new hkFloatRangeAttrib(0.0f, 1000.0f));
                hkDataStore.Config.SetAttributes("GraphView.AutoCreateEvents", new hkExposeToUserAttrib(),
                                                                               new hkDescriptionAttrib("Determines if new, uniquely named events are created automatically when transitions are created."),
                                                                               new hkDefaultAttrib(true));
                hkDataStore.Config.SetAttributes("GraphView.ZoomExtentsOnGraphChange", new hkExposeToUserAttrib(),
                                                                                       new hkDescriptionAttrib("Determines if graph view is zoomed to a graph's extents when a new graph is displayed."),
                                                                                       new hkDefaultAttrib(false));
                hkDataStore.Config.SetAttributes("GraphView.TransitionEffectDefaultEventMode", new hkExposeToUserAttrib(),
                                                                                               new hkDescriptionAttrib("The event mode used by transitions when their Event Mode setting is set to Default."),
                                                                                               new hkDefaultAttrib("ProcessAll"),
                                                                                               new hkEnumAttrib("ProcessAll", "IgnoreFromGenerator"));
                // Marked non-savable and given a Reset button that calls ResetRandomSeedCallback,
                // so this setting is not stored with the config.
                hkDataStore.Config.SetAttributes("GraphView.RandomNumberSeed", new hkNonSavableAttrib(),
                                                                               new hkExposeToUserAttrib(),
                                                                               new hkDescriptionAttrib("Reinitialize the random number generator used for random start state and random transition features."),
                                                                               new hkDefaultAttrib(123),
                                                                               new hkCallbackButtonAttrib(ResetRandomSeedCallback, "Reset"));
                // The AutoRenameForm keys receive defaults only, without the expose-to-user
                // attribute; behaviorEditor_DragDrop reads three of them.
                hkDataStore.Config.SetAttributes("AutoRenameForm.RenameStatesWithClipNodes", new hkDefaultAttrib(true));
                hkDataStore.Config.SetAttributes("AutoRenameForm.RenameClipNodes", new hkDefaultAttrib(true));
                hkDataStore.Config.SetAttributes("AutoRenameForm.RenameTransitions", new hkDefaultAttrib(true));
                hkDataStore.Config.SetAttributes("AutoRenameForm.RenameEvents", new hkDefaultAttrib(true));
                hkDataStore.Config.SetAttributes("AutoRenameForm.PersistentlyRenameUsingAnims", new hkDefaultAttrib(true));
                hkDataStore.Config.SetAttributes("AutoRenameForm.PersistentlyRenameUsingStates", new hkDefaultAttrib(true));
                hkDataStore.Config.SetAttributes("AutoRenameForm.String1", new hkDefaultAttrib(""));
                hkDataStore.Config.SetAttributes("AutoRenameForm.String2", new hkDefaultAttrib(".hkx"));
                // Registers ten numbered pairs, String1.0 to String1.9 and String2.0 to String2.9,
                // all with empty defaults; afterwards String2.0 alone is given the same default as
                // String2.
                for (int i = 0; i < 10; ++i)
                {
                    hkDataStore.Config.SetAttributes("AutoRenameForm.String1." + i, new hkDefaultAttrib(""));
                    hkDataStore.Config.SetAttributes("AutoRenameForm.String2." + i, new hkDefaultAttrib(""));
                }
                hkDataStore.Config.SetAttributes("AutoRenameForm.String2.0", new hkDefaultAttrib(".hkx"));
            }
            else if ((message == "ConfigLoaded") || (message == "ConfigEdited"))
            {
                // GetValueAsEnum maps the stored choice onto hkTransitionDisplayEnum, which works
                // because the enum member names match the three choices registered in ConfigInit.
                m_transitionDisplay = (hkTransitionDisplayEnum)hkDataStore.Config.GetValueAsEnum("GraphView.TransitionLabel", typeof(hkTransitionDisplayEnum)); // convert from int to enum
                // Each key read here must hold a boxed value of the cast type, as the defaults
                // registered in ConfigInit do, or the unboxing cast throws InvalidCastException.
                m_transitionDisplayShowFactor = (float)hkDataStore.Config.GetValue("GraphView.TransitionLabelShowFactor");
                m_defaultTransitionDuration = (float)hkDataStore.Config.GetValue("GraphView.DefaultTransitionDuration");
                m_autoCreateEvents = (bool)hkDataStore.Config.GetValue("GraphView.AutoCreateEvents");
                m_reverseZoomDirection = (bool)hkDataStore.Config.GetValue("General.ReverseZoomDirection");
                m_zoomExtentsOnGraphChange = (bool)hkDataStore.Config.GetValue("GraphView.ZoomExtentsOnGraphChange");

                // Any value other than ProcessAll, null included, selects the
                // ignore-from-generator mode.
                if (hkDataStore.Config.GetValue("GraphView.TransitionEffectDefaultEventMode") as string == "ProcessAll")
                {
                    Havok.Methods.setTransitionEffectDefaultEventMode(Havok.hkbTransitionEffect.EventMode.EVENT_MODE_PROCESS_ALL);
                }
                else
                {
                    Havok.Methods.setTransitionEffectDefaultEventMode(Havok.hkbTransitionEffect.EventMode.EVENT_MODE_IGNORE_FROM_GENERATOR);
                }

                // Only an edit repaints; ConfigLoaded just stores the new values.
                if (message == "ConfigEdited")
                {
                    Invalidate();
                }
            }
            else if (message == "ContextMenuAction")
            {
                // Reuses DoContextMenuClick by building a MenuItem whose Text is the command
                // string from parm1.
                MenuItem mi = new MenuItem();
                mi.Text = parm1 as string;
                DoContextMenuClick(mi);
            }

            return null;
        }
        #endregion

        /// <summary>
        /// Matches the callback signature of the Reset button registered for
        /// GraphView.RandomNumberSeed; config, name and val are ignored and the seed goes back to
        /// its default value.
        /// </summary>
        public static void ResetRandomSeedCallback(hkDataStoreConfig config, string name, object val)
        {
            Havok.Methods.setRandomSeed(Havok.Methods.getDefaultRandomSeed());
        }

        /// <summary>
        /// Handles an animation dropped on the view: converts the drop point to internal
        /// coordinates and, inside one undo group, creates a clip node referencing the animation,
        /// wraps it in a new state at that point and announces the state. Dropped data of any other
        /// kind, or a drop while no graph is shown, is ignored.
        /// </summary>
        private void behaviorEditor_DragDrop(object sender, DragEventArgs e)
        {
            var dragData = e.Data.GetData(typeof(hkRefMaker<hkBaseNode>)) as hkRefMaker<hkBaseNode>;
            hkAnimation anim = dragData != null ? dragData.QuickDeref(0) as hkAnimation : null;
            if (anim == null || NoGraph())
            {
                return;
            }

            // DragEventArgs gives screen coordinates, so they are converted to client pixels and
            // then by Screen2Internal into the graph's internal space before the state is placed.
            Point mouse = this.PointToClient(new Point(e.X, e.Y));
            float mouseX = mouse.X;
            float mouseY = mouse.Y;
            Screen2Internal(ref mouseX, ref mouseY);

            // BeginGroup and EndGroup use the same label so the clip, the state and any renaming
            // undo as one step; the early return above comes before BeginGroup, so no group is
            // left open.
            hkUndoSystem.BeginGroup("Add State With Clip Node");

            // The clip is created in the first file referenced by the shown graph.
            hkClip clip = hkDataStore.CreateObject(typeof(hkClip), m_currentBehaviorGraph.ParentFile.QuickDeref(0), 50) as hkClip;
            clip.Animation.AddRef(anim.ParentNodes);
            // The state is created without messages so that SendObjectsAddedMessage below
            // announces it only after its clip child is attached.
            hkState x = CreateStateNoMessages(mouseX, mouseY);
            x.ChildNode.AddRef(clip.ParentNodes);
            hkDataStore.SendObjectsAddedMessage(x, false);

            // Renaming runs only when PersistentlyRenameUsingAnims is present and true; a missing
            // key counts as false, and the same holds for the two flags read below.
            if (hkDataStore.Config["AutoRenameForm.PersistentlyRenameUsingAnims"] != null && (bool)hkDataStore.Config["AutoRenameForm.PersistentlyRenameUsingAnims"] == true)
            {
                bool renameStates = false;
                bool renameClipNodes = false;
                if (hkDataStore.Config["AutoRenameForm.RenameStatesWithClipNodes"] != null && (bool)hkDataStore.Config["AutoRenameForm.RenameStatesWithClipNodes"] == true)
                {
                    renameStates = true;
                }
                if (hkDataStore.Config["AutoRenameForm.RenameClipNodes"] != null && (bool)hkDataStore.Config["AutoRenameForm.RenameClipNodes"] == true)
                {
                    renameClipNodes = true;
                }
                hkAutoRenameUtils.RenameStateOrClipUsingAnimName(x, renameStates, renameClipNodes);
                // Broadcast after the rename because a renamed state may need a different width;
                // this control receives the message too and repaints.
                hkMessagePump.Send(null, "FixStateWidths", null, null, null);
            }

            hkUndoSystem.EndGroup("Add State With Clip Node");
            Invalidate();
        }

        /// <summary>
        /// Allows the drop only when the first dragged object is an animation; otherwise Effect is
        /// left unchanged.
        /// </summary>
        private void behaviorEditor_DragEffect(object sender, DragEventArgs e)
        {
            var dragData = e.Data.GetData(typeof(hkRefMaker<hkBaseNode>)) as hkRefMaker<hkBaseNode>;
            hkAnimation anim = dragData != null ? dragData.QuickDeref(0) as hkAnimation : null;
            if (anim != null)
            {
                e.Effect = e.AllowedEffect;
            }
        }

        /// <summary>
        /// Without a graph there is nothing to redraw. Otherwise the arrows value computed for the
        /// new size is painted at once on a temporary Graphics before the whole control is
        /// invalidated.
        /// </summary>
        private void hkBehaviorEditor_Resize(object sender, EventArgs e)
        {
            if (CurrentBehaviorGraph == null)
            {
                return;
            }

            byte arrows = ComputeArrows();
            Graphics graphX = CreateGraphics();
            DrawArrows(graphX, arrows);
            graphX.Dispose();
            Invalidate();
            graphX.Dispose();
        }

        /// <summary>
        /// When nothing is selected, or the IsFVSelectionUnwired query answers true, the root graph
        /// reported by GetCurrentFVRoot is selected inside its own undo group so the editor has a
        /// graph to show; in every case the layout manager then attaches the parent.
        /// </summary>
        public void ShowBehaviorEditor()
        {
            object isUnwired = hkMessagePump.Send(this, "IsFVSelectionUnwired");
            // A null reply counts as false.
            bool isUnwiredB = isUnwired != null && (bool)isUnwired;

            // not using as tab widget
            if (hkDataStore.Selection.IsEmptySelection() || isUnwiredB)
            {
                object b = hkMessagePump.Send(this, "GetCurrentFVRoot");
                if (b != null && b is hkBehaviorGraph)
                {
                    hkUndoSystem.BeginGroup("Select Behavior Root");
                    hkBaseNode rootBehavior = b as hkBehaviorGraph;
                    // The root is selected together with its parent trace, built from the data
                    // store, rather than on its own.
                    List<hkBaseNode> trace = hkDataStore.BuildParentTrace(rootBehavior);
                    hkDataStore.Selection.SelectFromScratch(rootBehavior, trace);
                    hkUndoSystem.EndGroup("Select Behavior Root");
                }
            }

            hkLayoutManager.Attach(this.Parent);
        }

        /// <summary>
        /// Adds Cut, Copy, Paste, Paste Special and Delete, all sharing handler eh, then disables
        /// those the current selection does not allow. Delete stays enabled only if every selected
        /// object is a state or a transition, and so also when the selection is empty.
        /// </summary>
        protected void AddCutCopyPasteDeleteMenuItems(ContextMenu cm, EventHandler eh)
        {
            MenuItem cut = cm.MenuItems.Add("Cut", eh);
            MenuItem copy = cm.MenuItems.Add("Copy", eh);
            MenuItem paste = cm.MenuItems.Add("Paste", eh);
            MenuItem pasteSpecial = cm.MenuItems.Add("Paste Special...", eh);
            MenuItem delete = cm.MenuItems.Add("Delete", eh);
            if (hkCutCopyPaste.ValidCutCopySelection() == false)
            {
                cut.Enabled = false;
                copy.Enabled = false;
            }
            // Paste and Paste Special need both a valid paste target and something in the buffers.
            if ((hkCutCopyPaste.ValidPasteSelection() == false) || (hkCutCopyPaste.HaveBuffers == false))
            {
                paste.Enabled = false;
                pasteSpecial.Enabled = false;
            }
            List<hkBaseNode> selDeref = hkDataStore.Selection.Selections.DerefAllToList();
            // The loop stops at the first object that is neither a transition nor a state, since
            // one such object is enough to disable Delete.
            foreach (hkBaseNode node in selDeref)
            {
                if ((node is hkTransition == false) && (node is hkState == false))
                {
                    delete.Enabled = false;
                    break;
                }
            }
        }
    }
}
