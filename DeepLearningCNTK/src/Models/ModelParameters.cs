/*
 * Holds the size settings for a sequence regression network and builds the network with CNTK.
 * MetaDataInfo describes one metadata input (value range, input width and embedding width) and can
 * be written to and read from binary streams. ModelParameters groups the layer widths with an
 * optional MetaDataInfo array. GetFunction turns those settings into a graph: sequence embedding,
 * stacked BiLSTM, splice with the metadata inputs, dropout, ReLU dense layers and a one-unit
 * sigmoid output. GetBestModelParameters supplies fixed settings for each PredictionType.
 */
using System;
using System.Linq;
using CNTK;
using DeepLearningCNTK.Activations;
using DeepLearningCNTK.Layers;
using DeepLearningCNTK.Layers.Recurrent;

namespace DeepLearningCNTK.Models
{
    /// <summary>
    /// Describes one metadata input. GetFunction reads Dimension to choose between splicing the
    /// input as it is (when Dimension is 1) and passing it through an Embedding of
    /// EmbeddingDimension width.
    /// </summary>
    public class MetaDataInfo
    {
        public double MinValue { get; }
        public double MaxValue { get; }
        public int Dimension { get; }
        public int EmbeddingDimension { get; }

        public MetaDataInfo(double minValue, double maxValue, int dimension, int embeddingDimension)
        {
            MinValue = minValue;
            MaxValue = maxValue;
            Dimension = dimension;
            EmbeddingDimension = embeddingDimension;
        }

        /// <summary>
        /// Uses the input width as the embedding width too.
        /// </summary>
        public MetaDataInfo(double minValue, double maxValue, int dimension)
            : this(minValue, maxValue, dimension, dimension)
        {

        }

        /// <summary>
        /// Scalar input: both widths are 1, so GetFunction splices it without an embedding.
        /// </summary>
        public MetaDataInfo(double minValue, double maxValue)
            : this(minValue, maxValue, 1, 1)
        {

        }
        
        /// <summary>
        /// Reads fields in the order Write emits them: two doubles, then two Int32 values. Changing
        /// the order on one side makes the other side misread the stream.
        /// </summary>
        public static MetaDataInfo Read(System.IO.BinaryReader br)
        {
            var minValue = br.ReadDouble();
            var maxValue = br.ReadDouble();
            var dimension = br.ReadInt32();
            var embeddingDimension = br.ReadInt32();
            return new MetaDataInfo(minValue, maxValue, dimension, embeddingDimension);
        }

        public void Write(System.IO.BinaryWriter bw)
        {
            bw.Write(MinValue);
            bw.Write(MaxValue);
            bw.Write(Dimension);
            bw.Write(EmbeddingDimension);
        }

        /// <summary>
        /// Pipe-separated, e.g. min 0, max 1 and widths 5 and 3 give "0|1|5|3".
        /// ModelParameters.ToString joins these with semicolons.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}|{1}|{2}|{3}",
                MinValue, MaxValue, Dimension, EmbeddingDimension);
        }
    }

    public class ModelParameters
    {
        /// <summary>
        /// Single output unit, passed through Sigmoid in GetFunction, so predictions lie between 0
        /// and 1.
        /// </summary>
        public const int OutputDim = 1;

        /// <summary>
        /// Shared by every Dropout layer that GetFunction adds.
        /// </summary>
        public const double DropoutRate = 0.2;

        public int SequenceEmbeddingDim { get; }

        public int[] RnnSeqDims { get; }
        
        public int[] DenseDims { get; }

        public MetaDataInfo[] MetaDataInfos { get; }

        public ModelParameters(int sequenceEmbeddingDim, int[] rnnSeqDims, int[] denseDims,
            MetaDataInfo[] metaDataInfos = null)
        {
            SequenceEmbeddingDim = sequenceEmbeddingDim;
            RnnSeqDims = rnnSeqDims;
            DenseDims = denseDims;
            MetaDataInfos = metaDataInfos;
        }

        /// <summary>
        /// Tab-separated summary. For example, RnnSeqDims {45, 50} prints as "RnnSeqDims 45;50",
        /// and null MetaDataInfos prints "MetaDataEmbeddingDim None".
        /// </summary>
        public override string ToString()
        {
            if (MetaDataInfos == null)
            {
                return $"#SequenceEmbeddingDim {SequenceEmbeddingDim}\t" +
                       $"MetaDataEmbeddingDim None\t" +
                       $"RnnSeqDims {string.Join(";", RnnSeqDims)}\t" +
                       $"DenseDims {string.Join(";", DenseDims)}\t" +
                       $"DropoutRate {DropoutRate}";
            }
            else
            {
                var tmp = new string[MetaDataInfos.Length];
                for (var i = 0; i < MetaDataInfos.Length; i++)
                {
                    tmp[i] = MetaDataInfos[i].ToString();
                }
                return $"#SequenceEmbeddingDim {SequenceEmbeddingDim}\t" +
                       $"MetaDataEmbeddingDim {string.Join(";", tmp)}\t" +
                       $"RnnSeqDims {string.Join(";", RnnSeqDims)}\t" +
                       $"DenseDims {string.Join(";", DenseDims)}\t" +
                       $"DropoutRate {DropoutRate}";
            }
        }

        /// <summary>
        /// Returns fixed layer widths for each prediction type, and any other PredictionType value
        /// throws ArgumentOutOfRangeException. The metadata array is passed through unchanged.
        /// </summary>
        public static ModelParameters GetBestModelParameters(PredictionType type, MetaDataInfo[] metaDataInfos = null)
        {
            switch (type)
            {
                case PredictionType.RetentionTime:
                    return new ModelParameters(20, new int[] { 40 }, new[] { 60, 60 }, metaDataInfos);
                case PredictionType.CorrectionFactor:
                    return new ModelParameters(21, new int[] { 45, 50 }, new[] { 70, 70 }, metaDataInfos);
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }

        /// <summary>
        /// metaDataInputVars[i] must line up with MetaDataInfos[i] and have at least as many
        /// entries. Metadata enters the graph only when both arrays are non-null.
        /// </summary>
        public static Function GetFunction(ModelParameters parameters, DeviceDescriptor device,
            Variable sequenceInputVar, Variable[] metaDataInputVars = null)
        {
            var sequenceEmbedding = new Embedding(parameters.SequenceEmbeddingDim)
                .Call(sequenceInputVar, device);

            var rnn = new StackedBiLSTM(parameters.RnnSeqDims, selfStabilizerLayer: new SelfStabilization())
                .Call(sequenceEmbedding, device);

            var toBeConcatenated = new VariableVector {rnn};
            if (parameters.MetaDataInfos != null && metaDataInputVars != null)
            {
                for (var i = 0; i < parameters.MetaDataInfos.Length; i++)
                {
                    if (parameters.MetaDataInfos[i].Dimension == 1)
                    {
                        toBeConcatenated.Add(metaDataInputVars[i]);
                    }
                    else
                    {
                        var metaDataEmbedding = new Embedding(parameters.MetaDataInfos[i].EmbeddingDimension)
                            .Call(metaDataInputVars[i], device);
                        toBeConcatenated.Add(metaDataEmbedding);
                    }
                }
            }

            // Concatenate the RNN and metadata layers:
            var combined = CNTKLib.Splice(toBeConcatenated, new Axis(0));
            // Dropout is applied once to the spliced vector, before the first dense layer.
            var dropped = new Dropout(DropoutRate).Call(combined, device);

            // Add hidden layers:
            for (var i = 0; i < parameters.DenseDims.Length; i++)
            {
                var dense = new Dense(parameters.DenseDims[i], new ReLU())
                    .Call(dropped, device);

                // No dropout follows the last hidden layer. For example, DenseDims {60, 60} gives
                // Dense 60, Dropout, Dense 60, then the output layer. With empty DenseDims, the
                // dropped splice feeds the output layer directly.
                if (i != parameters.DenseDims.Length - 1)
                {
                    dense = new Dropout(DropoutRate).Call(dense, device);
                }

                dropped = dense;
            }

            return new Dense(OutputDim, new Sigmoid())
                .Call(dropped, device);
        }
    }
}
