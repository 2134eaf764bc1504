using System.Collections.Generic;
using System.Linq;
using BaseLibS.Data;
using BaseLibS.Mol;
using BaseLibS.Num;
using MsLib.Analyzer;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Fragment;
using MsLib.Predict.Rank;

namespace MsLib.Search
{
    /// <summary>
    /// The search engine's scoring set up once from its parameters, for spectra that are built in
    /// memory rather than read from peak list files: the top-x ranks and tolerance bins of a
    /// spectrum, and one scorer per candidate peptide.
    /// </summary>
    public class Andromeda
    {
        public AndromedaParams Params { get; }
        internal readonly ScoreArgs args;
        internal readonly RankPredictionModel ipm = new EmptyRankPredictionModel();
        internal readonly ICachedAndromedaScore cachedAndromedaScore;
        internal readonly FragmentationType fragType;
        internal readonly MsmsMassAnalyzer massAnalyzer;
        internal readonly Modification2[] fixedMods;
        internal readonly char[] fixedMassesAas;
        internal readonly double[] fixedMasses;
        internal readonly Modification fixedNtermMod;
        internal readonly Modification fixedCtermMod;
        private readonly Modification2[][] labelMods;
        private readonly Modification[] vmods;
        private readonly Modification2[][][] dependentMods;
        private readonly bool hasDependentMods;
        private readonly Modification[] allVmods;
        private readonly Modification2[][][] allDependentMods;
        private readonly bool hasAllDependentMods;

        public Andromeda(AndromedaParams sp)
        {
            Params = sp;
            // Any unit other than "da" is ppm, as in the peak list search.
            args = new ScoreArgs(sp.FragmentIonTol, !sp.FragmentIonTolUnit.ToLower().Equals("da"), sp.HigherCharges,
                sp.IncludeWater, sp.IncludeAmmonia, sp.DependentLosses, sp.MaxCombinations, sp.Topx, false, 0, 0, 0);
            cachedAndromedaScore = new CachedAndromedaScore(sp.Topx, sp.TopxWindow);
            fragType = FragmentationType.FromName(sp.FragType);
            massAnalyzer = MsmsMassAnalyzer.FromName(sp.MassAnalyzer);
            fixedMods = AndromedaScore.FixedModifications(sp);
            (fixedMassesAas, fixedMasses, fixedNtermMod, fixedCtermMod) = AndromedaAnalysis.FixedMasses(sp);
            labelMods = AndromedaAnalysis.LabelModifications(sp);
            vmods = AndromedaAnalysis.VariableModifications(sp);
            (dependentMods, hasDependentMods) = PepUtils.CreateDependentMods(labelMods, vmods);
            if (sp.HasAdditionalVariableModifications)
            {
                allVmods = ArrayUtils.Concat(vmods, Tables.FromStrings(sp.AdditionalVariableModifications));
                (allDependentMods, hasAllDependentMods) = PepUtils.CreateDependentMods(labelMods, allVmods);
            }
        }

        /// <summary>
        /// The intensity rank of each peak within its top-x window and the tolerance bins of the
        /// spectrum, whose masses must be ascending.
        /// </summary>
        public (int[], (bool[], double)) SpecTopxAndBins(double[] masses, float[] intensities)
        {
            return (AndromedaScorePositioning.CalcSpecTopx(masses, intensities, cachedAndromedaScore.TopxWindow),
                AndromedaScorePositioning.CalcBins(masses, args.tolerance, args.isPpm));
        }

        public (int[], (bool[], double))[] CalculateSpecTopXAndBins((double[], float[])[] spectra)
        {
            return spectra.Select(spectrum => SpecTopxAndBins(spectrum.Item1, spectrum.Item2)).ToArray();
        }

        /// <summary>
        /// A scorer for the candidate at index in the mass-sorted peptides, with the variable
        /// modifications its entry stands for; charge is the precursor charge it is scored at.
        /// </summary>
        public AndromedaForPeptide ConfigureForPeptide(IList<DatabaseModifiedPeptidePair> peptides, int index,
            PeptideSet peptideSet, ICache<long, DatabasePeptidePair> peptideCache, int charge)
        {
            DatabaseModifiedPeptidePair dmp = peptides[index];
            DatabasePeptide peptide = AndromedaScore.GetDatabasePeptide(peptideSet, dmp, peptideCache).Peptide1;
            // As in the peak list search: the modification hash is needed where a neighbour has
            // the same mass.
            bool useModHash = !(index != 0 && index != peptides.Count - 1) ||
                              AndromedaScore.AdjacentPeptidesHaveSameMass(peptides, index, dmp);
            ModifiedPeptide mpep = ReconstructMods.GetModPep(dmp, useModHash, vmods, labelMods, hasDependentMods, dependentMods,
                allVmods != null, allVmods, hasAllDependentMods, allDependentMods, fixedMasses, fixedMassesAas, fixedNtermMod,
                fixedCtermMod, peptide);
            PeptideModificationCounts counts = mpep.modifications.ProjectToCounts();
            ushort[] types = counts.ModificationTypes;
            Modification2[] varMods = types.Select(t => AndromedaScore.GetMod(t, labelMods)).ToArray();
            int[] modCounts = types.Select(t => counts.GetModificationCount(t)).ToArray();
            return new AndromedaForPeptide(this, peptide, dmp.peptideIndex, mpep.mass, varMods, modCounts, charge);
        }
    }
}
