using System.Collections.Generic;
using BaseLibS.Mol;
using MsLib.Search;

namespace MsLib.Annot {
    /// <summary>
    /// A fragment ion kind that knows which terminus it contains and how to compute its ladder.
    /// </summary>
    public abstract class IonType {
        protected abstract string Name { get; }
        /// <summary>Name used in loss annotations.</summary>
        protected abstract string Name2 { get; }
        public abstract bool IsNTerminal { get; }
        public abstract bool IsCTerminal { get; }

        protected abstract double[] GetSeries(string sequence, PeptideModificationInfo fixedMods,
            PeptideModificationState varMods, bool neutralLoss, out PeakAnnotation[] des,
            Dictionary<ushort, Modification2> specialMods);

        protected abstract double CalcMass(double mass, int charge);

        /// <summary>
        /// The ladder's m/z values at the given charge; null (with des null) if the ion kind has
        /// no such ladder, e.g. no neutral-loss ladder.
        /// </summary>
        public double[] GetMz(string sequence, PeptideModificationInfo fixedMods, PeptideModificationState varMods,
            int charge, bool neutralLoss, out PeakAnnotation[] des, Dictionary<ushort, Modification2> specialMods) {
            double[] masses = GetSeries(sequence, fixedMods, varMods, neutralLoss, out des, specialMods);
            if (masses == null) {
                return null;
            }
            var result = new double[masses.Length];
            for (int i = 0; i < masses.Length; i++) {
                result[i] = CalcMass(masses[i], charge);
            }
            return result;
        }

        public override string ToString() => Name;
    }
}
