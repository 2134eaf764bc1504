namespace MsLib.Search {
    /// <summary>
    /// The prepared MS3 spectra of one raw file, stored and indexed like the MS/MS spectra.
    /// </summary>
    public class Ms3Data : MsmsData {
        public Ms3Data(string binPath, string indexPath) : base(binPath, indexPath) { }

        public Ms3Data(string binPath, string indexPath, long[] offsets, int[] scanNumbers)
            : base(binPath, indexPath, offsets, scanNumbers) { }
    }
}
