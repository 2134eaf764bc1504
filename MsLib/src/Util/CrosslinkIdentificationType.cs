/*
 * Crosslink identification categories, from a single peptide to protein crosslinks; SinglePeptide
 * is the default.
 */
namespace MsLib.Util;

public enum CrosslinkIdentificationType
{
    SinglePeptide,
    MonolinkedPeptide,
    LooplinkedPeptide,
    MonoAndLooplinkedPeptide,
    IntraProteinCrosslinkedPeptide,
    InterProteinCrosslinkedPeptide,
    ProteinCrosslinkedPeptide
}
