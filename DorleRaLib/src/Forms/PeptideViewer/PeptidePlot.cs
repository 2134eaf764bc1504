using System.Collections.Generic;
using System.Linq;
using BaseLib.Forms.Base;
using BaseLibS.Graph;
using DorleRaLibS.Graph;

namespace DorleRaLib.Forms.PeptideViewer
{
    /// <summary>
    /// The sequence of the selected MS/MS spectrum's peptide, one residue a cell, with the
    /// fragment ions found in the spectrum: an N-terminal ion (b) after residue i is marked by a
    /// bracket above the gap behind it, a C-terminal ion (y) by a bracket below the gap before
    /// the last i residues.
    /// </summary>
    public class PeptidePlot : BaseDrawControl
    {
        private static readonly Font2 letterFont = new Font2("Arial", 12, FontStyle2.Bold);
        private static readonly Font2 ionFont = new Font2("Arial", 7);
        protected SpectrumInfo spectrumInfo;
        protected List<Annotation> annotations;

        public PeptidePlot()
        {
            BackColor = System.Drawing.Color.White;
            ResizeRedraw = true;
        }

        public int CellWidth { get; set; } = 28;

        public void SetData(SpectrumInfo info, List<Annotation> newAnnotations)
        {
            spectrumInfo = info;
            annotations = newAnnotations;
            Invalidate();
        }

        public override void DoPaint(IGraphics g)
        {
            string sequence = spectrumInfo?.MainHit?.Sequence;
            if (string.IsNullOrEmpty(sequence))
                return;
            g.SmoothingMode = SmoothingMode2.AntiAlias;
            var nTerm = new Annotation[2][] {new Annotation[sequence.Length + 1], new Annotation[sequence.Length + 1]};
            var cTerm = new Annotation[2][] {new Annotation[sequence.Length + 1], new Annotation[sequence.Length + 1]};
            var known = annotations?.Where(a => a?.PeakAnnotation?.IonType != null).ToList() ?? new List<Annotation>();
            for (int i = 1; i < sequence.Length; i++)
            {
                int pos = i;
                SetNtermFragment(i, 0, known.Where(a => a.PeakAnnotation.IonType.IsNTerminal && a.PeakAnnotation.Index == pos), nTerm);
                SetCtermFragment(i, 0, known.Where(a => a.PeakAnnotation.IonType.IsCTerminal && a.PeakAnnotation.Index == pos), cTerm);
            }
            float top = Height / 2f - 10;
            float left = (Width - CellWidth * sequence.Length) / 2f;
            var brush = new Brush2(Color2.Black);
            for (int i = 0; i < sequence.Length; i++)
                g.DrawString(sequence[i].ToString(), letterFont, brush, left + i * CellWidth + CellWidth / 4f, top);
            var nPen = new Pen2(Color2.Blue, 1.5f);
            var cPen = new Pen2(Color2.Red, 1.5f);
            for (int i = 1; i < sequence.Length; i++)
            {
                float gap = left + i * CellWidth;
                if (nTerm[0][i] != null)
                {
                    // b ion i: the first i residues, bracket above pointing back to them.
                    g.DrawLine(nPen, gap, top - 4, gap, top + 10);
                    g.DrawLine(nPen, gap, top - 4, gap - CellWidth / 3f, top - 4);
                    g.DrawString(nTerm[0][i].PeakAnnotation.ToString(), ionFont, new Brush2(Color2.Blue), gap - CellWidth / 2f, top - 16);
                }
                float cGap = left + (sequence.Length - i) * CellWidth;
                if (cTerm[0][i] != null)
                {
                    // y ion i: the last i residues, bracket below pointing on to them.
                    g.DrawLine(cPen, cGap, top + 10, cGap, top + 24);
                    g.DrawLine(cPen, cGap, top + 24, cGap + CellWidth / 3f, top + 24);
                    g.DrawString(cTerm[0][i].PeakAnnotation.ToString(), ionFont, new Brush2(Color2.Red), cGap, top + 26);
                }
            }
        }

        /// <summary>
        /// Keeps, for the N-terminal ion at this position, the candidate with the highest score.
        /// </summary>
        protected void SetNtermFragment(int position, int row, IEnumerable<Annotation> candidates, Annotation[][] fragments)
        {
            Annotation best = Best(candidates);
            if (best != null && position < fragments[row].Length)
                fragments[row][position] = best;
        }

        protected void SetCtermFragment(int position, int row, IEnumerable<Annotation> candidates, Annotation[][] fragments)
        {
            Annotation best = Best(candidates);
            if (best != null && position < fragments[row].Length)
                fragments[row][position] = best;
        }

        private static Annotation Best(IEnumerable<Annotation> candidates)
        {
            return candidates.OrderByDescending(a => double.IsNaN(a.PeakAnnotation.Score) ? double.MinValue : a.PeakAnnotation.Score)
                .FirstOrDefault();
        }
    }
}
