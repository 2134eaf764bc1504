using System;
using System.Collections.Generic;
using System.Linq;
using BaseLib.Forms.Base;
using BaseLibS.Graph;
using BaseLibS.Graph.Base;
using DorleRaLibS.Graph;

namespace DorleRaLib.Forms
{
    /// <summary>
    /// The plot area of an MS/MS spectrum: each peak a stick from the baseline, the peaks that the
    /// identification explains coloured and labelled with their fragment ion, the labels placed
    /// by the layout engine so that they do not overlap. Peaks and labels come from SpectrumInfo:
    /// the spectrum's peaks, and the main hit's annotated masses matched to the nearest peak.
    /// </summary>
    public class Ms2SpectrumPanel : BaseDrawControl, ISpectrumPanel
    {
        private readonly LayoutEngine layoutEngine;
        private SpectrumInfo spectrumInfo;
        private AnnotationStyle annotationStyle = AnnotationStyle.Regular;
        private bool showSecondPeptide;

        public Ms2SpectrumPanel()
        {
            layoutEngine = new LayoutEngine(this);
            BackColor = System.Drawing.Color.White;
            Resize += (sender, args) => InvalidateLayout();
        }

        public Color2 HorizontalGridColor { get; set; } = Color2.LightGray;
        public Color2 VerticalGridColor { get; set; } = Color2.LightGray;
        public int HorizontalGridWidth { get; set; } = 1;
        public int VerticalGridWidth { get; set; } = 1;
        public Color2 HorizontalZeroColor { get; set; } = Color2.Black;
        public Color2 VerticalZeroColor { get; set; } = Color2.Black;
        public int HorizontalZeroWidth { get; set; } = 1;
        public int VerticalZeroWidth { get; set; } = 1;
        public bool HorizontalZeroVisible { get; set; }
        public bool VerticalZeroVisible { get; set; }
        public GridType HorizontalGrid { get; set; } = GridType.None;
        public GridType VerticalGrid { get; set; } = GridType.None;

        public double XMin { get; set; } = double.NaN;
        public double XMax { get; set; } = double.NaN;
        public double YMin { get; set; }
        public double YMax { get; set; } = double.NaN;
        public bool Logarithmic { get; set; }

        /// <summary>
        /// With a second peptide (a cross-link), its ions are labelled as well.
        /// </summary>
        public bool ShowSecondPeptide
        {
            get => showSecondPeptide;
            set
            {
                showSecondPeptide = value;
                SpectrumInfo = spectrumInfo;
            }
        }

        /// <summary>
        /// Which labels are shown: none, the regular ones, or the expert ones as well.
        /// </summary>
        public AnnotationStyle AnnotationStyle
        {
            get => annotationStyle;
            set
            {
                annotationStyle = value;
                InvalidateLayout();
            }
        }

        public Graph Graph { get; private set; }

        /// <summary>
        /// The annotations of the peaks shown, in peak order.
        /// </summary>
        public List<Annotation> Annotations => Graph?.Peaks.SelectMany(p => p.Annotations).ToList() ?? new List<Annotation>();

        public SpectrumInfo SpectrumInfo
        {
            get => spectrumInfo;
            set
            {
                spectrumInfo = value;
                Graph = value?.spectrum == null ? null : new Graph(CreatePeaks(value));
                InvalidateLayout();
            }
        }

        private IEnumerable<Ms2Peak> CreatePeaks(SpectrumInfo info)
        {
            double[] masses = info.spectrum.masses;
            float[] intensities = info.spectrum.intensities;
            var peaks = new Ms2Peak[masses.Length];
            for (int i = 0; i < masses.Length; i++)
                peaks[i] = new Ms2Peak(masses[i], intensities[i], info.ScanNumber.ToString()) {Index = i};
            AddAnnotations(peaks, info.MainHit, false);
            if (ShowSecondPeptide)
                AddAnnotations(peaks, info.SecondPeptideHit, false);
            return peaks;
        }

        /// <summary>
        /// Each annotated mass of the hit labels the peak nearest to it.
        /// </summary>
        private static void AddAnnotations(Ms2Peak[] peaks, PeptideHit hit, bool expert)
        {
            if (hit?.Hit == null || peaks.Length == 0)
                return;
            var h = hit.Hit;
            for (int i = 0; i < h.Annotation.Length && i < h.Masses.Length; i++)
            {
                double mz = h.Masses[i];
                int nearest = 0;
                for (int k = 1; k < peaks.Length; k++)
                    if (Math.Abs(peaks[k].Mz - mz) < Math.Abs(peaks[nearest].Mz - mz))
                        nearest = k;
                double deviation = i < h.MassDiffs.Length ? h.MassDiffs[i] : mz - peaks[nearest].Mz;
                peaks[nearest].AddPeakAnnotation(new Annotation(h.Annotation[i], mz, deviation, expert, nearest));
            }
        }

        /// <summary>
        /// Labels are placed anew at the next paint.
        /// </summary>
        public void InvalidateLayout()
        {
            layoutEngine.InvalidateData();
            Invalidate();
        }

        public float ModelToViewX(double mz)
        {
            return (float) ((mz - XMin) / (XMax - XMin) * (Width - 1));
        }

        public float ModelToViewY(float intensity)
        {
            double max = double.IsNaN(YMax) || YMax <= YMin ? 1 : YMax;
            double v = Logarithmic ? Math.Log10(Math.Max(1, intensity)) : intensity;
            return (float) (Height - 1 - (v - YMin) / (max - YMin) * (Height - 1) * 0.85);
        }

        public override void DoPaint(IGraphics g)
        {
            if (Graph == null || double.IsNaN(XMin) || double.IsNaN(XMax) || XMax <= XMin)
                return;
            Ms2Peak.annotationStyle = annotationStyle;
            if (HorizontalZeroVisible)
                g.DrawLine(new Pen2(HorizontalZeroColor, HorizontalZeroWidth), 0, Height - 1, Width, Height - 1);
            layoutEngine.DrawLayout(g);
        }
    }
}
