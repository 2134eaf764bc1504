/*
 * Builds one LSTM step as a CNTK graph from the current input and the previous output and cell
 * state, returning the new output h and cell state c. Each of the four gate pre-activations comes
 * from CreateInput, which makes its own W, b and H, so every Call adds new parameters. Callers
 * pass placeholders for the previous values and replace them with recurrence nodes afterwards.
 */
using System;
using CNTK;
using DeepLearningCNTK.Activations;
using DeepLearningCNTK.Initializers;

namespace DeepLearningCNTK.Layers.Recurrent
{
    public static class LSTMCell
    {
        /// <summary>
        /// Returns W·x + b + H·h(t-1); W's second dimension is inferred from the input, so the
        /// input size need not be known here.
        /// </summary>
        private static Variable CreateInput(int dimension, Variable input, Variable prevOutput, DataType dataType, Initializer weightInitializer, Initializer biasInitializer, DeviceDescriptor device)
        {
            var W = new Parameter(NDShape.CreateNDShape(new[] {dimension, NDShape.InferredDimension}), dataType,
                weightInitializer.Create(), device);
            var b = new Parameter(NDShape.CreateNDShape(new[] { dimension }), dataType,
                biasInitializer.Create(), device);
            Function Wx = CNTKLib.Times(W, input);
            Function bx = Wx + b;

            // H is square because the previous output has the same length as this gate.
            var H = new Parameter(NDShape.CreateNDShape(new[] { dimension ,dimension}), dataType,
                weightInitializer.Create(), device);
            Function Ht_1 = CNTKLib.Times(H, prevOutput);

            Function zx = CNTKLib.Plus(bx, Ht_1);
            return zx;

        }
        public static Tuple<Function,Function> Call(Variable input, int outputDimension, Variable prevOutput,Variable prevCellState, bool usePeephole, Layer selfStabilizerLayer, Activation activation, Activation recurrentActivation, Initializer kernelInitializer,
             Initializer biasInitializer,  DeviceDescriptor device)
        {
            // A null device falls back to the CPU.
            device = device ?? DeviceDescriptor.CPUDevice;
            var dataType = input.DataType;
            // Length of the input's first axis, used only by the peephole branch to decide whether
            // the input needs a projection.
            var outputDim = input.Shape[0];
            // The stabilizer scales both recurrent inputs before they reach any gate.
            if(selfStabilizerLayer!=null)
            {
                prevOutput=selfStabilizerLayer.Call(prevOutput,device);
                prevCellState=selfStabilizerLayer.Call(prevCellState,device);
            }
            Variable uit = CreateInput(outputDimension, input, prevOutput, dataType, kernelInitializer, biasInitializer,device);
            Variable bit = CreateInput(outputDimension, input, prevOutput, dataType, kernelInitializer, biasInitializer, device);
            Variable ft = CreateInput(outputDimension, input, prevOutput, dataType, kernelInitializer, biasInitializer, device);
            Variable ot = CreateInput(outputDimension, input, prevOutput, dataType, kernelInitializer, biasInitializer, device);

            //activation here is   recurrentActivation in CNTK implementation example
            var it = recurrentActivation.Call(uit);
            Function Wbct = recurrentActivation.Call(bit);
            Function Wcct = activation.Call(ft);
            Function ct = recurrentActivation.Call(ot);

            // New cell state: the previous state times the first gate plus the product of the next
            // two; h is the fourth gate times the activated new state.
            Function bct = CNTKLib.ElementTimes(prevCellState, it);
            Function cct = CNTKLib.ElementTimes(Wbct, Wcct);
            Function nextCt = CNTKLib.Plus(bct, cct);
            Function ht = CNTKLib.ElementTimes(ct, activation.Call(nextCt));

            var c=nextCt;
            // Without the flag, h goes back as computed.
            if (!usePeephole)
                return new Tuple<Function, Function>(ht,c);

            var pastValueForGo = input;
            // With the flag, the input is added to h; if sizes differ, e.g. input 10 and
            // outputDimension 20, a 20x10 weight first maps the input to 20 elements so Plus gets
            // matching shapes.
            if(outputDim!=outputDimension)
            {
                   var W = new Parameter(NDShape.CreateNDShape(new[] { outputDimension, outputDim}), 
                       dataType,kernelInitializer.Create(), device);
                pastValueForGo = CNTKLib.Times(W, input);
            }
            ht = CNTKLib.Plus(ht, pastValueForGo);
            return new Tuple<Function, Function>(ht, c);
        }

    }
}
