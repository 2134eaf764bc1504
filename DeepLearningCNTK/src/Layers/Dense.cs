/*
 * Builds a fully connected CNTK layer computing activation(W·x + b), creating its weight and bias
 * on the first Call and caching the resulting graph for later calls.
 */
using CNTK;
using DeepLearningCNTK.Activations;
using DeepLearningCNTK.Initializers;

namespace DeepLearningCNTK.Layers
{
    public class Dense : Layer
    {
        private Parameter _weight;
        private Parameter _bias;
        private Function _result;

        /// <summary>
        /// Missing arguments default to a linear activation, a Xavier kernel initializer and a
        /// constant-zero bias initializer.
        /// </summary>
        public Dense(int outputDimension, Activation activationFunction = null,
            Initializer kernelInitializer = null, Initializer biasInitializer = null, string name = "Dense") : base(name, outputDimension,
            activationFunction??new Linear(), kernelInitializer??new XavierInitializer(1.0, 1, 0, 123u), biasInitializer??new ConstantInitializer(0.0f))
        {
        }

        public override Function Call(Function input, DeviceDescriptor device)
        {
            // Later calls return the first graph even if a different input is passed.
            if (_result != null)
                return _result;
            var dataType = input.DataType;
            InputDimension = input.Shape[0];

            _weight = new Parameter(new[] { OutputDimension, InputDimension }, dataType, KernelInitializer.Create(), device, "w");
            _bias = new Parameter(new[] { OutputDimension }, dataType, BiasInitializer.Create(), device, "b");

            Function t = CNTKLib.Times(_weight, input) + _bias;
            Function u = Activation.Call(t);
            _result = Function.Alias(u, Name);
            return _result;
        }

        public override int GetNumberParameters()
        {
            // Before Call both parameters are null, so the sum is null and 0 is returned; with 10
            // outputs and 784 inputs it is 7840 + 10 = 7850.
            return _weight?.Shape.TotalSize + _bias?.Shape.TotalSize ?? 0;
        }

        public override void Dispose()
        {
            if (_result == null) return;
            _weight.Dispose();
            _bias.Dispose();
            _result.Dispose();
        }
    }
}
