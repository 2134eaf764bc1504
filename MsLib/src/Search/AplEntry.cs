/*
 * Holds one parsed peak-list block: the header values plus masses and intensities, which are added
 * pairwise so they stay parallel. It also derives the neutral precursor mass from the m/z and the
 * charge.
 */
using System.Collections.Generic;
using BaseLibS.Mol;

namespace MsLib.Search
{
    public class AplEntry
    {
        private readonly List<double> masses = new List<double>();
        private readonly List<float> intensities = new List<float>();

        public string Fragmentation { get; set; }
        public string Aacount { get; set; }
        public string Title { get; set; }
        public double Mz { get; set; }
        public int PrecursorCharge { get; set; }

        /// <summary>
        /// Neutral mass from m/z and charge: m/z 500.5 at charge 2 gives (500.5 - proton mass) × 2,
        /// roughly 998.99. A charge of 0 gives 0.
        /// </summary>
        public double PrecursorMass => (Mz - Molecule.massProton) * PrecursorCharge;

        /// <summary>
        /// Each read copies the list into a new array, so callers cannot change the entry through
        /// it.
        /// </summary>
        public double[] Masses => masses.ToArray();

        public float[] Intensities => intensities.ToArray();

        public void Add(double mass, double intens)
        {
            masses.Add(mass);
            // Intensities are kept as float, so values are narrowed from double when added.
            intensities.Add((float)intens);
        }
    }
}
