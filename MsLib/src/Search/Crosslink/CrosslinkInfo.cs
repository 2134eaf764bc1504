/*
 * Holds a peptide sequence string with flags for whether the first peptide is alpha and whether a
 * protein N- or C-terminus is present, plus an MsCleavableSymmetry value; every field is public
 * and mutable.
 */
using MsLib.Data.Peptide;

namespace MsLib.Search.Crosslink;

public class CrosslinkInfo {
    public string Sequence;
    public bool IsFirstPeptide_Alpha;
    public bool HasProteinNterm;
    public bool HasProteinCterm;
    public MsCleavableSymmetry MsCleavableSymmetries;

    public CrosslinkInfo(string sequence, bool isFirstPeptideAlpha, bool hasProteinNterm, bool hasProteinCterm, MsCleavableSymmetry msCleavableSymmetries) {
        Sequence = sequence;
        IsFirstPeptide_Alpha = isFirstPeptideAlpha;
        HasProteinNterm = hasProteinNterm;
        HasProteinCterm = hasProteinCterm;
        MsCleavableSymmetries = msCleavableSymmetries;
    }

    /// <summary>
    /// Sets the same four fields as the five-argument constructor but fixes the symmetry at
    /// MsCleavableSymmetry.None.
    /// </summary>
    public CrosslinkInfo(string sequence, bool isFirstPeptideAlpha, bool hasProteinNterm, bool hasProteinCterm) {
        Sequence = sequence;
        IsFirstPeptide_Alpha = isFirstPeptideAlpha;
        HasProteinNterm = hasProteinNterm;
        HasProteinCterm = hasProteinCterm;
        MsCleavableSymmetries = MsCleavableSymmetry.None;
    }
}
