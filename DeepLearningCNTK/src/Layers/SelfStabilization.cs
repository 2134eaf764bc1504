/*
 * Layer that multiplies its input by a learned positive scalar, 0.25·log(1 + exp(4·p)), built in
 * double precision on each Call.
 */
using System;
using CNTK;

namespace DeepLearningCNTK.Layers
{
    public sealed class SelfStabilization : Layer
    {
        /// <inheritdoc />
        public SelfStabilization(string name = "SelfStabilizer")
            : base(name, null, null, null)
        {
        }


        /// <inheritdoc />
        public override Function Call(Function input, DeviceDescriptor device)
        {
            Constant f4 = Constant.Scalar(4.0, device);

            Constant f0_25 = Constant.Scalar(DataType.Double, 0.25);
            double initParamValue = 0.99537863; // =s_param_init

            // A new scalar on every Call, so each use, such as LSTMCell's h and c, gets its own
            // factor; at this start value the factor works out to about 1.0.
            Parameter param = new Parameter(new NDShape(), DataType.Double,initParamValue, device, "st");
            Function softplus = CNTKLib.Exp(CNTKLib.ElementTimes(f4, param));
            Function denom = Constant.Scalar(DataType.Double, 1.0) + softplus;
            Function logDenom = CNTKLib.Log(denom);
            Function param1 = CNTKLib.ElementTimes(f0_25, logDenom);
            Function fsInput = CNTKLib.ElementTimes(param1, input, Name);

            return fsInput;
        }

        /// <inheritdoc />
        public override int GetNumberParameters()
        {
            // The scalar made in Call is not counted here; LSTM and BiLSTM include it when they
            // count parameters from their built graph.
            return 0;
        }

        /// <inheritdoc />
        public override void Dispose()
        {
        }
    }
}
