namespace MsLib.Data.Evidence {
    /// <summary>Tag written before each evidence record; AbstractEvidence.Read dispatches on it.</summary>
    public enum EvidenceType {
        MULTIPLET,
        MULTIPLET_MSMS_REC,
        MULTIPLET_MATCH,
        MULTIPLET_MATCH_MSMS,
        MULTIPLET_SEC_PEPTIDE,
        MULTIPLET_SEC_PSM,
        PEAK_MSMS_REC,
        PSEUDO_PEAK_MSMS,
        TIMS_MULTIPLET_MATCH
    }
}
