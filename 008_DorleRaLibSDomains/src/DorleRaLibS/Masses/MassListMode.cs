namespace DorleRaLibS.Masses
{
    /// <summary>
    /// None is last here, so the default value of this enum is SmallMolecules, not None.
    /// </summary>
    public enum MassListMode { SmallMolecules, CustomLists, AndromedaLists, PeptdeMasses, PeptideFragments, None}
}
