/*
 * Wraps CNTK's Xavier initializer with a fixed scale, ranks and seed.
 */
using CNTK;

namespace DeepLearningCNTK.Initializers
{
    public class XavierInitializer:Initializer
    {
        public double Scale { get; }

        public int OutputRank { get; }
        public int FilterRank { get; }

        public uint Seed { get; }

        public XavierInitializer(double scale = 1, int outputRank = 1, int filterRank = 0, uint seed = 123)
        {
            Scale = scale;
            OutputRank = outputRank;
            FilterRank = filterRank;
            Seed = seed;
        }
        /// <inheritdoc />
        public override CNTKDictionary Create()
        {
            // Seed is not advanced here, so every Create call on one instance passes the same
            // seed; LSTMCell calls Create once for each weight it makes.
            return CNTKLib.XavierInitializer(Scale,OutputRank,FilterRank,Seed);
        }
    }
}
