/*
 * Loads tab-separated prediction files into a three-level lookup (fragmentation type, then peptide
 * sequence, then peak annotation, then intensity rank) and answers rank queries from it. The
 * constructor reads each file's header to find four named columns. For every row that has fragment
 * intensities, it turns the intensities into ranks with Rank and the ion labels into
 * PeakAnnotation objects through GetIonType. GetRanks looks up a sequence under a fragmentation
 * type and returns one rank per requested annotation, or null when nothing matches.
 */
using MsLib.Annot;
using MsLib.Fragment;
using BaseLibS.Mol;
using MsLib.Analyzer;
using System;
using System.Collections.Generic;
using System.IO;

namespace MsLib.Predict.Rank
{
    /// <summary>
    /// A prediction model that matches peptides by sequence and require full enumeration of all possible peptides.
    /// It uses the intensity rank of a peak instead of the raw intensity to predict the intensity of a peak.
    /// </summary>
    public class FullEnumerationRankPredictionModel: RankPredictionModel
    {
        /// <summary>
        /// Returns the live lookup, not a copy, so changes made through it affect later GetRanks
        /// calls.
        /// </summary>
        public Dictionary<FragmentationType, Dictionary<string, Dictionary<PeakAnnotation, short>>> Map
        {
            get { return map; }
        }

        private readonly Dictionary<FragmentationType, Dictionary<string, Dictionary<PeakAnnotation, short>>> map
            = new Dictionary<FragmentationType, Dictionary<string, Dictionary<PeakAnnotation, short>>>();

        /// <summary>
        /// Files are read in order and all merge into the one map; a missing file aborts
        /// construction with FileNotFoundException.
        /// </summary>
        public FullEnumerationRankPredictionModel(string[] filenames)
        {
            foreach (var filename in filenames)
            {
                if (!File.Exists(filename))
                {
                    throw new FileNotFoundException("Attempt to read non-existent intensity prediction file", filename);
                }

                //call static method to force static initializer to run
                FragmentSeries.CreateAnnot();

                using (var stream = new StreamReader(filename))
                {
                    string line = stream.ReadLine();
                    // The first line must be the header; a file lacking one of the four column
                    // names fails with KeyNotFoundException when its first data row looks that
                    // column up.
                    var idx = InitHeaderIdx(line);

                    while ((line = stream.ReadLine()) != null)
                    {
                        var words = line.Split('\t');

                        // Rows whose FragmentIntensities field is empty are skipped without
                        // touching the map.
                        if (words[idx["FragmentIntensities"]].Length > 0)
                        {
                            var key = words[idx["Sequence"]];
                            var fragType = FragmentationType.FromName(words[idx["Fragmentation"]]);

                            if (!map.ContainsKey(fragType))
                            {
                                map.Add(fragType, new Dictionary<string, Dictionary<PeakAnnotation, short>>());
                            }

                            var dic = map[fragType];

                            // Only the first row for a sequence under a fragmentation type is
                            // kept, across all files; later rows for it are ignored even if their
                            // intensities differ.
                            if (!dic.ContainsKey(key))
                            {
                                // double.Parse uses the current culture, so the decimal separator
                                // in the file has to match it.
                                var intensities = Array.ConvertAll(words[idx["FragmentIntensities"]].Split(';'),
                                    double.Parse);
                                // Ion labels pair with intensities by position, so this field
                                // needs at least as many entries as the intensities field.
                                var ions = words[idx["FragmentIons"]].Split(';');

                                var ranks = Rank(intensities);

                                var list = new Dictionary<PeakAnnotation, short>();
                                for (short i = 0; i < intensities.Length; i++)
                                {
                                    var ionType = GetIonType(ions[i]);
                                    // Dictionary.Add throws if two labels of one row map to the
                                    // same annotation, and Convert.ToInt16 throws if a rank falls
                                    // outside the short range.
                                    list.Add(ionType, Convert.ToInt16(ranks[i]));
                                }

                                dic.Add(key, list);

                                map[fragType] = dic;
                            }
                        }
                        else
                        {
                            //ignore none identified peptide
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps the sequence headers that are defined in the activity prediction file to their
        /// index inside the header.
        /// </summary>
        /// <param name="header">the header of a prediction file.</param>
        /// <returns>a dictionary mapping each sequence header to its index.</returns>
        private static Dictionary<string, int> InitHeaderIdx(string header)
        {
            var dic = new Dictionary<string, int>();

            // Unrecognised column names are skipped but still advance i, so positions match the
            // split data rows: header Sequence, Charge, Fragmentation gives Sequence 0 and
            // Fragmentation 2; a repeated recognised name makes Add throw.
            int i = 0;

            foreach (var value in header.Split('\t'))
            {
                switch (value)
                {
                    case "FragmentIntensities":
                        dic.Add(value, i);
                        break;
                    case "FragmentIons":
                        dic.Add(value, i);
                        break;
                    case "Sequence":
                        dic.Add(value, i);
                        break;
                    case "Fragmentation":
                        dic.Add(value, i);
                        break;
                }

                i++;
            }

            return dic;
        }

        /// <summary>
        /// Parses a label made of a series letter, an ion number, an underscore and a loss tag:
        /// y12_H2O gives i = 3, ionNum 12 and ySeriesWater[11], since the series arrays are
        /// zero-based.
        /// </summary>
        private static PeakAnnotation GetIonType(string ionType)
        {
            var i = ionType.IndexOf("_", StringComparison.InvariantCulture);
            // A label without an underscore makes IndexOf return -1, and Substring then throws.
            var ionNum = int.Parse(ionType.Substring(1, i - 1));

            // Checks run in this order and the first match wins; a label starting with anything
            // but b or y, or carrying none of the three tags, reaches the exception at the end.
            if (ionType.StartsWith("b") && ionType.Contains("noloss"))
            {
                return FragmentSeries.bSeriesAnnot[ionNum - 1];
            }
            if (ionType.StartsWith("b") && ionType.Contains("H2O"))
            {
                return FragmentSeries.bSeriesWater[ionNum - 1];
            }
            if (ionType.StartsWith("b") && ionType.Contains("NH3"))
            {
                return FragmentSeries.bSeriesAmmonia[ionNum - 1];
            }
            if (ionType.StartsWith("y") && ionType.Contains("noloss"))
            {
                return FragmentSeries.ySeriesAnnot[ionNum - 1];
            }
            if (ionType.StartsWith("y") && ionType.Contains("H2O"))
            {
                return FragmentSeries.ySeriesWater[ionNum - 1];
            }
            if (ionType.StartsWith("y") && ionType.Contains("NH3"))
            {
                return FragmentSeries.ySeriesAmmonia[ionNum - 1];
            }

            throw new Exception("Ion type " + ionType + " could not be mapped.");
        }

        public override short[] GetRanks(FragmentationType fragType, int charge, string sequence, PeptideModificationState varMods,
            PeakAnnotation[] annotation, MsmsMassAnalyzer massAnalyzer)
        {
            // Only fragType and sequence select the stored ranks; charge, modifications and the
            // analyzer do not affect the result.
            if (!map.ContainsKey(fragType) || annotation == null)
            {
                return null;
            }

            var dic = map[fragType];

            Dictionary<PeakAnnotation, short> rs;
            if (dic.TryGetValue(sequence, out rs))
            {
                var prediction = new short[annotation.Length];
                for (int i = 0; i < prediction.Length; i++)
                {
                    var ion = annotation[i];
                    if (!rs.ContainsKey(ion))
                    {
                        // An annotation absent from the stored ranks gets 1000 plus its position,
                        // so the fourth annotation gets 1003 and each fallback stays distinct.
                        prediction[i] = Convert.ToInt16(1000 + i);
                    }
                    else
                    {
                        prediction[i] = rs[ion];
                    }
                }
                return prediction;
            }

            // An unknown sequence yields null, as an unknown fragmentation type does.
            return null;
        }
    }
}
