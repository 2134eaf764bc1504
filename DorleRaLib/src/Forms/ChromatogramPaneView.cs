using BaseLibS.Graph;
using BaseLibS.Graph.Base;
using DorleRaLibS.Base;

namespace DorleRaLib.Forms
{
    /// <summary>
    /// The plot area of the chromatogram viewer: the total ion current of the selected file, or,
    /// while the viewer shows mass traces, one line per trace in the traces' colours. The data
    /// come from the viewer with one bin per pixel column, and are asked for while missing.
    /// </summary>
    public class ChromatogramPaneView : BasicView
    {
        private readonly IChromatogramData data;
        private int oldWidth = -1;

        public ChromatogramPaneView(IChromatogramSettings settings, IChromatogramData data)
        {
            this.data = data;
        }

        public double XMin { get; set; }
        public double XMax { get; set; }
        public double YMin { get; set; }
        public double YMax { get; set; }
        public ChromatogramControl MsSpectrumPlot { private get; set; }

        public override void OnPaint(IGraphics g, int width, int height)
        {
            if (!Visible || MsSpectrumPlot == null || !data.IsInitialized())
                return;
            if (width != oldWidth)
            {
                MsSpectrumPlot.InvalidateData();
                oldWidth = width;
            }
            if (MsSpectrumPlot.ShowMassTraces)
            {
                if (MsSpectrumPlot.Values == null)
                    MsSpectrumPlot.ProvideChromatogramData();
                double[,] traces = MsSpectrumPlot.Values;
                if (traces == null)
                    return;
                for (int t = 0; t < traces.GetLength(1); t++)
                {
                    var values = new double[traces.GetLength(0)];
                    for (int i = 0; i < values.Length; i++)
                        values[i] = traces[i, t];
                    PaintLine(g, new Pen2(GraphUtil.GetPredefinedColor(t)), values, width, height);
                }
                return;
            }
            if (MsSpectrumPlot.Data == null)
                MsSpectrumPlot.ProvideChromatogramData();
            double[][] tic = MsSpectrumPlot.Data;
            if (tic != null)
                PaintLine(g, new Pen2(Color2.Black), tic[1], width, height);
        }

        /// <summary>
        /// Value i is drawn at the centre of bin i of width / values.Length pixels.
        /// </summary>
        private void PaintLine(IGraphics g, Pen2 pen, double[] values, int width, int height)
        {
            if (values.Length == 0 || double.IsNaN(YMin) || double.IsNaN(YMax) || YMin == YMax)
                return;
            float step = (float) width / values.Length;
            for (int i = 0; i < values.Length - 1; i++)
            {
                if (double.IsNaN(values[i]) || double.IsNaN(values[i + 1]))
                    continue;
                g.DrawLine(pen, (i + 0.5f) * step, ModelToViewY(values[i], height), (i + 1.5f) * step, ModelToViewY(values[i + 1], height));
            }
        }

        private float ModelToViewY(double value, int height)
        {
            if (MsSpectrumPlot.Logarithmic)
                value = value > 0 ? System.Math.Log(value) : YMin;
            return (float) (height - 1 - (value - YMin) / (YMax - YMin) * (height - 1));
        }
    }
}
