/*
 * Holds the settings of one protein quantification run as public fields: evidence inputs and
 * output folder, which intensity measures to compute, LFQ network and cluster counts, FASTA
 * inputs, FDR thresholds, thread count and peptide filters.
 */
using BaseLibS.Mol;
using BaseLibS.Param;

namespace MsLib.Data.Protein {
    public class ProteinQuantParams {
        public string[] evidenceFiles;
        public string outputFolder;
        public bool ibaq;
        public bool avalon;
        public bool top3;
        public LfqMode lfqMode;
        public int lfqMinRatioCount;
        public int lfqMinEdgesPerNode;
        public int lfqAvEdgesPerNode;
        public int lfqNormClusterSize;
        public FastaFileInfo[] fastaFiles;
        public double[] decompressionFactors;
        public bool includeMatches;
        public bool razorProteinFdr;
        public double proteinFdr;
        public double siteFdr;
        public int nthreads;
        public int peptideFilter;
        public double minPif;
    }
}
