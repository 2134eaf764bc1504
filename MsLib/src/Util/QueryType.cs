/*
 * Query input kinds; Multiplet has value zero and is the default.
 */
namespace MsLib.Util;

public enum QueryType
{
    Multiplet,
    Isotope,
    Peak,
    Compomics,
    Oud,
    Csv
}
