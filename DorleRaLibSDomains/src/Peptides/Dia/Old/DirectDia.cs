/*
 * Searches each DIA isolation window of a raw file against a peptide database and writes the
 * accepted peptide–node matches to one result file per window. For each window, fragment nodes are
 * linked by weighted edges, and cliques joined by confident edges become pseudo-spectra. Every
 * in-range peptide is scored against all of these spectra in parallel. The best hits are then
 * rescored on the peaks they actually match and kept greedily, so that no two kept hits share a
 * node. Explained nodes are removed and the round repeats, and the kept matches are written as
 * titled entries that ParseAplEntryTitle can read back.
 */
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Dia.Data;
using DorleRaLibS.Domains.Peptides.Dia.DataSimple;
using DorleRaLibS.Domains.Peptides.Dia.Old.Search;
using DorleRaLibS.Domains.Peptides.Dia.Old.Util;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BaseLibS.Ms;
using BaseLibS.Ms.Data;
using BaseLibS.Ms.Data.Protein;
using BaseLibS.Mol;
using BaseLibS.Param;
using BaseLibS.Util;
using BaseLibS.Data;
using MsLib.Data.Peptide;
using MsLib.Data.ModPep;
using MsLib.Fragment;
using MsLib.Search;
using MsLib.Util;

namespace DorleRaLibS.Domains.Peptides.Dia.Old
{
    // The Utils library's namespace would hide the Utils class at the outer level.
    using Utils = Util.Utils;

    /// <summary>
    /// Stateless; every call gets all its inputs as arguments, and ProcessSlice returns its matches
    /// to the caller.
    /// </summary>
    public static class DirectDia
    {
        /// <summary>
        /// Fragmentation type and MS2 analyzer settings come only from MS2 scan 0 and are applied
        /// to the Andromeda parameters for all windows. Proteins, peptides and modified peptides
        /// are loaded once and shared by every slice. The number of slices is the length of the DIA
        /// range array, and each slice is read, scored and written before the next one starts.
        /// </summary>
        public static void Process(CalculationType calculationType, bool useDotNetCore, bool profilePerformance, RunLayer runLayer, DorleRaParams mqpar, GroupParams groupParams, string rawFilePath)
        {
            RawFileLayer rawDataLayer = runLayer.RawFileLayer;
            AndromedaAnalysis.EnsureFolder(mqpar.GetSearchFolder());

            AndromedaParams andromedaParams = groupParams.GetSearchEngineParams(false, mqpar);
            FragmentationType ft = FragmentationType.FromEnum(rawDataLayer.GetMs2FragmentationType(0));

            FragmentationTypeSettings currentFragmentationTypeSettings =
                mqpar.GetFragmentationTypeSettings(ft.Name);
            MassAnalyzerEnum ms2Analyzer = rawDataLayer.GetMs2MassAnalyzer(0);
            FragmentSpectrumSettings currentMs2MassAnalyzerSettings =
                mqpar.GetFragmentSpectrumSettings(ms2Analyzer);
            andromedaParams.SetFromFragmentationType(currentMs2MassAnalyzerSettings, currentFragmentationTypeSettings);

            string searchFolder = mqpar.GetSearchFolder();
            PeptideListController peptideListController = new PeptideListController(searchFolder);

            AndromedaAnalysis.CheckFixedModifications(andromedaParams.FixedModifications);

            ProteinSet proteinSet;
            PeptideSet peptideSet;
            ModifiedPeptideSet allModifiedPeptideSet;

            peptideListController.GetData(out proteinSet, out peptideSet, out allModifiedPeptideSet,
                andromedaParams, 1, searchFolder, calculationType, useDotNetCore, profilePerformance);

            string andromedaFolder = Path.Combine(mqpar.CombinedFolder, "andromeda");
            Andromeda andromeda = new Andromeda(andromedaParams);
            ThreadSafeCache<long, DatabasePeptidePair> databasePeptidePairCache = new ThreadSafeCache<long, DatabasePeptidePair>();
            DirectDiaDataFactory directDiaDataFactory = new DirectDiaDataFactory(groupParams);

            runLayer.RawFileLayer.GetDiaRanges(out double[] diaMinValues, out double[] diaMaxValues);
            for (int slice = 0; slice < diaMinValues.Length; slice++)
            {
                DiaSliceDataSimple diaSlice = DiaDataFactorySimple.Read(rawFilePath, slice);
                DirectDiaData directDiaData = directDiaDataFactory.Create(diaSlice);
                var matches = ProcessSlice(peptideSet, allModifiedPeptideSet, andromeda, databasePeptidePairCache, directDiaData);
                WriteResFile(andromedaFolder, Path.GetFileNameWithoutExtension(rawFilePath), slice, matches, proteinSet);
            }
        }

        /// <summary>
        /// Works in rounds over a shrinking node array. In each round it builds cliques from the
        /// remaining nodes, scores peptides against them, and keeps non-overlapping hits. It stops
        /// when no nodes remain or when a round explains fewer than 500 nodes. Returned node
        /// indices refer to the order sorted by MinRtInd, not to the shrunken arrays of later
        /// rounds.
        /// </summary>
        private static List<(int[], (double, PeptideModificationState, AndromedaForPeptide))> ProcessSlice(
            PeptideSet peptideSet,
            ModifiedPeptideSet modifiedPeptideSet,
            Andromeda andromeda,
            ICache<long, DatabasePeptidePair> databasePeptidePairCache,
            DirectDiaData directDiaData)
        {
            var matchesSlice = new List<(int[], (double, PeptideModificationState, AndromedaForPeptide))>();
            // Only modified peptides whose m/z falls in this window's mzMin..mzMax range are
            // candidates for the slice.
            DatabaseModifiedPeptidePair[] peptides = modifiedPeptideSet.GetPeptidesInRange(directDiaData.mzMin, directDiaData.mzMax);

            // Sorting by MinRtInd sets the order that the Debug.Assert after node removal checks
            // is preserved.
            IDiaNode[] nodes = Utils.Nodes(directDiaData).OrderBy(node => node.MinRtInd).ToArray();
            // Maps each node object to its position in this first sorted array, so that matches
            // found in later, shrunken arrays can still be reported with stable indices.
            var nodeIds = nodes.Select((node, i) => (node, i)).ToDictionary(node => node.Item1, node => node.Item2);
            Console.WriteLine($"{nodes.Length} nodes");
            // One configured scorer per candidate peptide, built once and reused in every round
            // because the peptide list does not change between rounds.
            AndromedaForPeptide[] peptideScorers = peptides.Select((peptide, i) => andromeda.ConfigureForPeptide(peptides, i, peptideSet, databasePeptidePairCache, 1)).ToArray();
            while (nodes.Length != 0)
            {
                (int, int, double)[] edges = Utils.Edges(nodes).ToArray();
                (int[], int[], double[], float[], int[])[] cliqueSpectra = CliqueSpectra(edges, nodes);
                Console.WriteLine($"Cliques: {cliqueSpectra.Length}");
                (double[], float[])[] cliqueSpectra2 = cliqueSpectra.Select(clique => (clique.Item3, clique.Item4)).ToArray();
                (int[], (bool[], double))[] specTopXandBins = andromeda.CalculateSpecTopXAndBins(cliqueSpectra2);
                // Index i of this array, of cliqueSpectra, of cliqueSpectra2 and of
                // specTopXandBins all refer to the same clique; each clique gets a TopN holder
                // sized 10.
                TopN<(double, PeptideModificationState, AndromedaForPeptide)>[] matches = cliqueSpectra.Select(_ => new TopN<(double, PeptideModificationState, AndromedaForPeptide)>(10)).ToArray();
                Stopwatch stopwatch = new Stopwatch();
                stopwatch.Restart();
                // Each peptide scorer rates every clique spectrum in parallel. AsOrdered keeps the
                // results in peptide order, and the foreach below consumes them on one thread, so
                // the shared matches holders are only updated sequentially.
                var scoredPeptidesForCliques = Partitioner.Create(peptideScorers).AsParallel().AsOrdered().Select(
                    andromedaForPeptide => andromedaForPeptide.ScoreAll(cliqueSpectra2, specTopXandBins)
                                                              .Select(match => (match.Item1, match.Item2, andromedaForPeptide)).ToArray()
                );
                foreach (var scoredPeptides in scoredPeptidesForCliques)
                    Utils.UpdateTopMatches(scoredPeptides, match => match.Item1, matches);
                Console.WriteLine(stopwatch.Elapsed);
                // Lazy: keeps only cliques with at least one match, ordered by descending score of
                // their first held entry, and is enumerated later inside BestRefinedHit.
                var topMatches = matches
                    .Select((cliqueMatches, i) => (i, cliqueMatches))
                    .Where(indexedMatches => indexedMatches.Item2.Count > 0)
                    .OrderByDescending(indexedMatches => indexedMatches.Item2.FirstOrDefault().Item1);
                (HashSet<int> explainedNodes, List<(int[], (double, PeptideModificationState, AndromedaForPeptide))> topMatchesExplainingNodes) = ExplainedNodes(nodes, topMatches, cliqueSpectra);
                Console.WriteLine($"Nodes explained: {explainedNodes.Count}\tremaining: {nodes.Length - explainedNodes.Count}");
                // ExplainedNodes returns indices into the current nodes array; they are translated
                // through nodeIds into first-round positions before being stored.
                matchesSlice.AddRange(topMatchesExplainingNodes.Select(match => (match.Item1.Select(node => nodeIds[nodes[node]]).ToArray(), match.Item2)));
                // The current round's matches are already stored, so breaking here loses nothing;
                // another round runs only if this one explained at least 500 nodes.
                if (explainedNodes.Count < 500)
                    break;
                nodes = DiaNodeUtils.RemoveExplainedNodes(nodes, explainedNodes);
                Debug.Assert(nodes.SequenceEqual(nodes.OrderBy(node => node.MinRtInd)));
            }
            return matchesSlice;
        }

        /// <summary>
        /// Greedy selection: refined hits are taken from highest to lowest score, and any hit that
        /// touches a node already claimed is skipped. The kept hits are therefore node-disjoint,
        /// and the returned set is the union of their nodes.
        /// </summary>
        private static (HashSet<int>, List<(int[], (double, PeptideModificationState, AndromedaForPeptide))>) ExplainedNodes(IDiaNode[] diaNodes, IEnumerable<(int, TopN<(double, PeptideModificationState, AndromedaForPeptide)>)> peptideMatches, (int[], int[], double[], float[], int[])[] cliques)
        {
            List<(int[] clique, (double, PeptideModificationState, AndromedaForPeptide))> bestRefinedHits = BestRefinedHit(diaNodes, peptideMatches, cliques);
            HashSet<int> explainedNodes = new HashSet<int>();
            List<(int[] clique, (double, PeptideModificationState, AndromedaForPeptide))> topMatchesExplainingNodes = new List<(int[], (double, PeptideModificationState, AndromedaForPeptide))>();
            foreach ((int[] clique, (double, PeptideModificationState, AndromedaForPeptide) match) in bestRefinedHits.OrderByDescending(hit => hit.Item2.Item1))
            {
                if (clique.Any(explainedNodes.Contains))
                    continue;
                topMatchesExplainingNodes.Add((clique, match));
                foreach (int node in clique)
                    explainedNodes.Add(node);
            }
            return (explainedNodes, topMatchesExplainingNodes);
        }

        /// <summary>
        /// For each clique with matches, pools the clique's peaks with the peaks of its
        /// neighbouring nodes. Each candidate is rescored using only the pooled peaks within 20 ppm
        /// of its theoretical fragments, and the refined score replaces the original only if it is
        /// at least as high. The best candidate per clique is returned, labelled with the node
        /// indices of its matched peaks rather than with the clique itself.
        /// </summary>
        private static List<(int[] clique, (double, PeptideModificationState, AndromedaForPeptide))> BestRefinedHit(IDiaNode[] nodes, IEnumerable<(int, TopN<(double, PeptideModificationState, AndromedaForPeptide)>)> peptideMatches, (int[], int[], double[], float[], int[])[] cliques)
        {
            var bestRefinedHits = new List<(int[], (double, PeptideModificationState, AndromedaForPeptide))>();
            foreach ((int i, TopN<(double, PeptideModificationState, AndromedaForPeptide)> matches) in peptideMatches)
            {
                // Item2 holds, for each clique peak, the index of the node it came from, in the
                // same order as the m/z and intensity arrays.
                int[] localMppsProteinIndicesOfProteinIndices = cliques[i].Item2;
                double[] localCliqueMzs = cliques[i].Item3;
                float[] localCliqueIntensities = cliques[i].Item4;
                (int[] Indices, double[] Mzs, float[] Intensities) localNeighbors = Utils.UnZip(CreateSpectrum(cliques[i].Item5, nodes));
                (double, float, int, bool)[] peaks = Enumerable.Concat(
                        localCliqueMzs.Select((mz, k) => (mz, localCliqueIntensities[k], k, true)), localNeighbors.Mzs.Select((mz, k) => (mz, localNeighbors.Intensities[k], k, false))
                    ).OrderBy(peak => peak.Item1).ToArray();
                List<(int[], (double, PeptideModificationState, AndromedaForPeptide))> matches2 = new List<(int[], (double, PeptideModificationState, AndromedaForPeptide))>();
                foreach ((double penalty, PeptideModificationState modificationState, AndromedaForPeptide andromedaForPeptide) in matches)
                {
                    // Sorted ascending so that it lines up with the m/z-sorted peaks handed to
                    // MatchSorted.
                    double[] peptideMzArray = andromedaForPeptide.TheoreticalPeakMasses(modificationState).OrderBy(mass => mass).ToArray();
                    // Matching uses a tolerance of 20 ppm (20 * mz * 1e-6 = 2e-5 * mz). For
                    // example, at m/z 500 the window is 0.01, so peaks within that distance of a
                    // theoretical mass count as matches.
                    int[] matchingIndices = Utils.MatchSorted(peaks.Select(peak => peak.Item1).ToArray(), peptideMzArray, mz => 20 * mz * 1e-6).ToArray();
                    List<int> fragmentIndices = new List<int>();
                    List<double> matchingMzs = new List<double>();
                    List<float> matchingIntensities = new List<float>();
                    foreach (int index in matchingIndices)
                    {
                        (double mass, float intensity2, int proteinIndice, bool isFromClique) = peaks[index];
                        float intensity = intensity2;
                        // A node with several matching peaks appears several times in
                        // fragmentIndices; ExplainedNodes absorbs the repeats through its HashSet.
                        fragmentIndices.Add(isFromClique ? localMppsProteinIndicesOfProteinIndices[proteinIndice] : localNeighbors.Indices[proteinIndice]);
                        matchingMzs.Add(mass);
                        matchingIntensities.Add((float)intensity);
                    }
                    (int, double) tuple = (0, 0.0);
                    double[] matchingMzs2 = matchingMzs.ToArray();
                    float[] matchingIntensities2 = matchingIntensities.ToArray();
                    double[] localMatchingMzs = matchingMzs2;
                    (int[], (bool[], double)) topXTuple = andromedaForPeptide.Andromeda.SpecTopxAndBins(localMatchingMzs, matchingIntensities2);
                    int[] topXInd = topXTuple.Item1;
                    (bool[] binPresent, double binWidth) = topXTuple.Item2;
                    (double, PeptideModificationState) score = andromedaForPeptide.Score(matchingMzs.ToArray(), matchingIntensities.ToArray(), tuple, topXInd, (binPresent, binWidth));
                    double score2 = score.Item1;
                    PeptideModificationState modificationState2 = score.Item2;
                    // Example: an original score of 42.0 and a refined score of 40.5 keep 42.0
                    // with the original modification state, while the fragment indices still come
                    // from the refinement.
                    matches2.Add((fragmentIndices.ToArray(), score2 >= penalty ? (score2, modificationState2, andromedaForPeptide) : (penalty, modificationState, andromedaForPeptide)));
                }
                // matches is never empty here, because cliques without matches were filtered out
                // upstream, so First does not throw.
                bestRefinedHits.Add(matches2.OrderByDescending(match => match.Item2.Item1).First());
            }
            return bestRefinedHits;
        }

        /// <summary>
        /// The raw file name and the slice number make the file name, so each raw file sharing the
        /// folder keeps its own slice files.
        /// </summary>
        public static string ResFilePath(string andromedaFolder, string rawFile, int slice) => Path.Combine(andromedaFolder, $"{rawFile}_slice_{slice}.res");

        /// <summary>
        /// Overwrites any existing file for this raw file and slice. Each match becomes two lines:
        /// a "&gt;"-prefixed title line, then a tab-separated line with sequence, score,
        /// monoisotopic mass, modification state, combined protein names and the Monti spec type.
        /// </summary>
        private static void WriteResFile(string folder, string rawFile, int slice, IEnumerable<(int[], (double, PeptideModificationState, AndromedaForPeptide))> peptideMatches, ProteinSet proteinSet)
        {
            using (StreamWriter streamWriter = new StreamWriter(ResFilePath(folder, rawFile, slice)))
            {
                foreach ((int[] clique, (double, PeptideModificationState, AndromedaForPeptide) match) in peptideMatches)
                {
                    string aplEntryTitle = DirectDia.AplEntryTitle(rawFile, slice, clique);
                    streamWriter.WriteLine($">{aplEntryTitle}");
                    var (penalty, modificationState, andromedaForPeptide) = match;
                    DatabasePeptide databasePeptide = andromedaForPeptide.DatabasePeptide;
                    // A peptide can occur in several proteins; all their names are combined into
                    // one field.
                    string[] proteinNames = databasePeptide.ProteinIndices.Select(proteinSet.GetName).ToArray();
                    string combinedProteinNames = AndromedaAnalysisResults.CombinedProteinNames(proteinNames.ToList(), databasePeptide.IsMutated, databasePeptide.BasePeptideArray.ToList());
                    string[] values = new string[] { databasePeptide.Sequence, penalty.ToString(), databasePeptide.MonoisotopicMass.ToString(), modificationState.ToString(), combinedProteinNames, DiaSpecType.Monti.ToString() };
                    string line = string.Join("\t", values);
                    streamWriter.WriteLine(line);
                }
            }
        }

        /// <summary>
        /// Raw file and node groups use \S+, so titles round-trip only for raw file names without
        /// whitespace and for non-empty node lists.
        /// </summary>
        public static Regex aplEntryTitlePattern = new Regex("Raw file: (?<rawFile>\\S+) Window: (?<window>\\d+) Nodes: (?<nodes>\\S+)");

        /// <summary>
        /// Example: raw file "run1", window 3 and nodes {4, 7} give "Raw file: run1 Window: 3
        /// Nodes: 4;7".
        /// </summary>
        public static string AplEntryTitle(string rawFile, int window, int[] clique) => $"Raw file: {rawFile} Window: {window} Nodes: {string.Join(";", clique)}";

        /// <summary>
        /// Inverse of AplEntryTitle: "Raw file: run1 Window: 3 Nodes: 4;7" yields ("run1", 3, [4,
        /// 7]). A title that does not match throws ArgumentException, and a non-numeric node entry
        /// makes int.Parse throw.
        /// </summary>
        public static (string, int, int[]) ParseAplEntryTitle(string title)
        {
            Match match = aplEntryTitlePattern.Match(title);
            if (!match.Success)
                throw new ArgumentException($"Could not parse {title} using {aplEntryTitlePattern}.");
            GroupCollection groups = match.Groups;
            string rawFile = groups["rawFile"].Value;
            int window = int.Parse(groups["window"].Value);
            int[] nodes = groups["nodes"].Value.Split(new char[] { ';' }).Select(int.Parse).ToArray();
            return (rawFile, window, nodes);
        }

        public static (int[], int[], double[], float[], int[])[] CliqueSpectra((int, int, double)[] edges, IDiaNode[] nodes)
        {
            // ToDictionary throws if two edges share the same ordered node pair.
            Dictionary<(int, int), double> weights = edges.ToDictionary(edge => (edge.Item1, edge.Item2), edge => edge.Item3);
            // Only edges with weight strictly above 0.8 build the clique graph; all weights are
            // still kept for ranking the cliques.
            IEnumerable<(int, int)> confidentEdges = weights.Where(edge => edge.Value > 0.8).Select(kv => kv.Key);
            return CliqueSpectra(nodes, confidentEdges, weights);
        }

        /// <summary>
        /// Returns one tuple per clique with more than 5 fragment peaks: the clique's node indices,
        /// the source node of each peak, the peak m/z values and intensities sorted by m/z, and the
        /// adjacent nodes outside the clique. Cliques are ordered by most peaks, then fewest nodes,
        /// then the highest summed edge weight over ordered node pairs, where missing pairs count
        /// as 0.
        /// </summary>
        private static (int[], int[], double[], float[], int[])[] CliqueSpectra(IDiaNode[] nodes, IEnumerable<(int, int)> confidentEdges, Dictionary<(int, int), double> edgeWeights)
        {
            Dictionary<int, HashSet<int>> adj = Utils.CreateAdjacency(confidentEdges, false);
            IEnumerable<int[]> cliquesUnordered = Cliques.FindCliques(adj);
            (int, int[], (int, double, float)[])[] cliquesWithSpectrum = Enumerable.Select(cliquesUnordered,
                (clique, i) => (i, clique, CreateSpectrum(clique, nodes))
            ).Where(clique => clique.Item3.Length > 5).OrderByDescending(clique => clique.Item3.Length).ThenBy(clique => clique.Item2.Length).ThenByDescending(
                clique => clique.Item2.Sum(source => clique.Item2.Sum(target => edgeWeights.TryGetValue((source, target), out double weight) ? weight : 0.0))
            ).ToArray();
            (int[], int[], double[], float[], int[])[] cliques = cliquesWithSpectrum.Select(
                ((int i, int[] clique, (int, double, float)[] spectrum) clique) =>
                {
                    (int[] montaSpecPropsWithIndicesInClique, double[] montaSpecMZs, float[] montaSpecIntensities) = Utils.UnZip(clique.spectrum);
                    // Neighbours are nodes linked to the clique by a confident edge but not in it;
                    // BestRefinedHit adds their peaks when refining.
                    int[] neighbors = Utils.Neighbors(adj, clique.clique).Except(clique.clique).ToArray();
                    return (clique.clique, montaSpecPropsWithIndicesInClique, montaSpecMZs, montaSpecIntensities, neighbors);
                }
            ).ToArray();
            return cliques;
        }

        /// <summary>
        /// Flattens the fragment peaks of the given nodes into (node index, m/z, intensity) triples
        /// sorted by m/z. For example, node 2 with peak (300.1, 5) and node 5 with peak (150.2, 9)
        /// give [(5, 150.2, 9), (2, 300.1, 5)]. The sort is stable, so peaks with equal m/z keep
        /// the clique's node order.
        /// </summary>
        public static (int, double, float)[] CreateSpectrum(int[] clique, IDiaNode[] nodes)
        {
            return clique.SelectMany(i => nodes[i].FragmentPeaks.Select(peak => (i, peak.Item1, peak.Item2))).OrderBy(peak => peak.Item2).ToArray();
        }
    }
}
