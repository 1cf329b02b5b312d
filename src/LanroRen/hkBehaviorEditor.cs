/*
 * Draws and edits a behaviour graph in a Windows Forms control, handling keyboard shortcuts, mouse
 * gestures and the conversion between per-graph internal coordinates and screen pixels. A mouse
 * press records the press point and puts the control in Premove. The first move then looks at what
 * was hit and which buttons are held, and picks a mode: lasso, drag, pan, zoom, transition
 * creation or transition rewiring. Later moves apply that mode. Pan and zoom are read from and
 * written to the current behaviour graph, so each graph keeps its own view, and undo collecting
 * begins when a mode is chosen. Shift-clicking an object looks up the event that triggers a
 * transition, or the entry into a state, and falls back to a chooser menu for transitions marked
 * Multiple.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Resources;
using System.ComponentModel;
namespace LanroRen
{
	// hkBehaviorEditor is a user-componnet that is used to display and edit Havok behavior grpahs
	public partial class hkBehaviorEditor : System.Windows.Forms.UserControl, hkIRefMessage, hkIMessageListeningDistance
	{
		// Constants used...
		private const Single k_minStateWidthToShowGradient = 60;
		private const Single k_minFontSize = 7;
		private const Single k_defaultFontSize = 9;
		private const Single k_defaultTransitionFontSize = 8;
		/// <summary>
		/// Height in pixels of the top strip that PanOnDrag treats as the upper edge, so a drag
		/// moving upward inside it scrolls the view up.
		/// </summary>
		private const int k_toolbarHeight = 45;

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.ImageList imageList1;

		private Timer m_antsTimer;
		/// <summary>
		/// Mask of MouseButtons values for the current gesture, so left plus right reads as
		/// MouseButtons.Left | MouseButtons.Right.
		/// </summary>
		private int buttons = 0;

		private List<hkBaseNode> contextMenuSelection = null;
		private hkTransition draggingTrans = null;	// Transition being dragged
		private hkTransition tempTrans = null;		// These are only used when creating a new transition
													// We don't want to alter the transition before we know we have a target

		// Mouse processing
		private MouseStateEnum mouseState = MouseStateEnum.None;
		private hkBehaviorEditorToolbar m_behaviorEditorToolbar;
				

		// outstanding changes
		protected bool m_selectionDirty = false;
		protected bool m_graphDirty = false;
		protected bool m_nameDirty = false;

		// preferences
		private bool m_autoCreateEvents = false;
		private bool m_reverseZoomDirection = false;
		private bool m_zoomExtentsOnGraphChange = false;
		
		// What's active in the character
		private hkState m_activeState = null;
		private hkTransition m_activeTransition = null;
		bool m_doingZoomEffect = false;

		Brush m_brushWhite = new SolidBrush(Color.FromArgb(255,255,255));
		Brush m_brushBlack = new SolidBrush(Color.FromArgb(  0,  0,  0));
		Brush m_brushText = new SolidBrush(Color.FromArgb(  0,  0,  0));
		Brush m_behFileReferenceBrush = new SolidBrush(Color.FromArgb(255, 190, 190));
		Brush m_customGeneratorBrush = new SolidBrush(Color.FromArgb(200, 255, 200));
		Brush m_modGeneratorBrush = new SolidBrush(Color.FromArgb(190, 255, 225));
		Brush m_clipBrush = new SolidBrush(Color.FromArgb(190, 190, 255));
		Brush m_blendBrush = new SolidBrush(Color.FromArgb(255, 245, 115));
		Brush m_addBlendBrush = new SolidBrush(Color.FromArgb(255, 215, 133));
		Brush m_behaviorGraphBrush = new SolidBrush(Color.FromArgb(255, 144, 144));
		Brush m_emptyNodeBrush = new SolidBrush(Color.FromArgb(220, 220, 220));
		Brush m_dropShadowBrush = new SolidBrush(Color.FromArgb(150, 150, 150));
		Brush m_hiliteBrush = new SolidBrush(Color.FromArgb(255, 60, 60));
		Brush m_nowPlayingBrush = new SolidBrush(Color.FromArgb(  0,255,  0));
		Brush m_lineColorBrush = new SolidBrush(Color.FromArgb(  0,  0,  0));
		Brush m_transitionTextBrush = new SolidBrush(Color.FromArgb(190,200,190));
		Brush m_missingCLIBrush = new SolidBrush(Color.FromArgb(255, 200, 200));
		Pen m_secondaryHilitePen = new Pen(Color.FromArgb(190,  0,  0),1);
		Pen m_hilitePenThick = new Pen(Color.Red, 6);
		Pen m_nowPlayingPen = new Pen(Color.FromArgb(0,190,  0), 6);
		Pen m_stateOutlinePen = new Pen(Color.FromArgb(80, 80, 80), 1);
		Pen m_missingCLIPen = new Pen(Color.FromArgb(190,  0,  0), 2);
		Pen m_lineColorPen = new Pen(Color.FromArgb( 40, 40,40), 2);
		Pen m_lineColorPenThick = new Pen(Color.FromArgb( 40, 40,40), 4);

		Font m_stateFont = new Font("Arial", k_defaultFontSize);
		Font m_transitionFont = new Font("Arial", k_defaultTransitionFontSize);
		StringFormat m_stateStringFormat = new StringFormat(0);

		Bitmap m_buffer = null;
		Bitmap m_buffer2 = null;
		Bitmap m_pickerBuffer = null;

		hkBehaviorGraph m_currentBehaviorGraph = null;
		string m_traceParentsString = "";

		protected bool m_onlyGraphSelected;

		/// <summary>
		/// Imports the GDI block-transfer routine, which copies pixel rectangles between device
		/// contexts given as raw handles.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("gdi32.dll")]
		public static extern long BitBlt(IntPtr hdcDest, int nXDest, int nYDest, int nWidth, int nHeight, IntPtr hdcSrc, int nXSrc, int nYSrc, int dwRop); 

		// Keyboard handling
		protected override void OnKeyDown(System.Windows.Forms.KeyEventArgs e)
		{
			// Pressing the DELETE key attempts to delete the selected objects
			if (e.KeyCode == Keys.Delete)
			{
				// Deletion acts on the global selection held by hkDataStore, not on anything
				// stored in this control, and marking the key handled stops further processing of
				// it.
				hkDataStore.DeleteSelectedObjects(true);
				e.Handled = true;
			}
		}

		////////////////////////////////////////////
		// Global keypresses. Showing the editor
		// works regardless of focus; the rest
		// require the graph view to hold this editor.
		////////////////////////////////////////////
		protected bool OnGlobalKeyDown(KeyEventArgs e)
		{
			// Keys are compared by KeyCode: Mono's KeyValue also carries the modifier bits.
			// The three inequality tests only reject G with exactly one modifier held;
			// Ctrl+Shift+G still passes because ModifierKeys then equals none of the single flags.
			if ((e.KeyCode == Keys.G) &&										// [G]
				(Control.ModifierKeys != Keys.Shift) &&	// shift[G]
				(Control.ModifierKeys != Keys.Control) &&// ctrl[G]
				(Control.ModifierKeys != Keys.Alt))		// alt[G]
			{
				ShowBehaviorEditor();

				return true;
			}

			// The host is found by its layout name; when it is not this control's parent the
			// method returns false and the remaining shortcuts are ignored.
			Control graphView = hkLayoutManager.FindControl("Graph View");

			if (graphView != Parent)					// Behavior editor MUST have focus to process
				return false;								// the rest of these...
			else if ((e.KeyCode == Keys.R) && (e.Control))		// ctrl[R]
			{
				// Ctrl+R shows the rename dialog modally and disposes it once it closes.
				hkAutoRenameForm rename = new hkAutoRenameForm();
				rename.ShowDialog();
				rename.Dispose();
				e.Handled = true;

				return true;
			}
			else if ((e.KeyCode == Keys.R) && !e.Control)	// [R] without ctrl
			{
				// Plain R runs the rename form's OK handler directly with null sender and
				// arguments, so the rename is applied without the dialog ever being shown.
				hkAutoRenameForm rename = new hkAutoRenameForm();
				rename.OKButton_Click(null, null);
				rename.Dispose();
				e.Handled = true;

				return true;
			}
			else if ((e.KeyCode == Keys.A) && e.Control)	// ctrl[A]
			{
				// Branches are tested in order and this one checks only Control, so Ctrl+Shift+A
				// and Ctrl+Alt+A also select everything rather than just states or transitions.
				Select("all");
				e.Handled = true;

				return true;
			}
			else if ((e.KeyCode == Keys.A) && e.Shift)		// shift[A]
			{
				Select("states");
				e.Handled = true;

				return true;
			}
			else if ((e.KeyCode == Keys.A) && e.Alt)		// alt[A]
			{
				Select("transitions");
				e.Handled = true;

				return true;
			}
			else if ((e.KeyCode == Keys.Z) && (e.Shift) &&
					!e.Alt && !e.Control)				// shift[Z] only 
			{
				ZoomExtentsAll(null);
				e.Handled = true;

				return true;
			}
			else if ((e.KeyCode == Keys.Z) && (e.Modifiers & Keys.Alt) != 0)	// alt[Z]
			{
				// Alt is tested through the modifier mask, so Shift+Alt+Z, which the branch above
				// rejects, zooms to the selection here.
				ZoomExtentsSelected();
				e.Handled = true;

				return true;
			}
			else if ((e.KeyCode == Keys.D7) && (e.Shift) &&
				(e.Modifiers & Keys.Control) != 0)	// shift-ctrl-[7]
			{
				// Only Control is masked, so Ctrl+Shift+Alt+7 also triggers this branch.
				ConnectAll();				
				e.Handled = true;

				return true;
			}

			// False tells the caller the key was not consumed.
			return false;
		}
				
		// Clean up any resources being used.
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
					components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Enables drag and drop, hooks drag, drop and resize handlers, and loads the image list
		/// whose "zoom" entry DoOnMouseMove turns into the zoom cursor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(hkBehaviorEditor));
			this.imageList1 = new System.Windows.Forms.ImageList(this.components);
			this.SuspendLayout();
			// 
			// imageList1
			// 
			this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
			this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
			this.imageList1.Images.SetKeyName(0, "zoom");
			// 
			// hkBehaviorEditor
			// 
			this.AllowDrop = true;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Name = "hkBehaviorEditor";
			this.DragOver += new System.Windows.Forms.DragEventHandler(behaviorEditor_DragEffect);
			this.DragDrop += new System.Windows.Forms.DragEventHandler(behaviorEditor_DragDrop);
			this.DragEnter += new System.Windows.Forms.DragEventHandler(behaviorEditor_DragEffect);
			this.Resize += new System.EventHandler(this.hkBehaviorEditor_Resize);
			this.ResumeLayout(false);
		}

		/// <summary>
		/// The timer is built only once; the counter is set to 1000000 at that point only, so a
		/// restart resumes from the last offset instead of resetting it.
		/// </summary>
		private void StartAntsTimer()
		{
			if(m_antsTimer == null)
			{
				m_antsOffset = 1000000;
				m_antsTimer = new Timer();
				m_antsTimer.Interval = 100;
				m_antsTimer.Tick += new EventHandler(OnAntsTimerTick);
			}
		   
			m_antsTimer.Start();
		}
		
		private void StopAntsTimer()
		{
			if(m_antsTimer != null)
				m_antsTimer.Stop();
		}

		/// <summary>
		/// Counts down once per 100 ms tick and wraps back to 1000000 below zero, keeping the
		/// offset non-negative; each tick repaints the whole control.
		/// </summary>
		private void OnAntsTimerTick(Object obj, EventArgs ea)
		{
			 m_antsOffset--;
			 if(m_antsOffset < 0)
				 m_antsOffset = 1000000;

			 Invalidate();
		}

		// Convenience routines for dealing with the view on the current behavior graph
		private float offsetX { get { return CurrentBehaviorGraph.OffsetX; } set { CurrentBehaviorGraph.OffsetX = value; } }
		private float offsetY { get { return CurrentBehaviorGraph.OffsetY; } set { CurrentBehaviorGraph.OffsetY = value; } }	
		/// <summary>
		/// Like offsetX and offsetY above, the view lives on CurrentBehaviorGraph, and those two
		/// dereference it without a null check, so callers need a graph (the mouse handlers test
		/// NoGraph first); zoom alone reads as 1 with no graph, and each set refreshes the
		/// zoom-dependent values.
		/// </summary>
		private float zoom
		{
			get
			{
				if (CurrentBehaviorGraph != null)
					return CurrentBehaviorGraph.Zoom;
				else
					return 1;
			}
			set
			{
				CurrentBehaviorGraph.Zoom = value;
				UpdateZoomDependentVariables();
			}
		}		
		
		// Convert internal coordinates to screen coordinates
		// - internal coordinates are per-graph coordinates that are indepenadent of zoom and pan
		// - screen coordinates are per-screen and are dependent on the zoom and pan of the active graph
		private void Internal2Screen(ref float x, ref float y)
		{
			// The offset is added before scaling, so screen = (internal + offset) * zoom; x = 100,
			// offsetX = 20, zoom = 2 gives 240.
			x = x + offsetX;
			y = y + offsetY;

			x = x * zoom;
			y = y * zoom;
		}

		private void Internal2Screen(ref float x, ref float y, ref float w, ref float h)
		{
			// Width and height are only scaled, never offset, because they are sizes rather than
			// positions.
			x = x + offsetX;
			y = y + offsetY;
			
			x = x * zoom;
			y = y * zoom;
			w = w * zoom;
			h = h * zoom;
		}

		/// <summary>
		/// Uses the given graph's own offset and zoom, so a graph other than the current one can be
		/// mapped.
		/// </summary>
		private void Internal2Screen(hkBehaviorGraph g, ref float x, ref float y, ref float w, ref float h)
		{
			x = x + g.OffsetX;
			y = y + g.OffsetY;
			
			x = x * g.Zoom;
			y = y * g.Zoom;
			w = w * g.Zoom;
			h = h * g.Zoom;
		}

		/// <summary>
		/// Exact inverse of Internal2Screen: divide by zoom first, then subtract the offset, so 240
		/// at zoom 2 and offsetX 20 maps back to 100; the zoom handlers here keep zoom at 0.1 or
		/// above.
		/// </summary>
		private void Screen2Internal(ref float x, ref float y)
		{
			x = x / zoom;
			y = y / zoom;

			x = x - offsetX;
			y = y - offsetY;
		}

		private void Screen2Internal(ref float x, ref float y, ref float w, ref float h)
		{
			x = x / zoom;
			y = y / zoom;
			x = x - offsetX;
			y = y - offsetY;

			w = w / zoom;
			h = h / zoom;
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			if(NoGraph())
				return;

			// Taking focus lets later key presses reach OnKeyDown.
			this.Focus();

			// Right mouse + ctrl = add a new state
			if(e.Button == MouseButtons.Right && Control.ModifierKeys == Keys.Control)
			{
				// State creation, its added message and the selection change sit between
				// BeginGroup and EndGroup with the same name, so they are recorded as one undo
				// group.
				hkUndoSystem.BeginGroup("Add Empty State");

				float x = e.X;
				float y = e.Y;

				// The click point is converted so the new state lands under the cursor at any pan
				// or zoom.
				Screen2Internal(ref x, ref y);
					
				hkState state = CreateStateNoMessages(x, y);
				hkDataStore.SendObjectsAddedMessage(state, false);

				// The graph is selected before the new state is selected as its child, and the
				// SelectionChange message then tells listeners the selection moved.
				hkDataStore.Selection.SelectExistingObjectOrParent(m_currentBehaviorGraph, true);
				hkDataStore.Selection.SelectChild(state);

				hkMessagePump.Send(this, "SelectionChange", null, null, null);

				mouseState = MouseStateEnum.None;
				Invalidate();

				hkUndoSystem.EndGroup("Add Empty State");
			}
			else if(e.Button == MouseButtons.XButton1) // View Parent.
			{
				ZoomToParent();
				return;
			}
			else if(e.Button == MouseButtons.Right && Control.ModifierKeys == (Keys.Alt))
			{
				ZoomExtentsAll(null);
				return;
			}
			else if (mouseState == MouseStateEnum.None)
			{
				// Both the integer screen position (the fields ending in i) and the internal
				// position are stored: screen values drive the right-drag threshold and zoom,
				// while internal values drive state movement.
				downXi = prevXi = currXi = e.X;
				downYi = prevYi = currYi = e.Y;

				float x = e.X;
				float y = e.Y;

				Screen2Internal(ref x, ref y);

				downX = prevX = currX = initialDownXInternal = x;
				downY = prevY = currY = initialDownYInternal = y;

				// The first press sets the mask; any press while still in Premove is ORed in
				// below, so left then right before moving becomes a pan.
				buttons = (int)e.Button;

				contextMenuSelection = null;
				draggingTrans = null;
				tempTrans = null;

				// No action is chosen yet; DoOnMouseMove decides on the first real movement.
				mouseState = MouseStateEnum.Premove;
			}
			else if(mouseState == MouseStateEnum.Premove)
			{
				buttons |= (int)e.Button;			// Combine the buttons pressed so far
			}
		}
		
		protected override void OnMouseMove(MouseEventArgs e)
		{
			if (NoGraph()) return;

			DoOnMouseMove(e, false);
		}

		/// <summary>
		/// Does the mouse-move work, and forceMove pushes an update through even when the cursor
		/// position has not changed.
		/// </summary>
		protected void DoOnMouseMove(MouseEventArgs e, bool forceMove)
		{
			// Update Mouse data 
			if((e.X != currXi) || (e.Y != currYi) || (forceMove))
			{	
				prevXi = currXi;
				prevYi = currYi;
				currXi = e.X;
				currYi = e.Y;

				prevX = currX;
				prevY = currY;
				// currX and currY receive screen values here and are converted on the next line,
				// while prevX and prevY keep the previous internal values, so currX - prevX is a
				// step in internal units.
				currX = e.X;
				currY = e.Y;

				Screen2Internal(ref currX, ref currY);	// currX and currY are used a lot and need to be in internal coords
			}
			else
				return;

			if(mouseState == MouseStateEnum.Premove)
			{	// Decide what action we'll take based on what we hit and what buttons are pressed

				// Left-button order: drag a new transition out of a state, grab a transition end,
				// lasso on empty space, then click selection by modifier.
				if(buttons == (int)MouseButtons.Left)
				{
					// Left mouse can do drag or select operations
					List<hkBaseNode> hitList = HitTestPoint(prevXi, prevYi);

					// Start a new transition drag from a state?
					if((hitList != null) && (hitList[0].ClassType == hkClassEnum.State))						
					{					
						bool createNewTrans = HitTestStateDragout(currX, currY, (hitList[0] as hkState));

						if(createNewTrans)
						{
							hkUndoSystem.BeginCollecting("Create Transition(s)");
							
							// Undo recording is off while the temporary transition is linked into
							// the graph's transitions and into the state's outgoing and incoming
							// lists, both pointing at the same state until a target is found.
							hkUndoSystem.Disable();
							tempTrans = new hkTransition();
							tempTrans.ParentNodes.AddRef(CurrentBehaviorGraph.Transitions);
							tempTrans.StateFrom.AddRef((hitList[0] as hkState).TransitionsOut);
							tempTrans.StateTo.AddRef((hitList[0] as hkState).TransitionsIn);
							tempTrans.Priority = 1;
							hkUndoSystem.Enable();

							mouseState = MouseStateEnum.CreateT;
							StartAntsTimer();
						
							return;
						}					
					}
					
					// Start a new transition drag from a transition?
					if((hitList != null)  &&
					   (Control.ModifierKeys != Keys.Control) &&
					   (Control.ModifierKeys != Keys.Alt) &&
					   (Control.ModifierKeys != Keys.Shift))
					{
						int index = -1;
						// A positive result means the end of transition index was hit: 1 selects
						// DragT1 and any other positive value selects DragT2.
						int what = HitTestAllTransitionEnds(currX, currY, out index);

						if(what > 0)
						{
							if(what == 1)
								mouseState = MouseStateEnum.DragT1;
							else
								mouseState = MouseStateEnum.DragT2;

							hkUndoSystem.BeginCollecting("Rewire Transition(s)");
							StartAntsTimer();
						
							if(CurrentBehaviorGraph.Transitions.Deref(index).Multiple)
							{
								if(mouseState != MouseStateEnum.DragT1 && mouseState != MouseStateEnum.DragT2)
									MultiTransContextMenu(CurrentBehaviorGraph.Transitions.Deref(index), false, false);
							}
							else
							{
								hkDataStore.SelectSingleObject(this, CurrentBehaviorGraph.Transitions.Deref(index));
							}

							draggingTrans = CurrentBehaviorGraph.Transitions.QuickDeref(index);

							// If no transition comes back, the mode returns to Premove so the next
							// move chooses again.
							if(draggingTrans == null)
								mouseState = MouseStateEnum.Premove;

							return;
						}
					}

					// Start a lasso?
					if(hitList == null)
					{	
						// A press on empty space starts a lasso whose far corner follows currX and
						// currY.
						hkUndoSystem.BeginCollecting("Select state(s)");

						mouseState = MouseStateEnum.Lasso;
						StartAntsTimer();
					}
					else
					{	// Select state(s)/trans(s)
						// ctrl = toggle subset of items
						if(Control.ModifierKeys == Keys.Control)
						{	
							// Put up a menu that sets the selection directly
							// as each item is clicked on.
							if (hitList.Count == 1)
							{
								// Ctrl-clicking a Multiple transition opens a checklist of every
								// transition between its from and to states. Items already in the
								// global selection are checked, and clicking one XORs it into the
								// selection.
								hkTransition trans = hitList[0] as hkTransition;
								if ((trans != null) && (trans.Multiple == true))
								{
									ContextMenuStrip cm = new ContextMenuStrip();
									cm.AutoSize = true;

									List<hkTransition> transList = MultiTransitionList(trans.StateFrom.QuickDeref(0), trans.StateTo.QuickDeref(0));
									List<hkBaseNode> globalList = (hkDataStore.Selections).DerefAllToList();

									for (int i = 0; i < transList.Count; i++)
									{
										ToolStripMenuItem menuItem = new ToolStripMenuItem();
										menuItem.Tag = transList[i];
										menuItem.Name = transList[i].Name;
										menuItem.Text = (transList[i]).Name;
										menuItem.Checked = globalList.Contains(transList[i]);
										menuItem.CheckOnClick = true;

										menuItem.CheckedChanged += multiTransMenuItem_CheckedChanged;

										cm.Items.Add(menuItem);
									}
								
									// The menu is centred horizontally on the press point.
									Point menuSpot = new Point(downXi - cm.Width / 2, downYi);
									cm.Show((Control)this, menuSpot);


									mouseState = MouseStateEnum.None;
									return;
								}
							}

							// Ctrl on an already selected object only toggles it out. On an
							// unselected one it toggles it in and starts a drag, so one gesture
							// can add an item and move the selected set.
							if(AlreadySelected(hitList[0]))
							{
								this.LocalToGlobalSelectionXor(hitList);
								mouseState = MouseStateEnum.None;
								return;
							}

							hkUndoSystem.BeginCollecting("Move state(s)");

							this.LocalToGlobalSelectionXor(hitList);
							mouseState = MouseStateEnum.Drag;
						}
						else if(Control.ModifierKeys == (Keys.Shift|Keys.Alt))
						{	// alt + shift = subtract from selection set
							this.LocalToGlobalSelectionSubtract(hitList);
							mouseState = MouseStateEnum.None;
							return;
						}
						else if(Control.ModifierKeys == Keys.Shift)
						{
							if((hitList != null) && (hitList.Count == 1))
							{
								// Shift-clicking a single object looks up its triggering event and
								// sends an EventRequest for it; with several hits or no event
								// nothing is sent.
								hkEvent evt = null;

								if(hitList[0] is hkTransition)
								{
									evt = GetTheEvent(hitList[0] as hkTransition);
								}
								else if(hitList[0] is hkState)
								{
									evt = GetTheEvent(hitList[0] as hkState);
								}

								if(evt != null)
								{
									hkMessagePump.Send(this, "EventRequest", evt, null, null);
								}
							}

							mouseState = MouseStateEnum.None;
						}
						else
						{	// plain old click
							if(hitList.Count == 1)
							{
								hkTransition trans = hitList[0] as hkTransition;
								// A plain click on a Multiple transition enters Drag without
								// touching the selection.
								if((trans != null) && (trans.Multiple == true))
								{
									mouseState = MouseStateEnum.Drag;
									return;
								}
							}
					
							// Keeping an existing selection lets a click on one selected state
							// drag the whole selected set.
							hkUndoSystem.BeginCollecting("Move state(s)");

							// only reset selection if the object in question isn't already selected
							if(AlreadySelected(hitList[0]) == false)
								this.LocalToGlobalSelectionReplace(hitList);

							mouseState = MouseStateEnum.Drag;
						}
					}
				}
				else if(buttons == (int)MouseButtons.Middle || buttons == (int)(MouseButtons.Left | MouseButtons.Right))
				{
					hkUndoSystem.BeginCollecting("Pan behavior editor");
					mouseState = MouseStateEnum.Pan;
					Cursor.Current = Cursors.NoMove2D;
				}
				else if(buttons == (int)MouseButtons.Right)
				{
					// A right drag becomes zoom only after moving more than 8 pixels on either
					// axis from the press point; until then the mode stays Premove.
					int dx = Math.Abs(currXi - downXi);
					int dy = Math.Abs(currYi - downYi);

					if(dx > 8 || dy > 8)
					{
						hkUndoSystem.BeginCollecting("Zoom behavior editor");

						mouseState = MouseStateEnum.Zoom;

						Bitmap zoomBitmap = imageList1.Images["zoom"] as Bitmap;

						Graphics gr = Graphics.FromImage(zoomBitmap);
						// The top-left pixel colour is taken as the cursor bitmap's background and
						// made transparent.
						zoomBitmap.MakeTransparent(zoomBitmap.GetPixel(0, 0));
						gr.Dispose();

						IntPtr Hicon = zoomBitmap.GetHicon();
						Cursor c = new Cursor(Hicon);

						Cursor.Current = c;
					}
				}
			}  // MouseState: premove 


			if(mouseState == MouseStateEnum.Pan)
			{
				// The internal-space step since the last move is added to the view offset, so the
				// grabbed point follows the cursor.
				offsetX += currX - prevX;
				offsetY += currY - prevY;

				// Recomputing currX after the offset change makes it equal prevX, the grabbed
				// point; otherwise the next step would also include this pan. At zoom 1, a 10 px
				// move right raises offsetX by 10 and currX drops back by 10.
				currX = e.X;
				currY = e.Y;

				Screen2Internal(ref currX, ref currY);

				Invalidate();
			}
			else if(mouseState == MouseStateEnum.Drag)
			{
				// Move all selected states
				for(int i = 0; i < hkDataStore.Selections.RefCount; i++)
				{
					// Only selected objects of class State move, each by the same internal step;
					// other selected objects are left alone.
					if(hkDataStore.Selections.Deref(i).ClassType == hkClassEnum.State)
					{
						hkState state = hkDataStore.Selections.Deref(i) as hkState;	 
						state.X += (currX - prevX);
						state.Y += (currY - prevY);
					}
				}

				// check to see if we should pan the screen
				PanOnDrag(e);

				Invalidate();
			}
			else if(mouseState == MouseStateEnum.DragT1) // Transition Targets
			{
				// check to see if we should pan the screen
				PanOnDrag(e);

				Invalidate();
			}
			else if (mouseState == MouseStateEnum.DragT2)
			{
				// check to see if we should pan the screen
				PanOnDrag(e);

				Invalidate();
			}
			else if(mouseState == MouseStateEnum.CreateT)	// Dragging from + state
			{
				// check to see if we should pan the screen
				PanOnDrag(e);

				Invalidate();
			}
			else if(mouseState == MouseStateEnum.Lasso)
			{
				// check to see if we should pan the screen
				PanOnDrag(e);

				currX = e.X;
				currY = e.Y;

				Screen2Internal(ref currX, ref currY);

				Invalidate();
			}
			else if (mouseState == MouseStateEnum.Zoom)
			{
				// Save mousedown point in internal coords BEFORE changing zoom...
				float downX, downY;
				downX = downXi;
				downY = downYi;
				Screen2Internal(ref downX, ref downY);

				// Update zoom level
				float dz = currYi - prevYi;
				// With 35 px of downward movement, dz = 35 / -350 = -0.1 and zoom is multiplied by
				// 0.9. The ±0.5 clamp keeps one step between ×0.5 and ×1.5, and the reverse
				// preference flips the sign.
				if (m_reverseZoomDirection) dz *= -1;

				dz /= -350;

				if (dz > .5) dz = .5f;
				if (dz < -.5) dz = -.5f;
				dz = 1 + dz;

				// Zoom is kept between 0.1 and 25; each assignment runs the setter and refreshes
				// zoom-dependent values.
				zoom *= dz;
				if (zoom > 25) zoom = 25;
				if (zoom < .1) zoom = .1f;

				// Save mousedown point in internal coords AFTER changing zoom...
				float postZoomDownX, postZoomDownY;
				// The offset is shifted so the press point stays under the same pixel. Going from
				// zoom 1 to 2 with offset 0 and a press at x = 200 gives 200 before and 100 after,
				// so offsetX becomes -100 and screen 200 again maps to internal 200.
				postZoomDownX = downXi;
				postZoomDownY = downYi;
				Screen2Internal(ref postZoomDownX, ref postZoomDownY);

				// And adjust so that we zoom to the mouse position, not to the origin
				offsetX += (postZoomDownX - downX);
				offsetY += (postZoomDownY - downY);

				Invalidate();
			}
		}

		/// <summary>
		/// Toggles the item's transition in the global selection by XOR, whatever the new Checked
		/// value is.
		/// </summary>
		private void multiTransMenuItem_CheckedChanged(object sender, EventArgs e)
		{
			
			ToolStripMenuItem item = sender as ToolStripMenuItem;
			if(item != null)
			{
				List<hkBaseNode> listV = new List<hkBaseNode>();
				listV.Add(item.Tag as hkTransition);
				LocalToGlobalSelectionXor(listV);
			}
		}
	 
	    /// <summary>
	    /// One notch of delta 120 gives dz = -0.12, negated unless reversed to +0.12, so by default
	    /// an upward notch multiplies zoom by 1.12 about the cursor.
	    /// </summary>
	    protected override void OnMouseWheel(MouseEventArgs e)
		{
			if(NoGraph())
				return;

			// Update zoom level
			float dz = e.Delta * -0.001f; 

			// Each notch reopens and closes an undo group named like the right-drag zoom group.
			hkUndoSystem.MaybeContinueLastGroup("Zoom behavior editor");

			// Save mouse point in internal coords BEFORE changing zoom...
			float beforeZoomFocusX = e.X;
			float beforeZoomFocusY = e.Y;
			Screen2Internal(ref beforeZoomFocusX, ref beforeZoomFocusY);

			// reverseZoomDirection just negates my zoom for certain data sets...
			if (!m_reverseZoomDirection)
				dz *= -1;

			// The same ±0.5 step clamp and 0.1 to 25 zoom range as right-drag zoom apply.
			if (dz > .5)
				dz = .5f;
			if (dz < -.5)
				dz = -.5f;
			dz = 1 + dz;

			zoom *= dz;

			if(zoom > 25) 
				zoom = 25;
			
			if(zoom < .1) 
				zoom = .1f;

			// Save mouse point in internal coords AFTER changing zoom...
			float afterZoomFocusX = e.X;
			float afterZoomFocusY = e.Y;
			Screen2Internal(ref afterZoomFocusX, ref afterZoomFocusY);

			// And adjust so that we zoom to the mouse position, not to the origin
			offsetX += (afterZoomFocusX - beforeZoomFocusX);
			offsetY += (afterZoomFocusY - beforeZoomFocusY);

			UpdateZoomDependentVariables();

			hkUndoSystem.EndGroup("Zoom behavior editor");
			Invalidate();
		}

		/// <summary>
		/// Auto-scrolls when the cursor is within 5 px of the left, right or bottom edge, or inside
		/// the toolbar strip, and is moving toward that edge. A 12-unit leftward step at the left
		/// edge adds 12 / 1.2 = 10 to offsetX.
		/// </summary>
		void PanOnDrag(MouseEventArgs e)
		{
			float scrollSpeed = 1.2F;

			// pan on drag
			if((e.X < 5) && (currX < prevX))
				offsetX -= (currX - prevX) / scrollSpeed;
			if((e.Y < k_toolbarHeight) && (currY < prevY))
				offsetY -= (currY - prevY) / scrollSpeed;
			if((e.Y > (this.Size.Height - 5)) && (currY > prevY))
				offsetY -= (currY - prevY) / scrollSpeed;
			if((e.X > (this.Size.Width - 5)) && (currX > prevX))
				offsetX -= (currX - prevX) / scrollSpeed;
		}

		// If trans param is multiple, then we need to stay aware of what's in
		// the global selection, but only return a default if the transition is
		// a single.
		private hkEvent GetTheEvent(hkTransition trans)
		{
			// For a Multiple transition, the last sibling between the same two states with
			// DefaultMultiple set supplies the event. If none is set, the chooser menu opens and
			// null is returned, so the caller sends no EventRequest.
			hkEvent retVal = null;

			if(trans.Multiple)
			{
				List<hkTransition> transitionList = MultiTransitionList(trans.StateFrom.QuickDeref(0), trans.StateTo.QuickDeref(0));
			 
				foreach(hkTransition t in transitionList)
				{
					if(t.DefaultMultiple == true)
						retVal = t.Event.QuickDeref(0);
				}

				if (retVal == null)
				{
					MultiTransContextMenu(trans, true, true);
				}

			}
			else
			{
				retVal = trans.Event.QuickDeref(0);
			}
			
			return retVal;
		}

		/// <summary>
		/// Finds the event that moves the parent graph's active state into this state. It returns
		/// null when the graph has no active state, and the first parent node is cast to
		/// hkBehaviorGraph, so the state must sit directly in a graph.
		/// </summary>
		private hkEvent GetTheEvent(hkState state)
		{
			if(state == null)
				return null;

			hkEvent retVal = null;
			bool foundMultiDef = false;
			bool isMultiple = false;
			hkTransition theMultiple = null;
			hkState parentActiveState = null;

			hkBehaviorGraph parentGraph = state.ParentNodes.Deref(0) as hkBehaviorGraph;
			parentActiveState = parentGraph.GetActiveState(null);

			if(parentActiveState == null)
				return null;

			for(int i = 0; i < state.TransitionsIn.RefCount; i++)
			{
				var theTrans = state.TransitionsIn.Deref(i);

				// A single transition from the active state, or one with no from-state, returns
				// its event at once; single transitions from other states are skipped, and among
				// Multiple ones only a DefaultMultiple one counts.
				if(theTrans.StateFrom.RefCount > 0)	// [To State] only
				{
					theMultiple = theTrans;

					if(theTrans.Multiple == true)
					{
						isMultiple = true;

						if((theTrans.DefaultMultiple == true) && (theTrans.StateFrom.Deref(0) == parentActiveState))
						{
							retVal = theTrans.Event.QuickDeref(0);
							foundMultiDef = true;
							break;
						}
					}
					else if(theTrans.StateFrom.Deref(0) == parentActiveState)
					{
						retVal = theTrans.Event.QuickDeref(0);
						break;
					}
				}
				else
				{	// No [From State]
					if(theTrans.Multiple == true)
					{
						isMultiple = true;

						if(theTrans.DefaultMultiple == true)
						{
							retVal = theTrans.Event.QuickDeref(0);
							foundMultiDef = true;
							break;
						}
					}
					else
					{
						retVal = theTrans.Event.QuickDeref(0);
						break;
					}
				}

				// Reaching the last incoming transition without a default after seeing any
				// Multiple opens the chooser for the last transition that had a from-state, or
				// else for the last one checked.
				if(i == state.TransitionsIn.RefCount - 1 && foundMultiDef == false) // last one
				{
					if(isMultiple)
					{
						if(theMultiple != null)
							MultiTransContextMenu(theMultiple, true, true);
						else
							MultiTransContextMenu(theTrans, true, true);
					}
				}
			}

			return retVal;
		}
	}
}
