/*
 * Declares the contract for protein-level quantification data: protein groups, identified and
 * modification-specific peptides, evidence and sites, plus LabelFree, Ibaq and TopN result slots.
 * Callers reach elements through count properties and index getters. Separate Read and Write
 * methods load or save individual parts, and two SetData overloads replace the held data. The
 * interface itself fixes no order for these calls.
 */
using System.Collections.Generic;
using BaseLibS.Data;
using MsLib.Data.Evidence;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Data.Sites;
namespace MsLib.Search;

public interface IProteinQuantData
{
    public Site[][] Sites { get; set; }

    public LabelFreeQuantResult[] LabelFreeResult { get; set; }

    public int ProteinGroupCount { get; }

    public int PeptideCount { get; }

    /// <summary>
    /// Nullable, so readers check for null before using the Ibaq result; TopNResult below follows
    /// the same rule.
    /// </summary>
    public IbaqResult? IbaqResult { get; set; }

    public TopNQuantResult? TopNResult { get; set; }

    public ProteinGroup GetProteinGroupAt(int index);

    public ModificationSpecificPeptide GetModifiedPeptideAt(int index);

    /// <summary>
    /// Overload that also receives an int-keyed map of identified peptides to work with.
    /// </summary>
    public ModificationSpecificPeptide GetModifiedPeptideAt(int index, IDictionary<int, IdentifiedPeptide> peptideMap);

    public bool AreQuantifiableModifications(ushort[] modificationTypes);

    public IdentifiedPeptide GetPeptideAt(int index);

    /// <summary>
    /// May return null, so callers check the result before use.
    /// </summary>
    public Site? GetSiteAt(int index, int imod);

    public bool IsCustomQuantification { get; }

    public string TmpLfqPrefix { get; }

    public string LfqNormPrefix { get; }

    public string Folder { get; }

    public string[] GetInternalModifications();

    public void ReadLabelFree();

    public void WriteLabelFree();

    public void SetData(ProteinGroup[] proteinGroups, IdentifiedPeptideList newPeptides, int[] toArray, int[] ints, int[] toArray1, int[] ints1, int[] toArray2,
        int[] ints2, int[] toArray3, int[] ints3);

    public IdentifiedPeptideList GetPeptides();

    /// <summary>
    /// ProteinGroups and Peptides are nullable, unlike the values GetProteinGroupAt and GetPeptides
    /// return.
    /// </summary>
    public ProteinGroup[]? ProteinGroups { get; set; }

    public IdentifiedPeptideList? Peptides { get; set; }

    public int ModSpecificPeptideCount { get; }

    public EquatableArray<string>[] AllEnzymes { get; }

    public byte MaxMultiplicity { get; }

    public void ReadPeptides();

    public int GetSiteCount(int i);

    public void ReadProteinGroups();

    public void ReadSites();

    public AbstractEvidence GetEvidenceAt(int ind);

    public void InitSites();

    public void WriteIbaq();

    public void WriteTopN();

    public void SetData(UnidentifiedPeptideList proteinGroups);

    public bool HasProteinNames { get; }

    public bool HasGeneNames { get; }
}
