// Stand-in for NumPluginBase.Distance.EuclideanDistance.
using System;
using System.Collections.Generic;
using BaseLibS.Num.Cluster;

namespace NumPluginBase.Distance
{
    public class EuclideanDistance : IDistance
    {
        public double Get(IList<double> x, IList<double> y)
        {
            double s = 0;
            for (int i = 0; i < x.Count; i++) s += (x[i] - y[i]) * (x[i] - y[i]);
            return Math.Sqrt(s);
        }
    }
}
