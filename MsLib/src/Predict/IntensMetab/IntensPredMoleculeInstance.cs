/*
 * Molecule instance passed to MoleculeIntensPredMethod.Train; adds nothing to MoleculeInstance.
 */
namespace MsLib.Predict.IntensMetab
{
    public class IntensPredMoleculeInstance : MoleculeInstance
    {
        public IntensPredMoleculeInstance():base()
        {

        }
    }
}
