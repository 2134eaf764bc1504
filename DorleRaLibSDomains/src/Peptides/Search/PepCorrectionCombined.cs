using System;
using System.Collections.Generic;
using MsLib.Search;

namespace DorleRaLibS.Domains.Peptides.Search
{
    /// <summary>
    /// Rescales PEPs per class of identification (modifications, cleavage class, charge, mutation
    /// and proteogenomic flags) so that within each class the PEPs add up to the number of false
    /// hits that the target-decoy counts give: every decoy top hit stands for one false target
    /// besides itself. Both counts get one pseudo count, so a small class is not overcorrected.
    /// </summary>
    public class PepCorrectionCombined
    {
        private readonly Dictionary<Tuple<ModificationKey, short, short, byte, bool>, double> factors =
            new Dictionary<Tuple<ModificationKey, short, short, byte, bool>, double>();

        public PepCorrectionCombined(IList<double> peps, IList<bool> corrects, IList<Tuple<ModificationKey, short, short, byte, bool>> keys)
        {
            var expected = new Dictionary<Tuple<ModificationKey, short, short, byte, bool>, double>();
            var observed = new Dictionary<Tuple<ModificationKey, short, short, byte, bool>, double>();
            for (int i = 0; i < peps.Count; i++)
            {
                if (double.IsNaN(peps[i]))
                {
                    continue;
                }
                expected.TryGetValue(keys[i], out double e);
                expected[keys[i]] = e + peps[i];
                observed.TryGetValue(keys[i], out double o);
                observed[keys[i]] = o + (corrects[i] ? 0 : 2);
            }
            foreach (var key in expected.Keys)
            {
                factors[key] = (observed[key] + 1) / (expected[key] + 1);
            }
        }

        /// <summary>The PEP times the factor of its class, at most 1; unchanged for an unknown class.</summary>
        public double CorrectPep(double pep, Tuple<ModificationKey, short, short, byte, bool> key)
        {
            return factors.TryGetValue(key, out double f) ? Math.Min(1, pep * f) : pep;
        }
    }
}
