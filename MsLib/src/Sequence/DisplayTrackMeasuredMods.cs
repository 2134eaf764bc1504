/*
 * Draws one coloured letter per measured modification of a protein, in the column given by its
 * position. The protein length and the modification list come from the sequence control. Colour
 * follows the hash code of the type string, so equal types share a colour, and the glyph is the
 * type's first character.
 */
using BaseLibS.Graph;

namespace MsLib.Sequence {
    public class DisplayTrackMeasuredMods : DisplayTrack {
        public override string Title {
            get {
                return "Measured modifications";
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
            MeasuredModsTrackInfo info = sequenceWindow.GetMeasuredModsInfo(protGroupInd, protInd);
            for (int i = 0; i < info.Count; i++) {
                int pos = info.ModPos[i];
                string type = info.ModTypes[i];
                int typeHashCode = type.GetHashCode();
                char symb = type.Length > 0 ? type[0] : ' ';
                Color2 color = GraphUtil.GetPredefinedColor(typeHashCode);
                var typeBrush = new Brush2(color);
                // Positions are used 0-based here, unlike the known-modifications track: pos 5,
                // cellWidth 10 and x 20 give xp = 5*10-20 = 30.
                int xp = pos * cellWidth - x;
                int yp = y1 - 1;
                g.DrawString(symb.ToString(), font, typeBrush, xp, yp);
            }
        }
    }
}
