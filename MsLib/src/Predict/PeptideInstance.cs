/*
 * Holds one peptide's sequence and modification state, the input that peptide regression models
 * train on and predict from.
 */
using BaseLibS.Mol;

namespace MsLib.Predict
{
    public class PeptideInstance
    {
        public string Sequence { get; set; }

        public PeptideModificationState Modifications { get; set; }
    }
}
