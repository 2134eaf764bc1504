/*
 * Wraps CNTK dropout as a parameter-free layer whose output width equals its input width, building
 * the node on the first Call and reusing it afterwards.
 */
using CNTK;
using DeepLearningCNTK.Activations;
using DeepLearningCNTK.Initializers;

namespace DeepLearningCNTK.Layers
{
    public class Dropout : Layer
    {
        private Function _result;
        public double DropoutRate { get; }
        public uint Seed { get; }

        /// <summary>
        /// Null activation and initializers keep those entries out of ToString, and both widths
        /// stay unset until Call.
        /// </summary>
        public Dropout(double dropoutRate, uint seed = 123u, string name = "Dropout") : base(name, null, null, null)
        {
            DropoutRate = dropoutRate;
            Seed = seed;
        }

        public override Function Call(Function input, DeviceDescriptor device)
        {
            if (_result != null)
                return _result;
            InputDimension = input.Shape[0];
            OutputDimension = InputDimension;
            // The rate and seed go straight to CNTK; the seed defaults to 123.
            _result = CNTKLib.Dropout(input, DropoutRate, Seed, Name);
            return _result;
        }

        public override string ToString()
        {
            return $"{base.ToString()} DropoutRate:{DropoutRate} Seed:{Seed}";
        }

        public override void Dispose()
        {
            _result?.Dispose();
        }

        public override int GetNumberParameters()
        {
            return 0;
        }
    }
}
