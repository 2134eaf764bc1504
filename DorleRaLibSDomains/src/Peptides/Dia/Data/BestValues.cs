/*
 * Holds the best-scoring match found so far: its score, the scan and mobility indices where it
 * peaked, and its fragment and precursor match results. Update overwrites every field at once.
 */
namespace DorleRaLibS.Domains.Peptides.Dia.Data
{
    public class BestValues
    {
        public float[] fragMatchScores;
        public bool[] fragMatchBefore;
        public bool precMatchBefore;
        public int mapInd = -1;
        /// <summary>
        /// Starts at the lowest finite double, and the index fields start at -1, until Update first
        /// runs.
        /// </summary>
        public double maxScore = double.MinValue;
        public int maxScanInd = -1;
        public int maxImsInd = -1;
        public int[] clusterInds;
        public double precMatchScore = double.NaN;
        /// <summary>
        /// The passed arrays are stored by reference, so later changes the caller makes to them
        /// show through here.
        /// </summary>
        public void Update(int mapInd1, double score, int rtInd, int imsInd, float[] fragMatchScores1, bool[] fragMatchBefore1, double precMatchScore1, bool precMatchBefore1, int[] clusterInds1) {
            this.mapInd = mapInd1;
            this.maxScore = score;
            this.maxScanInd = rtInd;
            this.maxImsInd = imsInd;
            this.fragMatchScores = fragMatchScores1;
            this.fragMatchBefore = fragMatchBefore1;
            this.precMatchScore = precMatchScore1;
            this.precMatchBefore = precMatchBefore1;
            this.clusterInds = clusterInds1;
        }
    }
}
