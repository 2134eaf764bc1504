/*
 * Abstract trainer that fits an IntensPredModel from peptide instances, their target values and
 * parameters, and carries the name, description, rank and active flag of a list item.
 */
using BaseLibS.Api;
using BaseLibS.Param;
using BaseLibS.Num.Vector;
using MsLib.Predict;

namespace MsLib.Predict.Intens
{
    public abstract class IntensPredMethod : INamedListItem
    {
        public abstract IntensPredModel
            Train(IntensPredPeptideInstance[] x, double[] y, Parameters param);
        public abstract Parameters Parameters { get; }
        public abstract string Name { get; }
        public abstract string Description { get; }
        public abstract float DisplayRank { get; }
        public abstract bool IsActive { get; }

    }
}
