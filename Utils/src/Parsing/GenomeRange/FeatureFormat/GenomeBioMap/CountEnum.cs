/*
 * Offers three choices, where Both covers Gene and SpliceGraph together; Gene is the zero default.
 */
namespace Utils.Parsing.GenomeRange.FeatureFormat.GenomeBioMap
{
    public enum CountEnum
    {
        Gene,
        SpliceGraph,
        Both
    }
}
