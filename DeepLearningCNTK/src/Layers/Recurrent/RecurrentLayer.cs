/*
 * Base for recurrent layers: adds a recurrent activation and a recurrent initializer to what Layer
 * keeps, and extends Layer's ToString with them.
 */
using System;
using System.Collections.Generic;
using CNTK;
using DeepLearningCNTK.Activations;
using DeepLearningCNTK.Initializers;

namespace DeepLearningCNTK.Layers.Recurrent
{
    public abstract class RecurrentLayer:Layer
    {
        public Activation RecurrentActivation { get; }

        public Initializer RecurrentInitializer { get; }

        public RecurrentLayer(string name,int outputDim,Activation activation,Activation recurrentActivation,Initializer kernelInitializer,Initializer recurrentInitializer,Initializer biasInitializer):base(name,outputDim,activation,kernelInitializer,biasInitializer)

        {
            RecurrentActivation = recurrentActivation;
            RecurrentInitializer = recurrentInitializer;
        }

        public override string ToString()
        {
            // Starts from the base description and appends each recurrent setting that is not
            // null, joined by single spaces.
            var outputList = new List<string> {base.ToString()};
            if (RecurrentActivation != null)
            {
                outputList.Add($"RecurrentActivation:{RecurrentActivation}");
            }
            if (RecurrentInitializer != null)
            {
                outputList.Add($"RecurrentInitializer:{RecurrentInitializer}");
            }

            return String.Join(" ", outputList) ?? "";
        }
    }
}
