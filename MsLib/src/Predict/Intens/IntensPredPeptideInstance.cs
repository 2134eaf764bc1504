/*
 * A PeptideInstance subtype used as a training input by IntensPredMethod.Train.
 */
using BaseLibS.Api;
using BaseLibS.Num;
using BaseLibS.Param;
using BaseLibS.Util;
using sd = System.Diagnostics;

namespace MsLib.Predict.Intens
{
    public class IntensPredPeptideInstance : PeptideInstance
    {
        public IntensPredPeptideInstance() : base()
        {
        }


    }
}
