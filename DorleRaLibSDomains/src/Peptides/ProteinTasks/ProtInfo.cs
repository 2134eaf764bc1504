/*
 * Captures a snapshot of one protein: its length, contaminant and decoy flags, a description
 * capped at 256 characters, and a peptide map built from the protein using the enzyme and
 * variation settings in the parameter object, all fixed at construction.
 */
using BaseLibS.Ms.Data.Protein;
using DorleRaLibS.Domains.Peptides.Basic;

namespace DorleRaLibS.Domains.Peptides.ProteinTasks
{
    public class ProtInfo
    {
        public ProtInfo(Protein protein, DorleRaParams mqpar)
        {
            Length = protein.Length;
            AllPeptides = ProteinAssembly.GetPeptideToIndex(protein, mqpar, mqpar.independentEnzymes,
                mqpar.variationMode, mqpar.variationParseRule);
            Contaminant = protein.Contaminant;
            Decoy = protein.Decoy;
            Description = protein.Description;
            // A 300-character description keeps only its first 256 characters, and shorter ones
            // are kept whole.
            if (Description.Length > 256)
            {
                Description = Description.Substring(0, 256);
            }
        }

        public int Length { get; }
        public string Description { get; }
        public bool Contaminant { get; }
        public bool Decoy { get; }
        public System.Collections.Generic.Dictionary<string, string[]> AllPeptides { get; }
    }
}
