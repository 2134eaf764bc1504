/*
 * Common base: Create returns a CNTKDictionary telling CNTK how to fill a new Parameter.
 */
using CNTK;

namespace DeepLearningCNTK.Initializers
{
    /// <summary>
    /// https://github.com/Microsoft/CNTK/wiki/CNTKDictionary-Usage-Guide
    /// </summary>
    public abstract class Initializer
    {
     

        public abstract CNTKDictionary Create();
    }
}
