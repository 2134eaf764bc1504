/*
 * Picks which fragment ions quantify each DIA peptide and computes their intensities, in three
 * steps that must run in order. For each run, PrepareQuant gathers every match over all ranges and
 * keeps, per peptide key, one fragment list with intensities, writing it to a temp quant file.
 * Prepare reads those temp files for all runs, scores fragments by rank and intensity across runs,
 * and writes a combined annotation list with average intensities to "diaQuantAnnot". Process then
 * rereads each run's matches, fills their quant intensities in that annotation order, imputes
 * missing fragments from the average profile, and writes the ranges back.
 */
using BaseLibS.Ms;
using BaseLibS.Num;
using BaseLibS.Util;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Dia.Data;
using DorleRaLibS.Domains.Peptides.Dia.DataSimple;
using DorleRaLibS.Domains.Peptides.Dia.DataTims;
using DorleRaLibS.Domains.Peptides.Dia.Library;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DorleRaLibS.Domains.Peptides.Dia.Activities {
    public static class DiaQuant {

        /// <summary>
        /// Every range is read twice: once in GetAllAnnots to build the sorted annotation table,
        /// then here. The stored index arrays point into that table, so the table and the map are
        /// written to the file together.
        /// </summary>
        static internal void PrepareQuant(LibraryDia ld, int nranges, string path, DiaFeatureQuantMethod featureQuantMethod) {
            var allAnnots = GetAllAnnots(ld, nranges, path);
            var map = new Dictionary<string, Tuple<int[], float[]>>();
            for (var i = 0; i < nranges; i++) {
                var diaData = ld.ReadDiaDataProcessed(path, i);
                foreach (var m in diaData.Matches) {
                    var key = GetKey(m);
                    // Binary search finds each annotation because allAnnots is sorted with the
                    // same default comparer and holds every annotation seen in these ranges.
                    var annots = GetValue(allAnnots, m.FragAnnot);
                    if (!map.ContainsKey(key)) {
                        map.Add(key, new Tuple<int[], float[]>(annots, m.GetFragIntensitiesForQuant(featureQuantMethod)));
                    } else {
                        // Among duplicate keys only a strictly longer fragment list replaces the
                        // stored one. For example, a first match with 5 fragments is replaced by a
                        // later one with 7, but not by a third with 7.
                        if (annots.Length > map[key].Item1.Length) {
                            map[key] = new Tuple<int[], float[]>(annots, m.GetFragIntensitiesForQuant(featureQuantMethod));
                        }
                    }
                }
            }
            WriteTmpQuantData(path, allAnnots, map);
        }

        /// <summary>
        /// Turns annotation strings into their positions in the sorted table.
        /// </summary>
        static private int[] GetValue(string[] allAnnots, string[] fragAnnot) {
            var res = new int[fragAnnot.Length];
            for (var i = 0; i < res.Length; i++) {
                res[i] = Array.BinarySearch(allAnnots, fragAnnot[i]);
            }
            return res;
        }

        /// <summary>
        /// Peptides are identified across ranges and runs by sequence, modification string and
        /// charge joined with "__". Matches that agree on all three share one entry.
        /// </summary>
        static internal string GetKey(DiaLibraryMatch m) {
            return m.Sequence + "__" + m.Modifications + "__" + m.Charge;
        }

        /// <summary>
        /// Layout: the annotation table, the entry count, then key, index array and intensity array
        /// for each entry. ReadTmpQuantData reads the same fields in the same order.
        /// </summary>
        static private void WriteTmpQuantData(string path, string[] allAnnots, Dictionary<string, Tuple<int[], float[]>> map) {
            var bw = FileUtils.GetBinaryWriter(DiaDataFactory.QuantPath(path));
            allAnnots.Write(bw);
            bw.Write(map.Count);
            foreach (var keyval in map) {
                bw.Write(keyval.Key);
                keyval.Value.Item1.Write(bw);
                keyval.Value.Item2.Write(bw);
            }
            bw.Close();
        }

        internal static ValueTuple<string[], Dictionary<string, Tuple<int[], float[]>>> ReadTmpQuantData(string path) {
            var br = FileUtils.GetBinaryReader(DiaDataFactory.QuantPath(path));
            var allAnnots = br.ReadStringArray();
            var count = br.ReadInt32();
            var map = new Dictionary<string, Tuple<int[], float[]>>();
            for (var i = 0; i < count; i++) {
                var key = br.ReadString();
                var indexes = br.ReadInt32Array();
                var intens = br.ReadFloatArray();
                map.Add(key, new Tuple<int[], float[]>(indexes, intens));
            }
            br.Close();
            return new ValueTuple<string[], Dictionary<string, Tuple<int[], float[]>>>(allAnnots, map);
        }

        /// <summary>
        /// Union of all fragment annotations over every range, sorted so that GetValue and later
        /// lookups can binary search it.
        /// </summary>
        static internal string[] GetAllAnnots(LibraryDia ld, int nranges, string path) {
            var set = new HashSet<string>();
            for (var i = 0; i < nranges; i++) {
                var diaData = ld.ReadDiaDataProcessed(path, i);
                var matches = diaData.Matches;
                foreach (var m in matches) {
                    foreach (var a in m.FragAnnot) {
                        set.Add(a);
                    }
                }
            }
            var annots = set.ToArray();
            Array.Sort(annots);
            return annots;
        }

        /// <summary>
        /// The thresholds and top-N setting are taken from the first parameter group only, so they
        /// apply to fragment selection for every file.
        /// </summary>
        public static void Prepare(string mqparFile, int nthreads) {
            var mqpar = DorleRaParams.Read(mqparFile);
            var (keySet, maps, annotsPerFile) = GetPerFileData(mqpar);
            var annotsForQuant = GetAnnotsForQuant(keySet, maps, annotsPerFile, mqpar.groups[0].diaTopNForQuant, mqpar.groups[0].diaMinMsmsIntensityForQuant, mqpar.groups[0].diaTopMsmsIntensityQuantileForQuant);
            WriteAnnotsForQuant(mqpar.CombinedFolder, annotsForQuant);
        }

        /// <summary>
        /// Reads count, then key, annotation strings and double intensities for each entry, the
        /// order WriteAnnotsForQuant uses.
        /// </summary>
        private static Dictionary<string, Tuple<string[], double[]>> ReadAnnotsForQuant(string combinedFolder) {
            var br = FileUtils.GetBinaryReader(Path.Combine(combinedFolder, "diaQuantAnnot"));
            var res = new Dictionary<string, Tuple<string[], double[]>>();
            var count = br.ReadInt32();
            for (var i = 0; i < count; i++) {
                var key = br.ReadString();
                var annot = FileUtils.ReadStringArray(br);
                var intens = br.ReadDoubleArray();
                res.Add(key, new Tuple<string[], double[]>(annot, intens));
            }
            br.Close();
            return res;
        }

        private static void WriteAnnotsForQuant(string combinedFolder, Dictionary<string, Tuple<string[], double[]>> annotsForQuant) {
            var bw = FileUtils.GetBinaryWriter(Path.Combine(combinedFolder, "diaQuantAnnot"));
            bw.Write(annotsForQuant.Count);
            foreach (var keyval in annotsForQuant) {
                bw.Write(keyval.Key);
                keyval.Value.Item1.Write(bw);
                keyval.Value.Item2.Write(bw);
            }
            bw.Close();
        }

        /// <summary>
        /// Each file keeps its own annotation table because its index arrays refer to that table
        /// only. keySet is the union of peptide keys over all files.
        /// </summary>
        private static ValueTuple<HashSet<string>, Dictionary<string, Tuple<int[], float[]>>[], string[][]> GetPerFileData(DorleRaParams mqpar) {
            var nFiles = mqpar.FileCount;
            var annots = new string[nFiles][];
            var map = new Dictionary<string, Tuple<int[], float[]>>[nFiles];
            var keySet = new HashSet<string>();
            for (var i = 0; i < nFiles; i++) {
                var path = mqpar.RawFilePath(i);
                var basePath = DorleRaTasks.GetPosLayerBasePath(path);
                var (all, db) = ReadTmpQuantData(basePath);
                foreach (var k in db.Keys) {
                    keySet.Add(k);
                }
                annots[i] = all;
                map[i] = db;
            }
            return new ValueTuple<HashSet<string>, Dictionary<string, Tuple<int[], float[]>>[], string[][]>(keySet, map, annots);
        }

        /// <summary>
        /// Scores fragments per peptide across files and keeps the best topN with their average
        /// intensity above the noise threshold. Intensities at or below the threshold add no score
        /// and are left out of the average.
        /// </summary>
        static private Dictionary<string, Tuple<string[], double[]>> GetAnnotsForQuant(HashSet<string> allKeys, Dictionary<string, Tuple<int[], float[]>>[] maps, string[][] annotsPerFile, int topNFragmentsForQuant, double minMsmsIntens, double topMsmsIntensQuantile) {
            var quantileThreshold = GetQuantileThreshold(topMsmsIntensQuantile, maps);
            // The effective threshold is the larger of the configured minimum and the intensity
            // quantile over all files.
            minMsmsIntens = Math.Max(minMsmsIntens, quantileThreshold);            
            var annotsForQuantPerPeptide = new Dictionary<string, Tuple<string[], double[]>>();
            foreach (var key in allKeys) {
                var (annots, intens, allAnnots) = GetAnnotsForPeptide(key, maps, annotsPerFile);
                var counts = new int[allAnnots.Length];
                var averageIntens = new double[allAnnots.Length];
                var intensCounts = new double[allAnnots.Length];
                for (var i = 0; i < annots.Length; i++) {
                    // A null entry means file i has no match for this peptide.
                    if (annots[i] == null) continue;
                    //top count
                    for (var j = 0; j < Math.Min(topNFragmentsForQuant, annots[i].Length); j++) {
                        var index = Array.BinarySearch(allAnnots, annots[i][j]);
                        if (intens[i][j] > minMsmsIntens) {
                            // Only the first topN fragments of each file's list score, weighted by
                            // position. With topN = 3, positions 0, 1 and 2 add 3, 2 and 1, so a
                            // fragment scoring at position 0 in two files gets 6.
                            counts[index] += (topNFragmentsForQuant - j);
                        }
                    }
                    //intensity filter
                    for (var j = 0; j < annots[i].Length; j++) {
                        var index = Array.BinarySearch(allAnnots, annots[i][j]);
                        if (intens[i][j] > minMsmsIntens) //above noise level
                        {
                            averageIntens[index] += intens[i][j];
                            intensCounts[index]++;
                        }
                    }
                }
                for (var i = 0; i < averageIntens.Length; i++) {
                    if (intensCounts[i] > 0) {
                        // Fragments that never passed the threshold keep an average of 0.
                        averageIntens[i] /= intensCounts[i];
                    }
                }
                // Indices are reversed into descending score order before truncation.
                var order = counts.Order(); //from highest
                Array.Reverse(order);
                if (order.Length > topNFragmentsForQuant) {
                    order = order.SubArray(topNFragmentsForQuant);
                }
                for (var i = 0; i < order.Length; i++) {
                    // Order is descending, so the first zero score means all later ones are zero
                    // too. If no fragment scored, the list becomes empty.
                    if (counts[order[i]] == 0) {
                        order = order.SubArray(i);
                        break;
                    }
                }

                // Annotations and average intensities are stored in score order.
                // CalcQuantIntensity later uses the averages as the imputation profile.
                annotsForQuantPerPeptide.Add(key, new Tuple<string[], double[]>(allAnnots.SubArray(order), averageIntens.SubArray(order)));
            }
            return annotsForQuantPerPeptide;
        }

        /// <summary>
        /// A topMsmsIntensQuantile of 0.2 takes the 0.8 quantile of the positive intensities, the
        /// level that only the top 20% exceed.
        /// </summary>
        private static double GetQuantileThreshold(double topMsmsIntensQuantile, Dictionary<string, Tuple<int[], float[]>>[] maps) {
            var intens = new List<double>();
            GetQuantileThresholdImpl(intens, maps);
            return intens.Quantile(1 - topMsmsIntensQuantile);
        }

        private static void GetQuantileThresholdImpl(List<double> intens, Dictionary<string, Tuple<int[], float[]>>[] maps) {
            var count = 0;
            // The sample stops at 2^27 - 1 = 134,217,727 values. Intensities read after that point
            // do not affect the threshold.
            const int Max = (1 << 27) - 1;
            foreach (var map in maps) {
                foreach (var (indexes, intenss) in map.Values) {
                    foreach (var ii in intenss) {
                        double i = ii;
                        // Zero and negative intensities are excluded so missing fragments do not
                        // pull the quantile down.
                        if (i > 0) {
                            intens.Add(i);
                            count++;
                            if (count >= Max) {
                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Converts each file's index array back to annotation strings through that file's own
        /// table. It returns a sorted union so the caller can binary search positions shared across
        /// files.
        /// </summary>
        static private ValueTuple<string[][], float[][], string[]> GetAnnotsForPeptide(string key, Dictionary<string, Tuple<int[], float[]>>[] maps, string[][] annotsPerFile) {
            var annots = new string[maps.Length][];
            var intens = new float[maps.Length][];
            var set = new HashSet<string>();
            for (var i = 0; i < maps.Length; i++) {
                if (maps[i].ContainsKey(key)) {
                    annots[i] = annotsPerFile[i].SubArray(maps[i][key].Item1);
                    intens[i] = maps[i][key].Item2;
                    foreach (var a in annots[i]) {
                        set.Add(a);
                    }
                }
            }
            var allAnnots = set.ToArray();
            Array.Sort(allAnnots);
            return new ValueTuple<string[][], float[][], string[]>(annots, intens, allAnnots);
        }

        // INDIVIDUAL FILE PROCESSING

        public static void Process(string mqparFile, int fileIndex) {
            var mqpar = DorleRaParams.Read(mqparFile);
            var path = mqpar.RawFilePath(fileIndex);
            var basePath = DorleRaTasks.GetPosLayerBasePath(path);
            var annotsForQuant = ReadAnnotsForQuant(mqpar.CombinedFolder);

            // Unlike Prepare, thresholds and the quant method here come from the group of this
            // file.
            var gparams = mqpar.GetGroupParamsForFile(fileIndex);
            GenericRun run;
            if (!gparams.lcmsRunType.IsTims) {
                run = new Run(path);
            } else {
                run = new TimsRun(path);
            }

            // The number of ranges depends on the run, which is opened as a TIMS or a plain run
            // based on the group's run type.
            var nranges = DiaRangeCombination.GetCount(run);
            LibraryDia libraryDia;

            if (!gparams.lcmsRunType.IsTims) {
                libraryDia = new LibraryDiaSimple();
            } else {
                libraryDia = new LibraryDiaTims();
            }

            // This threshold uses only this file's intensities, while fragment selection used all
            // files.
            var quantileThreshold = GetQuantileThreshold(nranges, libraryDia, basePath, gparams.diaTopMsmsIntensityQuantileForQuant, gparams.diaFeatureQuantMethod);
            var intensThreshold = Math.Max(gparams.diaMinMsmsIntensityForQuant, quantileThreshold);
            for (var i = 0; i < nranges; i++) {
                var diaData = libraryDia.ReadDiaDataProcessed(basePath, i);
                var matches = diaData.Matches;
                foreach (var m in matches) {
                    (m.QuantFragIntensities, m.QuantFragIntensitiesImputed, m.QuantFragIntensityAnnots) = CalcQuantIntensity(annotsForQuant, m, intensThreshold, gparams.diaFeatureQuantMethod);
                }
                // Each processed range is overwritten with its updated matches.
                LibraryDia.WriteDiaData(diaData, basePath, i);
            }
        }

        /// <summary>
        /// Unlike the overload used in Prepare, this one collects all positive intensities of one
        /// file without a cap.
        /// </summary>
        private static double GetQuantileThreshold(int nranges, LibraryDia libraryDia, string basePath, double topQuantile, DiaFeatureQuantMethod featureQuantMethod) {
            var intens = new List<double>();
            for (var i = 0; i < nranges; i++) {
                var diaData = libraryDia.ReadDiaDataProcessed(basePath, i);
                var matches = diaData.Matches;
                foreach (var m in matches) {
                    foreach (var ii in m.GetFragIntensitiesForQuant(featureQuantMethod)) {
                        double i2 = ii;
                        if (i2 > 0) {
                            intens.Add(i2);
                        }
                    }
                }
            }
            return intens.Quantile(1 - topQuantile);
        }

        //returns intensities and imputed intensities in the order of the quantification annotations
        private static ValueTuple<float[], float[], string[]> CalcQuantIntensity(Dictionary<string, Tuple<string[], double[]>> map, DiaLibraryMatch m, double minIntens, DiaFeatureQuantMethod featureQuantMethod) {
            // Every match key must be present in the combined annotation file, or the lookup
            // throws KeyNotFoundException.
            var key = GetKey(m);
            var (quantAnnots, intensProfile) = map[key];
            // Maps each of the match's annotations to its position, so a quant annotation finds
            // its intensity in intensForQuant.
            var inverseLibIndexMap = ArrayUtils.InverseMap(m.FragAnnot);
            var mi = new float[intensProfile.Length];
            var intensForQuant = m.GetFragIntensitiesForQuant(featureQuantMethod);
            for (var i = 0; i < mi.Length; i++) {
                if (inverseLibIndexMap.ContainsKey(quantAnnots[i])) {
                    var intens = intensForQuant[inverseLibIndexMap[quantAnnots[i]]];
                    // A quant annotation the match lacks, or one below minIntens, stays 0, so
                    // Impute treats it as missing.
                    mi[i] = intens < minIntens ? 0 : intens;
                }
            }

            var imputed = Impute(mi, intensProfile);
            return new ValueTuple<float[], float[], string[]>(mi, imputed, quantAnnots);
        }

        /// <summary>
        /// Missing values are scaled from the measured ones using the profile. With profile [100,
        /// 50, 50] and mi [20, 0, 0], the missing profile sum is 100 and the defined sum is 100,
        /// giving a total of 20 split 50/100 each, so the result is [20, 10, 10].
        /// </summary>
        static private float[] Impute(float[] mi, double[] intensProfile) {
            // The clone leaves mi as the measured values, which are returned apart from the
            // imputed ones.
            var imputed = (float[])mi.Clone();
            var indexesMissing = new List<int>();
            var indexesDefined = new List<int>();
            double totalIntensDefined = 0;
            for (var i = 0; i < mi.Length; i++) {
                if (mi[i] > 0) {
                    totalIntensDefined += mi[i];
                    indexesDefined.Add(i);
                } else {
                    indexesMissing.Add(i);
                }
            }
            // Nothing is imputed when no value is missing, or when none is measured, since there
            // is nothing to scale from.
            if (indexesMissing.Count > 0 && indexesDefined.Count > 0) {
                var sumIntensMissing = intensProfile.SubArray(indexesMissing).Sum();
                var sumIntensDefined = intensProfile.SubArray(indexesDefined).Sum();
                // A zero profile sum on either side would divide by zero or impute nothing, so the
                // values are left at 0.
                if (sumIntensMissing > 0 && sumIntensDefined > 0) {
                    var imputedTotalIntens = sumIntensMissing / sumIntensDefined * totalIntensDefined;
                    if (indexesMissing.Count == 1) {
                        imputed[indexesMissing[0]] = (float)imputedTotalIntens;
                    } else {
                        foreach (var i in indexesMissing) {
                            var contribution = (intensProfile[i] / sumIntensMissing);
                            imputed[i] = (float)(contribution * imputedTotalIntens);
                        }
                    }
                }
            }
            return imputed;
        }

    }

}
