/*
 * Lists the cross-link search modes as one enum; most member names join two protein sets with an
 * X, first set before second, and the members from ProteinNetwork on are named without that
 * pattern.
 */
namespace MsLib.Search.Crosslink {
    /// <summary>Which protein sets are combined when cross-linked peptide pairs are searched.</summary>
    public enum CrosslinkMode {
        /// <summary>
        /// The members have no explicit values, so they are numbered from 0 in this order (this one
        /// is 0, the last is 23). Inserting or reordering a member changes the number of every
        /// member after it.
        /// </summary>
        AllProteinsXAllProteins,
        AllProteinsXIdentifiedProteins,
        AllProteinsXPeptidesWithMod,
        AllProteinsXSpecificProteins,
        AllProteinsXSpecificSites,
        IdentifiedProteinsXIdentifiedProteins,
        IdentifiedProteinsXPeptidesWithMod,
        IdentifiedProteinsXSpecificProteins,
        IdentifiedProteinsXSpecificSites,
        PeptidesWithModXPeptidesWithMod,
        PeptidesWithModXSpecificProteins,
        PeptidesWithModXSpecificSites,
        SpecificProteinsXSpecificProteins,
        SpecificProteinsXSpecificSites,
        SpecificSitesXSpecificSites,
        ProteinNetwork,
        SingleProteinCrosslinkAndDiSaturated,
        CleavableCrosslinkerCrosslinkAndDiUnsaturatedProteinPairs,
        CleavableCrosslinkerCrosslinkAndDiSaturated,
        Cleavable,
        CleavableHighRes,
        CleavableStub,
        CleavableStubHighRes,
        CleavableStubHighResHighAcc
    }
}
