/*
 * Draws a thin strip beside a heat map that lays the heat map's zoomed time range, ZoomYMin to
 * ZoomYMax, along one pixel axis, which is horizontal or vertical. Painting asks the server
 * session which pixels hold selected MS1 scans and marks them in red, then shows HeatMap.RealTime
 * in green. The background adds light gray stripes per scan when scans are wide enough. A press or
 * drag turns the pointer into a time, looks up its MS1 index and hands it to
 * ViewerMainPanel.SelectMs1.
 */
using BaseLibS.Graph;
using BaseLibS.Graph.Base;
using DorleRaLib.Forms.HeatMap;

namespace DorleRaLib.Forms
{
    public sealed class TimeInfoStripChromatogramView : BasicView
    {
        #region Public properties
        public bool Horizontal { get; set; }
        public HeatMapView HeatMap { internal get; set; }
        public ViewerControl ViewerMainPanel { internal get; set; }
        #endregion

        #region Public methods
        public override void OnPaint(IGraphics g, int width, int height)
        {
            if (HeatMap == null)
            {
                return;
            }
            if(!ViewerMainPanel.ServerSession.IsInitialized())
            {
                return;
            }
            g.SmoothingMode = SmoothingMode2.AntiAlias;
            Pen2 pen = new Pen2(Color2.Red);
            // The step passed is time per pixel, e.g. zoom 10 to 20 over 200 pixels gives 0.05.
            // The result is read as one flag per pixel position.
            bool[] indicators = ViewerMainPanel.ServerSession.GetMs1SelectionOnGrid(ViewerMainPanel.selectedFileIndex, ViewerMainPanel.Positive, HeatMap.ZoomYMin, (HeatMap.ZoomYMax - HeatMap.ZoomYMin)/GetLength(width, height), GetLength(width, height), ViewerMainPanel.selectedMs1Index);
            for (int pos = 0; pos < indicators.Length; pos++)
            {
                if (indicators[pos])
                {
                    if (Horizontal)
                    {
                        g.DrawLine(pen, pos, 0, pos, height);
                    }else
                    {
                        // Vertical mode counts from the bottom, so with height 100 position 0 is
                        // drawn at y 99, matching ViewToModel.
                        g.DrawLine(pen, 0, height-pos-1, width, height - pos-1);
                    }
                }
            }
            // Draw real time cursor:
            if ((HeatMap.RealTime >= HeatMap.ZoomYMin) && (HeatMap.RealTime <= HeatMap.ZoomYMax))
            {
                pen = new Pen2(Color2.Green);
                Brush2 brush = new Brush2(Color2.Green);
                // Same linear map as ViewToModel, inverted: length 200, zoom 10 to 20 and RealTime
                // 15 give pos 100.
                int pos = (int)System.Math.Round(GetLength(width, height) * (HeatMap.RealTime - HeatMap.ZoomYMin) / (HeatMap.ZoomYMax - HeatMap.ZoomYMin));
                if (Horizontal)
                {
                    g.DrawLine(pen, pos, 0, pos, height);
                }else
                {
                    int cen = height-pos-1;
                    // The triangle's tip touches the right edge at the cursor row, and its base
                    // lies on the left edge, spanning two thirds of the width above and below.
                    int off = (int)System.Math.Round(width*0.666);
                    g.FillPolygon(brush, new Point2[] { new Point2(width, cen), new Point2(0, cen - off), new Point2(0, cen + off) });
                }
            }
            g.SmoothingMode = SmoothingMode2.Default;
        }
        /// <summary>
        /// Pixel count along the time axis, which is the only axis the strip maps.
        /// </summary>
        private int GetLength(int width, int height)
        {
            if(Horizontal)
            {
                return width;
            }
            return height;
        }
        public override void OnPaintBackground(IGraphics g, int width, int height)
        {
            int[] indices = GetScanIndices(width, height);
            if(indices == null)
            {
                return;
            }
            Pen2 grid = new Pen2(Color2.LightGray);
            int grade = 0;
            for (int n=0; n<indices.Length;n++)
            {
                if (EqualNeighbor(n, indices))
                {
                    grade += 1;
                }
            }
            // Stripes are drawn only when more than 90% of pixels share their scan index with a
            // neighbour, e.g. above 180 of 200. Otherwise scans are too narrow for stripes to
            // read. An empty array draws nothing.
            if((double)grade>0.9*indices.Length)
            {
                for (int n = 0; n < indices.Length; n++)
                {
                    // Even scan indices are striped, so neighbouring scans alternate between
                    // striped and plain.
                    if ((indices[n] % 2) == 0)
                    {
                        if (Horizontal)
                        {
                            g.DrawLine(grid, n, 0, n, height);
                        }
                        else
                        {
                            g.DrawLine(grid, 0, n, width, n);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Maps a pixel to time linearly. In vertical mode it is flipped first, so with height 100
        /// the bottom pixel 99 becomes 0 and maps to ZoomYMin.
        /// </summary>
        public double ViewToModel(int m, int width, int height)
        {
            if (!Horizontal)
            {
                m = GetLength(width, height) - 1-m;
            }
            return HeatMap.ZoomYMin + m * (HeatMap.ZoomYMax - HeatMap.ZoomYMin) / (double)GetLength(width, height);
        }
        /// <summary>
        /// True when the entry equals either adjacent entry. Lists shorter than two always give
        /// false.
        /// </summary>
        private static bool EqualNeighbor(int i, System.Collections.Generic.IList<int> indices)
        {
            if(indices.Count<2)
            {
                return false;
            }
            if (i == 0)
            {
                return indices[0] == indices[1];
            }
            if (i == indices.Count - 1)
            {
                return indices[indices.Count-1]==indices[indices.Count-2];
            }
            return (indices[i]==indices[i+1])||(indices[i]==indices[i-1]);
        }
        /// <summary>
        /// Returns one MS1 index per pixel, or null when no heat map is set or the session is not
        /// initialized, in which case the background is left blank.
        /// </summary>
        private int[] GetScanIndices(int width, int height)
        {
            if (HeatMap == null)
            {
                return null;
            }
            if (!ViewerMainPanel.ServerSession.IsInitialized())
            {
                return null;
            }
            int[] indices = new int[GetLength(width, height)];
            for (int pos = 0; pos < indices.Length; pos++)
            {
                float realTime = (float)ViewToModel(pos, width, height);
                indices[pos] = ViewerMainPanel.ServerSession.GetMs1IndexFromRt(ViewerMainPanel.selectedFileIndex, ViewerMainPanel.Positive, realTime);
            }
            return indices;
        }
        /// <summary>
        /// Dragging reuses the press handling, so the selection follows the pointer.
        /// </summary>
        public override void OnMouseDragged(BasicMouseEventArgs e)
        {
            OnMouseIsDown(e);
        }
        public override void OnMouseIsDown(BasicMouseEventArgs e)
        {
            if (HeatMap == null)
            {
                return;
            }
            if (!ViewerMainPanel.ServerSession.IsInitialized())
            {
                return;
            }
            // Uses the event's own width and height, so the map matches the size the pointer was
            // measured in.
            float realTime = (float)ViewToModel(Horizontal?e.X:e.Y, e.Width, e.Height);
            int pos = ViewerMainPanel.ServerSession.GetMs1IndexFromRt(ViewerMainPanel.selectedFileIndex, ViewerMainPanel.Positive, realTime);
            // Negative lookups are ignored, which leaves the current selection unchanged.
            if (pos < 0)
            {
                return;
            }
            ViewerMainPanel.SelectMs1(pos);
        }
        #endregion
    }
}
