/*
 * Selects between two prediction targets a model can serve.
 */
using CNTK;

namespace DeepLearningCNTK.Models
{
    public enum PredictionType
    {
        RetentionTime,
        CorrectionFactor
    }
}
