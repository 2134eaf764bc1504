namespace DorleRaLib.Forms
{
    /// <summary>
    /// A precursor that real-time acquisition picked for MS/MS, at its m/z and retention time;
    /// the heat map marks candidates and those already sequenced.
    /// </summary>
    public class Candidate
    {
        public Candidate(double mz, double time)
        {
            Mz = mz;
            Time = time;
        }

        public double Mz { get; }
        public double Time { get; }
    }
}
