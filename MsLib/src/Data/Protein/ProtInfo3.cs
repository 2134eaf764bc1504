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

        /// <summary>Without a protein database: decoy and contaminant follow from the id's prefix, the rest is unknown.</summary>
        public ProtInfo3(string proteinId) {
            Description = "";
            Decoy = proteinId.StartsWith(BaseLibS.Ms.Data.Protein.ProteinSet.decoyPrefix);
            Contaminant = proteinId.StartsWith(BaseLibS.Ms.Data.Protein.ProteinSet.contaminantPrefix);
            TaxonomyId = "";
        }
    }
}
