/*
 * Paints the editor canvas for the current behaviour graph. OnPaint shows a plain gray gradient
 * when there is no graph; otherwise DoPaint redraws the whole graph into a cached bitmap through
 * DrawGraph. The layers go in this order: shadows, selection highlights, state bodies,
 * transitions, off-screen arrows, the trace title strip, and then the transition being created or
 * the lasso. DoPaint then saves the pixels under the active state or transition into a second
 * bitmap, paints that overlay, copies the result to the screen and puts the saved pixels back, so
 * the cached buffer never keeps the overlay. DrawState draws every state look (shadow, highlight,
 * active, picker, normal) using the pens, brushes and fonts made by InitializeDrawingObjects and
 * resized by UpdateZoomDependentVariables.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using CustomDlgs;


// =============================================
//       C O M M O N   F U N C T I O N S
//



namespace LanroRen
{
    public partial class hkBehaviorEditor : UserControl, hkIRefMessage, hkIMessageListeningDistance
    {


        #region Functions -

        /// <summary>
        /// Reports whether a back buffer exists; m_buffer is first made in DoPaint, so this stays
        /// true until a graph has been painted once.
        /// </summary>
        protected bool NoBuffer()
        {
            if (m_buffer == null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Left empty on purpose: OnPaint covers the whole client area, either with the gradient or
        /// with the buffer, so a default background erase would only paint the same pixels twice.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs pea)
        {
            // everything is painted in OnPaint
        }

        protected override void OnPaint(PaintEventArgs pea)
        {
            // Without a graph the buffers are neither created nor touched; the 90 degree gradient
            // runs from lighter gray at the top to darker gray at the bottom.
            if (CurrentBehaviorGraph == null)
            {
                using (LinearGradientBrush backBrush = new LinearGradientBrush(new RectangleF(0, 0, Width, Height), Color.FromArgb(175, 175, 175), Color.FromArgb(150, 150, 150), 90.0f))
                {
                    pea.Graphics.FillRectangle(backBrush, 0, 0, Width, Height);
                }
                return;
            }

            DoPaint(pea.Graphics);
            Validate();
        }

        /// <summary>
        /// Sizes each state of the given graph to fit its name: the name is measured in 9 pt Arial,
        /// widened by 20% and floored at 100. For example, a measured 70 gives 84, which is raised
        /// to 100, while 120 gives 144. W is written only when it differs, with the undo system
        /// disabled around the write, and the method returns true if any state changed.
        /// </summary>
        private bool FixStateWidths(hkBehaviorGraph bg)
        {
            Font font = new Font("Arial", 9.0f);
            Graphics g = CreateGraphics();
            bool changed = false;

            for (int i = 0; i < bg.States.RefCount; i++)
            {
                hkState state = bg.States.Deref(i);
                if (state == null)
                {
                    continue;
                }

                SizeF size = g.MeasureString(state.Name, font);
                float width = size.Width * 1.2f;
                if (width < 100)
                {
                    width = 100;
                }
                if (width != state.W)
                {
                    hkUndoSystem.Disable();
                    state.W = width;
                    hkUndoSystem.Enable();
                    changed = true;
                }
            }

            font.Dispose();
            g.Dispose();
            return changed;
        }

        /// <summary>
        /// Does the same width fitting for CurrentBehaviorGraph and returns false when there is
        /// none. Unlike the overload above, it keeps the flag returned by Disable and passes it to
        /// Enable when it turns undo back on.
        /// </summary>
        private bool FixStateWidths()
        {
            if (NoGraph())
            {
                return false;
            }

            Font font = new Font("Arial", 9.0f);
            Graphics g = CreateGraphics();
            bool changed = false;

            for (int i = 0; i < CurrentBehaviorGraph.States.RefCount; i++)
            {
                hkState state = CurrentBehaviorGraph.States.Deref(i);
                if (state == null)
                {
                    continue;
                }

                SizeF size = g.MeasureString(state.Name, font);
                float width = size.Width * 1.2f;
                if (width < 100)
                {
                    width = 100;
                }
                if (width != state.W)
                {
                    bool undoWasEnabled = hkUndoSystem.Disable();
                    state.W = width;
                    hkUndoSystem.Enable(undoWasEnabled);
                    changed = true;
                }
            }

            font.Dispose();
            g.Dispose();
            return changed;
        }

        /// <summary>
        /// Exposes the cached back buffer. A value set here is used as-is until DoPaint sees that
        /// its size no longer matches the control, at which point DoPaint disposes it and replaces
        /// it.
        /// </summary>
        public Bitmap Buffer
        {
            get { return m_buffer; }
            set { m_buffer = value; }
        }

        /// <summary>
        /// Both bitmaps are rebuilt only when the control size changes; a resize from 800x600 to
        /// 800x601, for example, disposes and recreates both. The Bitmap constructor that takes g
        /// matches the buffers to the screen surface's resolution.
        /// </summary>
        private void DoPaint(Graphics g)
        {
            if (m_buffer == null || m_buffer.Width != Width || m_buffer.Height != Height)
            {
                if (m_buffer != null)
                {
                    m_buffer.Dispose();
                }
                m_buffer = new Bitmap(Width, Height, g);
            }

            // The whole graph is redrawn into m_buffer on every paint; only the bitmap object
            // itself is reused.
            Graphics bufferGraphics = Graphics.FromImage(m_buffer);
            DrawGraph(bufferGraphics);

            if (m_buffer2 == null || m_buffer2.Width != Width || m_buffer2.Height != Height)
            {
                if (m_buffer2 != null)
                {
                    m_buffer2.Dispose();
                }
                m_buffer2 = new Bitmap(Width, Height, g);
            }

            // save the area under the active state/transition so it can be restored afterwards
            Rectangle activeBounds = ComputeActiveStateOrTransitionBounds(m_activeState, m_activeTransition);
            Graphics backupGraphics = Graphics.FromImage(m_buffer2);
            // Copies the active element's rectangle from m_buffer into the same place in
            // m_buffer2, since the source and destination rectangles are identical.
            backupGraphics.DrawImage(m_buffer, activeBounds, activeBounds, GraphicsUnit.Pixel);
            backupGraphics.Dispose();

            // The active overlay is painted into the buffer and shown on screen; the copy-back on
            // the next line then wipes it from m_buffer, so later paints start from a buffer
            // without the overlay.
            DrawActiveStateOrTransition(bufferGraphics, null, null);
            g.DrawImageUnscaled(m_buffer, 0, 0);

            bufferGraphics.DrawImage(m_buffer2, activeBounds, activeBounds, GraphicsUnit.Pixel);
            // Disposed only here because the overlay and the restore both draw through this
            // Graphics.
            bufferGraphics.Dispose();
        }

        /// <summary>
        /// Paints the layers in order, so later ones cover earlier ones. Shadows lie under
        /// everything, and highlight outlines are drawn before the state bodies, so only the part
        /// of the outline outside each body stays visible.
        /// </summary>
        private void DrawGraph(Graphics g)
        {
            using (LinearGradientBrush backBrush = new LinearGradientBrush(new RectangleF(0, 0, Width, Height), Color.FromArgb(175, 175, 175), Color.FromArgb(150, 150, 150), 90.0f))
            {
                g.FillRectangle(backBrush, 0, 0, Width, Height);
            }

            if (NoGraph())
            {
                // Placeholder for an empty editor: a title-coloured strip at y = 28, as tall as
                // the text, in the same place as the trace title drawn further down.
                Font font = new Font("Arial", 9.0f);
                SizeF size = g.MeasureString("<no graph selected>", font);
                Brush titleBrush = new SolidBrush(m_titleColor);
                g.FillRectangle(titleBrush, 0, 28, Width, size.Height);
                Brush textBrush = new SolidBrush(LineColor);
                g.DrawString("<no graph selected>", font, textBrush, 0, 28);
                font.Dispose();
                titleBrush.Dispose();
                textBrush.Dispose();
                return;
            }

            g.SmoothingMode = SmoothingMode.HighQuality;

            // drop shadows
            for (int i = 0; i < CurrentBehaviorGraph.States.RefCount; i++)
            {
                // Shadow pass: every state is drawn in shadow mode, offset down and to the right,
                // before any body is drawn.
                DrawState(g, CurrentBehaviorGraph.States.Deref(i), false, false, true, false, false, 0);
            }

            // Lists the graph's own states so that parent highlights are drawn only for parents
            // shown in this graph.
            List<hkBaseNode> graphStates = new List<hkBaseNode>();
            for (int i = 0; i < CurrentBehaviorGraph.States.RefCount; i++)
            {
                graphStates.Add(CurrentBehaviorGraph.States.Deref(i));
            }

            // selection highlights
            List<hkBaseNode> trace = hkDataStore.SelectionTrace.DerefAllToList();
            for (int i = 0; i < hkDataStore.Selections.RefCount; i++)
            {
                hkBaseNode selected = hkDataStore.Selections.Deref(i);

                // A selection may be a state or a transition; selections of any other class still
                // get their state parents highlighted in the loop below.
                if (selected.ClassType == hkClassEnum.STATE)
                {
                    DrawState(g, selected as hkState, true, false, false, false, false, 0);
                }
                if (selected.ClassType == hkClassEnum.TRANSITION)
                {
                    DrawTransition(g, selected as hkTransition, true, false, false, 0);
                }

                List<hkBaseNode> parents = new List<hkBaseNode>();
                // Asks for the selection's parents of class STATE; the result may contain nulls,
                // which the loop skips.
                FindRenderedParents(selected, hkClassEnum.STATE, false, ref parents);
                foreach (hkBaseNode parent in parents)
                {
                    if (parent != null && graphStates.Contains(parent))
                    {
                        Color oldHilite = m_hiliteColor;
                        m_hiliteColor = m_hiliteDimColor;
                        hkState parentState = parent as hkState;
                        bool secondary = true;
                        if (trace.Contains(parentState) || selected == parentState)
                        {
                            secondary = false;
                        }
                        DrawState(g, parentState, true, false, false, false, secondary, 0);
                        // Restored for each parent so that later drawing, such as the title strip
                        // and the lasso, uses the normal highlight colour.
                        m_hiliteColor = oldHilite;
                    }
                }
            }

            // states
            for (int i = 0; i < CurrentBehaviorGraph.States.RefCount; i++)
            {
                // Body pass: fills, outlines, strips, the start marker and names are drawn over
                // the shadows and highlight rings.
                DrawState(g, CurrentBehaviorGraph.States.Deref(i), false, false, false, false, false, 0);
            }

            // transitions
            for (int i = 0; i < CurrentBehaviorGraph.Transitions.RefCount; i++)
            {
                // Transitions are drawn after all states, so their lines and labels lie on top of
                // the state bodies.
                DrawTransition(g, CurrentBehaviorGraph.Transitions.Deref(i), false, false, false, 0);
            }

            // Arrows are drawn after the graph content, so they lie above states and transitions.
            byte arrows = ComputeArrows();
            DrawArrows(g, arrows);

            // A null string means the trace text has not been computed; an empty string means it
            // was computed and there is nothing to show. The text is therefore worked out once and
            // reused until something resets it to null.
            if (m_traceParentsString == null)
            {
                FigureOutTraceParentsString();
            }

            if (!string.IsNullOrEmpty(m_traceParentsString))
            {
                // Antialiasing is turned off for the flat title strip and turned back on
                // afterwards for the remaining layers.
                g.SmoothingMode = SmoothingMode.None;
                Font font = new Font("Arial", 9.0f);
                g.MeasureString(m_traceParentsString, font);
                // When only the graph itself is selected, the strip uses the highlight colour with
                // strip-white text instead of the title colour with line-coloured text.
                Brush titleBrush = new SolidBrush(m_onlyGraphSelected ? m_hiliteColor : m_titleColor);
                g.FillRectangle(titleBrush, 0, 28, Width, 17);
                Brush textBrush = new SolidBrush(m_onlyGraphSelected ? WhiteStripColor : LineColor);
                g.DrawString(m_traceParentsString, font, textBrush, 0, 28);
                font.Dispose();
                titleBrush.Dispose();
                textBrush.Dispose();
                g.SmoothingMode = SmoothingMode.HighQuality;
            }

            if (mouseState == MouseStateEnum.CreateT)
            {
                // A transition being created is drawn twice, first with the highlight and then in
                // its normal look on top.
                DrawTransition(g, tempTrans, true, false, false, 0);
                DrawTransition(g, tempTrans, false, false, false, 0);
            }

            if (mouseState == MouseStateEnum.Lasso)
            {
                // The dash offset comes from m_antsOffset; for example, a counter of 6 shifts the
                // dashes by 3, so changing the counter between paints makes the dashes move along
                // the edges.
                Pen antsPen = new Pen(m_hiliteColor, 2);
                antsPen.DashStyle = DashStyle.Dash;
                antsPen.DashOffset = m_antsOffset * 0.5f;

                int x1 = downXi;
                int y1 = downYi;
                int x2 = currXi;
                int y2 = currYi;

                g.SmoothingMode = SmoothingMode.None;
                // Translucent blue fill with alpha 96, so the states under the lasso remain
                // visible.
                Color lassoColor = Color.FromArgb(96, 0, 0, 192);
                Brush lassoBrush = new SolidBrush(lassoColor);

                int left, right, top, bottom;
                // Sorts the two corners so the width and height are never negative. For example, a
                // press at (200,150) and a current point of (120,90) give left 120, right 200, top
                // 90 and bottom 150.
                if (x1 < x2)
                {
                    left = x1;
                    right = x2;
                }
                else
                {
                    left = x2;
                    right = x1;
                }
                if (y1 < y2)
                {
                    top = y1;
                    bottom = y2;
                }
                else
                {
                    top = y2;
                    bottom = y1;
                }

                // keep the anchor point fixed in graph space (e.g. while scrolling)
                float anchorX = initialDownXInternal;
                float anchorY = initialDownYInternal;
                // The first press point, kept in graph coordinates, is converted back to screen
                // space. If the view has moved and that point now lies outside the rectangle, the
                // rectangle grows to include it and downXi/downYi are updated. For example, an
                // anchor now at x 80 with left at 120 makes left 80 and sets downXi to 80.
                Internal2Screen(ref anchorX, ref anchorY);

                // The horizontal test allows a half-pixel margin, so rounding between float and
                // int does not move the anchor; the vertical test has no margin.
                if (anchorX < left - 0.5)
                {
                    left = (int)anchorX;
                    downXi = (int)anchorX;
                }
                else if (anchorX > right + 0.5)
                {
                    right = (int)anchorX;
                    downXi = (int)anchorX;
                }
                if (anchorY < top)
                {
                    top = (int)anchorY;
                    downYi = (int)anchorY;
                }
                else if (anchorY > bottom)
                {
                    bottom = (int)anchorY;
                    downYi = (int)anchorY;
                }

                g.FillRectangle(lassoBrush, left, top, right - left, bottom - top);
                lassoBrush.Dispose();

                // Each dashed edge is drawn separately over the fill, so the marching-ants border
                // stays fully opaque.
                g.DrawLine(antsPen, left, top, right, top);
                g.DrawLine(antsPen, right, top, right, bottom);
                g.DrawLine(antsPen, right, bottom, left, bottom);
                g.DrawLine(antsPen, left, bottom, left, top);
                antsPen.Dispose();
                g.SmoothingMode = SmoothingMode.HighQuality;
            }
        }

        /// <summary>
        /// Linear blend of a and b, with pos clamped to 0..1. For example, a=10, b=30, pos=0.25
        /// gives 15, and pos=-1 returns 10.
        /// </summary>
        private static float LerpValue(float a, float b, float pos)
        {
            if (pos <= 0)
            {
                return a;
            }
            if (pos >= 1)
            {
                return b;
            }
            return a * (1 - pos) + b * pos;
        }

        /// <summary>
        /// Rebuilds the state and transition fonts for the current zoom at 9*zoom and 8*zoom
        /// points, each floored at 7. For example, zoom 0.5 gives 7 and 7, and zoom 2 gives 18 and
        /// 16. The old fonts are disposed before they are replaced.
        /// </summary>
        protected void UpdateZoomDependentVariables()
        {
            float size = k_defaultFontSize * zoom;
            if (size < k_minFontSize)
            {
                size = k_minFontSize;
            }
            if (m_stateFont != null)
            {
                m_stateFont.Dispose();
            }
            m_stateFont = new Font("Arial", size);

            size = k_defaultTransitionFontSize * zoom;
            if (size < k_minFontSize)
            {
                size = k_minFontSize;
            }
            if (m_transitionFont != null)
            {
                m_transitionFont.Dispose();
            }
            m_transitionFont = new Font("Arial", size);
        }

        /// <summary>
        /// Creates the shared brushes, pens and fonts that DrawState and the transition drawing use
        /// directly, so it has to run before the first paint. The fonts start at the unzoomed sizes
        /// of 9 and 8 points until UpdateZoomDependentVariables replaces them.
        /// </summary>
        protected void InitializeDrawingObjects()
        {
            m_brushWhite = new SolidBrush(WhiteStripColor);
            m_brushBlack = new SolidBrush(TriangleColor);
            m_brushText = new SolidBrush(StateTextColor);
            m_behFileReferenceBrush = new SolidBrush(BehaviorFileReferenceColor);
            m_customGeneratorBrush = new SolidBrush(CustomGeneratorColor);
            m_modGeneratorBrush = new SolidBrush(ModifierGeneratorColor);
            m_clipBrush = new SolidBrush(ClipColor);
            m_blendBrush = new SolidBrush(BlendColor);
            m_addBlendBrush = new SolidBrush(AddBlendColor);
            m_behaviorGraphBrush = new SolidBrush(BehaviorColor);
            m_emptyNodeBrush = new SolidBrush(EmptyNodeColor);
            m_dropShadowBrush = new SolidBrush(DropShadowColor);
            m_hiliteBrush = new SolidBrush(HiliteColor);
            m_nowPlayingBrush = new SolidBrush(NowPlayingColor);
            m_lineColorBrush = new SolidBrush(LineColor);
            m_transitionTextBrush = new SolidBrush(TransitionTextColor);
            m_missingCLIBrush = new SolidBrush(MissingCLIColor);

            m_secondaryHilitePen = new Pen(SecondaryHiliteColor, 4);
            m_hilitePenThick = new Pen(HiliteColor, 4);
            m_nowPlayingPen = new Pen(NowPlayingColor, 4);
            m_stateOutlinePen = new Pen(StateOutlineColor, 1);
            m_missingCLIPen = new Pen(m_missingCLIColor, 1);
            m_lineColorPen = new Pen(LineColor, 1);
            m_lineColorPenThick = new Pen(LineColor, 3);

            m_stateFont = new Font("Arial", k_defaultFontSize);
            m_transitionFont = new Font("Arial", k_defaultTransitionFontSize);

            // Centred both ways so that a state's name sits in the middle of its body rectangle.
            m_stateStringFormat = new StringFormat();
            m_stateStringFormat.Alignment = StringAlignment.Center;
            m_stateStringFormat.LineAlignment = StringAlignment.Center;
        }

        /// <summary>
        /// Draws one state in one look. The first true flag, in the order picker, hilite, active,
        /// shadow, picks the brush or pen; when none is set, the normal body with strip, start
        /// marker and name is drawn. The idx argument is used only by picker mode.
        /// </summary>
        private void DrawState(Graphics g, hkState s, bool hilite, bool active, bool shadow, bool picker, bool secondary, int idx)
        {
            Brush stripeBrush = null;
            Brush whiteBrush = m_brushWhite;
            Pen linePen = null;
            Pen outlinePen = null;
            bool stripeBrushNeedsDisposal = false;
            bool neededDisposeWhiteBrush = false;

            // Always at least check if it is in sync with this
            if (s == null)
            {
                return;
            }
            // A state with no parent, or whose first parent is not the shown graph, is skipped.
            // This matters because selections and traces can hold states from other graphs.
            if (s.ParentNodes.RefCount == 0)
            {
                return;
            }
            if (s.ParentNodes.Deref(0) != CurrentBehaviorGraph)
            {
                // state belongs to another graph
                return;
            }

            if (picker)
            {
                // Picker mode fills the whole state in a solid colour made by adding idx to the
                // ARGB base, so idx lands in the low (blue) byte; for example, idx 3 gives blue 3
                // on top of the base colour.
                stripeBrush = new SolidBrush(Color.FromArgb(unchecked((int)0xff800000) + idx)); // 'idx' is to allow overlapping states to be differentiated
                stripeBrushNeedsDisposal = true;
            }
            else if (hilite)
            {
                if (secondary)
                {
                    linePen = m_secondaryHilitePen;
                }
                else
                {
                    linePen = m_hilitePenThick;
                }
            }
            else if (active)
            {
                linePen = m_nowPlayingPen;
            }
            else if (shadow)
            {
                stripeBrush = m_dropShadowBrush;
            }
            else
            {
                // In normal mode the outline pen depends on ValidCLI, which gives states that fail
                // that check a distinct border.
                if (s.ValidCLI)
                {
                    outlinePen = m_stateOutlinePen;
                }
                else
                {
                    outlinePen = m_missingCLIPen;
                }

                hkClassEnum whichChild = hkClassEnum.ANY;

                // The body colour follows the class of the first child node; a state with no child
                // keeps ANY and falls through to the empty-node brush.
                if (s.ChildNode.RefCount > 0)
                {
                    whichChild = s.ChildNode.Deref(0).ClassType;
                }

                switch (whichChild)
                {
                    case hkClassEnum.BEHAVIORREFERENCEGENERATOR: // leave like this (do not use BEHAVIORFILEREF...) as it complicates error handling
                        stripeBrush = m_behFileReferenceBrush;
                        break;
                    case hkClassEnum.CUSTOMGENERATOR:
                        stripeBrush = m_customGeneratorBrush;
                        break;
                    case hkClassEnum.CUSTOMGENERATORMODIFIER:
                        stripeBrush = m_modGeneratorBrush;
                        break;
                    case hkClassEnum.CLIPGENERATOR:
                        stripeBrush = m_clipBrush;
                        break;
                    case hkClassEnum.BLENDERGENERATOR:
                        stripeBrush = m_blendBrush;
                        break;
                    case hkClassEnum.ADDITIVEBLENDERGENERATOR:
                        stripeBrush = m_addBlendBrush;
                        break;
                    case hkClassEnum.BEHAVIORGRAPH:
                        stripeBrush = m_behaviorGraphBrush;
                        break;
                    case hkClassEnum.STATE:
                    case hkClassEnum.TRANSITION:
                    default:
                        stripeBrush = m_emptyNodeBrush;
                        break;
                }
            }

            // The strip is the band on the right of each state: 7 units wide normally and 11 in
            // picker mode. w starts as the body width without the strip, in graph units, and is
            // then scaled to screen pixels.
            float strip = picker ? 11 : 7;
            float tempX = s.X;
            float tempY = s.Y;
            float w = s.W - strip;
            float h = s.H;

            Internal2Screen(ref tempX, ref tempY);
            w = w * zoom;
            h = h * zoom;

            if (!picker)
            {
                // make gradient brush if we're not picking
                if (stripeBrush != null && w > k_minStateWidthToShowGradient)
                {
                    // This cast holds because every stripe brush set on a non-picker path is one
                    // of the SolidBrush fields.
                    SolidBrush b = (SolidBrush)stripeBrush;

                    hkColorUtils.HSV hsv = hkColorUtils.ColorToHSV(b.Color);
                    // The gradient's lower colour is 1.6 times as saturated, capped at 255, and
                    // 10% darker in value; for example, saturation 200 becomes 320 and is capped
                    // to 255.
                    hsv.Saturation = (int)(hsv.Saturation * 1.6);
                    if (hsv.Saturation > 255)
                        hsv.Saturation = 255;
                    hsv.Value = (int)(hsv.Value * 0.9f);
                    Color c1 = hkColorUtils.HSVtoColor(hsv);

                    stripeBrush = new LinearGradientBrush(new RectangleF(tempX, tempY, w, h), b.Color, c1, 90.0f);
                    stripeBrushNeedsDisposal = true;
                }

                // The strip also fades from its colour to 83% of it, but only when the body is
                // wide enough to show gradients.
                if (m_brushWhite != null && w > k_minStateWidthToShowGradient)
                {
                    SolidBrush b = (SolidBrush)m_brushWhite;
                    whiteBrush = new LinearGradientBrush(new RectangleF(tempX, tempY, w, h), b.Color, hkColorUtils.ScaleColor(b.Color, 0.83f), 90.0f);
                    neededDisposeWhiteBrush = true;
                }
            }

            float stripW = strip * zoom;
            // The strip is at least 5 pixels wide on screen; when it is clamped, the body width is
            // recomputed so body plus strip still equals W*zoom. For example, W 100 at zoom 0.5
            // makes the strip 3.5, raised to 5, and the body 50-5 = 45, for a total of 50.
            if (stripW < 5)
            {
                stripW = 5;
                w = s.W * zoom - 5;
            }
            if (picker)
            {
                // The picker fill covers the whole footprint, body and strip, in one flat colour.
                g.FillRectangle(stripeBrush, tempX, tempY, w + stripW, h);
            }
            else if (hilite)
            {
                // The highlight frame sits 2 pixels outside the state; the 4-pixel pen is centred
                // on that line, so after the body is drawn over it only a ring remains visible.
                g.DrawRectangle(linePen, tempX - 2, tempY - 2, w + stripW + 4, h + 4);
            }
            else if (shadow)
            {
                // The shadow is shifted 4 by 4.5 units scaled by zoom and has the full state size.
                float offX = 4 * zoom;
                float offY = 4.5f * zoom;
                g.FillRectangle(stripeBrush, tempX + offX, tempY + offY, w + stripW, h);
            }
            else if (active)
            {
                g.DrawRectangle(linePen, tempX - 2, tempY - 2, w + stripW + 4, h + 4);
            }
            else
            {
                // draw body
                g.FillRectangle(stripeBrush, tempX, tempY, w, h);
                g.DrawRectangle(outlinePen, tempX, tempY, w, h);

                // draw strip
                g.FillRectangle(whiteBrush, tempX + w, tempY, stripW, h);
                g.DrawRectangle(outlinePen, tempX + w, tempY, stripW, h);

                // draw Start marker (little triangle)
                if (CurrentBehaviorGraph.StartState.RefCount != 0 &&
                    s == CurrentBehaviorGraph.StartState.Deref(0))
                {
                    float len = 10 * zoom;
                    if (len < 5)
                    {
                        len = 5;
                    }
                    g.FillPolygon(m_brushBlack, new PointF[3] { 
                                new PointF(tempX, tempY), 
                                new PointF(tempX + len, tempY),
                                new PointF(tempX, tempY + len) 
                            });
                }

                // draw text
                RectangleF bounds = new RectangleF(tempX, tempY, w, h);
                // The name is laid out only inside the body rectangle, not the strip, so it is
                // centred on the coloured part.
                g.DrawString(s.Name, m_stateFont, m_brushText, bounds, m_stateStringFormat);
            }

            // Only brushes created in this call are disposed; the shared brush fields stay alive
            // for later paints.
            if (stripeBrushNeedsDisposal && stripeBrush != null)
            {
                stripeBrush.Dispose();
            }
            if (neededDisposeWhiteBrush && m_brushWhite != null)
            {
                whiteBrush.Dispose();
            }
        }

        /// <summary>
        /// ORs together every state's direction bits; 0 means every state is at least partly on
        /// screen.
        /// </summary>
        byte ComputeArrows()
        {
            byte retVal = 0;

            for (int i = 0; i < CurrentBehaviorGraph.States.RefCount; i++)
            {
                hkState state = CurrentBehaviorGraph.States.Deref(i);
                if (state != null)
                {
                    retVal |= StateOffscreenDirection(state);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Returns a single direction bit for a state that lies fully off-screen: 1 above, 2 below,
        /// 4 left, 8 right, 16 above-left, 32 above-right, 64 below-left, 128 below-right. Above
        /// means the state's bottom edge is higher than y = 40, so a state hidden behind the top
        /// band also counts as above. For example, a state at screen x -300 with width 100 and y
        /// 200 is left of the view and in the middle band, so it gives 4.
        /// </summary>
        byte StateOffscreenDirection(hkState state)
        {
            float tempX = state.X;
            float tempY = state.Y;
            float w = state.W;
            float h = state.H;

            Internal2Screen(ref tempX, ref tempY);
            w = w * zoom;
            h = h * zoom;

            byte retVal = 0;

            if (tempX + w < 0)
            {
                if (tempY + h < 40)
                {
                    retVal |= 16;
                }
                else if (tempY > Height)
                {
                    retVal |= 64;
                }
                else
                {
                    retVal |= 4;
                }
            }
            else if (tempX > Width)
            {
                if (tempY + h < 40)
                {
                    retVal |= 32;
                }
                else if (tempY > Height)
                {
                    retVal |= 128;
                }
                else
                {
                    retVal |= 8;
                }
            }
            else
            {
                if (tempY + h < 40)
                {
                    retVal |= 1;
                }
                else if (tempY > Height)
                {
                    retVal |= 2;
                }
                else
                {
                    // on-screen is represented by 0
                }
            }

            return retVal;
        }

        /// <summary>
        /// Paints a translucent yellow triangle near the matching edge or corner for each set bit.
        /// The bits are tested separately, so several arrows can show at once.
        /// </summary>
        void DrawArrows(Graphics g, byte b)
        {
            if (b == 0)
            {
                return;
            }

            const int arSize = 10;                  // arrow size

            Point[] points = new Point[3];
            Color arrowColor = Color.FromArgb(150, 255, 255, 128);

            using (Brush brush = new SolidBrush(arrowColor))
            {

                // top down
                if ((b & 1) == 1)
                {
                    // The top arrow has its tip at k_toolbarHeight and its base at y 55, centred
                    // across the width.
                    points[0] = new Point(this.Width / 2 - arSize, 55);
                    points[1] = new Point(this.Width / 2, k_toolbarHeight);
                    points[2] = new Point(this.Width / 2 + arSize, 55);
                    g.FillPolygon(brush, points);
                }

                // bottom up
                if ((b & (1 << 1)) == (1 << 1))
                {

                    // The bottom arrow has its tip 5 pixels above the bottom edge and its base 15
                    // pixels above it.
                    points[0] = new Point(this.Width / 2 - arSize, Height - 15);
                    points[1] = new Point(this.Width / 2, Height - 5);
                    points[2] = new Point(this.Width / 2 + arSize, Height - 15);
                    g.FillPolygon(brush, points);
                }

                // left right
                if ((b & (1 << 2)) == (1 << 2))
                {
                    // The side arrows are centred 22 pixels below the vertical middle, with their
                    // tips 5 pixels in from the edge.
                    points[0] = new Point(5, this.Height / 2 + 22);
                    points[1] = new Point(15, this.Height / 2 + 22 - arSize);
                    points[2] = new Point(15, this.Height / 2 + 22 + arSize);
                    g.FillPolygon(brush, points);
                }

                // right left
                if ((b & (1 << 3)) == (1 << 3))
                {
                    points[0] = new Point(this.Width - 15, this.Height / 2 + 22 - arSize);
                    points[1] = new Point(this.Width - 5, this.Height / 2 + 22);
                    points[2] = new Point(this.Width - 15, this.Height / 2 + 22 + arSize);
                    g.FillPolygon(brush, points);
                }

                // topleft down
                if ((b & (1 << 4)) == (1 << 4))
                {
                    // The corner arrows are right triangles with their right angle at the corner
                    // point, which sits 5 pixels in from each edge it touches.
                    points[0] = new Point(5, k_toolbarHeight);
                    points[1] = new Point(5, 59);
                    points[2] = new Point(20, k_toolbarHeight);
                    g.FillPolygon(brush, points);
                }

                // topright down
                if ((b & (1 << 5)) == (1 << 5))
                {
                    points[0] = new Point(this.Width - 5, k_toolbarHeight);
                    points[1] = new Point(this.Width - 5, 59);
                    points[2] = new Point(this.Width - 20, k_toolbarHeight);
                    g.FillPolygon(brush, points);
                }

                // bottomleft up
                if ((b & (1 << 6)) == (1 << 6))
                {
                    points[0] = new Point(5, this.Height - 5);
                    points[1] = new Point(5, this.Height - 19);
                    points[2] = new Point(19, this.Height - 5);
                    g.FillPolygon(brush, points);
                }
                // bottomright up
                if ((b & (1 << 7)) == (1 << 7))
                {
                    points[0] = new Point(this.Width - 5, this.Height - 5);
                    points[1] = new Point(this.Width - 5, this.Height - 19);
                    points[2] = new Point(this.Width - 19, this.Height - 5);
                    g.FillPolygon(brush, points);
                }
            }
        }

        #endregion

    }
}
