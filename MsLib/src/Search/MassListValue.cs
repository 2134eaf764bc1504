/*
 * Holds one mass list together with its parallel per-peak arrays: annotations, dependencies,
 * ranks, left and right neighbours, and optional bin indices. To save memory, each mass is split
 * into a ushort integer part and a float fraction, and the Masses getter rebuilds the doubles from
 * them.
 */
using MsLib.Annot;
using System;

namespace MsLib.Search
{
    public class MassListValue : IDisposable
    {
        private ushort[] intMass;
        private float[] fracMass;

        internal PeakAnnotation[] PeakAnnotations { get; private set; }
        internal short[] Dependent { get; private set; }
        internal short[] Ranks { get; private set; }
        internal short[] Left { get; set; }
        internal short[] Right { get; set; }
        internal int MassesLen { get; }

        internal int[] BinInds { get; set; }

        internal MassListValue(double[] masses, int massesLen, PeakAnnotation[] peakAnnotations, short[] dependent, short[] ranks) : this(masses, massesLen, peakAnnotations, dependent, ranks, null, null)
        {
        }

        internal MassListValue(double[] masses, int massesLen, PeakAnnotation[] peakAnnotations, short[] dependent, short[] ranks, short[] left, short[] right)
        {
            // Only the first massesLen entries of masses are used. The split assumes each mass
            // lies between 0 and 65535.
            intMass = new ushort[massesLen];
            fracMass = new float[massesLen];
            for (int i = 0; i < massesLen; i++)
            {
                double val = masses[i];
                // The cast truncates. For example, 1234.5678 becomes intMass 1234 and fracMass
                // about 0.5678f.
                ushort intVal = (ushort)val;
                intMass[i] = intVal;
                fracMass[i] = (float)(val - intVal);
            }
            MassesLen = massesLen;
            PeakAnnotations = peakAnnotations;
            Dependent = dependent;
            Ranks = ranks;
            Left = left;
            Right = right;
        }

        internal double[] Masses
        {
            get
            {
                // Each call allocates a new array. The rebuilt values carry float precision in
                // their fractional part.
                double[] masses = new double[MassesLen];
                for (int i = 0; i < masses.Length; i++)
                {
                    masses[i] = intMass[i] + (double)fracMass[i];
                }

                return masses;
            }
        }

        /// <summary>
        /// Each mass is converted to a bin index through AndromedaScorePositioning.MassToInd, which
        /// receives args.isPpm and f. The resulting array is parallel to masses.
        /// </summary>
        public static int[] CalcBinInds(ScoreArgs args, double[] masses, int massesLen, double f)
        {
            int[] res = new int[massesLen];
            for (int i = 0; i < massesLen; i++)
            {
                res[i] = AndromedaScorePositioning.MassToInd(args.isPpm, f, masses[i]);
            }

            return res;
        }

        /// <summary>
        /// After Dispose the Masses getter cannot be used, because MassesLen is kept but the
        /// backing arrays are null.
        /// </summary>
        public void Dispose()
        {
            Dependent = null;
            Ranks = null;
            Left = null;
            Right = null;
            intMass = null;
            fracMass = null;
            PeakAnnotations = null;
            BinInds = null;
        }
    }
}
