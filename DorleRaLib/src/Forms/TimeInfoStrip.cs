/*
 * Draws a strip along the retention-time axis of a heat map, mapping each pixel along its length
 * to a slice of the heat map's current Y zoom range. The background shades alternate scans once
 * they are wide enough, and the foreground marks the selected MS1 or MS2 scan in red and the
 * current time in green. Clicking or dragging turns the pointer position back into a time and
 * scan, then either updates the MS1 selection in settings or raises SelectedMs2. Nothing is drawn
 * or selected until HeatMap and HeatMapSettings with initialized data are set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Graph;
using BaseLibS.Graph.Base;
using DorleRaLib.Forms.HeatMap;
using DorleRaLibS.Data;

namespace DorleRaLib.Forms
{
    public sealed class TimeInfoStrip : BasicView
    {
        #region fields

        /// <summary>
        /// Raised in MS2 mode with the clicked scan index and the file's MS2 count; as a public
        /// delegate field rather than an event, outside code can also replace or invoke it.
        /// </summary>
        public EventHandler<Tuple<int, int>> SelectedMs2;

        /// <summary>
        /// True lays time along the width from left to right; false lays it along the height with
        /// the zoom minimum on the bottom row.
        /// </summary>
        public bool Horizontal { get; set; }

        public HeatMapView HeatMap { internal get; set; }

        public IHeatMapSettings HeatMapSettings { internal get; set; }

        #endregion

        #region overrides

        public override void OnPaint(IGraphics g, int width, int height)
        {
            if (HeatMap == null)
            {
                return;
            }

            if (HeatMapSettings?.HeatMapData == null)
            {
                return;
            }

            if (!HeatMapSettings.HeatMapData.IsInitialized())
            {
                return;
            }

            g.SmoothingMode = SmoothingMode2.AntiAlias;
            var darkRedPen = new Pen2(Color2.Red);

            bool[] detections;

            if (HeatMapSettings.VisibleData == VisibleData.NonMs2)
            {
                // Cell size is the zoom span divided by the strip length, so flags are requested
                // per pixel along the strip.
                detections = HeatMapSettings.HeatMapData.GetMs1SelectionOnGrid(HeatMapSettings.SelectedFileIndex, 
                    HeatMapSettings.Positive, HeatMap.ZoomYMin, (HeatMap.ZoomYMax - HeatMap.ZoomYMin) / GetLength(width, height), 
                    GetLength(width, height), HeatMapSettings.SelectedMs1Index);
            }
            else
            {
                detections = HeatMapSettings.HeatMapData.GetMs2SelectionOnGrid(HeatMapSettings.SelectedFileIndex, 
                    HeatMapSettings.Positive, HeatMap.ZoomYMin, (HeatMap.ZoomYMax - HeatMap.ZoomYMin) / GetLength(width, height), 
                    GetLength(width, height),
                    HeatMapSettings.HeatMapData.Ms2Selection.GetSelectedIndex());
            }

            for (var i = 0; i < detections.Length; i++)
            {
                if (detections[i])
                {
                    if (Horizontal)
                    {
                        g.DrawLine(darkRedPen, i, 0, i, height);
                    }
                    else
                    {
                        // Vertical strips are flipped so flag 0 sits on the bottom row, matching
                        // ViewToModel.
                        g.DrawLine(darkRedPen, 0, height - i - 1, width, height - i - 1);
                    }
                }
            }

            //Currently elution from HPLC
            if (HeatMap.RealTime >= HeatMap.ZoomYMin && HeatMap.RealTime <= HeatMap.ZoomYMax)
            {
                var greenPen = new Pen2(Color2.Green);
                var greenBrush = new Brush2(Color2.Green);
                // Example: length 200, zoom 10 to 30 and time 15 give 200 * 5 / 20 = 50.
                var pos = (int)Math.Round(GetLength(width, height) * (HeatMap.RealTime - HeatMap.ZoomYMin) / (HeatMap.ZoomYMax - HeatMap.ZoomYMin));

                if (Horizontal)
                {
                    g.DrawLine(greenPen, pos, 0, pos, height);
                }
                else
                {
                    var posrev = height - pos - 1;

                    // The triangle points right from the left edge; a width of 12 gives an edge of
                    // 8, so it spans 16 rows around the time.
                    var edgeLength = (int)Math.Round(width * 0.666);

                    g.FillPolygon(greenBrush, new[]
                    {
                        new Point2(width, posrev),
                        new Point2(0, posrev - edgeLength),
                        new Point2(0, posrev + edgeLength)
                    });
                }
            }

            g.SmoothingMode = SmoothingMode2.Default;
        }

        private int GetLength(int width, int height)
        {
            return Horizontal ? width : height;
        }

        public override void OnPaintBackground(IGraphics g, int width, int height)
        {
            var indices = GetScanIndices(width, height);

            // Without ready data the background is left unpainted, not even filled.
            if (indices == null)
            {
                return;
            }

            g.FillRectangle(Brushes2.WhiteSmoke, 0, 0, width, height);

            var n = 0;

            for (var i = 0; i < indices.Length; i++)
            {
                if (EqualNeighbor(i, indices))
                {
                    n++;
                }
            }

            // Bands are drawn only when over 85% of pixels share a scan index with a neighbor,
            // meaning scans are mostly wider than one pixel; for 100 pixels at least 86 must
            // match.
            if (n > 0.85 * indices.Length)
            {
                for (var i = 0; i < indices.Length; i++)
                {
                    // White lines on even scan indices over the WhiteSmoke fill make neighbouring
                    // scans alternate in shade.
                    if (indices[i] % 2 == 0)
                    {
                        if (Horizontal)
                        {
                            g.DrawLine(Pens2.White, i, 0, i, height);
                        }
                        else
                        {
                            g.DrawLine(Pens2.White, 0, i, width, i);
                        }
                    }
                }
            }
        }

        public double ViewToModel(int m, int width, int height)
        {
            if (Horizontal == false)
            {
                // Inverts vertical positions so the bottom row maps to ZoomYMin. Example: height
                // 200, zoom 10 to 30 and m 149 becomes 50, giving 10 + 50 * 20 / 200 = 15.
                m = GetLength(width, height) - 1 - m;
            }

            return HeatMap.ZoomYMin + m * (HeatMap.ZoomYMax - HeatMap.ZoomYMin) / GetLength(width, height);
        }

        //determinates if a bar is painted between the higher part of a heatmap and the lower part 
        private static bool EqualNeighbor(int i, IList<int> indices)
        {
            // With fewer than two entries no pixel has a neighbor; the end entries compare only
            // with their single neighbor.
            if (indices.Count < 2)
            {
                return false;
            }

            if (i == 0)
            {
                return indices[0] == indices[1];
            }

            if (i == indices.Count - 1)
            {
                return indices[indices.Count - 1] == indices[indices.Count - 2];
            }

            return indices[i] == indices[i + 1] || indices[i] == indices[i - 1];
        }



        private int[] GetScanIndices(int width, int height)
        {
            if (HeatMap == null)
            {
                return null;
            }

            if (HeatMapSettings?.HeatMapData == null)
            {
                return null;
            }

            if (!HeatMapSettings.HeatMapData.IsInitialized())
            {
                return null;
            }

            // Requests indices for a strip length of GetLength pixels, filtered by the current
            // file, polarity, visible data and zoom range.
            return HeatMapSettings.HeatMapData.GetScanIndices(HeatMapSettings.SelectedFileIndex, 
                HeatMapSettings.Positive,  GetLength(width, height), 
                HeatMapSettings.VisibleData, HeatMapSettings.ZIndMin, HeatMapSettings.ZIndMax, 
                Horizontal, HeatMap.ZoomYMin, HeatMap.ZoomYMax, HeatMapSettings.Resolution);
        }

        public override void OnMouseDragged(BasicMouseEventArgs e)
        {
            // Dragging reuses the press handling, so the selection follows the pointer as it
            // moves.
            OnMouseIsDown(e);
        }

        public override void OnMouseIsDown(BasicMouseEventArgs e)
        {
            if (HeatMap == null)
            {
                return;
            }

            if (HeatMapSettings?.HeatMapData == null)
            {
                return;
            }

            if (!HeatMapSettings.HeatMapData.IsInitialized())
            {
                return;
            }

            var realTime = (float)ViewToModel(Horizontal? e.X : e.Y, e.Width, e.Height);

            var scanIndex = HeatMapSettings.HeatMapData.GetIndexFromRt(HeatMapSettings.SelectedFileIndex, HeatMapSettings.Positive, HeatMapSettings.VisibleData, realTime);

            // Negative indices are ignored, leaving the selection unchanged.
            if (scanIndex < 0)
            {
                return;
            }

            if (HeatMapSettings.VisibleData == VisibleData.NonMs2)
            {
                // In MS1 mode the selection is written straight into settings; MS2 selection is
                // left to SelectedMs2 subscribers.
                HeatMapSettings.SelectedMs1Index = scanIndex;
            }
            else
            {
                SelectedMs2?.Invoke(this, new Tuple<int, int>(scanIndex, HeatMapSettings.HeatMapData.GetMs2Count(HeatMapSettings.SelectedFileIndex, HeatMapSettings.Positive)));
            }
        }

        #endregion
    }
}
