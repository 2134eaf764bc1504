namespace DorleRaLibS.Masses
{
    /// <summary>
    /// None is last here, so the default value of this enum is SmallMolecules, not None.
    /// </summary>
    public enum MassListMode { SmallMolecules, CustomLists, AndromedaLists, PeptdeMasses, PeptideFragments, None,
        // The viewer's names for the same lists: custom lists hold the metabolomics masses.
        Metabolomics = CustomLists, GlycoPeptides = AndromedaLists, Pre = PeptdeMasses, Post = PeptideFragments, Custom = None}
}
