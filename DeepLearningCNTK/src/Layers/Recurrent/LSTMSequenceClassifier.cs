/*
 * Builds self-stabilized LSTM graphs straight from CNTKLib calls, apart from the Layer classes.
 * Stabilize scales a value by a learned scalar; LSTMPCellWithSelfStabilization makes one step with
 * peephole weights and an optional output projection; LSTMPComponentWithSelfStabilization wraps
 * that step in placeholders and closes the loop through caller-supplied recurrence hooks; LSTMNet
 * applies it with PastValue and keeps each sequence's last output. The ElementType argument
 * chooses float or double constants and parameters.
 */
using System;
using System.Collections.Generic;
using CNTK;

namespace DeepLearningCNTK.Layers.Recurrent
{
    public class LSTMSequenceClassifier
    {
      
        /// <summary>
        /// Multiplies x by 0.25·log(1 + exp(4·p)) for a learned scalar p; at the starting p, 4p ≈
        /// 3.98 and 1 + e^3.98 ≈ 54.6, whose log is about 4, so the factor starts near 1.0 and x
        /// passes almost unchanged.
        /// </summary>
        private static Function Stabilize<ElementType>(Variable x,DeviceDescriptor device)
        {
            // The type check picks the constant's data type; the parameter and the other constants
            // copy f4's data type so the element-wise operations match.
            bool isFloatType = typeof(ElementType).Equals(typeof(float));
            Constant f4, fquarter;
            if (isFloatType)
            {
                f4 = Constant.Scalar(4.0f, device);
                fquarter = Constant.Scalar(f4.DataType, 0.25);
            }
            else
            {
                f4 = Constant.Scalar(4.0, device);
                fquarter = Constant.Scalar(f4.DataType, 0.25);
            }

            // A new scalar parameter on every call, so each stabilized value gets its own learned
            // factor.
            var param =new Parameter(new NDShape(), f4.DataType,0.99537863,device,"_stabilize");
            Function softplus= CNTKLib.Exp( CNTKLib.ElementTimes(f4, param));
            Function denom= Constant.Scalar(f4.DataType, 1.0)+softplus;
            Function logdenom= CNTKLib.Log(denom);
            Function stabilized= CNTKLib.ElementTimes(fquarter,logdenom);

            return CNTKLib.ElementTimes(stabilized, x);
        }

        private static Tuple<Function, Function> LSTMPCellWithSelfStabilization<ElementType>(Variable input,
            Variable prevOutput, Variable prevCellState, DeviceDescriptor device)
        {
            // Counter captured by the weight lambdas below; each weight created takes the next
            // seed, 1, 2, 3 and so on.
            uint seed2 = 1;
            int outputDim = prevOutput.Shape[0];
            int cellDim = prevCellState.Shape[0];

            bool isFloatType = typeof(ElementType).Equals(typeof(float));
            DataType dataType = (isFloatType) ? DataType.Float : DataType.Double;

            Func<int, Parameter> createBiasParam;
            if (isFloatType)
                createBiasParam = (dim) => new Parameter(new[] {dim}, 0.01f, device, "_b");
            else
                createBiasParam = (dim) => new Parameter(new[] { dim }, 0.01, device, "_b");

            // Weight of shape [oDim, inferred]; an empty name falls back to "_u".
            Func<int, string, Parameter> createProjectionParam = (oDim, name) =>
                new Parameter(NDShape.CreateNDShape(new[] { oDim, NDShape.InferredDimension }), dataType,
                    CNTKLib.GlorotUniformInitializer(1, 1, 0, seed2++), device, name == ""? "_u" : name);

            // Per-element peephole weights, applied with ElementTimes to a cell state.
            Func<int, Parameter> createDiagWeightParam = (dim) =>
                new Parameter(NDShape.CreateNDShape(new[] { dim }), dataType,
                      CNTKLib.GlorotUniformInitializer(1, 1, 0, seed2++), device, "_peep");
            Function stabilizedPrevOutput = Stabilize<ElementType>(prevOutput,device);
            Function stabilizedPrevCellState = Stabilize<ElementType>(prevCellState, device);

            // Every call makes a fresh bias and input weight, so each gate below gets its own
            // input projection.
            Func<Variable> projectInput = () => createBiasParam(cellDim) + createProjectionParam(cellDim,"_w") * input;
            // Candidate value from the input and the stabilized previous output.
            Function Ct = CNTKLib.Tanh(projectInput() 
                                       + createProjectionParam(cellDim, "") * stabilizedPrevOutput);

            // Input gate, which also sees the stabilized previous cell state through peephole
            // weights; it then scales the candidate.
            Function bit = CNTKLib.Sigmoid((projectInput() 
                                            + createProjectionParam(cellDim, "") * stabilizedPrevOutput) 
                                           + CNTKLib.ElementTimes(createDiagWeightParam(cellDim), stabilizedPrevCellState));
            
            Function it= CNTKLib.ElementTimes(bit,Ct);

            // Forget gate, built the same way with its own parameters; it scales the unstabilized
            // previous cell state.
            Function ft = CNTKLib.Sigmoid((projectInput()
                                          + createProjectionParam(cellDim, "") * stabilizedPrevOutput)
                                          + CNTKLib.ElementTimes(createDiagWeightParam(cellDim), stabilizedPrevCellState));

            Function bft = CNTKLib.ElementTimes(ft, prevCellState);

            Function ctNext = bft + it;

            // The output gate's peephole reads the new cell state, stabilized, instead of the
            // previous one.
            Function ot = CNTKLib.Sigmoid((projectInput()
                                           + createProjectionParam(cellDim, "") * stabilizedPrevOutput)
                                           + CNTKLib.ElementTimes(createDiagWeightParam(cellDim), Stabilize<ElementType>(ctNext, device)));

            Function ht = CNTKLib.ElementTimes(ot,CNTKLib.Tanh(ctNext));

            Function c = ctNext;

            // When output and cell sizes differ, a projection maps the stabilized h to outputDim,
            // e.g. cellDim 128 and outputDim 64 add a weight of 64 by the inferred size.
            Function h = (outputDim != cellDim) ? createProjectionParam(outputDim,"") * Stabilize<ElementType>(ht, device) : ht;
            return new Tuple<Function, Function>(h, c);
        }

        /// <summary>
        /// The hooks, such as PastValue, turn the cell's own outputs into its previous values;
        /// replacing on h also rewires c, which lies inside h's graph.
        /// </summary>
        public static Tuple<Function, Function> LSTMPComponentWithSelfStabilization<ElementType>(Variable input,
            NDShape outputShape, NDShape cellShape, Func<Variable, Function> recurrenceHookH,
            Func<Variable, Function> recurrenceHookC, DeviceDescriptor device)
        {
            var dh = Variable.PlaceholderVariable(outputShape, input.DynamicAxes);
            var dc = Variable.PlaceholderVariable(cellShape, input.DynamicAxes);
            var actualDhAndDc = LSTMPCellWithSelfStabilization<ElementType>(input, dh, dc, device);

          
            var actualDh = recurrenceHookH(actualDhAndDc.Item1);
            var actualDc = recurrenceHookC(actualDhAndDc.Item2);

            actualDhAndDc.Item1.ReplacePlaceholders(new Dictionary<Variable, Variable>{{dh, actualDh}, {dc, actualDc}});

            return new Tuple<Function, Function>(actualDhAndDc.Item1, actualDhAndDc.Item2);
        }

        private static Function LSTMSequenceClassifierNet(Variable input, int numOutputClasses, int embeddingDim,
            int LSTMDim, int cellDim, DeviceDescriptor device, string outputName)
        {

            var embeddingLayer = new Embedding(embeddingDim,null,"Dense");
            var embeddingFn = embeddingLayer.Call(input, device);
            
            Func<Variable, Function> pastValueRecurrenceHook = (x) => CNTKLib.PastValue(x);
            var LSTMH = LSTMPComponentWithSelfStabilization<float>(embeddingFn, NDShape.CreateNDShape(new[] {LSTMDim}),
                NDShape.CreateNDShape(new[] {cellDim}), pastValueRecurrenceHook, pastValueRecurrenceHook, device);
            var LSTMHFn = LSTMH.Item1;
            var thoughtVectorFn = CNTKLib.SequenceLast(LSTMHFn);

           
            return null;
        }
        /// <summary>
        /// Cell size equals outDim, so no output projection is added; returns one vector per
        /// sequence taken from its last step.
        /// </summary>
        public static Function LSTMNet(Variable input, int outDim, DeviceDescriptor device, string outputName)
        {
            int cellDim = outDim;
            Func<Variable, Function> pastValueRecurrenceHook = (x) => CNTKLib.PastValue(x);
            var LSTMH = LSTMPComponentWithSelfStabilization<float>(input, NDShape.CreateNDShape(new[] { outDim }),
                NDShape.CreateNDShape(new[] { cellDim }), pastValueRecurrenceHook, pastValueRecurrenceHook, device);
            var LSTMHFn = LSTMH.Item1;
            var thoughtVectorFn = CNTKLib.SequenceLast(LSTMHFn);
            return thoughtVectorFn;

        }
    }
}
