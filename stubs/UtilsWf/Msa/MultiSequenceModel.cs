// Stand-in for the outside library's model of a multiple-sequence display: rows of residues drawn by the model
// itself, one cell per residue, shown by a MultiSequenceControl.
using BaseLibS.Graph;

namespace UtilsWf.Msa {
    public abstract class MultiSequenceModel {
        /// <summary>Pixel width of one residue column.</summary>
        public int CellWidth { get; set; } = 12;
        /// <summary>Pixel height of one row, without the gap below it.</summary>
        public int CellHeight { get; set; } = 16;
        public int BetweenSequencesGap { get; set; } = 2;
        public int FontSize { get; set; } = 9;

        public int RowHeight => CellHeight + BetweenSequencesGap;

        public abstract string Title { get; }
        public abstract bool IsEmpty { get; }
        public abstract int RowCount { get; }
        public abstract int HeaderRowCount { get; }
        /// <summary>Number of residue columns.</summary>
        public abstract int ColumnCount { get; }
        /// <summary>Rows below which a separating line is drawn.</summary>
        public abstract int[] LineIndices { get; }
        public abstract string GetRowHeader(int row);
        public abstract string GetHeaderRowHeader(int row);

        /// <summary>
        /// Draws one row on g, whose origin is the top left of the visible part of the row: x is the pixel offset of the
        /// visible part from the first column, y the pixel top of the row in the whole display, width the visible width.
        /// </summary>
        public abstract void RenderRow(int row, IGraphics g, int x, int y, int width, bool header);

        /// <summary>Recomputes what depends on the rows shown.</summary>
        public abstract void Reset();
    }
}
