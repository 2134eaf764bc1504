/*
 * Predicts an intensity for each peak annotation from prediction parameters.
 */
using System.Collections.Generic;
using MsLib.Annot;

namespace MsLib.Predict.Intens
{
    public interface IPredModel
    {
        Dictionary<PeakAnnotation, double> GetPrediction(PredParams param);
    }
}
