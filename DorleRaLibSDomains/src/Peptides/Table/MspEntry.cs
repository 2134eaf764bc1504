/*
 * Holds one spectral-library entry, named "sequence/charge", with precursor mass, comment and
 * peaks reordered by mass, and formats each header field and peak as text lines.
 */
using BaseLibS.Num; // For sorting

namespace DorleRaLibS.Domains.Peptides.Table {
    public class MspEntry {
        readonly string Name;
        readonly double Mw;
        readonly string Comment;
        public readonly int NumPeaks;
        readonly double[] FragMasses;
        readonly float[] FragIntensities;
        readonly string[] FragAnnotations;
        /// <summary>
        /// intensities and annots must have at least as many entries as masses; their values are
        /// moved along with the masses.
        /// </summary>
        public MspEntry(
            string sequence,
            int charge,
            double precMass,
            string comment,
            double[] masses,
            float[] intensities,
            string[] annots
        ) {
            // Sequence "PEPTIDE" with charge 2 yields the name "PEPTIDE/2".
            Name = sequence + "/" + charge;
            Mw = precMass;
            Comment = comment;
            NumPeaks = masses.Length;
            FragMasses = new double[NumPeaks];
            FragIntensities = new float[NumPeaks];
            FragAnnotations = new string[NumPeaks];
            // Sort.
            var inds = ArrayUtils.Order(masses);
            for (int i = 0;i < NumPeaks;i++) {
                var ind = inds[i];
                FragMasses[i] = masses[ind];
                FragIntensities[i] = intensities[ind];
                FragAnnotations[i] = annots[ind];
            }
        }
        /// <summary>
        /// Mass, intensity and annotation are joined by tabs; index must be below NumPeaks.
        /// </summary>
        public string WritePeak(int index) {
            return FragMasses[index] + "\t" + FragIntensities[index]
                    + "\t" + FragAnnotations[index];
        }
        public string WriteName() {
            return "Name: " + Name;
        }
        public string WriteMW() {
            return "MW: " + Mw;
        }
        public string WriteComment() {
            return "Comment: " + Comment;
        }
        public string WriteNumPeaks() {
            return "Num peaks: " + NumPeaks;
        }
    }
}
