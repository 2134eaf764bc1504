namespace DorleRaLibS.Domains.Peptides.Features {
    /// <summary>
    /// Two isotope clusters of one peptide in two label states: Index1 in the heavier state,
    /// Index2 in the lighter one, with the numbers of labeled residues per label that explain their
    /// mass difference and how well their elution profiles agree.
    /// </summary>
    public class LabelPair {
        public LabelPair(int index1, int index2, int[] labelCounts, double correlation) {
            Index1 = index1;
            Index2 = index2;
            LabelCounts = labelCounts;
            Correlation = correlation;
        }

        public int Index1 { get; }
        public int Index2 { get; }
        public int[] LabelCounts { get; }
        public double Correlation { get; }
    }
}
