/*
 * Concrete activations, each passing the given CNTK function through one CNTKLib operation, except
 * Linear, which returns its input unchanged; all but Softmax fix the axis at -1, so their ToString
 * prints only the name.
 */
using CNTK;

namespace DeepLearningCNTK.Activations
{
    public class Linear : Activation
    {
        public Linear() : base("Linear",-1)
        {

        }
        /// <inheritdoc />
        public override Function Call(Function variable)
        {
             // Identity: no graph node is added, so the caller gets back the same Function object
             // it passed in.
             return  variable;
        }

       
    }

    public class ReLU : Activation
    {
        public ReLU():base("ReLU",-1)
        {
        }
        /// <inheritdoc />
        public override Function Call(Function variable)
        {
            return CNTKLib.ReLU(variable);
        }


    }

    public class Sigmoid : Activation
    {
        public Sigmoid():base("Sigmoid",-1)
        {
        }
        /// <inheritdoc />
        public override Function Call(Function variable)
        {
            return CNTKLib.Sigmoid(variable);
        }

       
    }

    public class Softmax : Activation
    {
        public Softmax(int numberAxis = -1) : base("Softmax", numberAxis)
        {

        }
        /// <inheritdoc />
        public override Function Call(Function variable)
        {
            // Axis -1, the default, uses CNTKLib's default Softmax axis; any other value builds an
            // Axis from that index, e.g. new Softmax(1) normalizes along axis 1 and prints as
            // Softmax(axis=1).
            return NumberAxis==-1? CNTKLib.Softmax(variable): CNTKLib.Softmax(variable, new Axis(NumberAxis));
        }

    }

    public class Softplus : Activation
    {

        public Softplus() : base("Softplus", -1)
        {

        }
        /// <inheritdoc />
        public override Function Call(Function variable)
        {
            return CNTKLib.Softplus(variable);
        }
    }

    public class Tanh : Activation
    {
        public Tanh():base("Tanh",-1)
        {
        }
        /// <inheritdoc />
        public override Function Call(Function variable)
        {
            return CNTKLib.Tanh(variable);
        }

       

       
    }
}
