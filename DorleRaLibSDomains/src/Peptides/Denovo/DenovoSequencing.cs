/*
 * Runs de novo peptide sequencing on the MS/MS spectra of one raw file, split into numBatches
 * interleaved batches that each write a binary tags file. Finish then reads every batch file back
 * into a DenovoIdentifications, deletes it and writes the combined result. For each spectrum,
 * Compute asks GetOptimalPath for the best-scoring path through a graph of fragment-mass nodes.
 * That graph's edges come from PossibleSteps: residue or dipeptide mass differences that match
 * between peaks, plus terminal steps anchored at the peptide ends. The nodes of the best path are
 * then removed from the shared SpecInfo, and the same search is repeated to get a runner-up
 * sequence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BaseLibS.Mol;
using BaseLibS.Ms;
using BaseLibS.Num;
using BaseLibS.Util;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Data.PlistData;
using MsLib.Fragment;
using MsLib.Search;
using MsLib.Util;
using static BaseLibS.Util.FileUtils;
using static BaseLibS.Mol.Molecule;

namespace DorleRaLibS.Domains.Peptides.Denovo
{
    public static class DenovoSequencing
    {
        /// <summary>
        /// Number of interleaved batches per raw file. Go splits a flat task index into file and
        /// batch with it, and Finish reads exactly this many batch files, so both sides must use
        /// the same value.
        /// </summary>
        public static int numBatches = 120;
        
        /// <summary>
        /// Decodes a flat task index into a raw file index and a batch offset. For example, with
        /// 120 batches, task 245 gives file 2 (245 / 120) and offset 5 (245 % 120).
        /// </summary>
        public static void Go(int taskIndex, string mqparFile)
        {
            int fileIndex = taskIndex / numBatches;
            int offset = taskIndex % numBatches;
            GoMultiBatch(fileIndex, offset, mqparFile);
        }

        /// <summary>
        /// Sequences one batch of one raw file: the scans at offset, offset + numBatches, offset +
        /// 2·numBatches and so on. Results go to the tags file suffixed with the offset, as a
        /// record count followed by (scan index, result) pairs.
        /// </summary>
        public static void GoMultiBatch(int fileIndex, int offset, string mqparFile)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            GroupParams groupPars = mqpar.GetGroupParamsForFile(fileIndex);
            RunLayer run = new Run(mqpar.FilePaths[fileIndex]).GetPosLayer();
            DenovoScores ds = new DenovoScores(groupPars, mqpar.deNovoVarMods, probNorm, massTolDa);
            RawFileLayer rfl = run.RawFileLayer;
            PeakListLayerData plLayerData = run.PeakListLayer;
            MsmsData msmsData = run.MsmsData;
            Dictionary<string, FragmentSpectrumSettings> fragPars = mqpar.msmsParams;
            int ms2Count = rfl.Ms2Count;
            // The batch offset is appended to the tags suffix, so each batch writes its own file
            // and parallel tasks on the same raw file never share a writer.
            string tagsFilename = run.BasePath + Suffix.tags + offset;
            BinaryWriter writer = GetBinaryWriter(tagsFilename);
            // The first Int32 of the file holds the record count. It is written as zero here and
            // overwritten after the loop, once numOutput is known.
            writer.Write(0);
            Enzyme[] enzymes = groupPars.enzymes.ToEnzymes();
            EnzymeMode enzymeMode = groupPars.enzymeMode;
            int multiplicity = groupPars.Multiplicity;
            plLayerData.ReadMultiplets();
            plLayerData.ReadScanInfoMulti();
            // A SpecInfo is built for every MS2 scan, although the loop below reads only the ones
            // in this batch.
            SpecInfo[] specInfos = new SpecInfo[ms2Count];
            for (int i = 0; i < ms2Count; i++)
                specInfos[i] = new SpecInfo(rfl, plLayerData, msmsData, fragPars, i, mqpar.ms2PrecursorShift);
            int numOutput = 0;
            // Stride loop: with offset 5 and 120 batches it visits scans 5, 125, 245 and so on, so
            // the batches cover disjoint scan sets.
            for (int i = offset; i < ms2Count; i += numBatches)
            {
                SpecInfo si = specInfos[i];
                DenovoResult res = Compute(si, ds, multiplicity, enzymes, enzymeMode);
                // The scan index is written before its result so the reader can put each result
                // back into the right slot of the identification array.
                writer.Write(i);
                res.Write(writer);
                numOutput++;
            }
            // Seek back to the header and replace the zero count with the real number of records
            // written.
            writer.BaseStream.Seek(0, SeekOrigin.Begin);
            writer.Write(numOutput);
            writer.Close();
        }

        /// <summary>
        /// Collects all batch files of one raw file. For each batch index, GoMulti1 reads its file
        /// and fills di.Result by scan index; then di.Write is called.
        /// </summary>
        public static void Finish(int fileIndex, string mqparFile)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            RunLayer run = new Run(mqpar.FilePaths[fileIndex]).GetPosLayer();
            RawFileLayer rfl = run.RawFileLayer;
            int ms2Count = rfl.Ms2Count;
            DenovoIdentifications di = new DenovoIdentifications(run.BasePath + Suffix.tags, ms2Count);
            // Each delegate call builds the same file name GoMultiBatch used, from the tags suffix
            // plus the batch index.
            ThreadDistributor td = new ThreadDistributor(1, numBatches, delegate (int i) { GoMulti1(run.BasePath + Suffix.tags + i, di); });
            td.Start();
            di.Write();
        }

        /// <summary>
        /// Reads one batch file in the layout GoMultiBatch writes: an Int32 count, then that many
        /// (Int32 scan index, DenovoResult) records. Since batches hold disjoint scan indices,
        /// calls for different files write different slots of di.Result.
        /// </summary>
        private static void GoMulti1(string filename, DenovoIdentifications di)
        {
            BinaryReader reader = GetBinaryReader(filename);
            int numPeps = reader.ReadInt32();
            for (int j = 0; j < numPeps; j++)
            {
                int i = reader.ReadInt32();
                DenovoResult res = new DenovoResult(reader);
                di.Result[i] = res;
            }
            reader.Close();
            // The batch file is deleted once it has been read completely.
            File.Delete(filename);
        }

        /// <summary>
        /// Produces the best and second-best sequence for one spectrum. Scores are 10 × path
        /// TotalScore, and the normalized score divides by peptide mass and multiplies by probNorm.
        /// For example, TotalScore 3.2 at peptide mass 1600 gives score 32 and normScore 32 / 1600
        /// × 100 = 2.
        /// </summary>
        private static DenovoResult Compute(SpecInfo si, DenovoScores ds, int multiplicity, Enzyme[] enzymes,
            EnzymeMode enzymeMode)
        {
            // Spectra without fragment masses get an empty result: empty sequences, zero scores
            // and NaN terminal masses for both candidates.
            if (si.fragmentMasses == null)
                return new DenovoResult("", 0, 0, double.NaN, double.NaN, "", 0, 0, double.NaN, double.NaN);
            SequencePath bestPath = GetOptimalPath(si, ds, multiplicity, out int bestInd, enzymes, enzymeMode);
            double score = 10 * (bestPath?.TotalScore ?? 0);
            double normScore = score / si.peptideMass * probNorm;
            // The sequence is rendered with the score set of the label state that won (bestInd),
            // not a fixed one.
            string sequence = bestPath != null ? bestPath.GetSequence(ds[bestInd]) : "";
            double nct = bestPath?.GetNTermMass(si) ?? double.NaN;
            double cct = bestPath?.GetCTermMass(si) ?? double.NaN;
            // The runner-up search only runs when a best path exists. With no best path the second
            // fields are filled with the same empty values as the first.
            if (bestPath != null)
            {
                // RemoveNodes changes si, so the second GetOptimalPath cannot reuse the first
                // path's nodes. It also means si no longer holds the full node set after Compute
                // returns.
                si.RemoveNodes(bestPath);
                SequencePath secondBestPath = GetOptimalPath(si, ds, multiplicity, out int bestInd2, enzymes,
                    enzymeMode);
                double score2 = 10 * (secondBestPath?.TotalScore ?? 0);
                double normScore2 = score2 / si.peptideMass * probNorm;
                string sequence2 = secondBestPath != null ? secondBestPath.GetSequence(ds[bestInd2]) : "";
                double nct2 = secondBestPath?.GetNTermMass(si) ?? double.NaN;
                double cct2 = secondBestPath?.GetCTermMass(si) ?? double.NaN;
                return new DenovoResult(sequence, score, normScore, nct, cct, sequence2, score2, normScore2, nct2, cct2);
            }
            string s2 = "";
            double sc2 = 0;
            double nsc2 = 0;
            double nc2 = double.NaN;
            double cc2 = double.NaN;
            return new DenovoResult(sequence, score, normScore, nct, cct, s2, sc2, nsc2, nc2, cc2);
        }

        /// <summary>
        /// Used both as the scale passed to CalcIntensityScores and as the multiplier of the
        /// normalized score.
        /// </summary>
        private const double probNorm = 100;
        private const double massTolDa = 0.035;

        /// <summary>
        /// Runs the recursion from every seed step with a positive link score. Seeds are the N-side
        /// first one-steps, the first two-steps (flagged true) and every internal one-step from
        /// every fragment node. DenovoRecurrence keeps the best path found across all seeds, so its
        /// order does not limit which seed wins. Steps scoring zero or less never start a path.
        /// </summary>
        private static SequencePath GetBestPath(SpecInfo si, PossibleSteps ps, DenovoScore ds, Enzyme[] enzymes,
            EnzymeMode enzymeMode)
        {
            // Lookup table given to the recursion. It is created fresh on each call, so entries
            // never carry over between label states or between the first and second search.
            Dictionary<Tuple<int, int>, int[][][]> precToPath = new Dictionary<Tuple<int, int>, int[][][]>();
            DenovoRecurrence recur = new DenovoRecurrence(ps, si, ds, enzymes, enzymeMode, probNorm, precToPath);
            for (int i = 0; i < ps.firstOneSteps.Length; i++)
            {
                if (ps.firstOneStepScores[i] > 0)
                {
                    SequencePath path = new SequencePath(ps.firstOneSteps[i], ps.firstOneStepScores[i],
                        ps.firstOneStepTargets[i], ps.firstOneStepIsy[i], false);
                    recur.Recur(path);
                }
            }
            for (int i = 0; i < ps.firstTwoSteps.Length; i++)
            {
                if (ps.firstTwoStepScores[i] > 0)
                {
                    SequencePath path = new SequencePath(ps.firstTwoSteps[i], ps.firstTwoStepScores[i],
                        ps.firstTwoStepTargets[i], ps.firstTwoStepIsy[i], true);
                    recur.Recur(path);
                }
            }
            for (int i = 0; i < si.fragmentMasses.Length; i++)
            {
                for (int j = 0; j < ps.oneSteps[i].Length; j++)
                {
                    if (ps.oneStepScores[i][j] > 0)
                    {
                        SequencePath path = new SequencePath(i, ps.oneSteps[i][j], ps.oneStepScores[i][j],
                            ps.oneStepTargets[i][j]);
                        recur.Recur(path);
                    }
                }
            }
            return recur.BestPath;
        }

        /// <summary>
        /// Picks the label state to sequence under and returns that state's best path. Intensity
        /// scores and interfering peaks are recomputed on every call, which matters for the second
        /// call after RemoveNodes has changed si.
        /// </summary>
        private static SequencePath GetOptimalPath(SpecInfo si, DenovoScores ds, int multiplicity, out int bestInd,
            Enzyme[] enzymes, EnzymeMode enzymeMode)
        {
            si.CalcIntensityScores(probNorm, probNorm);
            si.CalcInterferingPeaks();
            SequencePath bestPath;
            // A known label index restricts the search to that label's score set. Otherwise every
            // state from 0 to multiplicity − 1 is tried.
            if (si.labelIndex >= 0)
            {
                bestPath = GetBestPath(si, new PossibleSteps(si, ds[si.labelIndex]), ds[si.labelIndex], enzymes,
                    enzymeMode);
                bestInd = si.labelIndex;
            }
            else
            {
                bestPath = null;
                double optScore = double.MinValue;
                bestInd = -1;
                for (int i = 0; i < multiplicity; i++)
                {
                    SequencePath path = GetBestPath(si, new PossibleSteps(si, ds[i]), ds[i], enzymes, enzymeMode);
                    // Only a strictly higher TotalScore replaces the current best, so on ties the
                    // lowest label index wins. If no state yields a path, bestPath stays null and
                    // bestInd stays −1, and Compute then does not index ds with it.
                    if (path != null && path.TotalScore > optScore)
                    {
                        optScore = path.TotalScore;
                        bestInd = i;
                        bestPath = path;
                    }
                }
            }
            return bestPath;
        }
    }

    /// <summary>
    /// Step graph for one spectrum under one score set. Nodes are indices into si.fragmentMasses.
    /// Each step family is kept as parallel arrays: residue or dipeptide indices, link scores and
    /// target node indices. The per-node (jagged) arrays are indexed by source node, while the
    /// first and last arrays hold terminal steps, with an Isy flag telling which of the two
    /// terminal anchor masses was matched.
    /// </summary>
    internal class PossibleSteps
    {
        internal int[][] oneSteps;
        internal double[][] oneStepScores;
        internal int[][] oneStepTargets;
        internal int[][] twoSteps;
        internal double[][] twoStepScores;
        internal int[][] twoStepTargets;
        internal int[][] backOneSteps;
        internal double[][] backOneStepScores;
        internal int[][] backOneStepTargets;

        internal int[] firstOneSteps;
        internal double[] firstOneStepScores;
        internal int[] firstOneStepTargets;
        internal bool[] firstOneStepIsy;
        internal int[] firstTwoSteps;
        internal double[] firstTwoStepScores;
        internal int[] firstTwoStepTargets;
        internal bool[] firstTwoStepIsy;

        internal int[] lastOneSteps;
        internal double[] lastOneStepScores;
        internal int[] lastOneStepTargets;
        internal bool[] lastOneStepIsy;
        internal int[] lastTwoSteps;
        internal double[] lastTwoStepScores;
        internal int[] lastTwoStepTargets;
        internal bool[] lastTwoStepIsy;

        internal PossibleSteps(SpecInfo si, DenovoScore ds)
        {
            // Internal steps are computed per node; first and last steps are anchored at the
            // peptide ends. Each call only fills its own fields, and the constructor fills all of
            // them.
            CalcPossibleInternalSteps(si, ds);
            CalcPossibleFirstSteps(si, ds);
            CalcPossibleLastSteps(si, ds);
        }

        /// <summary>
        /// Fills the three per-node step families for every fragment node. Nodes within 50 Da of
        /// the peptide mass get no forward one-steps, nodes within 100 Da get no two-steps, and
        /// nodes at or below 50 Da get no backward steps; each such node gets empty arrays rather
        /// than null.
        /// </summary>
        private void CalcPossibleInternalSteps(SpecInfo si, DenovoScore ds)
        {
            int n = si.fragmentMasses.Length;
            oneSteps = new int[n][];
            oneStepScores = new double[n][];
            oneStepTargets = new int[n][];
            twoSteps = new int[n][];
            twoStepScores = new double[n][];
            twoStepTargets = new int[n][];
            backOneSteps = new int[n][];
            backOneStepScores = new double[n][];
            backOneStepTargets = new int[n][];
            for (int i = 0; i < n; i++)
            {
                if (si.fragmentMasses[i] >= si.peptideMass - 50)
                {
                    oneSteps[i] = new int[0];
                    oneStepScores[i] = new double[0];
                    oneStepTargets[i] = new int[0];
                }
                else
                {
                    oneSteps[i] =
                        GetPossibleInternalOneSteps(si, ds, i, out oneStepScores[i], out oneStepTargets[i]);
                }
                if (si.fragmentMasses[i] >= si.peptideMass - 100)
                {
                    twoSteps[i] = new int[0];
                    twoStepScores[i] = new double[0];
                    twoStepTargets[i] = new int[0];
                }
                else
                {
                    // Takes oneSteps[i] from the same iteration, so the one-steps must already be
                    // filled for this node before its two-steps are built.
                    twoSteps[i] = GetPossibleTwoSteps(si, ds, oneSteps[i], i, out twoStepScores[i], out twoStepTargets[i]);
                }
                if (si.fragmentMasses[i] <= 50)
                {
                    backOneSteps[i] = new int[0];
                    backOneStepScores[i] = new double[0];
                    backOneStepTargets[i] = new int[0];
                }
                else
                {
                    backOneSteps[i] =
                        GetPossibleBackOneSteps(si, ds, i, out backOneStepScores[i], out backOneStepTargets[i]);
                }
            }
        }

        private void CalcPossibleFirstSteps(SpecInfo si, DenovoScore ds)
        {
            firstOneSteps = GetPossibleFirstOneSteps(si, ds, out firstOneStepScores, out firstOneStepTargets, out firstOneStepIsy);
            firstTwoSteps = GetPossibleFirstTwoSteps(si, ds, firstOneSteps, out firstTwoStepScores, out firstTwoStepTargets,
                out firstTwoStepIsy);
        }

        private void CalcPossibleLastSteps(SpecInfo si, DenovoScore ds)
        {
            lastOneSteps = GetPossibleLastOneSteps(si, ds, out lastOneStepScores, out lastOneStepTargets, out lastOneStepIsy);
            lastTwoSteps = GetPossibleLastTwoSteps(si, ds, lastOneSteps, out lastTwoStepScores, out lastTwoStepTargets,
                out lastTwoStepIsy);
        }

        /// <summary>
        /// Finds dipeptide jumps from node index to another matched peak. A dipeptide entry is kept
        /// only if none of its residue pairs in diind has either residue among the one-steps
        /// already possible from this node. The link score is the mean of both nodes' intensity
        /// scores plus twoStepScore; for example, intensities 4 and 6 with twoStepScore −1 give 4.
        /// </summary>
        private static int[] GetPossibleTwoSteps(SpecInfo si, DenovoScore ds, int[] possibleOneSteps, int index,
            out double[] linkScores, out int[] targets)
        {
            List<int> inds = new List<int>();
            List<int> inds2 = new List<int>();
            List<double> linkscs = new List<double>();
            for (int i = 0; i < ds.dimass.Length; i++)
            {
                int[][] inds3 = ds.diind[i];
                bool found = true;
                foreach (int[] ind in inds3)
                {
                    // Array.BinarySearch needs possibleOneSteps in ascending order. Internal
                    // one-steps are added in increasing residue index, so they arrive sorted.
                    if (Array.BinarySearch(possibleOneSteps, ind[0]) >= 0)
                    {
                        found = false;
                        break;
                    }
                    if (Array.BinarySearch(possibleOneSteps, ind[1]) >= 0)
                    {
                        found = false;
                        break;
                    }
                }
                if (!found)
                    continue;
                double newMass = si.fragmentMasses[index] + ds.dimass[i].Mean();
                // Jumps landing beyond peptide mass − 50 are dropped, matching the cutoff used for
                // forward one-steps.
                if (newMass > si.peptideMass - 50) continue;
                int ind2 = ArrayUtils.ClosestIndex(si.fragmentMasses, newMass);
                if (!si.MassMatch(si.fragmentMasses[ind2], newMass, index, ind2)) continue;
                double linkScore = (0.5 * (si.intensityScores[index] + si.intensityScores[ind2])
                    + ds.twoStepScore);
                inds.Add(i);
                inds2.Add(ind2);
                linkscs.Add(linkScore);
            }
            linkScores = linkscs.ToArray();
            targets = inds2.ToArray();
            return inds.ToArray();
        }

        /// <summary>
        /// Dipeptide steps that end the sequence at the C-side anchor. Subtracting a dipeptide mass
        /// from M − H2O + H+ gives the fragment before the last two residues when isY is false;
        /// subtracting it from M + H+ does the same when isY is true. Link scores add termScore,
        /// half the target's intensity score and twoStepScore. Nothing is produced without a
        /// precursor mass.
        /// </summary>
        private static int[] GetPossibleLastTwoSteps(SpecInfo si, DenovoScore ds, int[] possibleOneSteps,
            out double[] linkScores, out int[] targets, out bool[] isY)
        {
            double massTerm = si.peptideMass - massO - 2 * massH + massProton;
            double massTermN = si.peptideMass + massProton;
            List<int> opsteps = new List<int>();
            List<int> inds2 = new List<int>();
            List<double> linkscs = new List<double>();
            List<bool> isYs = new List<bool>();
            if (si.hasPrecursorMass)
            {
                for (int i = 0; i < ds.dimass.Length; i++)
                {
                    int[][] inds3 = ds.diind[i];
                    bool found = true;
                    foreach (int[] ind in inds3)
                    {
                        if (Array.BinarySearch(possibleOneSteps, ind[0]) >= 0)
                        {
                            found = false;
                            break;
                        }
                        if (Array.BinarySearch(possibleOneSteps, ind[1]) >= 0)
                        {
                            found = false;
                            break;
                        }
                    }
                    if (!found)
                        continue;
                    {
                        double newMass = massTerm - ds.dimass[i].Mean();
                        int ind2 = ArrayUtils.ClosestIndex(si.fragmentMasses, newMass);
                        if (ind2 < 0) continue;
                        if (si.MassMatch(si.fragmentMasses[ind2], newMass, ind2, ind2))
                        {
                            opsteps.Add(i);
                            inds2.Add(ind2);
                            linkscs.Add(ds.termScore + 0.5 * si.intensityScores[ind2] + ds.twoStepScore);
                            isYs.Add(false);
                        }
                        double newMassN = massTermN - ds.dimass[i].Mean();
                        int ind3 = ArrayUtils.ClosestIndex(si.fragmentMasses, newMassN);
                        // A failed closest-index lookup here skips to the next dipeptide entry.
                        if (ind3 < 0) continue;
                        if (si.MassMatch(si.fragmentMasses[ind3], newMassN, ind3, ind3))
                        {
                            opsteps.Add(i);
                            inds2.Add(ind3);
                            linkscs.Add(ds.termScore + 0.5 * si.intensityScores[ind3] + ds.twoStepScore);
                            isYs.Add(true);
                        }
                    }
                }
            }
            linkScores = linkscs.ToArray();
            targets = inds2.ToArray();
            isY = isYs.ToArray();
            return opsteps.ToArray();
        }

        /// <summary>
        /// Mirror of the last two-steps at the start of the sequence. A dipeptide mass is added to
        /// the proton mass when isY is false, or to H2O plus a proton when isY is true, and the
        /// closest matching peak becomes the target.
        /// </summary>
        private static int[] GetPossibleFirstTwoSteps(SpecInfo si, DenovoScore ds, int[] possibleOneSteps,
            out double[] linkScores,
            out int[] targets, out bool[] isY)
        {
            double massTerm = massProton;
            double massTermN = massO + 2 * massH + massProton;
            List<int> opsteps = new List<int>();
            List<int> inds2 = new List<int>();
            List<double> linkscs = new List<double>();
            List<bool> isYs = new List<bool>();
            if (si.hasPrecursorMass)
            {
                for (int i = 0; i < ds.dimass.Length; i++)
                {
                    int[][] inds3 = ds.diind[i];
                    bool found = true;
                    foreach (int[] ind in inds3)
                    {
                        // possibleOneSteps is the firstOneSteps array, which
                        // GetPossibleFirstOneSteps sorts by residue index so this binary search is
                        // valid.
                        if (Array.BinarySearch(possibleOneSteps, ind[0]) >= 0)
                        {
                            found = false;
                            break;
                        }
                        if (Array.BinarySearch(possibleOneSteps, ind[1]) >= 0)
                        {
                            found = false;
                            break;
                        }
                    }
                    if (!found)
                        continue;
                    {
                        double newMass = massTerm + ds.dimass[i].Mean();
                        int ind2 = ArrayUtils.ClosestIndex(si.fragmentMasses, newMass);
                        if (ind2 < 0) continue;
                        if (si.MassMatch(si.fragmentMasses[ind2], newMass, ind2, ind2))
                        {
                            opsteps.Add(i);
                            inds2.Add(ind2);
                            linkscs.Add(ds.termScore + 0.5 * si.intensityScores[ind2] + ds.twoStepScore);
                            isYs.Add(false);
                        }
                        double newMassN = massTermN + ds.dimass[i].Mean();
                        int ind3 = ArrayUtils.ClosestIndex(si.fragmentMasses, newMassN);
                        if (ind3 < 0) continue;
                        if (si.MassMatch(si.fragmentMasses[ind3], newMassN, ind3, ind3))
                        {
                            opsteps.Add(i);
                            inds2.Add(ind3);
                            linkscs.Add(ds.termScore + 0.5 * si.intensityScores[ind3] + ds.twoStepScore);
                            isYs.Add(true);
                        }
                    }
                }
            }
            linkScores = linkscs.ToArray();
            targets = inds2.ToArray();
            isY = isYs.ToArray();
            return opsteps.ToArray();
        }

        /// <summary>
        /// Backward residue steps: subtracts each residue mass from the node and looks for a
        /// matching peak at least 50 Da above zero. Scores are formed like forward one-steps: the
        /// mean of both intensity scores plus oneStepScore.
        /// </summary>
        private static int[] GetPossibleBackOneSteps(SpecInfo si, DenovoScore ds, int index,
            out double[] linkScores, out int[] targets)
        {
            List<int> opsteps = new List<int>();
            List<int> inds2 = new List<int>();
            List<double> linkscs = new List<double>();
            for (int i = 0; i < ds.aamass.Length; i++)
            {
                double newMass = si.fragmentMasses[index] - ds.aamass[i].Mean();
                if (newMass < 50) continue;
                int ind2 = ArrayUtils.ClosestIndex(si.fragmentMasses, newMass);
                if (ind2 < 0) continue;
                if (!si.MassMatch(si.fragmentMasses[ind2], newMass, index, ind2)) continue;
                double linkScore = (0.5 * (si.intensityScores[index] + si.intensityScores[ind2])
                    + ds.oneStepScore);
                opsteps.Add(i);
                inds2.Add(ind2);
                linkscs.Add(linkScore);
            }
            linkScores = linkscs.ToArray();
            targets = inds2.ToArray();
            return opsteps.ToArray();
        }

        /// <summary>
        /// Forward residue steps: adds each residue mass to the node's fragment mass, takes the
        /// closest peak, and keeps it only if MassMatch accepts it and it lies no higher than
        /// peptide mass − 50. Residue indices are appended in increasing order, which keeps the
        /// result sorted for the two-step binary search.
        /// </summary>
        private static int[] GetPossibleInternalOneSteps(SpecInfo si, DenovoScore ds, int index,
            out double[] linkScores, out int[] targets)
        {
            List<int> opsteps = new List<int>();
            List<int> inds2 = new List<int>();
            List<double> linkscs = new List<double>();
            for (int i = 0; i < ds.aamass.Length; i++)
            {
                double newMass = si.fragmentMasses[index] + ds.aamass[i].Mean();
                if (newMass > si.peptideMass - 50) continue;
                int ind2 = ArrayUtils.ClosestIndex(si.fragmentMasses, newMass);
                if (ind2 < 0) continue;
                if (!si.MassMatch(si.fragmentMasses[ind2], newMass, index, ind2)) continue;
                double linkScore = (0.5 * (si.intensityScores[index] + si.intensityScores[ind2])
                                    + ds.oneStepScore);
                opsteps.Add(i);
                inds2.Add(ind2);
                linkscs.Add(linkScore);
            }
            linkScores = linkscs.ToArray();
            targets = inds2.ToArray();
            return opsteps.ToArray();
        }

        /// <summary>
        /// Single-residue steps that finish the sequence. C-terminal residue variants are
        /// subtracted from M − H2O + H+ (isY false), and N-terminal residue variants from M + H+
        /// (isY true). Each uses termScore plus half the target intensity plus the matching
        /// terminal one-step score.
        /// </summary>
        private static int[] GetPossibleLastOneSteps(SpecInfo si, DenovoScore ds,
            out double[] linkScores, out int[] targets, out bool[] isY)
        {
            List<int> opsteps = new List<int>();
            double massTerm = si.peptideMass - massO - 2 * massH + massProton;
            double massTermN = si.peptideMass + massProton;
            List<int> inds2 = new List<int>();
            List<double> linkscs = new List<double>();
            List<bool> isYs = new List<bool>();
            if (si.hasPrecursorMass)
            {
                for (int i = 0; i < ds.aamassCterm.Length; i++)
                {
                    {
                        double newMass = massTerm - ds.aamassCterm[i].Mean();
                        int ind2 = ArrayUtils.ClosestIndex(si.fragmentMasses, newMass);
                        if (ind2 < 0) continue;
                        if (si.MassMatch(si.fragmentMasses[ind2], newMass, ind2, ind2))
                        {
                            isYs.Add(false);
                            opsteps.Add(i);
                            inds2.Add(ind2);
                            linkscs.Add(ds.termScore + 0.5 * si.intensityScores[ind2] + ds.oneStepScoreCterm);
                        }
                    }
                }
                for (int i = 0; i < ds.aamassNterm.Length; i++)
                {
                    {
                        double newMass = massTermN - ds.aamassNterm[i].Mean();
                        int ind2 = ArrayUtils.ClosestIndex(si.fragmentMasses, newMass);
                        if (ind2 < 0) continue;
                        if (si.MassMatch(si.fragmentMasses[ind2], newMass, ind2, ind2))
                        {
                            isYs.Add(true);
                            opsteps.Add(i);
                            inds2.Add(ind2);
                            linkscs.Add(ds.termScore + 0.5 * si.intensityScores[ind2] + ds.oneStepScoreNterm);
                        }
                    }
                }
            }
            linkScores = linkscs.ToArray();
            targets = inds2.ToArray();
            isY = isYs.ToArray();
            int[] order = opsteps.ToArray();
            // The two loops append their hits one after the other, so all parallel arrays are
            // reordered together by residue index, keeping each score, target and flag aligned
            // with its step.
            int[] order2 = ArrayUtils.Order(order);
            linkScores = ArrayUtils.SubArray(linkScores, order2);
            targets = ArrayUtils.SubArray(targets, order2);
            isY = ArrayUtils.SubArray(isY, order2);
            order = ArrayUtils.SubArray(order, order2);
            return order;
        }

        /// <summary>
        /// Single-residue steps that start the sequence. N-terminal residue variants are added to
        /// the proton mass (isY false), and C-terminal residue variants to H2O plus a proton (isY
        /// true). The result is sorted by residue index so the first two-step search can
        /// binary-search it.
        /// </summary>
        private static int[] GetPossibleFirstOneSteps(SpecInfo si, DenovoScore ds,
            out double[] linkScores, out int[] targets, out bool[] isY)
        {
            List<int> opsteps = new List<int>();
            double massTerm = massProton;
            double massTermN = massO + 2 * massH + massProton;
            List<int> inds2 = new List<int>();
            List<double> linkscs = new List<double>();
            List<bool> isYs = new List<bool>();
            // Without a precursor mass no first steps exist, and GetBestPath then seeds only from
            // internal one-steps.
            if (si.hasPrecursorMass)
            {
                for (int i = 0; i < ds.aamassNterm.Length; i++)
                {
                    {
                        double newMass = massTerm + ds.aamassNterm[i].Mean();
                        int ind2 = ArrayUtils.ClosestIndex(si.fragmentMasses, newMass);
                        if (ind2 < 0) continue;
                        if (si.MassMatch(si.fragmentMasses[ind2], newMass, ind2, ind2))
                        {
                            isYs.Add(false);
                            opsteps.Add(i);
                            inds2.Add(ind2);
                            linkscs.Add(ds.termScore + 0.5 * si.intensityScores[ind2] + ds.oneStepScoreNterm);
                        }
                    }
                }
                for (int i = 0; i < ds.aamassCterm.Length; i++)
                {
                    {
                        double newMass = massTermN + ds.aamassCterm[i].Mean();
                        int ind2 = ArrayUtils.ClosestIndex(si.fragmentMasses, newMass);
                        if (ind2 < 0) continue;
                        if (si.MassMatch(si.fragmentMasses[ind2], newMass, ind2, ind2))
                        {
                            isYs.Add(true);
                            opsteps.Add(i);
                            inds2.Add(ind2);
                            linkscs.Add(ds.termScore + 0.5 * si.intensityScores[ind2] + ds.oneStepScoreCterm);
                        }
                    }
                }
            }
            linkScores = linkscs.ToArray();
            targets = inds2.ToArray();
            isY = isYs.ToArray();
            int[] order = opsteps.ToArray();
            // Same reordering as for last one-steps; here the ascending order is also what the
            // binary search in GetPossibleFirstTwoSteps relies on.
            int[] order2 = ArrayUtils.Order(order);
            linkScores = ArrayUtils.SubArray(linkScores, order2);
            targets = ArrayUtils.SubArray(targets, order2);
            isY = ArrayUtils.SubArray(isY, order2);
            order = ArrayUtils.SubArray(order, order2);
            return order;
        }
    }

    /// <summary>
    /// Holds the two residue indices of a dipeptide step together with a complementary node index.
    /// </summary>
    class ResolvedTwoStep
    {
        internal int aaind1, aaind2;
        int complementaryNodeIndex;
        internal ResolvedTwoStep(int aaind1, int aaind2, int complementaryNodeIndex)
        {
            this.aaind1 = aaind1;
            this.aaind2 = aaind2;
            this.complementaryNodeIndex = complementaryNodeIndex;
        }
    }
}
