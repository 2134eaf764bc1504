/*
 * Base for predictors that hold serialized model bytes and return intensities per peak annotation.
 */
using MsLib.Annot;
using System.Collections.Generic;

namespace MsLib.Predict.Intens
{
    public abstract class PredModel : IPredModel
    {
        protected byte[] Model { get; set; }

        public abstract Dictionary<PeakAnnotation, double> GetPrediction(PredParams param);
    }
}
