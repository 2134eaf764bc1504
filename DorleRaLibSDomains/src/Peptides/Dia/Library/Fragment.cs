/*
 * Fragment ion of a library transition. It adds the ion type character, its series number and its
 * library intensity to the m/z, charge and retention time that BaseTransition holds.
 */
namespace DorleRaLibS.Domains.Peptides.Dia.Library
{
    public class Fragment : BaseTransition
    {
        public readonly char fragmentType;
        public readonly int fragmentSeriesNumber;
        public readonly double intensity;

        public Fragment(double mz, int charge, float rt, char fragmentType, int fragmentSeriesNumber, double intensity) : base(mz, charge, rt) {
            this.fragmentType = fragmentType;
            this.fragmentSeriesNumber = fragmentSeriesNumber;
            this.intensity = intensity;
        }
    }
}
