/*
 * Builds a bidirectional LSTM in the CNTK graph: one LSTMCell runs forward, fed its own previous
 * step through PastValue, and a second runs backward, fed through FutureValue. Their outputs are
 * spliced along axis 0, so each output vector holds twice OutputDimension elements. As the last
 * layer, only one summary step per direction is kept; otherwise whole sequences pass on to the
 * next layer. _result keeps the built graph so GetNumberParameters can count its real parameters.
 */
using System;
using System.Collections.Generic;
using CNTK;
using DeepLearningCNTK.Activations;
using DeepLearningCNTK.Initializers;

namespace DeepLearningCNTK.Layers.Recurrent
{
    public class BiLSTM : RecurrentLayer
    {
        public bool UsePeephole { get; }

        public bool IsLastLstmLayer { get; }

        public Layer SelfStabilizerLayer { get; }

        private Function _result;
        public BiLSTM(int outputDimension, bool usePeephole = true, bool isLastLstm = true, Layer selfStabilizerLayer = null, Activation activation = null, Activation recurrentActivation = null, Initializer kernelInitializer = null,
            Initializer recurrentInitializer = null, Initializer biasInitializer = null, Axis spliceAxis = null, string name = "BiLSTM")
            : base(name,outputDimension,
            activation ?? new Tanh(),
            recurrentActivation ?? new Sigmoid(),
            kernelInitializer ?? new XavierInitializer(),
            recurrentInitializer ?? new XavierInitializer(),
            biasInitializer ?? new ConstantInitializer(0))
        {
            UsePeephole = usePeephole;
            IsLastLstmLayer = isLastLstm;
            SelfStabilizerLayer = selfStabilizerLayer;
        }

        /// <inheritdoc />
        public override Function Call(Function input, DeviceDescriptor device)
        {
            NDShape outputShape = NDShape.CreateNDShape(new[] { OutputDimension });
            // LSTM cell
            NDShape cellShape = NDShape.CreateNDShape(new[] { OutputDimension });
            Variable inputVariable = input;

            // h = Hidden.Output
            Variable dh = Variable.PlaceholderVariable(outputShape, inputVariable.DynamicAxes);
            // c = Hidden.CellState.Value
            Variable dc = Variable.PlaceholderVariable(cellShape, inputVariable.DynamicAxes);

            // dh and dc stand in for the neighbouring step's h and c; their shape and the input's
            // dynamic axes let them be swapped for recurrence nodes of matching shape.
            var fwdCell = LSTMCell.Call(inputVariable, OutputDimension, dh,dc, UsePeephole, SelfStabilizerLayer, Activation,
                RecurrentActivation,
                KernelInitializer, BiasInitializer, device);

            // Closes the loop: PastValue gives step t the h and c of step t-1; replacing on Item1
            // also rewires Item2, because the cell state is part of the output's graph.
            fwdCell.Item1.ReplacePlaceholders(new Dictionary<Variable, Variable>
                {{dh, CNTKLib.PastValue(fwdCell.Item1)}, {dc, CNTKLib.PastValue(fwdCell.Item2)}});

            Variable drh = Variable.PlaceholderVariable(outputShape, inputVariable.DynamicAxes);
            Variable drc = Variable.PlaceholderVariable(cellShape, inputVariable.DynamicAxes);
            // A separate cell with its own weights, since each LSTMCell.Call creates new
            // Parameters.
            var rFwdCell = LSTMCell.Call(inputVariable, OutputDimension, drh, drc, UsePeephole, SelfStabilizerLayer, Activation, RecurrentActivation,
                KernelInitializer, BiasInitializer, device);

            // FutureValue feeds step t from step t+1, so this cell reads the sequence from its end
            // toward its start.
            rFwdCell.Item1.ReplacePlaceholders(new Dictionary<Variable, Variable>
            { 
                {drh, CNTKLib.FutureValue(rFwdCell.Item1)}, 
                {drc, CNTKLib.FutureValue(rFwdCell.Item2)} 
            });

            VariableVector inputVector;
            if (IsLastLstmLayer)
            {
                // The backward cell's first step and the forward cell's last step have each seen
                // the whole sequence, so together they give one vector per sequence.
                inputVector = new VariableVector {CNTKLib.SequenceFirst(rFwdCell.Item1), CNTKLib.SequenceLast(fwdCell.Item1) };

            }
            else inputVector = new VariableVector { rFwdCell.Item1,fwdCell.Item1 };

            // Concatenates the two directions: with OutputDimension 64 each output has 128
            // elements.
            var biDirectionalLstmOutput = CNTKLib.Splice(inputVector, new Axis(0));
            _result = Function.Alias(biDirectionalLstmOutput, Name);
            return _result;
        }
        public override int GetNumberParameters()
        {
            // Once Call has built the graph, the count is the sum of Shape.TotalSize over every
            // parameter in it.
            if (_result != null)
            {
                int count = 0;
                foreach (var parameter in _result.Parameters())
                    count += parameter.Shape.TotalSize;
                return count;
            }
            // Before Call, an estimate from the dimensions: input weights, recurrent weights and
            // bias per gate, times 4 gates and 2 directions; input 10, output 20 gives (200 + 400
            // + 20) * 8 = 4960.
            if (OutputDimension != Int32.MinValue && InputDimension != Int32.MinValue)
                return (InputDimension * OutputDimension + OutputDimension * OutputDimension + OutputDimension) * 8;
            return 0;
        }

        public override void Dispose()
        {

        }
    }
}
