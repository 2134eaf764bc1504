/*
 * Three modes for composition prediction: none, train, or predict.
 */
namespace DorleRaLibS.Domains.Peptides.Matching
{
    public enum CompositionPredictionMode
    {
        None,
        Train,
        Predict
    }
}
