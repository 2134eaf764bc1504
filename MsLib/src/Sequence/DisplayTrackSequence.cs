/*
 * Draws the protein's residues as letters, coloured by how its identified peptides are shared. The
 * protein id, the group's peptide ids and the razor flags go to GetSequenceInfo. That call returns
 * the sequence together with a per-residue brush array. Only the columns from startInd to endInd
 * are drawn.
 */
using BaseLibS.Graph;

namespace MsLib.Sequence {
    public class DisplayTrackSequence : DisplayTrack {
        public override string Title {
            get {
                return "Sequence";
            }
        }

        public override void RenderTrack(int protGroupInd, int protInd, IGraphics g, ISequenceControl sequenceWindow, int startInd, int endInd, int x, int y1, int cellWidth, int fontSize) {
            var font = new Font2("Courier New", fontSize, FontStyle2.Bold);
            // determine the track vars
            int totalLength = sequenceWindow.ProteinLengths[protGroupInd][protInd];
            if (startInd > totalLength) {
                return;
            }
            string protId = sequenceWindow.ProteinIds[protGroupInd][protInd];
            SequenceTrackInfo info = sequenceWindow.GetSequenceInfo(protId, sequenceWindow.PeptideIds[protGroupInd], sequenceWindow.Razor[protGroupInd]);
            string seq = info.Sequence;
            Brush2[] brushes = info.GetBrushes();
            // The loop runs over the inclusive, 0-based range of visible residues.
            for (int i = startInd; i <= endInd; i++) {
                int xp = i * cellWidth - x;
                // Indices outside the sequence are skipped, so a range that extends past either
                // end stays in bounds.
                if (i < 0) {
                    continue;
                }
                if (i >= seq.Length) {
                    break;
                }
                string ch = seq[i] + "";
                // Residues that no peptide covers have a null brush and are drawn in black.
                Brush2 brush = brushes[i] ?? Brushes2.Black;
                g.DrawString(ch, font, brush, xp, y1 - 1);
            }
        }
    }
}
