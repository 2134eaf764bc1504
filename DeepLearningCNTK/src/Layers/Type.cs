/*
 * Labels for four kinds of layer, usable wherever code must tell layer types apart.
 */
using System;
using CNTK;
using DeepLearningCNTK.Activations;
using DeepLearningCNTK.Initializers;
using DeepLearningCNTK.Models;

namespace DeepLearningCNTK.Layers
{
    public enum Type
    {
        Flatten,
        Dense,
        BatchNormalization,
        Dropout
    }
}
