namespace MsLib.Data.Protein {
    /// <summary>The per-protein facts protein assembly needs, kept without the sequence.</summary>
    public class ProtInfo3 {
        public string Description { get; }
        public int Length { get; }
        public bool Decoy { get; }
        public bool Contaminant { get; }
        public string TaxonomyId { get; }

        public ProtInfo3(BaseLibS.Ms.Data.Protein.Protein protein) {
            Description = protein.Description;
            Length = protein.Length;
            Decoy = protein.Decoy;
            Contaminant = protein.Contaminant;
            TaxonomyId = protein.TaxonomyId;
        }
    }
}
