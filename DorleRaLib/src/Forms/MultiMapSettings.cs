using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DorleRaLib.Forms
{
    /// <summary>
    /// The multi map's layout: which raw files it shows, in how many rows and columns, and the
    /// size of each small map. Each change raises PropertyChanged with the property's name.
    /// </summary>
    public class MultiMapSettings : IMultiMapSettings
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private List<int> multiMapRawFiles = new List<int>();
        private int nRows = 1;
        private int nCols = 3;
        private int plotWidth = 200;
        private int plotHeight = 200;

        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public List<int> MultiMapRawFiles { get => multiMapRawFiles; set => Set(ref multiMapRawFiles, value); }
        public int NRows { get => nRows; set => Set(ref nRows, value); }
        public int NCols { get => nCols; set => Set(ref nCols, value); }
        public int PlotWidth { get => plotWidth; set => Set(ref plotWidth, value); }
        public int PlotHeight { get => plotHeight; set => Set(ref plotHeight, value); }

        /// <summary>
        /// As many rows as the raw files fill at NCols per row, at least one.
        /// </summary>
        public void AutoSetRows()
        {
            NRows = Math.Max(1, (MultiMapRawFiles.Count + NCols - 1) / Math.Max(1, NCols));
        }
    }
}
