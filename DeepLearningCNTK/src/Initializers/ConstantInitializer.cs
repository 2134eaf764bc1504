/*
 * Produces a CNTK initializer setting that fills a parameter with one fixed value, such as the 0
 * used for LSTM biases.
 */
using CNTK;

namespace DeepLearningCNTK.Initializers
{
    public class ConstantInitializer : Initializer
    {
        private readonly float _initValue;
        public ConstantInitializer(float initValue)
        {
            _initValue = initValue;
        }

        /// <inheritdoc />
        public override CNTKDictionary Create()
        {
         return CNTKLib.ConstantInitializer(_initValue);
        }
    }
}
