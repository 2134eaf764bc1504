namespace DorleRaLibS.Domains.Peptides.Dia.Library
{
    /// <summary>
    /// An ion of a spectral library transition list: its m/z, charge and retention time.
    /// </summary>
    public abstract class BaseTransition
    {
        public readonly double mz;
        public readonly int charge;
        public readonly float retentionTime;

        protected BaseTransition(double mz, int charge, float retentionTime) {
            this.mz = mz;
            this.charge = charge;
            this.retentionTime = retentionTime;
        }
    }
}
