/*
 * Builds a fixed lookup of fragment intensities from tab-separated files and ranks the requested
 * annotations from it. Each file's header row gives the column positions, and each non-empty data
 * row is stored under mass analyzer, fragmentation type, charge and sequence. Each row holds an
 * annotation-to-intensity map built from its parallel ion and intensity lists. GetRanks walks the
 * same four levels and returns null as soon as one level is missing. FragmentSeries.CreateAnnot
 * must have run before GetIonType indexes the series arrays, so the constructor calls it for each
 * file.
 */
using System;
using MsLib.Analyzer;
using MsLib.Annot;
using System.Collections.Generic;
using System.IO;
using BaseLibS.Mol;
using MsLib.Fragment;
namespace MsLib.Predict.Rank
{
    public class FullEnumerationRankPredictionModel_v2 : RankPredictionModel
    {
        public Dictionary<MsmsMassAnalyzer, Dictionary<FragmentationType, Dictionary<int, Dictionary<string, Dictionary<PeakAnnotation, double>>>>> Map => _map;
        private readonly Dictionary<MsmsMassAnalyzer, Dictionary<FragmentationType, Dictionary<int, Dictionary<string, Dictionary<PeakAnnotation, double>>>>> _map = new Dictionary<MsmsMassAnalyzer, Dictionary<FragmentationType, Dictionary<int, Dictionary<string, Dictionary<PeakAnnotation, double>>>>>();

        /// <summary>
        /// Files are read in order. When a sequence appears again under the same analyzer,
        /// fragmentation and charge, its first row is kept and later rows are skipped. A missing
        /// file throws before any of its rows are read.
        /// </summary>
        public FullEnumerationRankPredictionModel_v2(string[] filenames)
        {
            foreach (var filename in filenames)
            {
                if (!File.Exists(filename))
                {
                    throw new FileNotFoundException("Attempt to read non-existent intensity prediction file", filename);
                }
                FragmentSeries.CreateAnnot(); //required for GetIonType()                
                using (var sr = new StreamReader(filename))
                {
                    var line = sr.ReadLine();
                    // The first line must be the header; a required column absent from it makes
                    // the idx lookups below throw KeyNotFoundException.
                    var idx = InitHeaderIdx(line);
                    while ((line = sr.ReadLine()) != null)
                    {
                        var split = line.Split('\t');
                        if (split[idx["FragmentIntensities"]].Length > 0) //skip full empty entries
                        {
                            // Parsed as short but used as an int key, so GetRanks finds it by its
                            // int charge.
                            var charge = short.Parse(split[idx["Charge"]]);
                            var seq = split[idx["Sequence"]];
                            var massAnalyzer = MsmsMassAnalyzer.FromName(split[idx["MassAnalyzer"]]);
                            var fragType = FragmentationType.FromName(split[idx["Fragmentation"]]); 
                            if (!_map.ContainsKey(massAnalyzer))
                            {
                                _map.Add(massAnalyzer, new Dictionary<FragmentationType, Dictionary<int, Dictionary<string, Dictionary<PeakAnnotation, double>>>>());
                            }
                            var temp1 = _map[massAnalyzer];
                            if (!temp1.ContainsKey(fragType))
                            {
                                temp1.Add(fragType, new Dictionary<int, Dictionary<string, Dictionary<PeakAnnotation, double>>>());
                            }
                            var temp2 = temp1[fragType];
                            if (!temp2.ContainsKey(charge))
                            {
                                temp2.Add(charge, new Dictionary<string, Dictionary<PeakAnnotation, double>>());
                            }
                            var temp3 = temp2[charge];
                            if (!temp3.ContainsKey(seq))
                            {
                                // Intensities and ion names are semicolon lists matched by
                                // position; an ion list shorter than the intensity list throws,
                                // and a repeated ion name in one row throws from Add.
                                var rawIntensities = Array.ConvertAll(split[idx["FragmentIntensities"]].Split(';'), double.Parse);
                                var rawIonTypes = split[idx["FragmentIons"]].Split(';');
                                var intensities = new Dictionary<PeakAnnotation, double>();
                                for (short i = 0; i < rawIntensities.Length; i++)
                                {
                                    var ionType = GetIonType(rawIonTypes[i]);
                                    intensities.Add(ionType, rawIntensities[i]);
                                }
                                temp3.Add(seq, intensities);
                                temp2[charge] = temp3;
                                temp1[fragType] = temp2;
                                _map[massAnalyzer] = temp1;
                            }
                        }

                    }
                }

            }

        }

        /// <summary>
        /// Records the column index of the six known header names and ignores every other column; a
        /// known name that appears twice throws from Add.
        /// </summary>
        private static Dictionary<string, int> InitHeaderIdx(string header)
        {
            var result = new Dictionary<string, int>();
            int i = 0;
            var vals = header.Split('\t');
            for (var j = 0; j < vals.Length; i++, j++)
            {
                var s = vals[j];
                switch (s)
                {
                    case "FragmentIntensities":
                        result.Add(s, i);
                        break;
                    case "FragmentIons":
                        result.Add(s, i);
                        break;
                    case "Sequence":
                        result.Add(s, i);
                        break;
                    case "Fragmentation":
                        result.Add(s, i);
                        break;
                    case "Charge":
                        result.Add(s, i);
                        break;
                    case "MassAnalyzer":
                        result.Add(s, i);
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// Reads the ion number from the characters between the leading series letter and the first
        /// underscore, then picks the series by first letter and loss tag. For example "y5_noloss"
        /// gives ySeriesAnnot[4], because the series arrays are zero-based. A name with no
        /// underscore makes Substring throw, and an unmatched letter or tag throws the exception
        /// below.
        /// </summary>
        private static PeakAnnotation GetIonType(string ionType)
        {
            int idx = ionType.IndexOf("_", StringComparison.InvariantCulture);
            int number = int.Parse(ionType.Substring(1, idx - 1));
            if (ionType.StartsWith("b") && ionType.Contains("noloss"))
            {
                return FragmentSeries.bSeriesAnnot[number - 1];
            }
            else if (ionType.StartsWith("b") && ionType.Contains("H2O"))
            {
                return FragmentSeries.bSeriesWater[number - 1];
            }
            else if (ionType.StartsWith("b") && ionType.Contains("NH3"))
            {
                return FragmentSeries.bSeriesAmmonia[number - 1];
            }
            else if (ionType.StartsWith("y") && ionType.Contains("noloss"))
            {
                return FragmentSeries.ySeriesAnnot[number - 1];
            }
            else if (ionType.StartsWith("y") && ionType.Contains("H2O"))
            {
                return FragmentSeries.ySeriesWater[number - 1];
            }
            else if (ionType.StartsWith("y") && ionType.Contains("NH3"))
            {
                return FragmentSeries.ySeriesAmmonia[number - 1];
            }
            else
                throw new Exception("Ion type " + ionType + " could not be mapped.");
        }

        /// <summary>
        /// Only the sequence string is used as the innermost key; varMods plays no part in the
        /// lookup.
        /// </summary>
        public override short[] GetRanks(FragmentationType fragType, int charge, string sequence, PeptideModificationState varMods, PeakAnnotation[] annotation, MsmsMassAnalyzer massAnalyzer)
        {
            if (annotation == null) return null;
            if (!_map.ContainsKey(massAnalyzer)) return null;
            var temp1 = _map[massAnalyzer];
            if (!temp1.ContainsKey(fragType)) return null;
            var temp2 = temp1[fragType];
            if (!temp2.ContainsKey(charge)) return null;
            var temp3 = temp2[charge];
            if(temp3.TryGetValue(sequence, out var values))
                return GetRank(values, annotation);
            return null;
        }
    }
}
