/*
 * Draws a one-dimensional strip along the m/z axis of a heat map and lets the user edit its
 * mass-trace markers with the mouse. OnPaint first draws a cached grid selection from
 * GetMassesOnGrid as pink lines, with the selected index in red, and then draws each mass trace in
 * its own colour. Hovering finds a marker within one pixel. A main-button click without movement
 * adds a trace or recolours the hovered one, another button removes it, and dragging moves it. The
 * lists returned by GetMassTraces and GetMassTraceColors are edited in place, then Changed
 * repaints the strip and raises MassTracesChanged.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using BaseLib.Forms;
using BaseLib.Graphic;
using BaseLibS.Graph;
using BaseLibS.Graph.Base;

namespace DorleRaLib.Forms
{
    public sealed class MassInfoStrip : BasicView
    {
        /// <summary>
        /// Length of the hover arrowhead, measured inward from the strip edge.
        /// </summary>
        private const int triangleHeight = 8;
        /// <summary>
        /// Half-width of the arrowhead base.
        /// </summary>
        private const int triangleBase2 = 5;
        /// <summary>
        /// Alpha is 0, so the background fill is fully transparent.
        /// </summary>
        private static readonly Brush2 backgroundBrush = new Brush2(Color2.FromArgb(0, 245, 245, 245));
        /// <summary>
        /// Index of the marker under the pointer, or -1 when the pointer is over no marker.
        /// </summary>
        internal int mouseOverIndex = -1;
        /// <summary>
        /// Marker grabbed at mouse-down, or -1. Drag edits only this index.
        /// </summary>
        internal int mouseDragIndex = -1;
        internal int mouseStartPos = -1;
        /// <summary>
        /// Set once the pointer leaves mouseStartPos, which tells a drag apart from a click on
        /// release.
        /// </summary>
        internal bool hasMoved;
        /// <summary>
        /// Size from the last paint, used by SetSelectedMz, which gets no size arguments.
        /// </summary>
        private int prevWidth, prevHeight;
        private int selInd;

        /// <summary>
        /// One flag per pixel along the strip axis, cached until InvalidateData sets it to null.
        /// </summary>
        private bool[] sel;

        public MassInfoStrip()
        {
        }

        public bool Horizontal { get; set; }
        public HeatMap.HeatMapView HeatMap { private get; set; }
        public IHeatMapSettings HeatMapSettings { internal get; set; }

        public Arrows Arrow { get; set; }

        public event ColorChangeHandler OnMarkersChanged;
        public EventHandler MassTracesChanged;

        public int StripWidth
        {
            get; set;
        }

        internal void FireColorChanged()
        {
            Changed();
            OnMarkersChanged?.Invoke();
        }

        public override void OnPaint(IGraphics g, int width, int height)
        {
            if (HeatMap == null)
                return;
            if (HeatMapSettings?.HeatMapData == null)
                return;
            if (!HeatMapSettings.HeatMapData.IsInitialized())
                return;

            g.FillRectangle(Brushes2.WhiteSmoke, 0, 0, width, height);
            prevHeight = height;
            prevWidth = width;
            Pen2 p = new Pen2(Color2.Pink);
            Pen2 pr = new Pen2(Color2.Red);

            // The step is the zoom range divided by the pixel length, so flag i belongs to pixel
            // i. For example, a range of 100..200 over 500 px gives a step of 0.2.
            if (sel == null)
                sel = HeatMapSettings.GetMassesOnGrid(HeatMap.ZoomXMin, (HeatMap.ZoomXMax - HeatMap.ZoomXMin)/GetLength(width, height), GetLength(width, height), out selInd);

            for (int i = 0; i < sel.Length; i++)
            {
                if (sel[i])
                {
                    Pen2 cp = i == selInd ? pr : p;
                    // In vertical mode index i is drawn at height - i - 1, so index 0 is the
                    // bottom row.
                    if (Horizontal)
                        g.DrawLine(cp, i, 0, i, height);
                    else
                        g.DrawLine(cp, 0, height - i - 1, width, height - i - 1);
                }
            }
            // This second pass runs after every pink line, so the red flanking lines at i±1 are
            // not overdrawn. It only draws in horizontal mode.
            for (int i = 0; i < sel.Length; i++)
            {

                if (sel[i])
                {
                    bool hi = i == selInd;
                    Pen2 cp = pr;
                    if (Horizontal)
                    {
                        if (hi)
                        {
                            g.DrawLine(cp, i - 1, 2, i - 1, height - 4);
                            g.DrawLine(cp, i + 1, 2, i + 1, height - 4);
                        }
                    }
                }
            }
            
            // Anti-aliasing is on only while the markers are drawn.
            g.SmoothingMode = SmoothingMode2.AntiAlias;
            PaintMarkers(g, 0, width, height);
            g.SmoothingMode = SmoothingMode2.Default;
            
        }

        public void InvalidateData()
        {
            sel = null;
        }

        /// <summary>
        /// Inverse of the grid step used in OnPaint. With a range of 100..200 and prevWidth 500
        /// horizontal, mz 150 gives (150-100)/0.2 = 250; the cast truncates.
        /// </summary>
        public void SetSelectedMz(double mz)
        {
            double zoomXMin = HeatMap.ZoomXMin;
            double zoomLength= (HeatMap.ZoomXMax - HeatMap.ZoomXMin)/GetLength(prevWidth, prevHeight);
            selInd = (int) ((mz - zoomXMin)/zoomLength);
        }

        /// <summary>
        /// Each trace gets a full-length line in its colour. ForeColor lines at pos±1 are drawn
        /// before off and after off+StripWidth+1. The hovered trace also gets arrowheads.
        /// </summary>
        private void PaintMarkers(IGraphics g, int off, int width, int height)
        {
            Pen2 p = new Pen2(ForeColor);
            List<double> masses = HeatMapSettings.HeatMapData.GetMassTraces(HeatMapSettings.VisibleData);
            List<Color2> colors = HeatMapSettings.HeatMapData.GetMassTraceColors(HeatMapSettings.VisibleData);

            // This loop runs over colors.Count but indexes masses with the same i, so both lists
            // must be parallel and equally long.
            for (int i = 0; i < colors.Count; i++)
            {
                Pen2 cp = new Pen2(colors[i]);
                int pos = ModelToView(masses[i], width, height);
                // Shortens the flanking lines so they stop at the left or top arrowhead when it is
                // drawn.
                int off1 = i == mouseOverIndex && (Arrow == Arrows.left || Arrow == Arrows.both) ? triangleHeight : 0;
                if (Horizontal)
                {

                    // Shortens the far-side flanking lines in the same way for a right or bottom
                    // arrowhead.
                    int off2 = i == mouseOverIndex && (Arrow == Arrows.right || Arrow == Arrows.both) ? height - 1 - triangleHeight : height - 1;
                    g.DrawLine(cp, pos, 0, pos, height - 1);
                    g.DrawLine(p, pos - 1, off1, pos - 1, off - 1);
                    g.DrawLine(p, pos + 1, off1, pos + 1, off - 1);
                    g.DrawLine(p, pos - 1, off + StripWidth + 1, pos - 1, off2);
                    g.DrawLine(p, pos + 1, off + StripWidth + 1, pos + 1, off2);
                }
                else
                {
                    int off2 = i == mouseOverIndex && (Arrow == Arrows.right || Arrow == Arrows.both) ? width - 1 - triangleHeight : width - 1;
                    g.DrawLine(cp, 0, pos, width - 1, pos);
                    g.DrawLine(p, off1, pos - 1, off - 1, pos - 1);
                    g.DrawLine(p, off1, pos + 1, off - 1, pos + 1);
                    g.DrawLine(p, off + StripWidth + 1, pos - 1, off2, pos - 1);
                    g.DrawLine(p, off + StripWidth + 1, pos + 1, off2, pos + 1);
                }
                if (i == mouseOverIndex)
                {
                    Brush2 br = new Brush2(cp.Color);
                    // Horizontal mode draws only the top arrowhead, whatever the Arrow value.
                    if (Horizontal)
                    {
                        // Five-point outline: the tip touches the edge at pos, and the base is
                        // 2*triangleBase2 wide at triangleHeight.
                        Point2[] points =
                        {
                      new Point2(pos - 1, triangleHeight),
                      new Point2(pos - triangleBase2, triangleHeight),
                      new Point2(pos, 0),
                      new Point2(pos + triangleBase2, triangleHeight),
                      new Point2(pos + 1, triangleHeight)
                    };
                        g.FillClosedCurve(br, points);
                        g.DrawCurve(p, points);
                    }
                    else
                    {
                        Point2[] points;
                        if (Arrow == Arrows.both || Arrow == Arrows.right)
                        {
                            points = new[]
                            {
                      new Point2(width - 1 - triangleHeight, pos - 1),
                      new Point2(width - 1 - triangleHeight, pos - triangleBase2),
                      new Point2(width - 1, pos),
                      new Point2(width - 1 - triangleHeight, pos + triangleBase2),
                      new Point2(width - 1 - triangleHeight, pos + 1)
                    };
                            g.FillClosedCurve(br, points);
                            g.DrawCurve(p, points);
                        }
                        if (Arrow == Arrows.both || Arrow == Arrows.left)
                        {
                            points = new[]
                            {
                      new Point2(triangleHeight, pos - 1),
                      new Point2(triangleHeight, pos - triangleBase2),
                      new Point2(0, pos),
                      new Point2(triangleHeight, pos + triangleBase2),
                      new Point2(triangleHeight, pos + 1)
                    };
                            g.FillClosedCurve(br, points);
                            g.DrawCurve(p, points);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pixel count along the strip axis: width when horizontal, height otherwise.
        /// </summary>
        internal int GetLength(int width, int height)
        {
            return Horizontal? width: height;
        }

        public override void OnPaintBackground(IGraphics g, int width, int height)
        {
            g.FillRectangle(backgroundBrush, 0, 0, width, height);
        }

        /// <summary>
        /// Linear pixel-to-m/z map. Vertical mode flips first, so the bottom pixel maps to
        /// ZoomXMin. Example: height 500, m=0 becomes 499, which gives ZoomXMin + 499*range/500.
        /// </summary>
        public double ViewToModel(int m, int width, int height)
        {
            if (!Horizontal)
                m = GetLength(width, height) - 1 - m;
            return HeatMap.ZoomXMin + m * (HeatMap.ZoomXMax - HeatMap.ZoomXMin) / GetLength(width, height);
        }

        /// <summary>
        /// Inverse of ViewToModel, rounded to the nearest pixel. For a range of 100..200 and width
        /// 500, the value 150 maps to 250.
        /// </summary>
        internal int ModelToView(double val, int width, int height)
        {
            int pos = (int) Math.Round((val - HeatMap.ZoomXMin) *GetLength(width, height)/(HeatMap.ZoomXMax - HeatMap.ZoomXMin));
            if (!Horizontal)
                pos = GetLength(width, height) - 1 - pos;
            return pos;

        }

        #region Events

        /// <summary>
        /// Records which marker, if any, is grabbed and where the press started.
        /// </summary>
        public override void OnMouseIsDown(BasicMouseEventArgs e)
        {
            mouseDragIndex = mouseOverIndex;
            mouseStartPos = Horizontal ? e.X : e.Y;
            hasMoved = false;
        }

        public override void OnMouseIsUp(BasicMouseEventArgs e)
        {
            // A release without movement counts as a click.
            if (!hasMoved)
            {
                if (e.IsMainButton)
                {
                    ColorDialog cd = new ColorDialog
                    {
                        AllowFullOpen = true
                    };

                    if (cd.ShowDialog() == DialogResult.OK)
                    {
                        List<double> masses = HeatMapSettings.HeatMapData.GetMassTraces(HeatMapSettings.VisibleData);
                        List<Color2> colors = HeatMapSettings.HeatMapData.GetMassTraceColors(HeatMapSettings.VisibleData);
                        // With no hovered marker, a new trace is appended at the clicked position.
                        // Appending to both lists keeps them aligned.
                        if (mouseOverIndex == -1)
                        {
                            colors.Add(cd.Color.ToColor2());
                            masses.Add(ViewToModel(Horizontal? e.X : e.Y, e.Width, e.Height));
                        }
                        else
                        {
                            colors[mouseOverIndex] = cd.Color.ToColor2();
                        }

                        mouseDragIndex = -1;
                        Changed();
                    }
                }
                else
                {
                    // A non-main-button click removes the hovered trace from both lists at the
                    // same index.
                    List<double> masses = HeatMapSettings.HeatMapData.GetMassTraces(HeatMapSettings.VisibleData);
                    List<Color2> colors = HeatMapSettings.HeatMapData.GetMassTraceColors(HeatMapSettings.VisibleData);
                    if (mouseOverIndex != -1 && colors.Count > 0)
                    {
                        colors.RemoveAt(mouseOverIndex);
                        masses.RemoveAt(mouseOverIndex);
                        mouseOverIndex = -1;
                       
                        mouseDragIndex = -1;
                        Changed();
                    }
                }

            }
            else
            {
                // After a drag, OnMarkersChanged fires once on release instead of on every drag
                // step.
                FireColorChanged();
            }
            mouseDragIndex = -1;
        }

        public override void OnMouseDragged(BasicMouseEventArgs e)
        {
            // Only main-button drags move markers or set hasMoved.
            if (!e.IsMainButton)
                return;

            int pos = Horizontal ? e.X : e.Y;
            if (pos != mouseStartPos)
                hasMoved = true;

            if (mouseDragIndex != -1)
            {
                // Clamps to [0, length-1] so a dragged marker cannot leave the strip.
                pos = Math.Max(0, pos);
                pos = Math.Min(pos, GetLength(e.Width, e.Height) - 1);
                List<double> masses = HeatMapSettings.HeatMapData.GetMassTraces(HeatMapSettings.VisibleData);
                masses[mouseDragIndex] = ViewToModel(pos, e.Width, e.Height);
                Changed();
            }
        }

        public override void OnMouseMoved(BasicMouseEventArgs e)
        {
            if (HeatMapSettings?.HeatMapData == null)
                return;
            List<double> masses = HeatMapSettings.HeatMapData.GetMassTraces(HeatMapSettings.VisibleData);
            if (masses == null)
                return;
            int pos = Horizontal ? e.X : e.Y;

            // The exact-pixel pass runs first, so a marker exactly under the pointer wins over an
            // earlier one within one pixel.
            for (int i = 0; i < masses.Count; i++)
            {
                int off = ModelToView(masses[i], e.Width, e.Height);
                if (off == pos)
                {
                    // The difference is non-zero only when the hovered index changes, so a repaint
                    // happens only then.
                    int didChange = mouseOverIndex - i;
                    mouseOverIndex = i;
                    if (didChange != 0)
                        Changed();
                    return;
                }
            }

            for (int i = 0; i < masses.Count; i++)
            {
                int off = ModelToView(masses[i], e.Width, e.Height);
                // A distance below 2 allows a one-pixel tolerance on either side.
                if (Math.Abs(off - pos) < 2)
                {
                    int didChange = mouseOverIndex - i;
                    mouseOverIndex = i;
                    if (didChange != 0)
                        Changed();
                    return;
                }
            }

            // c is 0 only if nothing was hovered before, so leaving a marker repaints but idle
            // moves do not.
            int c = mouseOverIndex + 1;
            mouseOverIndex = -1;
            if (c != 0)
                Changed();
        }

        #endregion

        private void Changed()
        {
            Invalidate();
            // Raised with null event args.
            MassTracesChanged?.Invoke(this, null);
        }

        /// <summary>
        /// Empties both the MS and MS/MS trace and colour lists, regardless of VisibleData.
        /// </summary>
        public void Clear()
        {
            HeatMapSettings.HeatMapData.MassTracesMs.Clear();
            HeatMapSettings.HeatMapData.MassTracesMsms.Clear();
            HeatMapSettings.HeatMapData.MassTraceColorsMs.Clear();
            HeatMapSettings.HeatMapData.MassTraceColorsMsms.Clear();
            Changed();
        }
    }
}
