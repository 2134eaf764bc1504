// Stand-in for the XGBoost .NET binding's classifier. The native booster is not available here;
// CheckDll only checks that a classifier can be made, so this class keeps the settings it is given.
namespace XGBoost
{
    /// <summary>
    /// Stub that only keeps its constructor settings. Unlike the binding's classifier, it has no
    /// methods to fit or to predict.
    /// </summary>
    public class XGBClassifier
    {
        public int MaxDepth { get; }
        public float LearningRate { get; }
        public int Estimators { get; }
        public bool Silent { get; }
        public string Objective { get; }
        public int Threads { get; }
        public float Gamma { get; }
        public int MinChildWeight { get; }
        public int MaxDeltaStep { get; }
        public float Subsample { get; }
        public float ColumnSampleByTree { get; }
        public float ColumnSampleByLevel { get; }
        public float RegAlpha { get; }
        public float RegLambda { get; }
        public float ScalePosWeight { get; }
        public float BaseScore { get; }
        public int Seed { get; }
        public float Missing { get; }
        public int ClassCount { get; }

        public XGBClassifier(int maxDepth, float learningRate, int estimators, bool silent, string objective,
            int threads, float gamma, int minChildWeight, int maxDeltaStep, float subsample,
            float columnSampleByTree, float columnSampleByLevel, float regAlpha, float regLambda,
            float scalePosWeight, float baseScore, int seed, float missing, int classCount)
        {
            MaxDepth = maxDepth;
            LearningRate = learningRate;
            Estimators = estimators;
            Silent = silent;
            Objective = objective;
            Threads = threads;
            Gamma = gamma;
            MinChildWeight = minChildWeight;
            MaxDeltaStep = maxDeltaStep;
            Subsample = subsample;
            ColumnSampleByTree = columnSampleByTree;
            ColumnSampleByLevel = columnSampleByLevel;
            RegAlpha = regAlpha;
            RegLambda = regLambda;
            ScalePosWeight = scalePosWeight;
            BaseScore = baseScore;
            Seed = seed;
            Missing = missing;
            ClassCount = classCount;
        }
    }
}
