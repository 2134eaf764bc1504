/*
 * Builds a single-direction LSTM layer: one LSTMCell whose previous-output and previous-cell-state
 * placeholders are tied to its own outputs one step back through PastValue. The built graph is
 * cached in _result, so a later Call returns the first graph whatever input it gets, and
 * GetNumberParameters counts from it once built. With IsLastLstmLayer set, only the final step of
 * each sequence is returned.
 */
using System;
using System.Collections.Generic;
using CNTK;
using DeepLearningCNTK.Activations;
using DeepLearningCNTK.Initializers;

namespace DeepLearningCNTK.Layers.Recurrent
{
    public class LSTM : RecurrentLayer
    {
        public bool UsePeephole { get; }

        public bool IsLastLstmLayer { get; }

        public Layer SelfStabilizerLayer { get; }

        private Function _result;
        public LSTM(int outputDimension, bool usePeephole = true, bool isLastLstm = true, Layer selfStabilizerLayer = null, Activation activation = null, Activation recurrentActivation = null, Initializer kernelInitializer = null,
            Initializer recurrentInitializer = null, Initializer biasInitializer = null, string name = "LSTM")
            : base(name, outputDimension, 
                  activation??new Tanh() , 
                  recurrentActivation ?? new Sigmoid(),
                  kernelInitializer ?? new XavierInitializer(),
                  recurrentInitializer ?? new XavierInitializer(),
                  biasInitializer??new ConstantInitializer(0))
        {
            UsePeephole = usePeephole;
            IsLastLstmLayer = isLastLstm;
            SelfStabilizerLayer = selfStabilizerLayer;
        }

        /// <inheritdoc />
        public override Function Call(Function input, DeviceDescriptor device)
        {
            // Reusing the graph keeps one set of weights; building again would create a fresh set
            // of Parameters.
            if (_result!=null)
            {
                return _result;
            }
            NDShape outputShape = NDShape.CreateNDShape(new[] { OutputDimension });
            // LSTM cell
            NDShape cellShape = NDShape.CreateNDShape(new [] { OutputDimension });
            Variable inputVariable = input;

            // h = Hidden.Output
            Variable prevOutput = Variable.PlaceholderVariable(outputShape, inputVariable.DynamicAxes);
            // c = Hidden.CellState.Value
            Variable prevCellState = Variable.PlaceholderVariable(cellShape, inputVariable.DynamicAxes);
            
                // Item1 is the cell output h and Item2 the new cell state c, both still depending
                // on the two placeholders.
                var var=LSTMCell.Call(inputVariable, OutputDimension,prevOutput,prevCellState,UsePeephole,SelfStabilizerLayer,Activation,RecurrentActivation,
                    KernelInitializer,BiasInitializer,device);
                // PastValue yields each value from the previous step of the sequence, which makes
                // the cell recurrent.
                var pastValueFn = CNTKLib.PastValue(var.Item1);
                var pastCellFn = CNTKLib.PastValue(var.Item2);

                // Must happen before the graph is evaluated, since placeholders carry no value;
                // replacing on Item1 also rewires Item2, which lies inside Item1's graph.
                var.Item1.ReplacePlaceholders(new Dictionary<Variable, Variable>
                    {{prevOutput, pastValueFn}, {prevCellState, pastCellFn}});

           
            // SequenceLast reduces each sequence to its final step, e.g. a 5-step sequence yields
            // one vector of OutputDimension elements.
            Function currentFn = IsLastLstmLayer?CNTKLib.SequenceLast(var.Item1):var.Item1;
           _result=Function.Alias(currentFn, Name);
           return _result;
        }
        public override int GetNumberParameters()
        {
            if (_result != null)
            {
                int count = 0;
                foreach (var parameter in _result.Parameters())
                    count += parameter.Shape.TotalSize;
                return count;
            }
            // Estimate before Call: four gates, each with input weights, recurrent weights and
            // bias; input 10, output 20 gives (200 + 400 + 20) * 4 = 2480.
            if (OutputDimension != Int32.MinValue && InputDimension != Int32.MinValue)
                return (InputDimension * OutputDimension + OutputDimension * OutputDimension + OutputDimension) * 4;
            return 0;
        }

        public override void Dispose()
        {
            
        }
    }
}
