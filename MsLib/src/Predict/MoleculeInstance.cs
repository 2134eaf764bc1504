/*
 * Declares MoleculeInstance, an empty class used as the input type of molecule regression models.
 */
using BaseLibS.Mol;

namespace MsLib.Predict
{
    public class MoleculeInstance
    {
    }
}
