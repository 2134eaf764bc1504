/*
 * Trains and applies a CNTK regression network that maps a modified amino-acid sequence, plus
 * optional metadata inputs, to one scalar value. The public constructor assigns each (residue,
 * modification) pair a fixed index, builds a sparse sequence input and dense metadata inputs, and
 * obtains the network from ModelParameters. Train encodes targets with the output min and max,
 * min-max scales scalar metadata, splits off a validation set, runs momentum SGD with
 * learning-rate halving and early stopping, then fits a linear correction on validation outputs.
 * Predict applies that correction before decoding, and Write and Read store all of it as a
 * gzip-compressed binary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.IO.Compression;
using CNTK;
using DeepLearningCNTK.Losses;

namespace DeepLearningCNTK.Models.SequenceRegression
{
    public class Model
    {
        /// <summary>
        /// Holds the min and max used to encode training targets and decode predictions.
        /// </summary>
        private readonly MetaDataInfo _outputInfo;
        private readonly MetaDataInfo[] _metaDataInfo;
        /// <summary>
        /// Maps each (residue, modification) pair to its one-hot column in the sparse sequence
        /// input; Read restores the same map so encodings stay aligned with the trained weights.
        /// </summary>
        private readonly Dictionary<Tuple<char, ushort>, int> _modAminoAcid2Index;

        private readonly Variable _sequenceInputVar;
        private readonly Variable[] _metaDataInputVars;
        private readonly Variable _outputVar;
        private readonly DeviceDescriptor _device;
        private readonly Function _outputFunction;
        /// <summary>
        /// Intercept A and slope B of the correction applied to raw network output before decoding;
        /// 0 and 1 leave the output unchanged until Train fits them.
        /// </summary>
        private double _linearRegressionA = 0.0;
        private double _linearRegressionB = 1.0;

        private const string SequenceInputName = "sequences";
        private const string MetaDataInputName = "meta";
        private const string OutputName = "y";
        private const int OutputDim = 1;
        /// <summary>
        /// Smallest gain in validation R² that counts as improvement when deciding on an early
        /// stop.
        /// </summary>
        private const double Diff = 0.0005;

        /// <summary>
        /// Used by Read: the sequence input is taken as the loaded function's first argument and
        /// every later argument as a metadata input, in order, so the saved graph must keep that
        /// argument order.
        /// </summary>
        private Model(MetaDataInfo outputInfo, MetaDataInfo[] metaDataInfo, Dictionary<Tuple<char, ushort>, int> modAminoAcid2Index, DeviceDescriptor device, Function outputFunction, double linearRegressionA, double linearRegressionB)
        {
            _outputInfo = outputInfo;
            _metaDataInfo = metaDataInfo;
            _modAminoAcid2Index = modAminoAcid2Index;
            _sequenceInputVar = outputFunction.Arguments[0];
            if (outputFunction.Arguments.Count == 1)
            {
                _metaDataInputVars = null;
            }
            else
            {
                _metaDataInputVars = new Variable[outputFunction.Arguments.Count - 1];
                for (var r = 0; r < _metaDataInputVars.Length; r++)
                {
                    _metaDataInputVars[r] = outputFunction.Arguments[r + 1];
                }
            }
            // The target variable is not stored in the file, so it is recreated with the same name
            // and shape.
            _outputVar = Variable.InputVariable(new[] { OutputDim }, DataType.Double, OutputName, new List<Axis> { Axis.DefaultBatchAxis() }, false);
            _device = device;
            _outputFunction = outputFunction;
            _linearRegressionA = linearRegressionA;
            _linearRegressionB = linearRegressionB;
        }

        /// <summary>
        /// Sorting the keys by residue, then modification, before numbering makes the index
        /// assignment depend only on the set's contents, not on its enumeration order.
        /// </summary>
        private static Dictionary<Tuple<char, ushort>, int> ModelHelper(HashSet<Tuple<char, ushort>> uniqueModAminoAcids)
        {
            var modAminoAcid2Index = new Dictionary<Tuple<char, ushort>, int>();
            var keys = uniqueModAminoAcids.ToArray();
            Array.Sort(keys);
            for (var i = 0; i < keys.Length; i++)
                modAminoAcid2Index.Add(keys[i], i);
            return modAminoAcid2Index;
        }

        public Model(double minOutputValue, double maxOutputValue, MetaDataInfo[] metaDataInfo, HashSet<Tuple<char, ushort>> uniqueModAminoAcids, ModelParameters modelParameters)
        {
            _outputInfo = new MetaDataInfo(minOutputValue, maxOutputValue, OutputDim);
            _metaDataInfo = metaDataInfo;
            _modAminoAcid2Index = ModelHelper(uniqueModAminoAcids);

            // Sparse input whose width is the number of distinct pairs, with a dynamic sequence
            // axis so sequences of any length can be fed.
            _sequenceInputVar = Variable.InputVariable(new[] { uniqueModAminoAcids.Count }, DataType.Double, SequenceInputName, new List<Axis> { Axis.DefaultDynamicAxis(), Axis.DefaultBatchAxis() }, true);
            if (metaDataInfo == null || metaDataInfo.Length == 0)
            {
                _metaDataInputVars = null;
            }
            else
            {
                _metaDataInputVars = new Variable[metaDataInfo.Length];
                for (var i = 0; i < _metaDataInputVars.Length; i++)
                {
                    // One dense input per metadata entry, all sharing the name "meta"; they are
                    // told apart by position in the argument list.
                    _metaDataInputVars[i] = Variable.InputVariable(new[] { metaDataInfo[i].Dimension }, DataType.Double, MetaDataInputName, new List<Axis> { Axis.DefaultBatchAxis() }, false);
                }
            }
            _outputVar = Variable.InputVariable(new[] { OutputDim }, DataType.Double, OutputName, new List<Axis> { Axis.DefaultBatchAxis() }, false);
            // Models built here run on the CPU; a model read from a file uses the device stored
            // with it.
            _device = DeviceDescriptor.CPUDevice;
            _outputFunction = ModelParameters.GetFunction(modelParameters, _device, _sequenceInputVar, _metaDataInputVars);
        }

        public Model(double minOutputValue, double maxOutputValue, HashSet<Tuple<char, ushort>> uniqueModAminoAcids, ModelParameters modelParameters)
            : this(minOutputValue, maxOutputValue, new MetaDataInfo[0], uniqueModAminoAcids, modelParameters)
        {
        }

        /// <summary>
        /// Gathers length elements whose source positions are read from indexes starting at
        /// sourceIndex, so two calls over adjacent ranges of the same index list give disjoint
        /// subsets.
        /// </summary>
        private static T[] Split<T>(T[] source, int sourceIndex, int length, int[] indexes)
        {
            var res = new T[length];
            for (var i = 0; i < length; i++)
            {
                var ind = indexes[sourceIndex + i];
                res[i] = source[ind];
            }
            return res;
        }

        private static void Split(int[][] encodeSequenceData, double[] outputData, double[][][] metaData, double validPercent, Random rnd, out int[][] encodeSequenceDataValid, out double[] outputDataValid, out double[][][] metaDataValid,
           out int[][] encodeSequenceDataTrain, out double[] outputDataTrain, out double[][][] metaDataTrain)
        {
            // The size is truncated: 105 samples at 0.1 give 10 for validation and 95 for
            // training.
            var validSize = (int)(encodeSequenceData.Length * validPercent);
            var trainSize = encodeSequenceData.Length - validSize;

            var indexes = Utils.Range(encodeSequenceData.Length);
            // Without rnd no shuffle is applied, so the split follows the index list as built.
            if (rnd != null)
                Utils.Shuffle(indexes, rnd);

            encodeSequenceDataValid = Split(encodeSequenceData, 0, validSize, indexes);
            encodeSequenceDataTrain = Split(encodeSequenceData, validSize, trainSize, indexes);

            outputDataValid = Split(outputData, 0, validSize, indexes);
            outputDataTrain = Split(outputData, validSize, trainSize, indexes);

            metaDataValid = metaData == null ? null : Split(metaData, 0, validSize, indexes);
            metaDataTrain = metaData == null ? null : Split(metaData, validSize, trainSize, indexes);
        }

        /// <summary>
        /// Scalar features are min-max scaled with the matching MetaDataInfo, e.g. 25 with min 10
        /// and max 30 becomes 0.75; vector features are copied unchanged. metaData[i][j] must line
        /// up with metaDataInfo[j].
        /// </summary>
        private static double[][][] EncodeMetaData(double[][][] metaData, MetaDataInfo[] metaDataInfo)
        {
            var metaDataEncode = new double[metaData.Length][][];
            for (var i = 0; i < metaData.Length; i++)
            {
                metaDataEncode[i] = new double[metaData[i].Length][];
                for (var j = 0; j < metaData[i].Length; j++)
                {
                    if (metaData[i][j].Length == 1)
                    {
                        metaDataEncode[i][j] = new[] { (metaData[i][j][0] - metaDataInfo[j].MinValue) / (metaDataInfo[j].MaxValue - metaDataInfo[j].MinValue) };
                    }
                    else
                    {
                        metaDataEncode[i][j] = new double[metaData[i][j].Length];
                        Array.Copy(metaData[i][j], metaDataEncode[i][j], metaData[i][j].Length);
                    }
                }
            }
            return metaDataEncode;
        }

        public void Train(string[] sequenceData, double[] outputData, double[][][] metaData = null, ushort[][] modificationData = null,
            Action<string> reportAction = null,
            double validPercent = 0.1,
            double learningRate = 0.5, int minibatchSize = 16, int minNumEpochs = 10, int maxNumEpochs = 50,
            int nthreads = 1, Random rnd = null)
        {
            // Metadata passed to a model built without metadata inputs is ignored.
            if (_metaDataInputVars == null)
                metaData = null;
            nthreads = Math.Max(1, nthreads);
            CNTKLib.SetMaxNumCPUThreads((uint) nthreads);
            maxNumEpochs = Math.Max(1, maxNumEpochs);
            minNumEpochs = Math.Min(Math.Max(1, minNumEpochs), maxNumEpochs);
            // Clamping to [0, 1] and then to at most 1 − p caps the validation share at one half,
            // so 0.8 becomes 0.2.
            validPercent = Math.Max(0.0, Math.Min(1.0, validPercent));
            validPercent = Math.Min(validPercent, 1.0 - validPercent);
            // The learning rate is held within [0.01, 0.5].
            learningRate = Math.Max(0.01, Math.Min(0.5, learningRate));

            var encodeSequenceData = modificationData == null ? DeepLearningCNTK.Utils.EncodeSequence(sequenceData, _modAminoAcid2Index) : DeepLearningCNTK.Utils.EncodeSequence(sequenceData, modificationData, _modAminoAcid2Index);

            Split(encodeSequenceData, outputData, metaData, validPercent, rnd, out var encodeSequenceDataValid, out var outputDataValid, out var metaDataValid, out var encodeSequenceDataTrain, out var outputDataTrain, out var metaDataTrain);

            // Only the targets fed to the trainer are encoded; the original arrays stay for the
            // metrics, which compare against decoded predictions.
            var outputDataTrainEncode = DeepLearningCNTK.Utils.Encode(outputDataTrain, _outputInfo.MinValue, _outputInfo.MaxValue);
            var outputDataValidEncode = DeepLearningCNTK.Utils.Encode(outputDataValid, _outputInfo.MinValue, _outputInfo.MaxValue);
            var metaDataTrainEncode = _metaDataInputVars == null ? null : EncodeMetaData(metaDataTrain, _metaDataInfo);
            var metaDataValidEncode = _metaDataInputVars == null ? null : EncodeMetaData(metaDataValid, _metaDataInfo);

            var outputValues = new double[outputDataTrain.Length];
            var outputValuesValid = new double[outputDataValid.Length];

            var curLearningRate = learningRate;
            var numNoEarlyStop = 0;

            reportAction?.Invoke(
                $"#Training\tInput {sequenceData.Length} = {encodeSequenceDataTrain.Length}(Train) + {encodeSequenceDataValid.Length}(Valid)");

            // Momentum SGD with per-sample gradient clipping at 5; its rate is replaced after each
            // epoch through SetLearningRateSchedule.
            using (var learner = Learner.MomentumSGDLearner(_outputFunction.Parameters(), new TrainingParameterScheduleDouble(curLearningRate), CNTKLib.MomentumAsTimeConstantSchedule(256),
                true, new AdditionalLearningOptions() { gradientClippingWithTruncation = true, gradientClippingThresholdPerSample = 5.0 }))
            using (var trainer = Trainer.CreateTrainer(_outputFunction, CNTKLib.SquaredError(_outputFunction, _outputVar), null, new List<Learner> { learner }))
            {
                var epoch = 0;
                var miniBatch = 0;
                var prevValidRsquared = 0.0;
                var curLossAverage = 0.0;

                reportAction?.Invoke("#Epoch\tLearning Rate\tSquared Error Loss\tRSquared (Train/Valid)\tMeanAbsError (Train/Valid)\tMedianAbsError (Train/Valid)");

                // The enumerable yields minibatches over up to maxNumEpochs epochs, with a flag on
                // the last batch of each epoch that drives the per-epoch evaluation.
                foreach (var (data, endOfEpoch) in new DataEnumerable(encodeSequenceDataTrain, outputDataTrainEncode, metaDataTrainEncode, _sequenceInputVar, _outputVar, _metaDataInputVars, maxNumEpochs, minibatchSize, _device, true))
                {
                    trainer.TrainMinibatch(data, endOfEpoch, _device);

                    miniBatch++;

                    // Summed per minibatch and divided by the batch count at epoch end to report
                    // the epoch's mean loss.
                    curLossAverage += trainer.PreviousMinibatchLossAverage();

                    if (endOfEpoch)
                    {
                        epoch++;
                        // Both sets are re-predicted with decoding so the metrics are in original
                        // units; on a fresh model the correction is still 0 and 1.
                        Predict(encodeSequenceDataValid, metaDataValidEncode, outputValuesValid, minibatchSize, true);
                        Predict(encodeSequenceDataTrain, metaDataTrainEncode, outputValues, minibatchSize, true);

                        var rSqrTrain = Math.Round(DeepLearningCNTK.Losses.Utils.RSquared(outputDataTrain, outputValues), 4);
                        var rSqrValid = Math.Round(DeepLearningCNTK.Losses.Utils.RSquared(outputDataValid, outputValuesValid), 4);
                        var meanAbsoluteErrorTrain = Math.Round(DeepLearningCNTK.Losses.Utils.MeanAbsoluteError(outputDataTrain, outputValues), 4);
                        var meanAbsoluteErrorValid = Math.Round(DeepLearningCNTK.Losses.Utils.MeanAbsoluteError(outputDataValid, outputValuesValid), 4);
                        var medianAbsoluteErrorTrain = Math.Round(DeepLearningCNTK.Losses.Utils.MedianAbsoluteError(outputDataTrain, outputValues), 4);
                        var medianAbsoluteErrorValid = Math.Round(DeepLearningCNTK.Losses.Utils.MedianAbsoluteError(outputDataValid, outputValuesValid), 4);

                        reportAction?.Invoke($"{epoch}\t{Math.Round(curLearningRate, 4)}\t" +
                                             $"{Math.Round(curLossAverage / miniBatch, 4)}\t{rSqrTrain}/{rSqrValid}\t" +
                                             $"{meanAbsoluteErrorTrain}/{meanAbsoluteErrorValid}\t{medianAbsoluteErrorTrain}/{medianAbsoluteErrorValid}");

                        // Once past minNumEpochs, a validation R² gain below Diff (e.g. 0.8000 to
                        // 0.8003) counts as a stall: the stall count rises, and the rate becomes
                        // learningRate / 2^stalls, so 0.5 drops to 0.25 after one stall and 0.125
                        // after two. The count never resets, and the fifth stall ends training.
                        if (epoch >= minNumEpochs)
                        {
                            if (IsEarlyStop(prevValidRsquared, rSqrValid, Diff))
                            {
                                numNoEarlyStop++;
                                // Skips the stall check at the next epoch, so the lowered rate
                                // runs one epoch before it is judged.
                                minNumEpochs = epoch + 2;
                                if (numNoEarlyStop >= 5)
                                {
                                    reportAction?.Invoke("#Early stop");
                                    break;
                                }
                            }
                            curLearningRate = learningRate / Math.Pow(2, numNoEarlyStop);
                        }

                        // Applied every epoch, including ones that skip the check, which keep the
                        // last rate.
                        learner.SetLearningRateSchedule(new TrainingParameterScheduleDouble(curLearningRate));
                        // The baseline is always the previous epoch's R², not the best seen so
                        // far.
                        prevValidRsquared = rSqrValid;
                        miniBatch = 0;
                        curLossAverage = 0.0;
                    }
                }
            }

            // Raw, undecoded validation outputs feed a one-variable linear regression against the
            // encoded targets; its intercept becomes A and its slope B, so later predictions
            // compute Decode(B·raw + A).
            Predict(encodeSequenceDataValid, metaDataValidEncode, outputValuesValid, minibatchSize, false);
            // The regression helper takes a matrix with one column per feature, here a single
            // column.
            var x = new double[outputValuesValid.Length, 1];
            double[] w;
            double b;
            for (var i = 0; i < outputValuesValid.Length; i++)
            {
                x[i, 0] = outputValuesValid[i];
            }
            DeepLearningCNTK.Utils.LinearRegressionTrain(x, outputDataValidEncode, out w, out b);
            _linearRegressionA = b;
            _linearRegressionB = w[0];
            // Re-predicts with decoding so the reported validation errors include the fitted
            // correction.
            Predict(encodeSequenceDataValid, metaDataValidEncode, outputValuesValid, minibatchSize);

            reportAction?.Invoke($"#Linear Regression\t" +
                                 $"B = {_linearRegressionB}\tA = {_linearRegressionA}\t" +
                                 $"MeanAbsoluteError (Valid) = {Math.Round(DeepLearningCNTK.Losses.Utils.MeanAbsoluteError(outputDataValid, outputValuesValid), 4)}\t" +
                                 $"MedianAbsoluteError (Valid) = {Math.Round(DeepLearningCNTK.Losses.Utils.MedianAbsoluteError(outputDataValid, outputValuesValid), 4)}");
        }

        /// <summary>
        /// True unless the current R² is at least diff above the previous one.
        /// </summary>
        private static bool IsEarlyStop(double prevValidRSquared, double curValidRSquared, double diff)
        {
            return prevValidRSquared + diff > curValidRSquared;
        }

        /// <summary>
        /// Writes one output per sample into outputData in the order the enumerable yields them,
        /// advancing ind across minibatches, so outputData must be as long as the input; decode
        /// false returns raw network values without the correction.
        /// </summary>
        private void Predict(int[][] encodedSequences, double[][][] encodedMetaData, double[] outputData, int minibatchSize = 30, bool decode = true)
        {
            var ind = 0;
            // No label variable is passed and a single epoch is requested, since only forward
            // evaluation is needed.
            foreach (var (data, _) in new DataEnumerable(encodedSequences, null, encodedMetaData, _sequenceInputVar, null, _metaDataInputVars, 1, minibatchSize, _device, true))
            {
                var outputDataMap = new Dictionary<Variable, Value>() { { _outputFunction.Output, null } };
                _outputFunction.Evaluate(data, outputDataMap, true, _device);
                var output = outputDataMap[_outputFunction.Output].GetDenseData<double>(_outputFunction.Output);
                for (var i = 0; i < output.Count; i++)
                {
                    outputData[ind++] = decode ? DeepLearningCNTK.Utils.Decode(_linearRegressionB * output[i][0] + _linearRegressionA, _outputInfo.MinValue, _outputInfo.MaxValue) : output[i][0];
                }
            }
        }

        /// <summary>
        /// Scores one sequence as a batch holding a single sequence; the i-th metaData array feeds
        /// the i-th metadata input as given, with no min-max scaling step here, and metadata is
        /// skipped unless both the model and the caller have it.
        /// </summary>
        public double Predict(string sequence, double[][] metaData = null, ushort[] modification = null, int nthreads = 1)
        {
            CNTKLib.SetMaxNumCPUThreads((uint)nthreads);
            var encodeSequence = modification == null ? DeepLearningCNTK.Utils.EncodeSequence(sequence, _modAminoAcid2Index) : DeepLearningCNTK.Utils.EncodeSequence(sequence, modification, _modAminoAcid2Index);
            // Builds a one-hot sequence value from the index list, the flag marking it as the
            // start of a sequence.
            var inputDataMap = new Dictionary<Variable, Value>() { { _sequenceInputVar, Value.CreateBatchOfSequences<double>(_sequenceInputVar.Shape[0], new List<IEnumerable<int>> { encodeSequence }, new List<bool>(){true}, _device) } };
            if (_metaDataInputVars != null && metaData != null)
            {
                for (var i = 0; i < _metaDataInputVars.Length; i++)
                {
                    inputDataMap.Add(_metaDataInputVars[i], Value.CreateBatch(_metaDataInputVars[i].Shape, metaData[i], _device, true));
                }
            }
            var outputDataMap = new Dictionary<Variable, Value>() { { _outputFunction.Output, null } };
            _outputFunction.Evaluate(inputDataMap, outputDataMap, true, _device);
            var output = outputDataMap[_outputFunction.Output].GetDenseData<double>(_outputFunction.Output);
            return DeepLearningCNTK.Utils.Decode(_linearRegressionB * output[0][0] + _linearRegressionA, _outputInfo.MinValue, _outputInfo.MaxValue);
        }

        /// <summary>
        /// Encodes all sequences and scalar metadata, then evaluates them in minibatches; results
        /// are corrected and decoded, one per input sequence.
        /// </summary>
        public double[] Predict(string[] sequences, double[][][] metaData = null, ushort[][] modifications = null, int minibatchSize = 30, int nthreads = 1)
        {
            CNTKLib.SetMaxNumCPUThreads((uint)nthreads);
            var encodeSequences = modifications == null ? DeepLearningCNTK.Utils.EncodeSequence(sequences, _modAminoAcid2Index) : DeepLearningCNTK.Utils.EncodeSequence(sequences, modifications, _modAminoAcid2Index);
            var metaDataEncode = metaData == null ? null : EncodeMetaData(metaData, _metaDataInfo);
            var outputData = new double[sequences.Length];
            Predict(encodeSequences, metaDataEncode, outputData, minibatchSize);
            return outputData;
        }

        /// <summary>
        /// Reads fields in the exact order Write emits them: output info, metadata count and
        /// entries (count 0 becomes null), pair map, A and B, device kind and id, then the
        /// length-prefixed serialized function.
        /// </summary>
        private static Model Read(BinaryReader br)
        {
            var outputInfo = MetaDataInfo.Read(br);
            var numMetaDataInfo = br.ReadInt32();
            MetaDataInfo[] metaDataInfo = null;
            if (numMetaDataInfo != 0)
            {
                metaDataInfo = new MetaDataInfo[numMetaDataInfo];
                for (var i = 0; i < numMetaDataInfo; i++)
                {
                    metaDataInfo[i] = MetaDataInfo.Read(br);
                }
            }
            var modAminoAcid2Index = new Dictionary<Tuple<char, ushort>, int>();
            var size = br.ReadInt32();
            for (var i = 0; i < size; i++)
            {
                var item1 = br.ReadChar();
                var item2 = br.ReadUInt16();
                var value = br.ReadInt32();
                modAminoAcid2Index.Add(new Tuple<char, ushort>(item1, item2), value);
            }
            var linearRegressionA = br.ReadDouble();
            var linearRegressionB = br.ReadDouble();
            var type = br.ReadByte();
            var id = br.ReadInt32();
            // Kind 0 means CPU; any other value loads onto the GPU with the stored id.
            var device = type == 0 ? DeviceDescriptor.CPUDevice : DeviceDescriptor.GPUDevice(id);
            var dataLength = br.ReadInt32();
            var data = br.ReadBytes(dataLength);
            var outFunction = Function.Load(data, device);
            return new Model(outputInfo, metaDataInfo, modAminoAcid2Index, device, outFunction, linearRegressionA, linearRegressionB);
        }

        /// <summary>
        /// The file must be gzip-compressed, matching what Write produces.
        /// </summary>
        public static Model Read(string fileName)
        {
            using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            using (var ds = new GZipStream(fs, CompressionMode.Decompress))
            using (var br = new BinaryReader(ds))
                return Read(br);
        }

        public void Write(string fileName)
        {
            // CreateNew makes Write throw rather than overwrite an existing file.
            using (var fs = new FileStream(fileName, FileMode.CreateNew, FileAccess.Write))
            using (var ds = new GZipStream(fs, CompressionLevel.Optimal))
            using (var bw = new BinaryWriter(ds))
            {
                _outputInfo.Write(bw);
                if (_metaDataInfo == null)
                {
                    // A null or empty metadata list is stored as count 0 and read back as null.
                    bw.Write(0);
                }
                else
                {
                    bw.Write(_metaDataInfo.Length);
                    for (var i = 0; i < _metaDataInfo.Length; i++)
                    {
                        _metaDataInfo[i].Write(bw);
                    }
                }
                bw.Write(_modAminoAcid2Index.Count);
                foreach (var item in _modAminoAcid2Index)
                {
                    bw.Write(item.Key.Item1);
                    bw.Write(item.Key.Item2);
                    bw.Write(item.Value);
                }
                bw.Write(_linearRegressionA);
                bw.Write(_linearRegressionB);
                bw.Write(_device.Type.Equals(DeviceKind.CPU) ? (byte)0 : (byte)1);
                bw.Write(_device.Id);
                // The CNTK function is saved to bytes and prefixed with its length so Read knows
                // how many bytes to load.
                var data = _outputFunction.Save();
                bw.Write(data.Length);
                bw.Write(data);
            }
        }
    }
}
