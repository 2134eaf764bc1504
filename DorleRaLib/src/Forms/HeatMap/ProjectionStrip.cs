using System;
using BaseLibS.Graph;
using BaseLibS.Graph.Base;

namespace DorleRaLib.Forms.HeatMap
{
    /// <summary>
    /// Thin strip beside the heat map showing the map's intensities summed along the other axis:
    /// one value per grid row or column, drawn as a profile across the strip. A horizontal strip
    /// runs along the m/z axis with its baseline at the top; a vertical one runs along the time
    /// axis with its baseline at the right, next to the map.
    /// </summary>
    public sealed class ProjectionStrip : BasicView
    {
        private static readonly Pen2 profilePen = new Pen2(Color2.Blue);
        private double[] values;

        public bool Horizontal { get; set; }
        public HeatMapView HeatMap { private get; set; }
        public IHeatMapSettings ViewerControl { internal get; set; }

        /// <summary>
        /// The profile to show; null clears the strip.
        /// </summary>
        public void SetValues(double[] newValues)
        {
            values = newValues;
            Invalidate();
        }

        public override void OnPaint(IGraphics g, int width, int height)
        {
            if (values == null || values.Length == 0 || HeatMap == null)
                return;
            double max = 0;
            foreach (double v in values)
                if (!double.IsNaN(v)) max = Math.Max(max, v);
            if (max <= 0)
                return;
            int length = Horizontal ? width : height;
            int depth = Horizontal ? height : width;
            float prevPos = 0, prevDepth = 0;
            for (int i = 0; i < values.Length; i++)
            {
                float pos = (float) ((i + 0.5) * length / values.Length);
                float d = (float) ((double.IsNaN(values[i]) ? 0 : values[i]) / max * (depth - 1));
                if (i > 0)
                {
                    if (Horizontal)
                        g.DrawLine(profilePen, prevPos, prevDepth, pos, d);
                    else
                        g.DrawLine(profilePen, width - 1 - prevDepth, prevPos, width - 1 - d, pos);
                }
                prevPos = pos;
                prevDepth = d;
            }
        }
    }
}
