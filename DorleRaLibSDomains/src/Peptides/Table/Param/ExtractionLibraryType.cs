namespace DorleRaLibS.Domains.Peptides.Table.Param
{
    /// <summary>
    /// The values of a group's DIA library type: 0 is a library given as peptide, evidence and
    /// MS/MS tables of an earlier run.
    /// </summary>
    public static class ExtractionLibraryType
    {
        public const int dorleRa = 0;
    }
}
