/*
 * Abstract molecule regression trainer listed through INamedListItem; unlike the peptide version,
 * it trains only from paired arrays of molecules and target values.
 */
using BaseLibS.Api;
using BaseLibS.Param;
using System;

namespace MsLib.Predict.RegressionMetab
{
    public abstract class MoleculeRegressionMethod: INamedListItem
    {
        public abstract MoleculeRegressionModel Train(MoleculeInstance[] x, double[] y, Parameters param);

        public abstract Parameters Parameters { get; }

        public abstract String Name { get; }

        public abstract string Description { get; }

        public abstract float DisplayRank { get; }

        public abstract bool IsActive { get; }
    }
}
