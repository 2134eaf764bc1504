// Stand-in for the list of vector regression methods offered for choice: 0 SVM, 1 linear regression, 2 KNN.
using BaseLibS.Api;
using BaseLibS.Num.Vector;
using NumPluginBase.Regression;

namespace NumPluginSvm
{
    public static class RegressionMethods
    {
        public static RegressionMethod Get(int index) =>
            index == 0 ? new SvmRegression() : index == 1 ? (RegressionMethod) new LinearRegression() : new KnnRegression();
    }
}
