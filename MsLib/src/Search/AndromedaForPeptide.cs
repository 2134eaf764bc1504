using System.Linq;
using BaseLibS.Mol;
using MsLib.Data.Peptide;

namespace MsLib.Search
{
    /// <summary>
    /// Scores one candidate peptide, with its variable modifications placed in every allowed way,
    /// against spectra.
    /// </summary>
    public class AndromedaForPeptide
    {
        public Andromeda Andromeda { get; }
        public DatabasePeptide DatabasePeptide { get; }
        private readonly long peptideIndex;
        private readonly double mass;
        private readonly Modification2[] varMods;
        private readonly int[] modCounts;
        private readonly int charge;

        internal AndromedaForPeptide(Andromeda andromeda, DatabasePeptide databasePeptide, long peptideIndex, double mass,
            Modification2[] varMods, int[] modCounts, int charge)
        {
            Andromeda = andromeda;
            DatabasePeptide = databasePeptide;
            this.peptideIndex = peptideIndex;
            this.mass = mass;
            this.varMods = varMods;
            this.modCounts = modCounts;
            this.charge = charge;
        }

        /// <summary>
        /// The best score over the modification placements and the placement that gave it;
        /// precursor is the charge and mass the fragments are computed for.
        /// </summary>
        public (double, PeptideModificationState) Score(double[] masses, float[] intensities, (int charge, double mass) precursor,
            int[] specTopx, (bool[] bins, double f) bins)
        {
            Andromeda a = Andromeda;
            double score = AndromedaScore.CalcAndromedaScore(a.args, a.ipm, a.cachedAndromedaScore, DatabasePeptide.Sequence,
                peptideIndex, a.fixedMods, varMods, modCounts, masses, specTopx, precursor.charge, out PeptideModificationState mods,
                a.fragType, null, precursor.mass, a.fixedMasses, a.fixedMassesAas, a.fixedNtermMod, a.fixedCtermMod, bins.bins,
                bins.f, false, a.Params.EtdIncludeB, null, false, 0, null, a.massAnalyzer);
            return (score, mods);
        }

        /// <summary>One result per spectrum, in the order of the spectra.</summary>
        public (double, PeptideModificationState)[] ScoreAll((double[], float[])[] spectra, (int[], (bool[], double))[] specTopxAndBins)
        {
            return spectra.Select((spectrum, i) =>
                Score(spectrum.Item1, spectrum.Item2, (charge, mass), specTopxAndBins[i].Item1, specTopxAndBins[i].Item2)).ToArray();
        }

        /// <summary>The fragment masses the score looks for with the given modification placement.</summary>
        public double[] TheoreticalPeakMasses(PeptideModificationState mods)
        {
            Andromeda a = Andromeda;
            string sequence = DatabasePeptide.Sequence;
            int len = a.fragType.GetQueryMassesNoAnnot(a.args, a.ipm, sequence,
                new PeptideModificationInfo(a.fixedMods, sequence, false, false), mods, a.fragType, charge, false, false, false,
                a.fixedMasses, a.fixedMassesAas, a.fixedNtermMod, a.fixedCtermMod,
                AndromedaScore.GetSpecialMods(a.fixedMods.Concat(varMods).ToArray()), out double[] masses, out _, out _, out _,
                out _, a.massAnalyzer);
            return masses.Take(len).ToArray();
        }
    }
}
