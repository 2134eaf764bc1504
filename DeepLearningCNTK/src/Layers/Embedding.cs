/*
 * Builds a bias-free linear projection W·x with no activation, creating the weight matrix on the
 * first Call and returning the cached aliased graph afterwards.
 */
using CNTK;
using DeepLearningCNTK.Initializers;

namespace DeepLearningCNTK.Layers
{
    public class Embedding : Layer
    {
        private Parameter _weight;
        private Function _result;

        public Embedding(int outputDimension, Initializer kernelInitializer = null, string name = "Dense") : base(name, outputDimension, null, kernelInitializer?? new XavierInitializer(1.0, 1, 0, 123u), null)
        {
        }

        public override Function Call(Function input, DeviceDescriptor device)
        {
            if (_result != null)
                return _result;
            var dataType = input.DataType;
            InputDimension = input.Shape[0];

            // The weight has shape [OutputDimension, InputDimension], with InputDimension taken
            // from the first axis of the input, so the parameter count is their product.
            _weight = new Parameter(new[] { OutputDimension, InputDimension }, dataType, KernelInitializer.Create(), device, "w");

            Function t = CNTKLib.Times(_weight, input);
            _result = Function.Alias(t, Name);
            return _result;
        }

        public override int GetNumberParameters()
        {
            return _weight?.Shape.TotalSize ?? 0;
        }

        public override void Dispose()
        {
            // There is nothing to release before Call has built the weight.
            if (_result == null) return;
            _weight.Dispose();
            _result.Dispose();
        }
    }
}
