/*
 * Draws and navigates the behavior graph shown by the control. Transitions are drawn as lines with
 * arrowheads and optional rotated labels. They use display colors, or, for the picker bitmap,
 * colors built from each transition's index so that every index gets its own color.
 * DrawPickerBuffer reuses DrawTransition and DrawState on an off-screen bitmap the size of
 * m_buffer. The zoom-extents methods gather a bounding box in graph coordinates and pass it to
 * ZoomExtents, which animates the graph's Zoom and Offset by repainting synchronously and sleeping
 * on the calling thread; the graph-to-graph zoom effects paint straight to the control with
 * m_doingZoomEffect set. Organize pushes crowded states apart in small steps, repainting after
 * each pass.
 */
using System.Windows.Forms;
using System.Drawing;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;

namespace LanroRen
{
    public partial class hkBehaviorEditor : UserControl, hkIRefMessage, hkIMessageListeningDistance
    {
        /// <summary>
        /// Draws one transition of the current graph. picker selects index colors and per-call pens
        /// and brushes; hilite and active select shared member pens; otherwise validity,
        /// multiplicity and Disabled decide. hilite and active also enlarge the arrowhead, and
        /// hilite suppresses the label. Endpoints are worked out in graph coordinates, moved onto
        /// the state boxes' edges and converted to screen only just before drawing. idx is read
        /// only in picker mode.
        /// </summary>
        private void DrawTransition(Graphics g, hkTransition t, bool hilite, bool active, bool picker, int idx)
        {
            if (t == null) return;

            // Transitions whose first parent is another graph are skipped; a null target state is
            // also skipped below, while a null source state is allowed and marks a start
            // transition.
            if (t.ParentNodes.QuickDeref(0) != CurrentBehaviorGraph) return;

            hkState fromState = t.StateFrom.QuickDeref(0);
            hkState toState = t.StateTo.QuickDeref(0);

            if (toState == null) return;

            // Recomputed on every draw and stored on the transition; the label reads it to show
            // "[multiple]", and the plain-color path uses the thick pen for it.
            t.Multiple = CheckMultipleTransition(fromState, toState);

            Brush brush = null;
            Brush brushendarrow = null;
            Brush brushendarrowpicker = null;
            Brush brushtext = null;
            Pen pen = null;

            bool disabled = false;

            // Determine Color 
            if (picker)
            {
                // Each picker color is a fixed base plus idx. The line, label and brush share one
                // base, while the start marker (brushendarrow) and the arrowhead
                // (brushendarrowpicker) each have their own, so the parts of one transition get
                // different colors. These objects are created per call and disposed at the end.
                pen = new Pen(Color.FromArgb(-12582912 + idx), 4);
                brush = new SolidBrush(Color.FromArgb(-12582912 + idx));
                brushendarrow = new SolidBrush(Color.FromArgb(-14680064 + idx));
                brushendarrowpicker = new SolidBrush(Color.FromArgb(-15728640 + idx));
                brushtext = new SolidBrush(Color.FromArgb(-12582912 + idx));
            }
            else if (hilite)
            {
                // Hilite and active reuse member pens and brushes, which this method must not
                // dispose; only picker objects and pen copies are disposed at the end.
                pen = m_hilitePenThick;
                brush = m_hiliteBrush;
                brushtext = m_hiliteBrush;
            }
            else if (active)
            {
                pen = m_nowPlayingPen;
                brush = m_nowPlayingBrush;
                brushtext = m_nowPlayingBrush;
            }
            else
            {
                // While a transition is being created, the normal colors are used even when
                // ValidCLI is false.
                if (t.ValidCLI || mouseState == MouseStateEnum.CreateT)
                {
                    if (t.Multiple)
                    {
                        pen = m_lineColorPenThick;
                    }
                    else
                    {
                        pen = m_lineColorPen;
                    }
                    brush = m_lineColorBrush;
                    brushtext = m_transitionTextBrush;
                }
                else // missing CLI
                {
                    pen = m_missingCLIPen;
                    brush = m_missingCLIBrush;
                    brushtext = m_missingCLIBrush;
                }

                // The dashed pen is a copy, so the shared member pen keeps its style; disabled
                // records that the copy has to be disposed at the end.
                if(t.Disabled)
                {
                    disabled = true;
                    pen = new Pen(pen.Color, pen.Width);
                    pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Custom;
                    pen.DashPattern = new float[] { 3, 4 };
                }
            }

            float x;
            float y;
            float w;
            float h;

            // Without a source state the line starts from a zero-size point 30 units left of and
            // 25 units above the target's corner.
            if (fromState != null)
            {
                x = fromState.X;
                y = fromState.Y;
                w = fromState.W;
                h = fromState.H;
            }
            else
            {
                x = toState.X - 30;  // no arrow out!
                y = toState.Y - 25;
                w = 0;
                h = 0;
            }

            float x2 = toState.X;
            float y2 = toState.Y;
            float w2 = toState.W;
            float h2 = toState.H;

            bool dragT1 = false;
            bool dragT2 = false;

            // if it's a temporary transition
            if (draggingTrans == t || (tempTrans == t && mouseState == MouseStateEnum.CreateT))
            {
                // When this is the transition being dragged or created, the moving end's box is
                // centered on the cursor (currX, currY). The pen is replaced by a dashed copy
                // whose dash offset follows m_antsOffset, and disabled is set so that the copy is
                // disposed.
                if (mouseState == MouseStateEnum.DragT1)
                {
                    dragT1 = true;
                    x = this.currX;
                    y = this.currY;
                    x = x - (w / 2);
                    y = y - (h / 2);

                    Pen dashed = new Pen(pen.Color, pen.Width);
                    if (disabled || picker)
                        pen.Dispose();
                    pen = dashed;
                    pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                    pen.DashOffset = m_antsOffset * 0.5f;
                    disabled = true;
                }
                else if (mouseState == MouseStateEnum.DragT2 || mouseState == MouseStateEnum.CreateT)
                {
                    dragT2 = true;
                    x2 = this.currX;
                    y2 = this.currY;
                    x2 = x2 - (w2 / 2);
                    y2 = y2 - (h2 / 2);

                    Pen dashed = new Pen(pen.Color, pen.Width);
                    if (disabled || picker)
                        pen.Dispose();
                    pen = dashed;
                    pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                    pen.DashOffset = m_antsOffset * 0.5f;
                    disabled = true;
                }
            }

            // If this is a self transition, so draw a counter-clockwise loop outward
            bool loopback = ReferenceEquals(fromState, toState) && !dragT1 && !dragT2;

            float x5 = 0;
            float y5 = 0;

            float x6 = 0;
            float y6 = 0;

            // A self transition becomes a bracket above the state. x5 and x6 are inset 15% of the
            // width from each side, y6 is the top edge, and y5 is raised by 10% of the width, not
            // the height. For x=0, y=0, w=100 that gives x5=15, x6=85, y5=-10 and y6=0 before
            // conversion to screen.
            if (loopback)
            {
                float h3 = w*0.10f;
                float w3 = w*0.15f;

                x5 = x + w3;
                x6 = x + w - w3;
                y5 = y - h3;
                y6 = y;

                Internal2Screen(ref x5, ref y5);
                Internal2Screen(ref x6, ref y6);
            }

            // center to center vector
            float dx = (x2 + (w2 / 2)) - (x + (w / 2));
            float dy = (y2 + (h2 / 2)) - (y + (h / 2));

            float ax = dx < 0 ? -dx : dx;
            float ay = dy < 0 ? -dy : dy;

            // increase transition length a little
            dy = dy * 1.5f;
            // Scaling dy up and dx down by 1.5 before comparing ax with ay biases the exit toward
            // the top and bottom edges: the side edges are chosen only when |dx| exceeds 2.25
            // times |dy|. Centers 300 apart horizontally and 100 vertically give ax=200 and
            // ay=150, so the line leaves through a side; 200 and 100 give ax≈133 and ay=150, so it
            // leaves through the top or bottom.
            dx = dx / 1.5f;

            ay = ay * 1.5f;
            ax = ax / 1.5f;

            // Coinciding centers fall into the side-edge branch with dy=0.
            if (ay == 0 && ax == 0) ax = 1; //stop divide by zeros!

            float y3;
            float y4;
            float x3;
            float x4;

            // Places the start (x3,y3) on the source box edge and the end (x4,y4) on the target
            // box edge. In the side-edge branch, y moves off the center by half the height times
            // dy/ax, which stays within the box because ay<ax; the other branch does the same for
            // x. With the 300/100 centers, dy/ax=0.75, so y3 is the center y plus 0.375 of the
            // height, on the right edge.
            if (ax > ay)
            {
                y3 = (y + (h / 2)) + (h / 2) * (dy / ax);
                y4 = (y2 + (h2 / 2)) - (h2 / 2) * (dy / ax);
                x3 = dx > 0 ? (x + w) : x;
                x4 = dx > 0 ? x2 : x2 + w2;
            }
            else
            {
                y3 = dy > 0 ? (y + h) : y;
                y4 = dy > 0 ? y2 : y2 + h2;
                x3 = (x + (w / 2)) + (w / 2) * (dx / ay);
                x4 = (x2 + (w2 / 2)) - (w2 / 2) * (dx / ay);
            }
            

            // nudge arrow line to the right/left a couple pixels
            if (ax > ay)
            {
                float nudge = 3;
                if (dx > 0)
                {
                    y3 = y3 - nudge;
                    y4 = y4 - nudge;
                }
                else
                {
                    y3 = y3 + nudge;
                    y4 = y4 + nudge;
                }
            }
            else
            {
                float nudge = 3;
                if (dy > 0)
                {
                    x3 = x3 + nudge;
                    x4 = x4 + nudge;
                }
                else
                {
                    x3 = x3 - nudge;
                    x4 = x4 - nudge;
                }
            }

            // The dragged end goes to the exact cursor point rather than a box edge, and because
            // this comes after the nudge, the nudge doesn't move it.
            if (dragT1)
            {
                x3 = this.currX;
                y3 = this.currY;
            }
            else if (dragT2)
            {
                x4 = this.currX;
                y4 = this.currY;
            }

            // Everything above is in graph coordinates; everything drawn below works in screen
            // coordinates.
            Internal2Screen(ref x3, ref y3);
            Internal2Screen(ref x4, ref y4);

            // The loop is three segments: up the left leg at x5, across the top at y5, and down
            // the right leg at x6.
            if (loopback)
            {
                g.DrawLine(pen, x5, y6, x5, y5);
                g.DrawLine(pen, x5, y5, x6, y5);
                g.DrawLine(pen, x6, y5, x6, y6);
            }
            else if (active)
            {
                g.DrawLine(pen, x3, y3, x4, y4);
            }
            else
            {
                g.DrawLine(pen, x3, y3, x4, y4);
            }

            // For a loop, the start marker goes at the foot of the right leg, (x6,y6).
            if (loopback)
            {
                x3 = x6;
                y3 = y6;
            }

            // picker marker at the start of the transition
            if (picker)
            {
                // The marker is a square of 10 times zoom, at least 7, centered on the start
                // point; it is drawn only into the picker buffer.
                float pickerdotsize = this.zoom*10;
                if (pickerdotsize < 7)
                    pickerdotsize = 7;

                g.FillRectangle(brushendarrow, x3 - pickerdotsize / 2, y3 - pickerdotsize / 2, pickerdotsize, pickerdotsize);
            }

            if (loopback)
            {
                // For a loop, the arrow direction comes from a vertical line ending at the foot of
                // the left leg, so the head points straight down into the state; the -100 only
                // fixes the direction. With the marker on the right leg, this makes the loop run
                // counter-clockwise.
                x3 = x5;
                y3 = y5 - 100;
                x4 = x5;
                y4 = y6;
            }

            // figure out the arrow pts
            dy = y4 - y3;
            // Unit vector along the drawn line. (x31,x32) and (x33,x34) start as its two
            // perpendiculars at half length; after scaling and translation, each pair is the (x,y)
            // of one back corner of the arrowhead, and (unitWidthX, unitWidthY) becomes the tip.
            dx = x4 - x3;
            float length = (float)Math.Sqrt(dx*dx + dy*dy);
            float unitWidthX = dx/length;
            float unitWidthY = dy/length;

            float x31 = -unitWidthY;
            float x32 = unitWidthX;
            float x33 = unitWidthY;
            float x34 = -unitWidthX;

            x31 = x31*0.5f;
            x32 = x32*0.5f;
            x33 = x33*0.5f;
            x34 = x34*0.5f;

            // Hilite and active heads end with their corners at 1.05 back and ±0.55 across, times
            // arrowscale, and the tip 1.1 ahead, so the head reaches past x4. For hilite at zoom
            // 1, arrowscale is 12, giving a head about 26 long and 13 wide; active at zoom 1 uses
            // 7, about 15 by 8.
            if (hilite || active)
            {
                x31 = x31 - unitWidthX/2f;
                x32 = x32 - unitWidthY/2f;
                x33 = x33 - unitWidthX/2f;
                x34 = x34 - unitWidthY/2f;

                float x41 = unitWidthX;
                float x42 = unitWidthY;

                unitWidthX = unitWidthX*1.1f;
                unitWidthY = unitWidthY*1.1f;
                x31 = x31*1.1f;
                x32 = x32*1.1f;
                x33 = x33*1.1f;
                x34 = x34*1.1f;

                x31 = x31 - x41/2f;
                x32 = x32 - x42/2f;
                x33 = x33 - x41/2f;
                x34 = x34 - x42/2f;

                float arrowscale = this.zoom*(hilite ? 12 : 7);
                if (arrowscale < 7)
                    arrowscale = 7;

                unitWidthX = unitWidthX*arrowscale;
                unitWidthY = unitWidthY*arrowscale;
                x31 = x31*arrowscale;
                x32 = x32*arrowscale;
                x33 = x33*arrowscale;
                x34 = x34*arrowscale;
            }
            else
            {
                // Plain heads put their corners 1 back and ±0.5 across, times arrowscale (zoom
                // times 7, at least 7), with the tip unscaled one unit past x4; at zoom 1 that is
                // about 8 long and 7 wide.
                x31 = x31 - unitWidthX;
                x32 = x32 - unitWidthY;
                x33 = x33 - unitWidthX;
                x34 = x34 - unitWidthY;

                float arrowscale = this.zoom*(hilite ? 12 : 7);
                if (arrowscale < 7)
                    arrowscale = 7;

                x31 = x31*arrowscale;
                x32 = x32*arrowscale;
                x33 = x33*arrowscale;
                x34 = x34*arrowscale;
            }

            // Turns the three offsets into positions around the end point (x4,y4).
            unitWidthX = unitWidthX + x4;
            unitWidthY = unitWidthY + y4;
            x31 = x31 + x4;
            x32 = x32 + y4;
            x33 = x33 + x4;
            x34 = x34 + y4;


            Brush arrowheadBrush = picker ? brushendarrowpicker : brush;

            // an arrow on the transition
            g.FillPolygon(arrowheadBrush, new PointF[] { new PointF(unitWidthX, unitWidthY), new PointF(x31, x32), new PointF(x33, x34) });

            // A loop's label sits on its top bar, and dx=1, dy=0 keep it horizontal.
            if (loopback)
            {
                x3 = x5;
                y3 = y5;
                x4 = x6;
                y4 = y5;
                dy = 0;
                dx = 1;
            }

            // draw the transition label
            if (!hilite && m_transitionDisplay != hkTransitionDisplayEnum.None && zoom >= m_transitionDisplayShowFactor)
            {
                // The text is the name, or "[multiple]" when CheckMultipleTransition found more
                // than one, or in EventName mode the first event's name, which is empty when there
                // is no event.
                string display = t.Name;
                if (t.Multiple)
                {
                    display = "[multiple]";
                }
                else if (m_transitionDisplay == hkTransitionDisplayEnum.EventName)
                {
                    display = t.Event.RefCount > 0 ? t.Event.RefName(0) : "";
                }

                SizeF stringSize = g.MeasureString(display, m_transitionFont);

                float transText2X = (x3 + x4) / 2;
                float transText2Y = (y3 + y4) / 2;

                // transition title at 1/2 way between states
                g.TranslateTransform(transText2X, transText2Y);
                // Atan of dy/dx keeps the angle between -90 and 90 degrees, so the text is never
                // upside down whichever way the line runs.
                float angle = (float)(Math.Atan(dy / dx) * 180 / 3.14159);
                g.RotateTransform(angle);

                // The text is centered on the midpoint, above the line for rightward lines and
                // below it when dx<0. Labels of opposite transitions therefore fall on opposite
                // sides, matching the nudge.
                float xoff = -stringSize.Width / 2;
                float yoff = -stringSize.Height;

                if (dx < 0)
                {
                    xoff = -stringSize.Width / 2;
                    yoff = 0;
                }

                if (hilite)
                {
                    // draw a bold outline in the hilite color
                    float size2 = this.zoom / 2;
                    g.DrawString(display, m_transitionFont, brushtext, xoff - size2, yoff - size2);
                    g.DrawString(display, m_transitionFont, brushtext, xoff + size2, yoff + size2);
                }
                else
                {
                    // draw a normal text
                    g.DrawString(display, m_transitionFont, brushtext, xoff, yoff);
                }

                // TranslateTransform and RotateTransform accumulate on g, so the transform is
                // reset before the next call draws with it.
                g.ResetTransform();
            }

            // Only objects this call created are disposed: the picker set here, and below the pen
            // copy flagged by disabled; member pens and brushes stay alive.
            if (picker)
            {
                if (pen != null)
                    pen.Dispose();

                if (brush != null)
                    brush.Dispose();

                if (brushendarrow != null)
                    brushendarrow.Dispose();

                if (brushendarrowpicker != null)
                    brushendarrowpicker.Dispose();

                if (brushtext != null)
                    brushtext.Dispose();
            }

            if(disabled)
            {
                if (pen != null)
                    pen.Dispose();
            }

        }

        /// <summary>
        /// check to see if there's another transition in the same direction!
        /// not the most efficient but should be sufficient
        /// </summary>
        private bool CheckMultipleTransition(hkState a, hkState b)
        {
            if (a == null) // no transition out, so *must* be a second transition in
            {
                // For a start transition, counts transitions into b whose StateFrom is empty; more
                // than one means several start transitions target b. With at most one incoming
                // transition it returns false at once.
                if(b.TransitionsIn.RefCount > 1)  
                {
                    int transCount = 0;
                    for (int j = 0; j < b.TransitionsIn.RefCount; j++)
                    {
                        hkTransition trans2 = b.TransitionsIn.QuickDeref(j);
                        // check that this is a start transition with no FromState
                        if(trans2.StateFrom.RefCount == 0) // start transition
                        {
                            transCount++;
                        }
                    }

                    if(transCount > 1)
                    {
                        return true;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                // Counts, by reference, transitions that are in both a's outgoing and b's incoming
                // lists. The break stops scanning b's list after a match, and a second match
                // returns true. The work is the product of the two list sizes.
                int transCount = 0;
                for (int i = 0; i < a.TransitionsOut.RefCount; i++)
                {
                    hkTransition trans1 = a.TransitionsOut.QuickDeref(i);

                    for (int j = 0; j < b.TransitionsIn.RefCount; j++)
                    {
                        hkTransition trans2 = b.TransitionsIn.QuickDeref(j);

                        if (ReferenceEquals(trans1, trans2))
                        {
                            transCount++;
                            if (transCount > 1)
                                return true;
                            break;
                        }
                    }
                }
            }

            return false;
        }

        public Bitmap PickerBuffer
        {
            get { return m_pickerBuffer; }
            set { m_pickerBuffer = value; }
        }

        /// <summary>
        /// Repaints the picker bitmap: a white background, then every transition and every state in
        /// index colors. Anti-aliasing is off so edge pixels keep the exact colors drawn rather
        /// than blends. States are drawn after transitions and cover them where they overlap.
        /// Nothing happens until m_buffer exists.
        /// </summary>
        public void DrawPickerBuffer()
        {
            if (m_buffer == null)
                return;

            // Reallocated only when missing or when m_buffer's size differs, with the old bitmap
            // disposed first.
            if (m_pickerBuffer == null || m_pickerBuffer.Width != m_buffer.Width || m_pickerBuffer.Height != m_buffer.Height)
            {
                if (m_pickerBuffer != null)
                {
                    m_pickerBuffer.Dispose();
                }
                m_pickerBuffer = new Bitmap(m_buffer.Width, m_buffer.Height, PixelFormat.Format32bppArgb);
            }

            Graphics g = Graphics.FromImage(m_pickerBuffer);

            g.Clear(Color.FromArgb(255, 255, 255));

            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;

            for (int i = 0; i < CurrentBehaviorGraph.Transitions.RefCount; i++)
            {
                // hilite=true gives the larger arrowheads and skips labels, while picker=true
                // still decides the colors; i becomes the color index.
                DrawTransition(g, CurrentBehaviorGraph.Transitions.Deref(i), true, false, true, i);
            }

            for (int i = 0; i < CurrentBehaviorGraph.States.RefCount; i++)
            {
                DrawState(g, CurrentBehaviorGraph.States.Deref(i), false, false, false, true, false, i);
            }

            g.Dispose();
        }

        /// <summary>
        /// Linear blend: wt 0 gives p1, wt 1 gives p2, and 0.5 the midpoint.
        /// </summary>
        private float DoLerp(float p1, float p2, float wt)
        {
            return p1 * (1 - wt) + p2 * wt;
        }


        /// <summary>
        ///  An animation where you zoom in on a subgraph / substate
        /// </summary>
        private void ZoomInGraphAnimationEffect(hkBehaviorGraph childGraph, float x, float y, float w, float h)
        {
            // Set for the length of the effect, which runs on the calling thread and paints
            // straight to the control.
            m_doingZoomEffect = true;

            Pen zoomInGraphOitline = new Pen(HiliteColor, 4);

            Graphics g = CreateGraphics();
            Bitmap screenShot = new Bitmap(Width, Height, g);
            Graphics gSS = Graphics.FromImage(screenShot);

            // The switch away and back around DrawGraph leaves CurrentBehaviorGraph as it was once
            // the snapshot is taken.
            hkBehaviorGraph lastGraph = CurrentBehaviorGraph;

            // Set Behavior Graph to the subgraph
            RedrawCurrentBehaviorGraph(childGraph);
            DrawGraph(gSS);

            // Set Behavior Graph back to the original 
            RedrawCurrentBehaviorGraph(lastGraph);

            // default 30 frames
            int dur = 300;
            const int frameCount = 30;
            // 30 frames with a 10 ms sleep each (300/30), plus drawing time. The easing xl = 1 -
            // (0.5 + 0.5cos(πt))^1.35 runs from 0 at the first frame to 1 at the last and is about
            // 0.61 at t=0.5, so the motion is front-loaded.
            for (int i = 0; i < frameCount; i++)
            {
                float xl = i / (float)(frameCount - 1);
                xl = 1 - (float)Math.Pow(0.5 + 0.5 * Math.Cos(xl * Math.PI), 1.35);

                // The snapshot is drawn into a rectangle interpolated from the clicked screen
                // rectangle (x,y,w,h) to the whole control, outlined 4 pixels wide in the hilite
                // color.
                float outXScreenSpace = DoLerp(x, 0, xl); // clicked pos
                float outYScreenSpace = DoLerp(y, 0, xl); // clicked pos
                float outWScreenSpace = DoLerp(w, Width, xl); // clicked size
                float outHScreenSpace = DoLerp(h, Height, xl); // clicked size

                g.DrawImage(screenShot, outXScreenSpace, outYScreenSpace, outWScreenSpace, outHScreenSpace); //paint screenshot as 'previous screen'
                g.DrawRectangle(zoomInGraphOitline, outXScreenSpace, outYScreenSpace, outWScreenSpace, outHScreenSpace);

                System.Threading.Thread.Sleep((int)((float)dur / frameCount));
            }

            // The final full-size image is also copied into m_buffer, so the next regular paint
            // starts from the child graph's picture.
            g.DrawImage(screenShot, 0, 0, Width, Height); //paint screenshot as 'previous screen'

            Graphics gbuffer = Graphics.FromImage(m_buffer);

            gbuffer.DrawImage(screenShot, 0, 0, Width, Height);

            gbuffer.Dispose();

            gSS.Dispose();
            screenShot.Dispose();
            g.Dispose();
            zoomInGraphOitline.Dispose();

            m_doingZoomEffect = false;
        }

        /// <summary>
        ///  An animation where you zoom out to a parent graph / parent state
        /// </summary>
        private void ZoomOutGraphAnimationEffect(hkBehaviorGraph parentGraph, float x, float y, float w, float h)
        {
            // Reverse of the zoom-in. The parent graph is rendered into screenShot and the
            // control's current pixels are captured into singlewindow. Each frame composes the
            // parent picture and the shrinking capture in newPrevBmp, then copies that to the
            // screen in one draw.
            m_doingZoomEffect = true;

            Pen zoomInGraphOitline = new Pen(HiliteColor, 4);

            Graphics g = CreateGraphics();
            Bitmap newPrevBmp = new Bitmap(Width, Height, g);
            Graphics cutthruBmp = Graphics.FromImage(newPrevBmp);

            Bitmap screenShot = new Bitmap(Width, Height, g);
            Graphics gSS = Graphics.FromImage(screenShot);

            Bitmap singlewindow = CaptureWindowToBitmap(this);

            hkBehaviorGraph lastGraph = CurrentBehaviorGraph;

            // Set Behavior Graph to the parent
            RedrawCurrentBehaviorGraph(parentGraph);
            DrawGraph(gSS);

            // Set Behavior Graph back to the original 
            RedrawCurrentBehaviorGraph(lastGraph);

            // default 30 frames
            int dur = 300;
            const int frameCount = 30;
            for (int i = 0; i < frameCount; i++)
            {
                float xl = i / (float)(frameCount - 1);
                xl = 1 - (float)Math.Pow(0.5 + 0.5 * Math.Cos(xl * Math.PI), 1.35);

                // The capture shrinks from the full control to (x,y,w,h); with ZoomToParent's
                // default of a zero-size rectangle at the center, it collapses to a point.
                float outXScreenSpace = DoLerp(0, x, xl); // clicked pos
                float outYScreenSpace = DoLerp(0, y, xl); // clicked pos
                float outWScreenSpace = DoLerp(Width, w, xl); // clicked size
                float outHScreenSpace = DoLerp(Height, h, xl); // clicked size

                cutthruBmp.DrawImageUnscaled(screenShot, 0, 0); //paint screenshot as 'previous screen'
                cutthruBmp.DrawImage(singlewindow, outXScreenSpace, outYScreenSpace, outWScreenSpace, outHScreenSpace); //paint screenshot of actualscreen  as overlaid window
                cutthruBmp.DrawRectangle(zoomInGraphOitline, outXScreenSpace, outYScreenSpace, outWScreenSpace, outHScreenSpace);

                g.DrawImageUnscaled(newPrevBmp, 0, 0);

                System.Threading.Thread.Sleep((int)((float)dur / frameCount));
            }

            // As in the zoom-in, the parent picture goes to the screen and into m_buffer.
            g.DrawImage(screenShot, 0, 0, Width, Height); //paint screenshot as 'previous screen'

            Graphics gbuffer = Graphics.FromImage(m_buffer);

            gbuffer.DrawImage(screenShot, 0, 0, Width, Height);

            gbuffer.Dispose();

            singlewindow.Dispose();
            gSS.Dispose();
            screenShot.Dispose();
            cutthruBmp.Dispose();
            newPrevBmp.Dispose();
            g.Dispose();
            zoomInGraphOitline.Dispose();

            m_doingZoomEffect = false;
        }

        /// <summary>
        /// Copies this control's on-screen pixels into a new bitmap the size of win, with BitBlt
        /// between the control's device context and the bitmap's. The source is this control even
        /// when win is another control, and the caller disposes the returned bitmap.
        /// </summary>
        private Bitmap CaptureWindowToBitmap(Control win)
        {
            Graphics g = this.CreateGraphics();
            Size winSize = win.Size;
            Bitmap returnImage = new Bitmap(winSize.Width, winSize.Height, g);
            Graphics bmpout = Graphics.FromImage(returnImage);
            IntPtr hdcScreen = g.GetHdc();
            IntPtr hdcBitmap = bmpout.GetHdc();
            BitBlt(hdcBitmap, 0, 0, win.ClientRectangle.Width, win.ClientRectangle.Height, hdcScreen, 0, 0, (int)CopyPixelOperation.SourceCopy);

            // While a handle from GetHdc is held, its Graphics can't be drawn with, so both
            // handles are released before the Graphics objects are disposed.
            g.ReleaseHdc(hdcScreen);
            bmpout.ReleaseHdc(hdcBitmap);
            g.Dispose();
            bmpout.Dispose();

            return returnImage;
        }

        /// <summary>
        /// Fits the view to the selected states of the current graph and to the states at both ends
        /// of selected transitions. It returns false without touching the view when there is no
        /// graph or nothing usable is selected.
        /// </summary>
        public bool ZoomExtentsSelected()
        {
            if (NoGraph()) return false;
  
            // The ±1,000,000 start values make the first box found replace them.
            float x1 = 1000000;
            float x2 = -1000000;
            float y1 = 1000000;
            float y2 = -1000000;

            int selectedCount = hkDataStore.Selections.RefCount;
            int count = 0;
            for (int i = 0; i < selectedCount; i++)
            {
                if (hkDataStore.Selections.Deref(i).ClassType == hkClassEnum.State)
                {
                    hkState state = (hkState)hkDataStore.Selections.Deref(i);
                    if (ReferenceEquals(state.ParentNodes.Deref(0), CurrentBehaviorGraph))
                    {
                        if (state.X < x1) x1 = state.X;
                        if (state.Y < y1) y1 = state.Y;
                        if ((state.X + state.W) > x2) x2 = state.X + state.W;
                        if ((state.Y + state.H) > y2) y2 = state.Y + state.H;
                        count++;
                    }
                }
                else if (hkDataStore.Selections.Deref(i).ClassType == hkClassEnum.Transition)
                {
                    hkTransition transition = (hkTransition)hkDataStore.Selections.Deref(i);
                    // Selected transitions aren't filtered by graph. A start transition adds its
                    // stub point's area, from 30 left and 25 up of the target corner to 5 past it.
                    hkState state = transition.StateFrom.QuickDeref(0);
                    if (state != null)
                    {
                        if (state.X < x1) x1 = state.X;
                        if (state.Y < y1) y1 = state.Y;
                        if ((state.X + state.W) > x2) x2 = state.X + state.W;
                        if ((state.Y + state.H) > y2) y2 = state.Y + state.H;

                        state = transition.StateTo.QuickDeref(0);
                        if (state.X < x1) x1 = state.X;
                        if (state.Y < y1) y1 = state.Y;
                        if ((state.X + state.W) > x2) x2 = state.X + state.W;
                        if ((state.Y + state.H) > y2) y2 = state.Y + state.H;
                    }
                    else
                    {
                        state = transition.StateTo.QuickDeref(0);

                        if ((state.X - 30) < x1) x1 = state.X - 30;
                        if ((state.Y - 25) < y1) y1 = state.Y - 25;

                        if ((state.X + 5) > x2) x2 = state.X + 5;
                        if ((state.Y + 5 )> y2) y2 = state.Y + 5; 
                    }
                    count++;
                }
            }

            if (count == 0)
            {
                return false;
            }

            // The view change is made between BeginGroup and EndGroup of one named undo group.
            hkUndoSystem.BeginGroup("Zoom Extents Selected");
            ZoomExtents(x1, y1, x2, y2, null);
            hkUndoSystem.EndGroup("Zoom Extents Selected");

            return true;
        }

        /// <summary>
        /// Fits the view to every state of behaviorGraph (the current graph when null) whose first
        /// parent is that graph, plus the stub points of start transitions, which widen only the
        /// minimum corner. It returns false without changing the view when the graph has no states.
        /// </summary>
        public bool ZoomExtentsAll(hkBehaviorGraph behaviorGraph)
        {
            if (NoGraph()) return false;

            if (behaviorGraph == null)
            {
                behaviorGraph = CurrentBehaviorGraph;
            }

            if (behaviorGraph.States.RefCount == 0)
            {
                return false;
            }

            float x1 = 1000000;
            float x2 = -1000000;
            float y1 = 1000000;
            float y2 = -1000000;

            int statesCount = behaviorGraph.States.RefCount;
            int count = 0;
            for (int i = 0; i < statesCount; i++)
            {
                if (behaviorGraph.States.Deref(i) != null)
                {
                    hkState state = behaviorGraph.States.Deref(i);
                    if (ReferenceEquals(state.ParentNodes.Deref(0), behaviorGraph))
                    {
                        if (state.X < x1) x1 = state.X;
                        if (state.Y < y1) y1 = state.Y;
                        if ((state.X + state.W) > x2) x2 = state.X + state.W;
                        if ((state.Y + state.H) > y2) y2 = state.Y + state.H;
                        count++;
                    }
                }
            }

            // Every non-null transition increases count, so count is nonzero whenever a transition
            // exists, even if no state qualified.
            int transitionsCount = behaviorGraph.Transitions.RefCount;
            for (int i = 0; i < transitionsCount; i++)
            {
                if (behaviorGraph.Transitions.Deref(i) != null)
                {
                    hkTransition transition = behaviorGraph.Transitions.Deref(i);
                    hkState state = transition.StateFrom.QuickDeref(0);
                    if (state == null)
                    {
                        state = transition.StateTo.QuickDeref(0);

                        float tx1 = state.X - 30;
                        float ty1 = state.Y - 25;

                        if (tx1 < x1) x1 = tx1;
                        if (ty1 < y1) y1 = ty1;
                    }
                    count++;
                }
            }

            // When nothing was counted, for example when every slot dereferences to null, the view
            // is reset to zoom 1 with zero offsets.
            if (count == 0)
            {
                behaviorGraph.OffsetX = 0;
                behaviorGraph.OffsetY = 0;
                behaviorGraph.Zoom = 1f;
                return false;
            }

            hkUndoSystem.BeginGroup("Zoom Extents All");
            ZoomExtents(x1, y1, x2, y2, behaviorGraph);
            hkUndoSystem.EndGroup("Zoom Extents All");

            return true;
        }

        /// <summary>
        /// Animates behaviorGraph's view onto the box (x1,y1)-(x2,y2), given in graph coordinates,
        /// and then fixes the final offsets on the box center.
        /// </summary>
        private void ZoomExtents(float x1, float y1, float x2, float y2, hkBehaviorGraph behaviorGraph)
        {
            if (NoGraph()) return;

            if (behaviorGraph == null)
            {
                behaviorGraph = CurrentBehaviorGraph;
            }

            if (behaviorGraph == null)
            {
                return;
            }

            float centerX = (x1 + x2) / 2;
            float centerY = (y1 + y2) / 2;

            // ox/oy are read before the target zoom and offsets are stored and nx/ny after, so the
            // loop interpolates between the two visible areas.
            float ox1 = 0;
            float oy1 = 0;
            float ox2 = Width;
            float oy2 = Height;
            Screen2Internal(ref ox1, ref oy1);
            Screen2Internal(ref ox2, ref oy2);

            // The zoom fits the width, or the height if that overflows, keeps a 20% margin and is
            // clamped to 0.1..25. For a control 800×600 and a box 400×100: 2, and 200 fits in 600,
            // so 1.6. For a box 100×400: 8, but 3200 exceeds 600, so 1.5, then 1.2. A zero-width
            // box makes the first division infinite, and the clamp turns that into 25.
            behaviorGraph.Zoom = Width / (x2 - x1);
            if ((y2 - y1) * behaviorGraph.Zoom > Height) behaviorGraph.Zoom = Height / (y2 - y1);
            behaviorGraph.Zoom = behaviorGraph.Zoom * 0.8f;
            if (behaviorGraph.Zoom > 25) behaviorGraph.Zoom = 25;
            if (behaviorGraph.Zoom < 0.1f) behaviorGraph.Zoom = 0.1f;
            
            behaviorGraph.OffsetX = (Width * 0.5f)/behaviorGraph.Zoom - centerX;
            behaviorGraph.OffsetY = (Height * 0.5f)/behaviorGraph.Zoom - centerY;

            // zoom animation
            hkTransitionDisplayEnum cachedTransDisplay = m_transitionDisplay;
            // Labels are turned off during the animation and the previous mode is restored
            // afterwards.
            m_transitionDisplay = hkTransitionDisplayEnum.None;

            float nx1 = 0;
            float ny1 = 0;
            float nx2 = Width;
            float ny2 = Height;
            Screen2Internal(ref nx1, ref ny1);
            Screen2Internal(ref nx2, ref ny2);

            // fixed 30 frames, 300 ms
            const int dur = 300; 
            const int frames = 30;
            for (int i = 0; i < frames; i++)
            {
                float xl = i / (float)(frames - 1);
                xl = 1 - (float)Math.Pow(0.5 + 0.5 * Math.Cos(xl * Math.PI), 1.35);

                float outX1 = DoLerp(ox1, nx1, xl);
                float outY1 = DoLerp(oy1, ny1, xl);
                float outX2 = DoLerp(ox2, nx2, xl);
                float outY2 = DoLerp(oy2, ny2, xl);

                // Zoom comes from the interpolated width alone, and the offsets center the view on
                // the interpolated midpoint; at the last frame (xl=1) this reproduces the target
                // area.
                behaviorGraph.Zoom = Width / (outX2 - outX1);
                float outX = (outX1 + outX2) / 2;
                float outY = (outY1 + outY2) / 2;
                behaviorGraph.OffsetX = (Width * 0.5f) / behaviorGraph.Zoom - outX;
                behaviorGraph.OffsetY = (Height * 0.5f) / behaviorGraph.Zoom - outY;

                // Invalidate followed by Update repaints synchronously, so each frame appears
                // before the 10 ms sleep; the UI thread is blocked meanwhile.
                UpdateZoomDependentVariables();
                Invalidate();
                Update();

                System.Threading.Thread.Sleep((int)((float)dur / frames));
            }

            // The final offsets are recomputed from the box center using the zoom the last frame
            // left.
            behaviorGraph.OffsetX = (Width * 0.5f) / behaviorGraph.Zoom - centerX;
            behaviorGraph.OffsetY = (Height * 0.5f) / behaviorGraph.Zoom - centerY;

            m_transitionDisplay = cachedTransDisplay;
            Invalidate();
            Update();
        }

        /// <summary>
        /// Zoom back to the parent graph, and select the equivalent state in the parent graph
        /// </summary>
        public bool ZoomToParent()
        {
            // The first hkState in the selection trace stands for the subgraph being left. Without
            // one, or without a parent graph found through the trace, false is returned and
            // nothing changes.
            if (NoGraph()) return false;

            hkState genericSubState = null;
            List<hkBaseNode> list = hkDataStore.SelectionTrace.DerefAllToList();
            foreach(hkBaseNode l in list)
            {
                if (l is hkState)
                {
                    genericSubState = l as hkState;
                    break;
                }
            }

            // can't zoom to a parent if there's no subgraph at the end of the SelectionTrace
            if (genericSubState == null)
            {
                return false;
            }

            // if there are no parents, then you can't zoom-to-parent!
            hkBehaviorGraph pg = FindParentUsingSelectionTrace(CurrentBehaviorGraph, typeof(hkBehaviorGraph)) as hkBehaviorGraph;
            if (pg == null)
            {
                return false;
            }

            hkUndoSystem.BeginGroup("Zoom to Parent Graph");

            // The effect target defaults to a zero-size rectangle at the control's center. It is
            // replaced by the screen rectangle of the parent graph's state matching this graph,
            // converted with the parent graph's view, unless that rectangle lies outside the
            // control.
            float effectCenterX = Width / 2;
            float effectCenterY = Height / 2;
            float effectCenterW = 0;
            float effectCenterH = 0;

            hkState findChildGraphStateInParent = FindParentUsingSelectionTrace(CurrentBehaviorGraph, typeof(hkState)) as hkState;
            if (findChildGraphStateInParent != null)
            {
                effectCenterX = findChildGraphStateInParent.X;
                effectCenterY = findChildGraphStateInParent.Y;
                effectCenterW = findChildGraphStateInParent.W;
                effectCenterH = findChildGraphStateInParent.H;
                Internal2Screen(pg, ref effectCenterX, ref effectCenterY, ref effectCenterW, ref effectCenterH);

                if (!RectsIntersect(effectCenterX, effectCenterY, effectCenterW, effectCenterH, 0, 0, Width, Height))
                {
                    effectCenterX = Width / 2;
                    effectCenterY = Height / 2;
                    effectCenterW = 0;
                    effectCenterH = 0;
                }
            }

            ZoomOutGraphAnimationEffect(pg, effectCenterX, effectCenterY, effectCenterW, effectCenterH);

            // The flag is held true again around the selection change and the SelectionChange
            // message, so code run during them sees the effect as still in progress.
            m_doingZoomEffect = true;

            // ExamineTrace: we want to highlight/select something in the state machine the moment we return to the parent
            // and our "Subgraph" state is currently selected
            if (findChildGraphStateInParent != null)
            {
                hkDataStore.Selection.SelectExistingObjectOrParent(findChildGraphStateInParent, true);
            }
            else
            {
                hkDataStore.Selection.SelectExistingObjectOrParent(pg, true);
            }

            hkMessagePump.Send(this, "SelectionChange", null, null, null);
            m_doingZoomEffect = false;

            Invalidate();

            hkUndoSystem.EndGroup("Zoom to Parent Graph");

            return true;
        }

        /// <summary>
        /// Automatically organizes nodes that are too close together.
        /// </summary>
        public void Organize()
        {
            if (NoGraph()) return;

            Graphics g = CreateGraphics();
            // Moves states of the current graph apart in 3-unit steps until no padded box touches
            // another state. loops is checked before it is incremented, so at most 301 passes run,
            // each starting with a paint that shows the progress.
            int MaxLoops = 300;
            int loops = 0;
            bool loop = true;
            while (loop)
            {
                if (loops > MaxLoops)
                    break;

                DoPaint(g);

                ++loops;
                loop = false;

                for (int i = 0; i < CurrentBehaviorGraph.States.RefCount; i++)
                {
                    if (CurrentBehaviorGraph.States.Deref(i) != null)
                    {
                        hkState s1 = CurrentBehaviorGraph.States.Deref(i);
                        for (int j = 0; j < CurrentBehaviorGraph.States.RefCount; j++)
                        {
                            if (CurrentBehaviorGraph.States.Deref(j) != null)
                            {
                                hkState s2 = CurrentBehaviorGraph.States.Deref(j);
                                if (i != j)
                                {
                                    // Each ordered pair is tested, so both states of a pair get
                                    // moved on their own turns, and only s1 moves. The padding of
                                    // 20 units at each side and 15 above and below makes states
                                    // that are merely close count as overlapping, which can make
                                    // the overlaps below negative.
                                    if (RectsIntersect(s1.X - 20, s1.Y - 15, s1.W + 40, s1.H + 30, s2.X, s2.Y, s2.W, s2.H))
                                    {
                                        bool state1Above;
                                        float h1Overlap;
                                        if (s1.Y < s2.Y)
                                        {
                                            state1Above = true;
                                            h1Overlap = (s1.Y + s1.H) - s2.Y;
                                        }
                                        else
                                        {
                                            state1Above = false;
                                            h1Overlap = (s2.Y + s2.H) - s1.Y;
                                        }

                                        bool state1Left;
                                        float w1Overlap;
                                        if (s1.X < s2.X)
                                        {
                                            state1Left = true;
                                            w1Overlap = (s1.X + s1.W) - s2.X;
                                        }
                                        else
                                        {
                                            state1Left = false;
                                            w1Overlap = (s2.X + s2.W) - s1.X;
                                        }

                                        // The move goes along the axis with the smaller relative
                                        // overlap, with the vertical share scaled by 1.11 so that
                                        // horizontal moves win close calls. For s1 at (0,0) and s2
                                        // at (110,0), both 100×40: the vertical overlap of 40
                                        // gives 1.11 and the horizontal overlap of 100-110=-10
                                        // gives -0.1, so s1 moves left by 3.
                                        float hy1 = h1Overlap / s1.H;
                                        hy1 = hy1 * 1.11f;
                                        float wy1 = (w1Overlap / s1.W);
                                        if (hy1 < wy1)
                                        {
                                            if (state1Above)
                                            {
                                                s1.Y = s1.Y - 3;
                                            }
                                            else
                                            {
                                                s1.Y = s1.Y + 3.01f;
                                            }
                                        }
                                        else
                                        {
                                            if (state1Left)
                                            {
                                                s1.X = s1.X - 3;
                                            }
                                            else
                                            {
                                                s1.X = s1.X + 3.01f;
                                            }
                                        }

                                        // One move per s1 per pass: break leaves the inner loop,
                                        // and loop=true asks for another pass.
                                        loop = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // A last paint shows the final layout.
            DoPaint(g);

            g.Dispose();
        }
    }
}
