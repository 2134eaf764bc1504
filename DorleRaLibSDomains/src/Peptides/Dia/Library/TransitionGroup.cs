/*
 * Precursor of a library transition group. It adds the protein, modified sequence, decoy flag and
 * fragments to the m/z, charge and retention time that BaseTransition holds.
 */
namespace DorleRaLibS.Domains.Peptides.Dia.Library
{
    public class TransitionGroup : BaseTransition
    {
        public readonly string proteinName;
        public readonly string peptideModSequence;
        public readonly bool decoy;
        public readonly Fragment[] fragments;

        public TransitionGroup(double mz, int charge, float rt, string proteinName, string peptideModSequence, bool decoy, Fragment[] fragments) : base(mz, charge, rt) {
            this.proteinName = proteinName;
            this.peptideModSequence = peptideModSequence;
            this.decoy = decoy;
            this.fragments = fragments;
        }

        public override string ToString() {
            // m/z and retention time use N1: one decimal with the current culture's digit
            // grouping, so 1234.5 shows as 1,234.5 under en-US.
            return string.Format("TransitionGroup[{0}] {1:N1}|{2}|{3:N1}|{4}|{5}|{6}", this.fragments.Length, this.mz,this.charge,this.retentionTime,this.proteinName, this.peptideModSequence, this.decoy);
        }
    }
}
