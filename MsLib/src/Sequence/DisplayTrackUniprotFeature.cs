/*
 * Draws one kind of UniProt feature, named by the track title, as runs of coloured letters over
 * each feature's residue span. The title set in the constructor also selects which features
 * GetUniprotFeatureInfo returns. Each feature's description is spelled cyclically across its span,
 * in a colour chosen from the description's hash code.
 */
using BaseLibS.Graph;
using BaseLibS.Parse.Uniprot;

namespace MsLib.Sequence {
    public class DisplayTrackUniprotFeature : DisplayTrack {
        public override string Title { get; }

        public DisplayTrackUniprotFeature(string title) {
            this.Title = title;
        }

        public override void RenderTrack(int protGroupInd, int protInd, IGraphics g, ISequenceControl sequenceWindow, int startInd, int endInd, int x, int y1, int cellWidth, int fontSize) {
            var font = new Font2("Courier New", fontSize, FontStyle2.Bold);
            // determine the track vars
            int totalLength = sequenceWindow.ProteinLengths[protGroupInd][protInd];
            // A visible range that starts past the protein's last residue has nothing to draw.
            if (startInd > totalLength) {
                return;
            }
            UniprotFeatureTrackInfo info = sequenceWindow.GetUniprotFeatureInfo(protGroupInd, protInd, Title);
            for (int i = 0; i < info.Count; i++) {
                UniprotFeature feature = info.UpFeatures[i];
                // Begin and end are stored as strings. int.Parse throws if either is not a plain
                // integer.
                int start = int.Parse(feature.FeatureBegin);
                int end = int.Parse(feature.FeatureEnd);
                string name = feature.FeatureDescription;
                int typeHashCode = name.GetHashCode();
                Color2 color = GraphUtil.GetPredefinedColor(typeHashCode);
                var typeBrush = new Brush2(color);
                for (int pos = start; pos <= end; pos++) {
                    // The description repeats across the span. For example, "Helix" from 4 gives
                    // 'H' at 4 and again at 9. An empty description fills the span with 'X'.
                    int cyclInd = name.Length > 0 ? (pos - start) % name.Length : 0;
                    char symb = name.Length > 0 ? name[cyclInd] : 'X';
                    // Feature positions are 1-based, so position 1 lands in the first column.
                    int xp = (pos - 1) * cellWidth - x;
                    int yp = y1 - 1;
                    g.DrawString(symb.ToString(), font, typeBrush, xp, yp);
                }
            }
        }
    }
}
