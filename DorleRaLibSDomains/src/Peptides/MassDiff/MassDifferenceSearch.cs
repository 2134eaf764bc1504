/*
 * For one raw file, splits the multiplets into bases, which have an accepted identification, and
 * unidentified ones. For each unidentified multiplet it then tries every base with every standard
 * modification and keeps the pair with the smallest mass error within tolerance. The hits are
 * written to the layer's mDiff file through MassDiffIdentifications, and the layer is disposed at
 * the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using MsLib.Search;
using MsLib.Util;

namespace DorleRaLibS.Domains.Peptides.MassDiff
{
    /// <summary>
    /// Explains unidentified multiplets of one raw file as identified peptides of the same file
    /// that carry one more modification of the modification table: the mass difference to an
    /// identified multiplet must match the modification's mass within the main search
    /// tolerance, and the modification must fit a residue or terminus of the peptide.
    /// </summary>
    public static class MassDifferenceSearch
    {
        public static void FindDifferences(int fileIndex, string mqparFile)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            GroupParams gp = mqpar.GetGroupParamsForFile(fileIndex);
            // Only modifications of type Standard are candidates.
            Modification[] mods = Tables.ModificationList.Where(m => m.ModificationType == ModificationType.Standard).ToArray();
            RunLayer layer = new Run(mqpar.FilePaths[fileIndex]).GetPosLayer();
            var pl = layer.PeakListLayer;
            var iden = layer.MultiIdentifications;
            var bases = new List<Tuple<double, double, AndromedaPeptide, int>>();
            var unidentified = new List<int>();
            // For each multiplet, the base is the MS/MS scan whose top peptide passes
            // IsHighestScoringCorrect and has the highest score.
            for (int i = 0; i < pl.MultipletCount; i++)
            {
                AndromedaPeptide best = null;
                int bestScan = -1;
                foreach (int msmsId in pl.GetMsmsIdsForMultiplet(i))
                {
                    int scan = pl.Ms2ScanNumbers[msmsId];
                    int row = iden.GetIndexByScanNumber(scan);
                    // A negative row means the scan has no identification.
                    if (row >= 0 && iden.IsHighestScoringCorrect(row) && (best == null || iden.GetPeptidesAt(row)[0].Score > best.Score))
                    {
                        best = iden.GetPeptidesAt(row)[0];
                        bestScan = scan;
                    }
                }
                if (best == null)
                {
                    unidentified.Add(i);
                }
                else
                {
                    var m = pl.GetMultiplet(i);
                    // Each base stores multiplet mass, retention time, peptide and scan number, in
                    // that order.
                    bases.Add(Tuple.Create(m.Mass, m.RetentionTime, best, bestScan));
                }
            }
            var index = new List<int>();
            var modIndex = new List<ushort>();
            var deltaMass = new List<double>();
            var deltaTs = new List<double>();
            var peptides = new List<AndromedaPeptide>();
            var baseScans = new List<int>();
            foreach (int i in unidentified)
            {
                var m = pl.GetMultiplet(i);
                // In ppm mode the tolerance scales with mass. For example, 2000 Da at 5 ppm gives
                // 0.01 Da.
                double tol = gp.searchTolInPpm ? m.Mass * gp.mainSearchTol * 1e-6 : gp.mainSearchTol;
                double bestErr = double.MaxValue;
                Tuple<double, double, AndromedaPeptide, int> bestBase = null;
                Modification bestMod = null;
                foreach (var b in bases)
                {
                    foreach (Modification mod in mods)
                    {
                        // The error is signed. For example, a multiplet of 1015.995 Da, a base of
                        // 1000.000 Da and a modification of 15.995 Da give an error of 0.
                        double err = m.Mass - b.Item1 - mod.DeltaMass;
                        // The strict comparison keeps the first pair found on ties. Bases are in
                        // multiplet order and modifications in table order.
                        if (Math.Abs(err) <= tol && Math.Abs(err) < Math.Abs(bestErr) && Fits(mod, b.Item3.Peptide1.Sequence))
                        {
                            bestErr = err;
                            bestBase = b;
                            bestMod = mod;
                        }
                    }
                }
                if (bestBase != null)
                {
                    index.Add(i);
                    modIndex.Add(bestMod.Index);
                    // The signed error is stored, not its absolute value.
                    deltaMass.Add(bestErr);
                    // Positive when the unidentified multiplet elutes after its base.
                    deltaTs.Add(m.RetentionTime - bestBase.Item2);
                    peptides.Add(bestBase.Item3);
                    baseScans.Add(bestBase.Item4);
                }
            }
            // unidentified was filled in ascending order, so these rows are already sorted before
            // the constructor sorts them.
            new MassDiffIdentifications(layer.BasePath + Suffix.mDiff, index.ToArray(), modIndex.ToArray(), deltaMass.ToArray(),
                deltaTs.ToArray(), peptides.ToArray(), baseScans.ToArray()).Write();
            layer.Dispose();
        }

        private static bool Fits(Modification mod, string sequence)
        {
            // A modification not marked internal fits any sequence. An internal one needs at least
            // one residue it accepts.
            return !mod.IsInternal || sequence.Any(mod.HasAa);
        }
    }
}
