namespace DorleRaLibS.Domains.Metabolites.Features
{
    /// <summary>
    /// Which isotopologue of a molecule a feature is: the number of extra neutrons over the
    /// monoisotopic form (0 = monoisotopic, 1 = mis1, 2 = mis2, ...). Stored as that number.
    /// </summary>
    public enum IsotopeCombination
    {
        Monoisotope,
        Mis1,
        Mis2,
        Mis3
    }

    public static class MassUtil
    {
        /// <summary>
        /// The isotopologue that the heavy atoms of a composition make: one extra neutron per
        /// 13C, 2H and 15N, two per 18O. For example Cx2 gives Mis2.
        /// </summary>
        public static IsotopeCombination GetCombination(BaseLibS.Mol.Molecule heavyAtoms)
        {
            return (IsotopeCombination)(heavyAtoms.CountAtoms("Cx") + heavyAtoms.CountAtoms("Hx") +
                                        heavyAtoms.CountAtoms("Nx") + 2 * heavyAtoms.CountAtoms("Ox"));
        }
    }
}
