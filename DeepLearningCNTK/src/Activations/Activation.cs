/*
 * Base for activation wrappers: subclasses turn one CNTK Function into another in Call, and
 * ToString shows Name, adding the axis unless it is -1.
 */
using CNTK;

namespace DeepLearningCNTK.Activations
{
    public abstract class Activation
    {
        /// <summary>
        /// Call Function
        /// </summary>
        public abstract Function Call(Function variable);

        public string Name { get; }
        public int NumberAxis { get; }
        protected Activation(string name,int numberAxis)
        {
            Name = name;
            NumberAxis = numberAxis;
        }
        public override string ToString()
        {
            return NumberAxis==-1? $"{Name}": $"{Name}(axis={NumberAxis})";
        }
    }
}
