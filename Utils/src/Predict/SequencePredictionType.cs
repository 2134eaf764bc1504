/*
 * Lists five prediction kinds; RnnCntk is zero, the default value.
 */
namespace Utils.Predict
{
	public enum SequencePredictionType
	{
		RnnCntk,
        RnnTensorflow,
        Xgboost,
        Svm,
        Fcnn
    }
}
