using System.Collections.Generic;

namespace DorleRaLibS.Domains.Peptides.Dependent
{
    /// <summary>
    /// The mass differences that fall into one dependent-peptide cluster, with how many of them
    /// come from decoy hits.
    /// </summary>
    public class MassCluster2
    {
        private readonly List<double> masses = new List<double>();

        public int Count => masses.Count;

        public int DecoyCount { get; private set; }

        public void Add(double mass, bool isDecoy)
        {
            masses.Add(mass);
            if (isDecoy)
            {
                DecoyCount++;
            }
        }

        /// <summary>Takes over the members of another cluster with the same index.</summary>
        public void Add(MassCluster2 other)
        {
            masses.AddRange(other.masses);
            DecoyCount += other.DecoyCount;
        }

        public double[] GetMasses()
        {
            return masses.ToArray();
        }
    }
}
