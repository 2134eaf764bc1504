// Stand-in for the distance interface of BaseLibS: a metric between two numeric vectors.
using System.Collections.Generic;

namespace BaseLibS.Num.Cluster
{
    public interface IDistance
    {
        double Get(IList<double> x, IList<double> y);
    }
}
