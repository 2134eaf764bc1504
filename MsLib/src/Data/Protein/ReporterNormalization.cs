/*
 * Reporter normalization choices: none, or the median or weighted median of ratios to a reference.
 */
namespace MsLib.Data.Protein
{
    public enum ReporterNormalization
    {
        None,
        MedianOfRatioToReference,
        WeightedMedianOfRatioToReference
    }
}
