/*
 * Wraps CNTK's Glorot uniform initializer with a stored scale, ranks and seed.
 */
using CNTK;

namespace DeepLearningCNTK.Initializers
{
    public class GlorotUniformInitializer : Initializer
    {
        public double Scale { get; }

        public int OutputRank { get; }
        public int FilterRank { get; }

        public uint Seed { get; set; }

        public GlorotUniformInitializer(double scale = 1, int outputRank = 1, int filterRank = 0, uint seed = 123)
        {
            Scale = scale;
            OutputRank = outputRank;
            FilterRank = filterRank;
            Seed = seed;
        }
        /// <inheritdoc />
        public override CNTKDictionary Create()
        {
            // Seed++ hands the current seed to CNTK and then increments it, so successive Create
            // calls on one instance use seeds 123, 124, 125 and so on.
            return CNTKLib.GlorotUniformInitializer(Scale, OutputRank, FilterRank, Seed++);
        }
    }
}
