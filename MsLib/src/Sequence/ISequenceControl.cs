/*
 * Declares sequence-view data as per-group arrays of protein lengths, protein ids, peptide ids and
 * Razor flags, with GroupIndices alongside. Track-info getters are addressed by a protein-group
 * index plus a protein index within that group.
 */
using BaseLibS.Mol;
namespace MsLib.Sequence;

public interface ISequenceControl
{
    public int[][] ProteinLengths { get; }

    public string[][] ProteinIds { get; }

    public int[] GroupIndices { get; }

    public int[][] PeptideIds { get; }

    public bool[][] Razor { get; }

    public KnownModsTrackInfo GetKnownModsInfo(int protGroupInd, int protInd);

    public MeasuredModsTrackInfo GetMeasuredModsInfo(int protGroupInd, int protInd);

    public PfamDomainsTrackInfo GetPfamDomainsInfo(int protGroupInd, int protInd);

    public UniprotFeatureTrackInfo GetUniprotFeatureInfo(int protGroupInd, int protInd, string title);

    /// <summary>
    /// Takes a protein id directly, with a peptide id array and a bool array.
    /// </summary>
    public SequenceTrackInfo GetSequenceInfo(string protId, int[] peptideId, bool[] bools);
}
