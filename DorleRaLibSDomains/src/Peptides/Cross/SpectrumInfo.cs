using BaseLibS.Ms;

namespace DorleRaLibS.Domains.Peptides.Cross
{
    /// <summary>
    /// One MS3 spectrum prepared for the search at one candidate charge of its parent: peaks,
    /// fragmentation, neutral mass and m/z, its scan and parent MS2 scan, and how the charge was
    /// assigned.
    /// </summary>
    public class SpectrumInfo
    {
        public double[] Masses { get; }
        public float[] Intensities { get; }
        public FragmentationTypeEnum Fte { get; }
        public double Mass { get; }
        public double Mz { get; }
        public int Charge { get; }
        public int ScanNumber { get; }
        public int ScanNumberMs2 { get; }
        public string Type { get; }

        public SpectrumInfo(double[] masses, float[] intensities, FragmentationTypeEnum fte, double mass, double mz, int charge,
            int scanNumber, int scanNumberMs2, string type)
        {
            Masses = masses;
            Intensities = intensities;
            Fte = fte;
            Mass = mass;
            Mz = mz;
            Charge = charge;
            ScanNumber = scanNumber;
            ScanNumberMs2 = scanNumberMs2;
            Type = type;
        }
    }
}
