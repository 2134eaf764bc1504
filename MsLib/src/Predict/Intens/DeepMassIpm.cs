/*
 * Predicts fragment-ion intensities for a peptide by running a TensorFlow graph loaded from the
 * config folder. GetPrediction builds two inputs, each with a leading batch dimension of 1. One is
 * the peptide sequence as one row per residue; the other is a six-value context column of charge,
 * length, analyzer and fragmentation. CallModel feeds both inputs to the session, and
 * ConvertModelOutput maps each output position onto b- and y-series annotations. Configure must
 * run first, so the constructor calls it; it sets the session, the lookup arrays and the fragment
 * counts.
 */
using System;
using BaseLibS.Num;
using BaseLibS.Util;
using MsLib.Analyzer;
using MsLib.Annot;
using MsLib.Fragment;
using MsLib.Predict;
using MsLib.Predict.Intens;
using System.Collections.Generic;
using System.Linq;
using TensorFlow;
using System.IO;

namespace MsLib.Predict.Intens
{
    public class DeepMassIpm : IntensPredModel
    {
        private double[,] _featureVector;
        private TFGraph _graph;
        private TFSession _session;
        private bool _neutralLosses;

        /// <summary>
        /// neutralLosses picks the six-channel graph (b and y, each plain, minus water and minus
        /// ammonia) or the two-channel graph (plain b and y only); ConvertModelOutput reads the
        /// output by the same flag.
        /// </summary>
        public DeepMassIpm(bool neutralLosses = true)
        {
            _neutralLosses = neutralLosses;
            Configure();
        }

        private void Configure()
        {
            string modelFile;

            if (_neutralLosses)
            {
                modelFile = "model_6d.ckpt-140000.pb";
            }
            else
            {
                modelFile = "model_2d.ckpt-140000.pb";
            }
            //load model definition
            Model = File.ReadAllBytes(Path.Combine(FileUtils.GetConfigPath(), modelFile));
            //get model to local variables
            _graph = new TFGraph();
            _graph.Import(Model);
            _session = new TFSession(_graph);
            _massAnalyzer = new[] { MsmsMassAnalyzer.itms.Name, MsmsMassAnalyzer.ftms.Name };
            _fragMethod = new[] { "HCD", "CID" };
            _charge = new[] { 0, 1, 2, 3, 4, 5, 6, 7 };
            _maxPeptideLength = 30;
            _alphabet = new[]{"A",
                        "C",
                        "D",
                        "E",
                        "F",
                        "G",
                        "H",
                        "I",
                        "K",
                        "L",
                        "M",
                        "M(ox)",
                        "N",
                        "P",
                        "Q",
                        "R",
                        "S",
                        "T",
                        "V",
                        "W",
                        "Y"};
            // Built after _alphabet so it has one row per alphabet entry (21 here);
            // OneHotEncodingSequence copies the row whose index matches a residue's position in
            // _alphabet.
            _identityMatrix = FillIdentityMatrix(_alphabet.Length);

        }


        /// <summary>
        /// The placeholder and node names must match those in the loaded graph file; only the first
        /// fetched tensor is returned.
        /// </summary>
        private TFTensor CallModel(double[,,] modelInput, double[,,] modelContext)
        {
            var runner = _session.GetRunner();
            runner.AddInput(_graph["inputs_placeholder"][0], modelInput);
            runner.AddInput(_graph["context_placeholder"][0], modelContext);
            runner.Fetch(_graph["network/output_node_FC_final"][0]);
            var output = runner.Run();
            return output[0];
        }
        public override Dictionary<PeakAnnotation, double> GetPrediction(PredParams param)
        {
            var modelInput = GetModelInput(param);
            var modelContext = GetModelContext(param);
            var modelOutput = CallModel(modelInput, modelContext);
            return ConvertModelOutput(modelOutput, param);
        }

        /// <summary>
        /// Position i holds b(i+1) directly, while y(i+1) is read from the mirrored position, e.g.
        /// with 10 positions y1 comes from position 9. Fragmentation types other than CID and HCD
        /// add nothing, giving an empty dictionary.
        /// </summary>
        private Dictionary<PeakAnnotation, double> ConvertModelOutput(TFTensor modelOutput, PredParams param)
        {
            var output = (double[,,])modelOutput.GetValue();
            var result = new Dictionary<PeakAnnotation, double>();
            var length = output.GetLength(1);
            // The FragmentSeries annotation arrays must exist before they are indexed below.
            FragmentSeries.CreateAnnot();
            for (int i = 0; i < length; i++)
            {if (param.FragType == FragmentationType.cid || param.FragType == FragmentationType.hcd)
                {
                    if (_neutralLosses)
                    {
                        result.Add(FragmentSeries.bSeriesAnnot[i], output[0, i, 0]);
                        result.Add(FragmentSeries.bSeriesWater[i], output[0, i, 1]);
                        result.Add(FragmentSeries.bSeriesAmmonia[i], output[0, i, 2]);
                        result.Add(FragmentSeries.ySeriesAnnot[i], output[0, length - (i + 1), 3]);
                        result.Add(FragmentSeries.ySeriesWater[i], output[0, length - (i + 1), 4]);
                        result.Add(FragmentSeries.ySeriesAmmonia[i], output[0, length - (i + 1), 5]);
                    }
                    else
                    {
                        // In the two-channel output column 1 holds b and column 0 holds y, the
                        // reverse of the six-channel order.
                        result.Add(FragmentSeries.bSeriesAnnot[i], output[0, i, 1]);
                        result.Add(FragmentSeries.ySeriesAnnot[i], output[0, length - (i + 1), 0]);
                    }

                }
            }
            return result;
        }

        /// <summary>
        /// An [L, 21] one-hot matrix for a peptide of length L becomes [1, L, 21].
        /// </summary>
        private double[,,] GetModelInput(PredParams param)
        {
            var temp = OneHotEncodingSequence(param);
            return ExpandDimensions(temp);
        }

        /// <summary>
        /// The [6, 1] metadata column becomes [1, 6, 1].
        /// </summary>
        private double[,,] GetModelContext(PredParams param)
        {
            var temp = GetMetaData(param);
            return ExpandDimensions(temp);
        }

        public double[,] GetMetaData(PredParams param)
        {
            // Rows: 0 charge, 1 length, then analyzer and fragmentation one-hot values interleaved
            // in the order the graph expects.
            var result = new double[6, 1];
            var massAnalyzerOneHot = OneHotEncoding(param.MassAnalyzer.ToString(), _massAnalyzer);
            var fragTypeOneHot = OneHotEncoding(param.FragType.ToString(), _fragMethod);
            // Divided by the largest allowed charge, 7; e.g. charge 2 gives 2/7 ≈ 0.286, and a
            // 12-residue peptide in the next row gives 12/30 = 0.4.
            result[0, 0] = PositionNormalize(param.Charge, _charge.Max());
            result[1, 0] = PositionNormalize(param.Peptide.Sequence.Length, _maxPeptideLength);
            // Index 1 of the analyzer encoding is ftms and index 0 is itms; index 0 of the
            // fragmentation encoding is HCD and index 1 is CID, in the order set in Configure.
            result[2, 0] = massAnalyzerOneHot[1];
            result[3, 0] = fragTypeOneHot[0];
            result[4, 0] = massAnalyzerOneHot[0];
            result[5, 0] = fragTypeOneHot[1];
            return result;
        }

        public double PositionNormalize(double value, double maxValue)
        {
            return value / maxValue;
        }

        public double[,] OneHotEncodingSequence(PredParams param)
        {
            var sequenceLength = param.Peptide.Sequence.Length;
            var featureSize = _identityMatrix.GetLength(1);
            var result = new double[sequenceLength, featureSize];
            for (int i = 0; i < sequenceLength; i++)
            {
                for (int j = 0; j < featureSize; j++)
                {
                    // Each residue character is looked up as a one-character string in _alphabet,
                    // and that row of _identityMatrix becomes the residue's row.
                    result[i, j] = _identityMatrix[Array.IndexOf(_alphabet, param.Peptide.Sequence[i].ToString()), j];
                }
            }
            return result;
        }

        /// <summary>
        /// Copies the 2-D array into a new array whose first dimension has size 1, the batch
        /// dimension the graph inputs expect.
        /// </summary>
        private double[,,] ExpandDimensions(double[,] input2D, int axis = 0)
        {
            var width = input2D.GetLength(0);
            var height = input2D.GetLength(1);
            var result = new double[1, width, height];
            for (int i = 0; i < width; i++)
            {
                for (int j = 0; j < height; j++)
                {
                    result[0, i, j] = input2D[i, j];
                }
            }
            return result;
        }
    }
}
