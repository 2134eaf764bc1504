/*
 * Stacks BiLSTM layers, one per entry of the dimension array, each fed by the one before. Only the
 * top level is built with isLastLstm true, so lower levels pass full sequences and the top returns
 * one spliced vector per sequence. The levels are created in Call and kept in _levels, which
 * GetNumberParameters sums, so Call must run first.
 */
using CNTK;
using DeepLearningCNTK.Activations;
using DeepLearningCNTK.Initializers;

namespace DeepLearningCNTK.Layers.Recurrent
{
    public class StackedBiLSTM : RecurrentLayer
    {
        private readonly int[] _outputDimension;

        private readonly BiLSTM[] _levels;

        public bool UsePeephole { get; }


    
        public Layer SelfStabilizerLayer { get; }

        /// <summary>
        /// The layer's OutputDimension is the array's last entry; each level actually emits twice
        /// its entry, one half per direction.
        /// </summary>
        public StackedBiLSTM(int[] outputDimension, bool usePeephole = true, Layer selfStabilizerLayer = null, Activation activation = null, Activation recurrentActivation = null, Initializer kernelInitializer = null,
            Initializer recurrentInitializer = null, Initializer biasInitializer = null,  string name = "StackedBiLSTM")
            : base(name, outputDimension[outputDimension.Length - 1],
                activation ?? new Tanh(),
                recurrentActivation ?? new Sigmoid(),
                kernelInitializer ?? new XavierInitializer(),
                recurrentInitializer ?? new XavierInitializer(),
                biasInitializer ?? new ConstantInitializer(0))
        {
           
            _outputDimension = outputDimension;
            _levels = new BiLSTM[outputDimension.Length];
            UsePeephole = usePeephole;
            SelfStabilizerLayer = selfStabilizerLayer;
        }

        /// <inheritdoc />
        public override Function Call(Function input, DeviceDescriptor device)
        {
            // Slot 0 holds the input and slot i the output of level i; dims {64, 32} give three
            // slots, with the result in slot 2.
            var currentInput = new Function[_outputDimension.Length + 1];
            currentInput[0] = input;

            for (int i = 1; i <=_outputDimension.Length;i++)
            {
                 // Each Call creates new levels, replacing those counted by GetNumberParameters.
                 _levels[i-1]=new BiLSTM(_outputDimension[i-1],UsePeephole,i== _outputDimension.Length ,SelfStabilizerLayer,Activation
                     ,RecurrentActivation,KernelInitializer,RecurrentInitializer,BiasInitializer,name:"BiLSTM");
                currentInput[i] = _levels[i-1].Call(currentInput[i-1], device);
            }

            return currentInput[_outputDimension.Length];
        }

        /// <inheritdoc />

        public override int GetNumberParameters()
        {
            // Needs every _levels entry filled by Call; before that the entries are null.
            var number = 0;
            for (var i = 0; i < _levels.Length; i++)
            {
                number += _levels[i].GetNumberParameters();
             
            }

            return number;
        }

        /// <inheritdoc />
        public override void Dispose()
        {

        }
    }

}
