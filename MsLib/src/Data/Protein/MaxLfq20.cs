/*
 * Trains and applies a regression model that predicts, for each precursor (a modified peptide at
 * one charge), the log ratio between its protein group's intensity and the precursor's own
 * intensity. The public PrepareLfq20 walks the protein groups and takes a protein intensity from
 * iBAQ or from the stored top-N totals. It turns every precursor into a sequence, a modification
 * state and a metadata vector, trims extreme targets, optionally validates, then trains and writes
 * the model to lfqPredict.pred in the combined folder. Calc20 later takes a model loaded by
 * ReadModel and turns each column's precursor intensities into one protein intensity. Both stages
 * read the same static settings, so encoding must be identical at training and prediction time.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Api;
using BaseLibS.Ms.Data.Protein;
using BaseLibS.Num;
using BaseLibS.Num.Cluster;
using BaseLibS.Num.Vector;
using BaseLibS.Param;
using BaseLibS.Util;
using BaseLibS.Data;
using BaseLibS.Mol;
using DeepLearningCNTK.Models;
using DeepLearningCNTK.Wrapper;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Psm;
using MsLib.Search;
using NumPluginBase;
using NumPluginSvm;
using NumPluginXgboost;
using Utils.Predict;

namespace MsLib.Data.Protein
{
    /// <summary>
    /// The public static fields below are read by both training and prediction; changing one after
    /// a model was written makes the encoded features differ from those the model learned.
    /// </summary>
    public static class MaxLfq20
    {
        /// <summary>
        /// Fills flank positions that fall outside the protein; OneHot sends it, like any
        /// non-standard residue, to the extra last slot.
        /// </summary>
        private const char missingChar = '*';

        /// <summary>
        /// The letters are sorted because OneHot finds them with Array.BinarySearch, which needs
        /// sorted input.
        /// </summary>
        private static char[] ConfAas()
        {
            var aas = "ARNDCEQGHILKMFPSTWYV".ToCharArray();
            Array.Sort(aas);
            return aas;
        }

        /// <summary>
        /// With None, no validation is run and no validation output is written before training.
        /// </summary>
        public static ValidationMethod lfqValidationMethod = ValidationMethod.CrossValidation;

        /// <summary>
        /// Chooses the back end in GetPredictor; ReadModel has to be given the same type to load
        /// the model written here.
        /// </summary>
        public static SequencePredictionType lfqPredictionType = SequencePredictionType.RnnCntk;

        /// <summary>
        /// Only the SVM, FCNN and XGBoost predictors receive this as "Word length".
        /// </summary>
        public static int wordLength = 2;

        /// <summary>
        /// PrepareLfq20 adds flankingSeqLen to this when the flanks are glued onto the sequence
        /// rather than sent as metadata.
        /// </summary>
        public static int termLength = 2;

        /// <summary>
        /// Residues taken on each side of the peptide; 0 turns flanking features off.
        /// </summary>
        public static int flankingSeqLen = 2;

        /// <summary>
        /// When true, each flank residue becomes 21 one-hot values, so two residues per side give
        /// 2*2*21 = 84 values; when false, the flanks are prepended and appended to the sequence
        /// string.
        /// </summary>
        public static bool flankingAsMetadata = true;

        /// <summary>
        /// One-hot charge uses chargeMax - chargeMin + 1 = 3 values; otherwise a single scaled
        /// value, e.g. charge 3 gives (3-2)/(4-2) = 0.5.
        /// </summary>
        public static bool chargeAsOneHot = true;

        /// <summary>
        /// Enzyme features are added only if this is set and at least two enzyme combinations are
        /// given.
        /// </summary>
        public static bool lfqIncludeEnzymes = true;

        /// <summary>
        /// Subtracted from every training target and added back to every prediction, so it cancels
        /// between the two stages.
        /// </summary>
        public static double offset = 0;

        /// <summary>
        /// Count of most intense precursors per group dropped in GetTopNModPepAndChargeInfo2 before
        /// training rows are built.
        /// </summary>
        public static int excludeTopN = 0;
        
        /// <summary>
        /// Fraction of the target distribution trimmed from each end in Filter.
        /// </summary>
        public static double excludeTopDownPercent = 0.05;

        /// <summary>
        /// True takes the protein intensity from iBAQ; false takes the total top-N intensity of
        /// column 0.
        /// </summary>
        public static bool useIbaq = true;

        public static readonly char[] allAas = ConfAas();

        /// <summary>
        /// Training skips precursors outside chargeMin..chargeMax, and the one-hot charge vector in
        /// Encode is indexed by charge - chargeMin.
        /// </summary>
        public static int chargeMin = 2;

        public static int chargeMax = 4;

        public static void PrepareLfq20(IProteinQuantData cdata, ProteinSet proteinSet, QuantMode quantMode,
            bool useCounterparts, bool restrictProteinQuantification, EnzymeCombination[] ec, HashSet<int>[] fileInds, string combinedFolder, int nthreads,
            string[] vmods, EquatableArray<string> enzymes, bool independentEnzymes, int minPepLen, Responder responder)
        {
            var allMods = new AllModifications(vmods);
            // Groups with fewer than six razor peptides in the first column add no training rows.
            int minProt = 6;

            bool includeEnzymes = lfqIncludeEnzymes;
            // With a single enzyme combination or none, rows are gathered once over all files and
            // no enzyme features are added.
            if (ec == null || ec.Length < 2) includeEnzymes = false;

            var result = cdata.TopNResult;

            var seqData = new List<string>();
            var modData = new List<PeptideModificationState>();
            var metaData = new List<BaseVector>();
            var yData = new List<double>();
            for (int i = 0; i < cdata.ProteinGroupCount; i++)
            {
                var group = cdata.GetProteinGroupAt(i);
                if (group.PeptideCountsRazor[0] < minProt) continue;
                double intensity;
                if (useIbaq)
                {
                    var seq = group.GetFirstForwardProteinSequence(proteinSet);
                    var ec1 = cdata.AllEnzymes;
                    var ibaqMap = AbsoluteQuant.GetIbaqPeptideCount(seq, ec1, independentEnzymes, minPepLen);
                    // Stays -1 when no enzyme set is given; otherwise it is the index that
                    // GetIbaqPeptideCount assigns to the selected set.
                    var enzymeInd = -1;
                    if (enzymes != null)
                    {
                        if (ibaqMap.ContainsKey(enzymes))
                        {
                            enzymeInd = ibaqMap[enzymes];
                        }
                        else
                        {
                            throw new Exception("Make sure that the selected enzyme is the same as your earlier MQ search.");
                        }
                    }
                    var peptideMap = group.GetPeptideMap(cdata);
                    intensity = group.GetIbaq(cdata, 0, enzymeInd, 1, 0, false,
                        quantMode, useCounterparts, restrictProteinQuantification, peptideMap, true);
                }
                else
                {
                    intensity = result.ProteinGroupIntensitiesTotal[i, 0];
                }

                if (includeEnzymes)
                {
                    // The same group contributes one set of rows per enzyme combination, each
                    // restricted to that combination's raw files and tagged with j as the enzyme
                    // index.
                    for (int j = 0; j < ec.Length; j++)
                    {
                        PrepareLfq20(cdata, quantMode, useCounterparts, restrictProteinQuantification, group, proteinSet,
                            intensity, fileInds[j], j, ec.Length, seqData, modData,
                            metaData, yData);
                    }
                }
                else
                {
                    PrepareLfq20(cdata, quantMode, useCounterparts, restrictProteinQuantification, group, proteinSet, intensity,
                        null, 0, 1, seqData, modData,
                        metaData, yData);
                }
            }

            // The four lists stay aligned by index; only the trimmed copies are used from here on.
            Filter(seqData, modData, metaData, yData, out var seqDataA, out var modDataA, out var metaDataA, out var yDataA);
            var tl = termLength;
            // When flanks are part of the sequence, the terminal window is widened to cover them,
            // e.g. 2 + 2 = 4.
            if (!flankingAsMetadata) tl += flankingSeqLen;
            var (predictionMethod, parameters) = GetPredictor(tl);
            var dir = combinedFolder;
            var path = Path.Combine(dir, "lfqPredict");
            // Removing the old model before training means a failed run cannot leave an earlier
            // model in place.
            if (File.Exists(path + ".pred")) File.Delete(path + ".pred");
            if (lfqValidationMethod != ValidationMethod.None)
            {
                var (rSpear, rPears) = NumPluginUtils.RegressionPerformanceValidation(
                    seqDataA, modDataA, metaDataA, yDataA, predictionMethod, parameters,
                    nthreads, allMods, lfqValidationMethod);
                NumPluginUtils.WriteValidation(rSpear, rPears, path);
            }

            // The final model is trained on all filtered rows, not on a validation split.
            var model = predictionMethod.Train(seqDataA.ToArray(), modDataA.ToArray(), metaDataA.ToArray(), yDataA.ToArray(),
                allMods, parameters, 1, responder);
            model.Write(path + ".pred");
        }

        /// <summary>
        /// Keeps rows whose target lies, inclusively, between the sorted targets at ranks
        /// floor(n*p) and floor(n*(1-p)); for n = 100 and p = 0.05 those are ranks 5 and 95, so
        /// about 91 rows survive, plus ties. Needs at least one row.
        /// </summary>
        private static void Filter(List<string> seqData, List<PeptideModificationState> modData, List<BaseVector> metaData, List<double> yData, out List<string> seqDataA, out List<PeptideModificationState> modDataA, out List<BaseVector> metaDataA, out List<double> yDataA)
        {
            seqDataA = new List<string>();
            modDataA = new List<PeptideModificationState>();
            metaDataA = new List<BaseVector>();
            yDataA = new List<double>();
            var inds = new int[seqData.Count];
            for (int i = 0; i < inds.Length; i++) inds[i] = i;
            // Only the index array is sorted; the input lists keep their order, so the kept rows
            // stay in their original order.
            Array.Sort(inds, (a,b)=>yData[a].CompareTo(yData[b]));
            var lowerLim = yData[inds[(int) (seqData.Count*excludeTopDownPercent)]];
            var upperLim = yData[inds[(int) (seqData.Count * (1-excludeTopDownPercent))]];
            for (int i = 0; i < seqData.Count; i++)
            {
                if (yData[i] >= lowerLim && yData[i] <= upperLim)
                {
                    seqDataA.Add(seqData[i]);
                    modDataA.Add(modData[i]);
                    metaDataA.Add(metaData[i]);
                    yDataA.Add(yData[i]);
                }
            }
        }

        /// <summary>
        /// termLen reaches only the XGBoost, SVM and FCNN predictors; both RNN predictors keep
        /// their default parameters.
        /// </summary>
        internal static (SequenceRegressionMethod, Parameters) GetPredictor(int termLen)
        {
            switch (lfqPredictionType)
            {
                case SequencePredictionType.Xgboost:
                    return GetXgboostPredictor(termLen);
                case SequencePredictionType.Svm:
                    return GetSvmPredictor(termLen);
                case SequencePredictionType.Fcnn:
                    return GetFcnnPredictor(termLen);
                case SequencePredictionType.RnnCntk:
                    return GetCntkPredictor();
                case SequencePredictionType.RnnTensorflow:
                    return GetTensorflowPredictor();
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// SVM regression with C = 10 and kernel choice 1, whose sub-parameter Sigma is set to
        /// 0.35.
        /// </summary>
        private static (SequenceRegressionMethod, Parameters) GetSvmPredictor(int termLen)
        {
            var predictionMethod = new SimpleSequenceRegression(new SvmRegression());

            var parameters = predictionMethod.Parameters;
            parameters.GetParam<int>("Word length").Value = wordLength;
            parameters.GetParam<int>("Terminal length").Value = termLen;
            parameters.GetParam<double>("C").Value = 10;
            var parasc = parameters.GetParamWithSubParams<int>("Kernel");
            parasc.Value = 1;
            parasc.GetSubParameters().GetParam<double>("Sigma").Value = 0.35;
            return (predictionMethod, parameters);
        }

        private static (SequenceRegressionMethod, Parameters) GetFcnnPredictor(int termLen)
        {
            var predictionMethod = new SimpleSequenceRegression(new NNRegression());

            var parameters = predictionMethod.Parameters;
            parameters.GetParam<int>("Word length").Value = wordLength;
            parameters.GetParam<int>("Terminal length").Value = termLen;
            return (predictionMethod, parameters);
        }

        /// <summary>
        /// XGBoost regression with fixed hyperparameters; only word and terminal length follow the
        /// static settings.
        /// </summary>
        private static (SequenceRegressionMethod, Parameters) GetXgboostPredictor(int termLen)
        {
            var predictionMethod = new SimpleSequenceRegression(new XgboostRegression());

            var parameters = predictionMethod.Parameters;
            parameters.GetParam<int>("Word length").Value = wordLength;
            parameters.GetParam<int>("Terminal length").Value = termLen;
            
            parameters.GetParam<double>("Base score").Value = 0.4;
            parameters.GetParam<int>("Learning objective").Value = 1;
            parameters.GetParam<int>("Min child weight").Value = 9;
            parameters.GetParam<int>("Maximum tree depth").Value = 12;
            parameters.GetParam<double>("Sub sample").Value = 0.9;
            parameters.GetParam<int>("Estimators").Value = 580;
            parameters.GetParam<double>("Gamma").Value = 0.9;
            parameters.GetParam<int>("Max delta step").Value = 3;
            return (predictionMethod, parameters);
        }

        private static (SequenceRegressionMethod, Parameters) GetTensorflowPredictor()
        {
            var predictionMethod = new RnnTensorflowSequenceRegression();
            var parameters = predictionMethod.Parameters;

            return (predictionMethod, parameters);
        }

        private static (SequenceRegressionMethod, Parameters) GetCntkPredictor()
        {
            // CNTK recurrent model built for correction-factor prediction, matching targets that
            // are log protein-to-precursor ratios.
            var predictionMethod = new RnnCntkSequenceRegression(PredictionType.CorrectionFactor);
            var parameters = predictionMethod.Parameters;
            return (predictionMethod, parameters);
        }

        /// <summary>
        /// Each target is log(protein intensity) - log(precursor intensity) - offset; e.g. protein
        /// 1e6 and precursor 1e4 give ln(100) ≈ 4.605 when offset is 0. Flanks come from the
        /// group's first protein, and all four lists are appended together so their indices stay
        /// aligned.
        /// </summary>
        private static void PrepareLfq20(IProteinQuantData cdata, QuantMode quantMode,
            bool useCounterparts, bool restrictProteinQuantification, ProteinGroup group, ProteinSet proteinSet,
            double protIntens, HashSet<int> fileInds, int enzymeInd, int enzymeCount,
            List<string> seqData, List<PeptideModificationState> modData, List<BaseVector> metaData,
            List<double> yData)
        {
            var (intensities, chargeInfo, modPepData, modPepStates) =
                GetTopNModPepAndChargeInfo2(cdata, quantMode, useCounterparts, restrictProteinQuantification, group, fileInds);
            var aaSeq = proteinSet.Get(group.ProteinIds[0]).AaSequence;
            for (int i = 0; i < modPepData.Length; i++)
            {
                int charge = chargeInfo[i].Item2;
                if (charge < chargeMin || charge > chargeMax) continue;
                var (s, m, mv) = Encode(modPepData[i], modPepStates[i], charge, enzymeInd, enzymeCount, aaSeq);
                seqData.Add(s);
                modData.Add(m);
                metaData.Add(mv);
                double si = intensities[i];
                yData.Add(Math.Log(protIntens) - Math.Log(si) - offset);
            }
        }
        
        /// <summary>
        /// Builds metadata in a fixed order: charge, then enzyme, then flanks, which prediction
        /// must repeat exactly. Two enzymes give one 0/1 value, more give a one-hot vector of
        /// length enzymeCount, and a single enzyme adds nothing.
        /// </summary>
        private static (string, PeptideModificationState, BaseVector) Encode(string pepSeq, PeptideModificationState pepMod, int charge, int enzymeInd, int enzymeCount,
        string protSeq)
        {
            var meta = new List<double>();
            if (chargeAsOneHot)
            {
                var chargeV = new double[chargeMax - chargeMin + 1];
                chargeV[charge - chargeMin] = 1;
                meta.AddRange(chargeV);
            }
            else
            {
                meta.Add((charge - chargeMin) / (double)(chargeMax - chargeMin));
            }

            if (enzymeCount > 1)
            {
                if (enzymeCount == 2)
                {
                    meta.Add(enzymeInd);
                }
                else
                {
                    var enzV = new double[enzymeCount];
                    enzV[enzymeInd] = 1;
                    meta.AddRange(enzV);
                }
            }

            if (flankingSeqLen > 0)
            {
                var (ntSeq,ctSeq) = GetFlankingSeqs(protSeq, pepSeq);
                if (flankingAsMetadata)
                {
                    foreach (char c in ntSeq)
                    {
                        meta.AddRange(OneHot(c));
                    }

                    foreach (char c in ctSeq)
                    {
                        meta.AddRange(OneHot(c));
                    }
                }
                else
                {
                    // The widened state has room for both flanks; e.g. a 10-residue peptide with
                    // flanks of 2 gets length 14, and its modifications move to positions 2 to 11
                    // while the flank positions keep their defaults.
                    var newMod = new PeptideModificationState(pepSeq.Length + 2 * flankingSeqLen);
                    
                    for (int i = 0; i < pepSeq.Length; i++)
                    {
                        newMod.Modifications[i + flankingSeqLen] = pepMod.Modifications[i];
                    }
                    pepSeq = ntSeq + pepSeq + ctSeq;
                    pepMod = newMod;
                }
            }

            return (pepSeq, pepMod, new DoubleArrayVector(meta.ToArray()));
        }

        /// <summary>
        /// Returns four arrays aligned by index: intensity, (modified peptide id, charge) key,
        /// sequence and modification state, ordered from most to least intense using column 0. If
        /// there are no more than excludeTopN precursors, all four are empty.
        /// </summary>
        public static (double[], Tuple<int, int>[], string[], PeptideModificationState[]) GetTopNModPepAndChargeInfo2(IProteinQuantData cdata, QuantMode quantMode,
            bool useCounterparts, bool restrictProteinQuantification, ProteinGroup group, HashSet<int> fileInds)
        {
            var peptideMap = group.GetPeptideMap(cdata);
            var (map, modPepMap) = group.GetIntensitiesPerModPepAndCharge(cdata, 0, quantMode, useCounterparts, restrictProteinQuantification, peptideMap,
                fileInds);
            var keys = map.Keys.ToArray();
            var vals = new double[keys.Length];
            for (int i = 0; i < vals.Length; i++) vals[i] = map[keys[i]];
            // ArrayUtils.Order gives ascending positions; reversing them puts the most intense
            // precursor first, so skipping the first excludeTopN drops the top ones.
            var inds = ArrayUtils.Order(vals);
            Array.Reverse(inds);

            //here we prune the top N precursors       
            if (excludeTopN > 0)
            {
                if (inds.Length <= excludeTopN) inds = new int[] { };
                else inds = ArrayUtils.SubArray(inds, excludeTopN, inds.Length);
            }

            vals = ArrayUtils.SubArray(vals, inds);
            keys = ArrayUtils.SubArray(keys, inds);

            var intensities = vals;
            var chargeInfo = keys;

            var sequences = new string[keys.Length];
            var modifications = new PeptideModificationState[keys.Length];
            for (int i = 0; i < sequences.Length; i++)
            {
                var modPepId = keys[i].Item1;
                sequences[i] = modPepMap[modPepId].Item1;
                modifications[i] = modPepMap[modPepId].Item2;
            }

            return (intensities, chargeInfo, sequences, modifications);
        }

        /// <summary>
        /// Returns 21 values: one per standard residue in sorted order, plus a last slot for '*' or
        /// any other letter.
        /// </summary>
        private static double[] OneHot(char c)
        {
            var z = new double[allAas.Length + 1];
            var ind = Array.BinarySearch(allAas, c);
            if (ind < 0) z[allAas.Length] = 1;
            else z[ind] = 1;
            return z;
        }

        /// <summary>
        /// Uses the first place the peptide occurs in the protein; throws if it does not occur at
        /// all.
        /// </summary>
        private static (string, string) GetFlankingSeqs(string protSeq, string pepSeq)
        {
            var pos = protSeq.IndexOf(pepSeq, StringComparison.InvariantCulture);
            if (pos < 0) throw new Exception("Peptide not found");
            var nt = GetNtFlankingSequence(protSeq, pepSeq, pos);
            var ct = GetCtFlankingSequence(protSeq, pepSeq, pos);
            return (nt, ct);
        }

        private static string GetNtFlankingSequence(string protSeq, string pepSeq, int pos)
        {
            // If the protein is shorter than the peptide plus both flanks, the whole flank is
            // marked missing; e.g. protein 12, peptide 10 and flank 2 give 12 - 10 - 4 < 0, hence
            // "**".
            if (protSeq.Length - pepSeq.Length - 2 * flankingSeqLen < 0) return StringUtils.Repeat(missingChar, flankingSeqLen);
            if (pos >= flankingSeqLen)
            {
                return protSeq.Substring(pos - flankingSeqLen, flankingSeqLen);
            }

            // Pads the start; e.g. pos 1 with flank 2 gives one '*' followed by the protein's
            // first residue.
            var ngap = flankingSeqLen - pos;
            return StringUtils.Repeat(missingChar, ngap) + protSeq.Substring(0, pos);
        }

        private static string GetCtFlankingSequence(string protSeq, string pepSeq, int pos)
        {
            if (protSeq.Length - pepSeq.Length - 2 * flankingSeqLen < 0) return StringUtils.Repeat(missingChar, flankingSeqLen);
            if (pos + pepSeq.Length + flankingSeqLen <= protSeq.Length)
            {
                return protSeq.Substring(pos + pepSeq.Length, flankingSeqLen);
            }
            // Pads the end; e.g. protein 30, pos 18, peptide 11 and flank 2 give 31 - 30 = 1, so
            // one residue is followed by one '*'.
            var ngap = pos + pepSeq.Length + flankingSeqLen - protSeq.Length;
            return protSeq.Substring(pos + pepSeq.Length, flankingSeqLen - ngap) + StringUtils.Repeat(missingChar, ngap);
        }

        /// <summary>
        /// For protein group i and label index silInd, gets per-column peptide ids, charges,
        /// intensities and file indices from MaxLfq.GetProteinInfo. It computes one LFQ value per
        /// column through GetLfq20Intensity, using that column's enzyme index when enzymes are
        /// included, and stores the row in result.
        /// </summary>
        internal static void Calc20(int i, IProteinQuantData pqd, HashSet<int>[] rawFileIndices, int silInd,
            IList<string> exps, double[] norm, LabelFreeQuantResult result, int[] fileIndices, int multiplicity,
            QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, LabelFreeQuantInfo info,
            bool hasMultipleIntensities, SequenceRegressionModel predictor, ProteinSet proteinSet,
            bool includeEnzymes, int[] enzymeInds, int enzymeCount)
        {
            var group = pqd.GetProteinGroupAt(i);
            var aaSeq = proteinSet.Get(group.ProteinIds[0]).AaSequence;
            var map = info?.GetMapAt(i);
            var peptideMap = group.GetPeptideMap(pqd);
            var (peptideList, proteinList, intensities, _, pepCounts, _, _, _) = MaxLfq.GetProteinInfo(group,
                pqd, rawFileIndices, silInd,
                exps.Count, norm, peptideMap,
                fileIndices, multiplicity, quantMode,
                useCounterparts, restrictProteinQuantification, map, hasMultipleIntensities);
            var proteinInt = new double[peptideList.Length];
            for (int j = 0; j < proteinInt.Length; j++)
            {
                proteinInt[j] = GetLfq20Intensity(peptideList[j], proteinList[j],
                    intensities[j], pepCounts[j], norm, pqd, predictor, aaSeq, includeEnzymes ? enzymeInds[j] : 0, includeEnzymes ? enzymeCount : 1);
            }

            result.SetProteinGroupRow(proteinInt, i, silInd);
        }

        /// <summary>
        /// Combines the intensities of each (modified peptide, charge) pair across files with
        /// MaxLfq.CalcNormalizedIntensity. It then estimates the protein as log intensity +
        /// predicted ratio + offset for each pair and returns exp of the median; e.g. 9.2 + 4.6 and
        /// 9.0 + 4.9 give a median of 13.85, so about 1.03e6. Returns 0 when no pairs exist.
        /// </summary>
        private static double GetLfq20Intensity(int[] modPepId, int[] charges, double[] intensity, int[] fileInds,
            double[] norm, IProteinQuantData pqd, SequenceRegressionModel predictor, string protSeq, int enzymeInd, int enzymeCount)
        {
            var dict = new Dictionary<Tuple<int, int>, List<int>>();
            for (int i = 0; i < modPepId.Length; i++)
            {
                var key = new Tuple<int, int>(modPepId[i], charges[i]);
                if (!dict.ContainsKey(key)) dict.Add(key, new List<int>());
                dict[key].Add(i);
            }

            var dict2 = new Dictionary<Tuple<int, int>, double>();
            foreach (var entry in dict)
            {
                dict2.Add(entry.Key,
                    MaxLfq.CalcNormalizedIntensity(ArrayUtils.SubArray(intensity, entry.Value),
                        ArrayUtils.SubArray(fileInds, entry.Value), norm, MaxLfq.prefracMaxIntensityConst));
            }

            var l = new List<double>();
            foreach (var entry in dict2)
            {
                var mpId = entry.Key.Item1;
                var charge = entry.Key.Item2;
                var intens = entry.Value;
                var mpep = pqd.GetModifiedPeptideAt(mpId);
                // Sequence and modifications come from the modified peptide's best hit, encoded
                // the same way as in training.
                var psm = mpep.GetBestPeptideHit();
                var mods = psm.TrueModifications;
                var pep = pqd.GetPeptideAt(mpep.PeptideId);
                var seq = pep.Sequence;
                var (s, m, t) = Encode(seq,mods, charge, enzymeInd, enzymeCount, protSeq);
                var predInt = predictor.Predict(s, m, t)[0];
                l.Add(Math.Log(intens) + predInt + offset);
            }

            if (l.Count == 0) return 0.0;
            return Math.Exp(ArrayUtils.Median(l));
        }

        /// <summary>
        /// The FCNN, XGBoost and SVM choices share one model class; the type passed in must match
        /// the one used for training, or Read gets the wrong format.
        /// </summary>
        public static SequenceRegressionModel ReadModel(string path, SequencePredictionType predictionType)
        {
            SequenceRegressionModel model;
            switch (predictionType)
            {
                case SequencePredictionType.RnnCntk:
                    model = new RnnCntkSequenceRegressionModel();
                    break;
                case SequencePredictionType.RnnTensorflow:
                    model = new RnnTensorflowSequenceRegressionModel();
                    break;
                case SequencePredictionType.Fcnn:
                case SequencePredictionType.Xgboost:
                case SequencePredictionType.Svm:
                    model = new SimpleSequenceRegressionModel();
                    break;
                default:
                    throw new Exception("Never get here.");
            }

            model.Read(path);
            return model;
        }
    }

    /// <summary>
    /// Hierarchical cluster node that also records whether its left or right child is
    /// representative; both flags start false.
    /// </summary>
    public class MaxLfqClusterNode : HierarchicalClusterNode
    {
        public bool leftIsRepresentative = false;
        public bool rightIsRepresentative = false;
    }
}
