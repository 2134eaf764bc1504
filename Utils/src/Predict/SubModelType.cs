/*
 * Unknown is zero, the default; Svm, Fcnn and Xgboost have different numbers than in
 * SequencePredictionType.
 */
namespace Utils.Predict
{
    public enum SubModelType : int
    {
	    Unknown,
		Svm,
        Fcnn,
        Xgboost
    }	
}
