namespace MsLib.Data.Evidence {
    /// <summary>
    /// Tag written before each evidence record; AbstractEvidence.Read dispatches on it. The
    /// values leave out the tags that subclasses write as plain numbers (3, 7 to 11, 14 to 17).
    /// </summary>
    public enum EvidenceType {
        MULTIPLET = 0,
        PEAK_MSMS_REC = 1,
        MULTIPLET_MSMS_REC = 2,
        MULTIPLET_MATCH = 4,
        MULTIPLET_SEC_PEPTIDE = 5,
        MULTIPLET_MATCH_MSMS = 6,
        TIMS_MULTIPLET_MATCH = 12,
        PSEUDO_PEAK_MSMS = 13,
        MULTIPLET_SEC_PSM = 18
    }
}
