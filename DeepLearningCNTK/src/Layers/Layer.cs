/*
 * Defines the shared base for network layers: a name, input and output widths, an optional
 * activation and optional kernel and bias initializers, plus the Call, parameter-count and Dispose
 * members each subclass supplies. Widths not yet known are held as int.MinValue, which subclasses
 * replace once Call sees the input shape, and ToString prints them as None.
 */
using System;
using System.Collections.Generic;
using CNTK;
using DeepLearningCNTK.Activations;
using DeepLearningCNTK.Initializers;

namespace DeepLearningCNTK.Layers
{
    public abstract class Layer : IDisposable
    {
        public string Name { get; set; }
        public int InputDimension { get; set; }
        public int OutputDimension { get; set; }
        public Activation Activation { get; }
        public Initializer KernelInitializer { get; }
        public Initializer BiasInitializer { get; }

        protected Layer(string name, int inputDim, int outputDim, Activation activation, Initializer kernelInitializer, Initializer biasInitializer)
        {
            Name = name;
            InputDimension = inputDim;
            OutputDimension = outputDim;
            Activation = activation;
            KernelInitializer = kernelInitializer;
            BiasInitializer = biasInitializer;
        }

        /// <summary>
        /// Leaves the input width at the int.MinValue sentinel until a subclass learns it from its
        /// input.
        /// </summary>
        protected Layer(string name, int outputDim, Activation activation, Initializer kernelInitializer, Initializer biasInitializer)
            :this(name, int.MinValue, outputDim, activation, kernelInitializer, biasInitializer)
        {
        }

        /// <summary>
        /// Both widths start at the sentinel; Dropout uses this overload.
        /// </summary>
        protected Layer(string name, Activation activation, Initializer kernelInitializer, Initializer biasInitializer)
            : this(name, int.MinValue, int.MinValue, activation, kernelInitializer, biasInitializer)
        {
        }

        public abstract Function Call(Function input, DeviceDescriptor device);

        public override string ToString()
        {
            // Null members are skipped, so a layer without activation or initializers prints only
            // its name and widths, e.g. "Dropout InputDim:None OutputDim:None" before Call.
            var infos = new List<string>()
            {
                InputDimension == int.MinValue ? "InputDim:None" : $"InputDim:{InputDimension}",
                OutputDimension == int.MinValue ? "OutputDim:None" : $"OutputDim:{OutputDimension}"
            };
            if (Activation != null)
            {
                infos.Add($"Activation:{Activation}");
            }
            if (KernelInitializer != null)
            {
                infos.Add($"KernelInit:{KernelInitializer}");
            }
            if (BiasInitializer != null)
            {
                infos.Add($"BiasInit:{BiasInitializer}");
            }
            return $"{Name} {string.Join(" ", infos)}";
        }

        public abstract int GetNumberParameters();

        public abstract void Dispose();
    }
}
