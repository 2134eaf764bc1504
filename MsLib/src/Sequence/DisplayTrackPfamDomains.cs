/*
 * Draws Pfam domains as runs of coloured letters spanning each domain's residues. The protein
 * group and protein indices are checked against the control's length table before any lookup. The
 * domain arrays then come from GetPfamDomainsInfo. Each domain's name is spelled out repeatedly
 * across its span, in a colour chosen by the name's hash code.
 */
using BaseLibS.Graph;

namespace MsLib.Sequence {
    public class DisplayTrackPfamDomains : DisplayTrack {
        public override string Title {
            get {
                return "Pfam domains";
            }
        }

        public override void RenderTrack(int protGroupInd, int protInd, IGraphics g, ISequenceControl sequenceWindow, int startInd, int endInd, int x, int y1, int cellWidth, int fontSize) {
            var font = new Font2("Courier New", fontSize, FontStyle2.Bold);
            // Out-of-range indices return quietly here, whereas the other tracks index the length
            // table directly.
            if (protGroupInd < 0 || protGroupInd >= sequenceWindow.ProteinLengths.Length) {
                return;
            }
            int[] proteinLengths = sequenceWindow.ProteinLengths[protGroupInd];
            if (protInd < 0 || protInd >= proteinLengths.Length) {
                return;
            }
            int totalLength = proteinLengths[protInd];
            // A visible range that starts past the protein's last residue has nothing to draw.
            if (startInd > totalLength) {
                return;
            }
            PfamDomainsTrackInfo info = sequenceWindow.GetPfamDomainsInfo(protGroupInd, protInd);
            for (int i = 0; i < info.Count; i++) {
                // When no start positions exist, every iteration is skipped, so nothing is drawn.
                if (info.PfamStart == null) {
                    continue;
                }
                // Count comes from PfamIds, so this stops early if the start array is shorter.
                if (i >= info.PfamStart.Length) {
                    break;
                }
                int start = info.PfamStart[i];
                int end = info.PfamEnd[i];
                string name = info.PfamNames[i];
                int typeHashCode = name.GetHashCode();
                Color2 color = GraphUtil.GetPredefinedColor(typeHashCode);
                var typeBrush = new Brush2(color);
                for (int pos = start; pos <= end; pos++) {
                    // The name is repeated cyclically over the domain. For example, "Kinase"
                    // starting at 10 puts (17-10)%6 = 1, that is 'i', at position 17.
                    int cyclInd = (pos - start) % name.Length;
                    char symb = cyclInd >= 0 && cyclInd < name.Length ? name[cyclInd] : ' ';
                    // Domain positions are 1-based, so position 1 lands in the first column.
                    int xp = (pos - 1) * cellWidth - x;
                    int yp = y1 - 1;
                    g.DrawString(symb.ToString(), font, typeBrush, xp, yp);
                }
            }
        }
    }
}
