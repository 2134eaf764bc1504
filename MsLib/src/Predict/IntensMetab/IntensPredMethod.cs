using BaseLibS.Api;
using BaseLibS.Param;


namespace MsLib.Predict.IntensMetab
{
    /// <summary>
    /// Abstract method for intensity prediction
    /// </summary>
    public abstract class MoleculeIntensPredMethod : INamedListItem
    {
        ///<summary>
        /// Trains the method and creates the model.
        ///</summary>
        public abstract MoleculeIntensPredModel Train(IntensPredMoleculeInstance[] x, double[] y, Parameters param);
        
        public abstract Parameters Parameters { get; }

        public abstract string Name { get; }

        public abstract string Description { get; }

        public abstract float DisplayRank { get; }

        public abstract bool IsActive { get; }
    }

    /// <summary>
    /// Abstract intensity prediction model
    /// </summary>
    public abstract class MoleculeIntensPredModel
    {
    }
}
