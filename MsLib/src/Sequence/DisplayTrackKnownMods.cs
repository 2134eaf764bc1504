/*
 * Draws one coloured letter per known modification of a protein, placed in the column of the
 * modified residue. It fetches the protein's length and its modification list from the sequence
 * control, then draws each entry with the graphics object. Equal type strings get the same colour,
 * because the colour comes from the string's hash code.
 */
using BaseLibS.Graph;

namespace MsLib.Sequence {
    public class DisplayTrackKnownMods : DisplayTrack {
        public override string Title {
            get {
                return "Known modifications";
            }
        }

        public override void RenderTrack(int protGroupInd, int protInd, IGraphics g, ISequenceControl sequenceWindow, int startInd, int endInd, int x, int y1, int cellWidth, int fontSize) {
            var font = new Font2("Courier New", fontSize, FontStyle2.Bold);
            // determine the track vars
            int totalLength = sequenceWindow.ProteinLengths[protGroupInd][protInd];
            // A visible range that starts past the protein's last residue has nothing to draw.
            if (startInd > totalLength) {
                return;
            }
            KnownModsTrackInfo info = sequenceWindow.GetKnownModsInfo(protGroupInd, protInd);
            for (int i = 0; i < info.Count; i++) {
                int pos = info.ModPos[i];
                string type = info.ModTypes[i];
                int typeHashCode = type.GetHashCode();
                // The modification is marked by the first character of its type name, or by a
                // blank if the name is empty.
                char symb = type.Length > 0 ? type[0] : ' ';
                Color2 color = GraphUtil.GetPredefinedColor(typeHashCode);
                var typeBrush = new Brush2(color);
                // Positions are 1-based here, so position 1 lands in the first column. For
                // example, pos 5, cellWidth 10 and x 20 give xp = 4*10-20 = 20.
                int xp = (pos - 1) * cellWidth - x;
                int yp = y1 - 1;
                g.DrawString(symb.ToString(), font, typeBrush, xp, yp);
            }
        }
    }
}
