/*
 * Predicts b and y fragment ion intensities for a peptide with a TensorFlow graph read from the
 * config folder. GetPrediction loads the graph bytes into Model and builds one feature row per
 * bond. Each row holds one-hot encodings of a residue window around the bond, the first and last
 * residue, and the scaled length and terminal distances. It feeds all rows as one batch and maps
 * each output row to a b and a y annotation from FragmentSeries. Configure, run from the
 * constructor, sets the supported analyzers, CID and HCD, charges 2 and 3, maximum length 30 and
 * the residue alphabet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MsLib.Analyzer;
using MsLib.Annot;
using MsLib.Fragment;
using System.IO;
using BaseLibS.Mol;
using BaseLibS.Util;
using TensorFlow;

namespace MsLib.Predict.Intens {

    /// <summary>
    /// WiNNer
    /// </summary>
    public class WiNNerIpm : IntensPredModel {
        /// <summary>
        /// relWindow below gets offsets -11 to -1 and 1 to 12, which together with Sj itself cover
        /// 24 positions.
        /// </summary>
        const int _winSize = 24;

        /// <summary>
        /// Initialize the WiNNerIpm
        /// </summary>
        public  WiNNerIpm() {
            Configure();
        }

        private void Configure()
        {
            _massAnalyzer = GetAllMassAnalyzer();
            _fragMethod = new[] {"CID", "HCD"};
            _charge = new[] { 2, 3 };
            _maxPeptideLength = 30;
            // The first symbol "-" is the padding used for window positions that fall outside the
            // peptide.
            _alphabet = new[] { "-", "A", "R", "N", "D", "C", "Q", "E", "G", "H", "I", "L", "K", "M", "F", "P", "S", "T", "W", "Y", "V" };
            _identityMatrix = FillIdentityMatrix(_alphabet.Length);
        }

        /// <summary>
        /// Collects the names of all MsmsMassAnalyzer.AllMassAnalyzers entries in their listed
        /// order.
        /// </summary>
        private string[] GetAllMassAnalyzer()
        {
            string[] results = new string[MsmsMassAnalyzer.AllMassAnalyzers.Length];
            int i = 0;
            foreach (var massAnalyzer in MsmsMassAnalyzer.AllMassAnalyzers) {
                results[i] = massAnalyzer.Name;
                i++;
            }
            return results;
        }

        private static byte[] GetModel(PredParams param)
        {
            // The model file name is fixed, and the graph bytes are read from the config folder on
            // every GetPrediction call.
            var modelName = "model_NN_24_both_y_b_cid_2_NL2_HU426_BS100_DR0.19_LR0.0001_NE30.h5.pb";
            var configPath = FileUtils.GetConfigPath();
            var model = File.ReadAllBytes(Path.Combine(configPath, modelName));

            return model;
        }

        /// <summary>
        /// Gets the prediction
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public override Dictionary<PeakAnnotation, double> GetPrediction(PredParams param)
        {
            // Model must be set before CallModel, which imports these bytes into a new graph.
            Model = GetModel(param);
            List<float[]> modelInput = GetModelInput(param);
            TFTensor modelOutput = CallModel(modelInput);
            return ConvertModelOutput(modelOutput, param);
        }

        private Dictionary<PeakAnnotation, double> ConvertModelOutput(TFTensor modelOutput, PredParams param)
        {
            // The output has one row per bond, in the order of the input rows; column 1 is read as
            // the b-ion and column 0 as the y-ion intensity.
            var modelOut = (float[,])modelOutput.GetValue();
            var predictedIntens = new Dictionary<PeakAnnotation, double>();

            int lengthSeries = modelOut.GetLength(0);

            FragmentSeries.CreateAnnot();

            for (int i = 0; i < lengthSeries; i++) {
                // Only CID and HCD add entries; any other fragmentation type returns an empty
                // dictionary.
                if (param.FragType == FragmentationType.cid || param.FragType == FragmentationType.hcd) { 
                    predictedIntens.Add(FragmentSeries.bSeriesAnnot[i], modelOut[i,1]);
                    // y ions are counted from the C-terminus, so the row index is mirrored. For 9
                    // rows (a 10-residue peptide), y annotation 0 takes row 8 while b annotation 0
                    // takes row 0.
                    predictedIntens.Add(FragmentSeries.ySeriesAnnot[i], modelOut[(lengthSeries-(i+1)),0]);
                }
            }
            
            return predictedIntens;
        }


        private float[] ConvertDouble(double[] value)
        {
            // Narrows each value to single precision for the float model input.
            return Array.ConvertAll(value, new Converter<double, float>(element => Convert.ToSingle(element)));
        }

        private List<float[]> GetModelInput(PredParams param)
        {
            // This dictionary is reused across bonds; every key is overwritten with the values for
            // the current position before the row is assembled.
            Dictionary<string, float[]> features = new Dictionary<string, float[]>();
            List<float[]> inputList = new List<float[]>();
            List<int> relWindow = new List<int>();
            // For _winSize 24 this adds ±1 to ±11; +12 is added after the loop, and the sort puts
            // offsets in ascending order, -11 to 12, which fixes the concatenation order later.
            for (var i = 1; i < _winSize/2; i++) {
                relWindow.Add(i * -1);
                relWindow.Add(i);
            }

            relWindow.Add(_winSize / 2);
            relWindow.Sort();

            // One row per bond between residue j and j+1, so a peptide of length n gives n-1 rows
            // and a single residue gives none.
            for (int j = 0; j < param.Peptide.Sequence.Length - 1; j++) {
                float[] sjAll = new float[0];
                float[] sjPlusWinAll = new float[0];

                // Sj
                if (!features.ContainsKey("Sj")) {
                    features.Add("Sj", ConvertDouble(OneHotEncoding(param.Peptide.Sequence[j].ToString(), _alphabet)));
                }
                else {
                    features["Sj"] = ConvertDouble(OneHotEncoding(param.Peptide.Sequence[j].ToString(), _alphabet));
                }

                // S1
                if (!features.ContainsKey("S1")) {
                    features.Add("S1", ConvertDouble(OneHotEncoding(param.Peptide.Sequence[0].ToString(), _alphabet)));
                }
                else {
                    features["S1"] = ConvertDouble(OneHotEncoding(param.Peptide.Sequence[0].ToString(), _alphabet));
                }

                // SN
                if (!features.ContainsKey("SN")) {
                    features.Add("SN",
                        ConvertDouble(OneHotEncoding(param.Peptide.Sequence[param.Peptide.Sequence.Length - 1].ToString(),
                            _alphabet)));
                }
                else {
                    features["SN"] = ConvertDouble(OneHotEncoding(param.Peptide.Sequence[param.Peptide.Sequence.Length - 1].ToString(),
                        _alphabet));
                }

                // Offsets before the first or after the last residue are encoded as the padding
                // symbol, e.g. at j = 0 every negative offset is padding.
                foreach (int windowItem in relWindow)
                    if (j + windowItem < 0 || !(j + windowItem < param.Peptide.Sequence.Length)) {
                        if (windowItem > 0) {
                            if (!features.ContainsKey("Sj+" + windowItem)) {
                                features.Add("Sj+" + windowItem, ConvertDouble(OneHotEncoding("-", _alphabet)));
                            }
                            else {
                                features["Sj+" + windowItem] = ConvertDouble(OneHotEncoding("-", _alphabet));
                            }
                        }
                        
                        if (windowItem < 0) {
                            if (!features.ContainsKey("Sj" + windowItem)) {
                                features.Add("Sj" + windowItem, ConvertDouble(OneHotEncoding("-", _alphabet)));
                            }
                            else {
                                features["Sj" + windowItem] = ConvertDouble(OneHotEncoding("-", _alphabet));
                            }
                        }

                    }
                    else {
                        if (windowItem > 0) {
                            if (!features.ContainsKey("Sj+" + windowItem)) {
                                features.Add("Sj+" + windowItem,
                                    ConvertDouble(OneHotEncoding(param.Peptide.Sequence[j + windowItem].ToString(), _alphabet)));
                            }
                            else {
                                features["Sj+" + windowItem] = ConvertDouble(OneHotEncoding(param.Peptide.Sequence[j + windowItem].ToString(), _alphabet));
                            }
                        }


                        if (windowItem < 0) {
                            if (!features.ContainsKey("Sj" + windowItem)) {
                                features.Add("Sj" + windowItem,
                                    ConvertDouble(OneHotEncoding(param.Peptide.Sequence[j + windowItem].ToString(), _alphabet)));
                            }
                            else {
                                features["Sj" + windowItem] = ConvertDouble(OneHotEncoding(param.Peptide.Sequence[j + windowItem].ToString(), _alphabet));
                            }
                        }

                    }

                #region relPos

                // Length
                if (!features.ContainsKey("Length")) {
                    // Dist-N counts residues up to and including j and Dist-C the rest, e.g.
                    // length 10 at j = 2 gives Length 10/31, Dist-N 3/30 and Dist-C 7/30.
                    features.Add("Length", new[] {param.Peptide.Sequence.Length / 31f});
                }
                else {
                    features["Length"] = new[] {param.Peptide.Sequence.Length / 31f};
                }

                // Dist-N
                if (!features.ContainsKey("Dist-N")) {
                    features.Add("Dist-N", new[] {(j + 1) / 30f});
                }
                else {
                    features["Dist-N"] = new[] {(j + 1) / 30f};
                }

                // Dist-C
                if (!features.ContainsKey("Dist-C")) {
                    features.Add("Dist-C", new[] {(param.Peptide.Sequence.Length - j - 1) / 30f});
                }
                else {
                    features["Dist-C"] = new[] {(param.Peptide.Sequence.Length - j - 1) / 30f};
                }

                #endregion

                // The model reads features by position, so this order defines the input layout:
                // left window -11 to -1, Sj, right window 1 to 12, then S1, SN, Length, Dist-N and
                // Dist-C.
                foreach (int windowItem in relWindow)
                {

                       if (windowItem < 0)
                        {
                            sjAll = sjAll.Concat(features["Sj" + windowItem]).ToArray();
                        }
                        if (windowItem > 0)
                        {
                            sjPlusWinAll = sjPlusWinAll.Concat(features["Sj+" + windowItem]).ToArray();
                        }
                }

                var fixPositionFeatures = sjAll.Concat(features["Sj"]).Concat(sjPlusWinAll).Concat(features["S1"])
                    .Concat(features["SN"]).Concat(features["Length"]).Concat(features["Dist-N"])
                    .Concat(features["Dist-C"]).ToArray();

                inputList.Add(fixPositionFeatures);
            }

            return (inputList);
        }

        /// <summary>
        /// A new graph and session are built from Model on each call. The input node
        /// "dense_1_input" takes all rows as one batch, and the first output of "output_node0" is
        /// returned.
        /// </summary>
        private TFTensor CallModel(List<float[]> modelInput)
        {
            using (var graph = new TFGraph()) {
                graph.Import(Model);
                using (var session = new TFSession(graph)) {
                    var runner = session.GetRunner();

                    // The model inputs
                    var modelInputName = graph["dense_1_input"][0];
                    // The rows go in as an array of float arrays, one per bond.
                    runner.AddInput(modelInputName, (Array) modelInput.ToArray());

                    // The model output
                    runner.Fetch("output_node0", 0);
                    var output = runner.Run();

                    var modelOutput = output[0];

                    return (modelOutput);
                }
            }
        }
    }

}
