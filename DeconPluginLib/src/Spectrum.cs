/*
 * Holds a spectrum as parallel mass and intensity arrays, plus an index, a retention-time range
 * and a file name. It converts to and from a one-line text form of space-separated mass:intensity
 * pairs.
 */
using System;

namespace DeconPluginLib
{
    public class Spectrum
    {
        public double[] Masses { get; set; }
        public float[] Intensities { get; set; }
        public double RetentionTimeStart { get; set; }
        public double RetentionTimeEnd { get; set; }
        public int Index { get; set; }
        public string FileName { get; set; }
        /// <summary>
        /// Sets the index and both retention times to zero and the file name to empty.
        /// </summary>
        public Spectrum(double[] masses, float[] intensities) : this(0, 0, 0, masses, intensities)
        {
        }

        public Spectrum(int index, double retentionTimeStart, double retentionTimeEnd, double[] masses, float[] intensities, string fileName = "")
        {
            Index = index;
            RetentionTimeStart = retentionTimeStart;
            RetentionTimeEnd = retentionTimeEnd;
            Masses = masses;
            Intensities = intensities;
            FileName = fileName;

        }

        public Spectrum(string lineWithTuples)
        {
            FromTupleString(lineWithTuples);
        }

        public string ToTupleString()
        {
            var text = "";
            // Intensities must be at least as long as Masses.
            for (var i = 0; i < Masses.Length; i++)
            {
                // Writes four decimals in scientific notation using the current culture, so 1234.5
                // becomes "1.2345E+003". Values keep only five significant digits, so a round trip
                // loses precision.
                text += Masses[i].ToString("E04") ;
                text += ":";
                text += Intensities[i].ToString("E04");
                text += " ";
            }
            text += "\n";
            return text;
        }

        public void FromTupleString(string line)
        {
            // A null separator splits on any whitespace, and empty entries are removed. Repeated
            // spaces and the trailing newline therefore add no pairs.
            var split = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            Masses = new double[split.Length];
            Intensities = new float[split.Length];
            for (var i = 0; i < split.Length; i++)
            {
                var massInt = split[i].Split(':');
                // Parsing uses the current culture, matching how the text was written. A token
                // without ':' throws IndexOutOfRangeException.
                Masses[i] = double.Parse(massInt[0]);
                Intensities[i] = float.Parse(massInt[1]);
            }
        }
    }
}
