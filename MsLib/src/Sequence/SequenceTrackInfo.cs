/*
 * Holds a protein sequence together with the peptides mapped onto it. It turns the peptides'
 * start, length and sharing flags into one brush per residue. The constructor aligns the arrays,
 * and GetBrushes then paints the peptides in four priority passes. Residues no peptide covers stay
 * null, and the caller draws them in black.
 */
using BaseLibS.Graph;
using BaseLibS.Num;
using System.Collections.Generic;

namespace MsLib.Sequence {
    public class SequenceTrackInfo {
        private readonly int[] pepStarts;
        private readonly int[] pepLengths;
        private readonly bool[] uniqueGroup;
        private readonly bool[] uniqueProtein;
        private readonly bool[] razor;

        public string Sequence { get; set; }

        public SequenceTrackInfo(string sequence, IList<int> pepStarts, IList<int> pepLengths, IList<bool> uniqueGroup, IList<bool> uniqueProtein, IList<bool> razor) {
            this.Sequence = sequence;
            // Every peptide array is reordered by the same permutation, computed from pepStarts,
            // so index i still describes one peptide.
            var order = ArrayUtils.Order(pepStarts);
            this.pepStarts = ArrayUtils.SubArray(pepStarts, order);
            this.pepLengths = ArrayUtils.SubArray(pepLengths, order);
            this.uniqueGroup = ArrayUtils.SubArray(uniqueGroup, order);
            this.uniqueProtein = ArrayUtils.SubArray(uniqueProtein, order);
            this.razor = ArrayUtils.SubArray(razor, order);
        }

        /// <summary>
        /// Later passes overwrite earlier ones, giving the priority green &gt; blue &gt; red &gt;
        /// orange-red. Orange-red marks shared non-razor peptides, red shared razor peptides, blue
        /// peptides unique to the group but not the protein, and green peptides unique to the
        /// protein. For example, a residue covered by both an orange-red and a green peptide ends
        /// green.
        /// </summary>
        public Brush2[] GetBrushes() {
            var result = new Brush2[Sequence.Length];
            for (int i = 0; i < pepStarts.Length; i++) {
                if (!uniqueGroup[i] && !razor[i]) {
                    Fill(result, pepStarts[i], pepLengths[i], Brushes2.OrangeRed);
                }
            }
            for (int i = 0; i < pepStarts.Length; i++) {
                if (!uniqueGroup[i] && razor[i]) {
                    Fill(result, pepStarts[i], pepLengths[i], Brushes2.Red);
                }
            }
            for (int i = 0; i < pepStarts.Length; i++) {
                if (uniqueGroup[i] && !uniqueProtein[i]) {
                    Fill(result, pepStarts[i], pepLengths[i], Brushes2.Blue);
                }
            }
            for (int i = 0; i < pepStarts.Length; i++) {
                if (uniqueGroup[i] && uniqueProtein[i]) {
                    Fill(result, pepStarts[i], pepLengths[i], Brushes2.Green);
                }
            }
            return result;
        }

        /// <summary>
        /// Paints the 0-based residues from pepStart to pepStart+pepLength-1; for example, start 3
        /// and length 4 cover residues 3 to 6. An index beyond the sequence throws.
        /// </summary>
        private static void Fill(IList<Brush2> result, int pepStart, int pepLength, Brush2 brush) {
            for (int i = pepStart; i < pepStart + pepLength; i++) {
                result[i] = brush;
            }
        }
    }
}
