/*
 * Abstract base for one labelled row of a protein sequence view; each subclass supplies a title
 * and draws its own cells.
 */
using BaseLibS.Graph;

namespace MsLib.Sequence {
    public abstract class DisplayTrack {
        public abstract string Title { get; }

        public abstract void RenderTrack(int protGroupInd, int protInd, IGraphics g, ISequenceControl sequenceWindow, int startInd, int endInd, int x, int y1, int cellWidth, int fontSize);
    }
}
