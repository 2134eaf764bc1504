/*
 * Describes combined-run metadata: whether gene and protein names exist, maximum multiplicity and
 * charge, enzymes, amino acids, variable modifications, TIMS and MS/MS flags, custom
 * quantification and label-free results, plus ReadFileInfo and internal modification names.
 */
using BaseLibS.Data;

namespace MsLib.Data.Protein
{

    public interface ICombinedDataProvider
    {
        bool HasGeneNames { get; }
        bool HasProteinNames { get; }
        byte MaxMultiplicity { get; }
        int TotalMaxCharge { get; }
        EquatableArray<string>[] AllEnzymes { get; }
        char[] AllAas { get; }
        string[] AllVarMods { get; }
        bool HasTims { get; }
        bool HasMsms { get; }
        bool IsCustomQuantification { get; }
        LabelFreeQuantResult[] LabelFreeResult { get; }
        string[] GetInternalModifications();
        void ReadFileInfo();
    }
}
