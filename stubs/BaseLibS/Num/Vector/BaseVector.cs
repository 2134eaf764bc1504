// Stand-in for BaseLibS.Num.Vector.BaseVector: a read-only numeric feature vector.
using System.Collections.Generic;

namespace BaseLibS.Num.Vector
{
    public abstract class BaseVector
    {
        public abstract int Length { get; }
        public abstract double this[int i] { get; set; }

        public abstract BaseVector Copy();

        public bool ContainsNaNOrInf()
        {
            for (int i = 0; i < Length; i++)
                if (double.IsNaN(this[i]) || double.IsInfinity(this[i])) return true;
            return false;
        }

        public double[] ToArray()
        {
            var r = new double[Length];
            for (int i = 0; i < r.Length; i++) r[i] = this[i];
            return r;
        }
    }

    public class DoubleArrayVector : BaseVector
    {
        private readonly double[] values;

        public DoubleArrayVector(IList<double> values)
        {
            this.values = new double[values.Count];
            values.CopyTo(this.values, 0);
        }

        public override int Length => values.Length;
        public override double this[int i]
        {
            get => values[i];
            set => values[i] = value;
        }

        public override BaseVector Copy() => new DoubleArrayVector(values);
    }
}
