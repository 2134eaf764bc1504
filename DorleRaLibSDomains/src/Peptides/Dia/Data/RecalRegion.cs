/*
 * Stores, for a series of sample values, a recalibration delta with lower and upper bounds, and
 * tests whether a (sample value, delta) pair falls inside the bounds at the sample point chosen by
 * ArrayUtils.ClosestIndex. Write and the BinaryReader constructor handle the four arrays in the
 * same order, so that order must stay in step on both sides.
 */
using BaseLibS.Util;
using System;
using System.IO;

namespace DorleRaLibS.Domains.Peptides.Dia.Data
{
    [Serializable]
    public class RecalRegion
    {
        public readonly double[] sampleVals;

        public readonly double[] delta;

        public readonly double[] deltaLower;

        public readonly double[] deltaUpper;

        public RecalRegion(double[] sampleVals, double[] delta, double[] deltaLower, double[] deltaUpper,
            double increaseFactor)
        {
            this.sampleVals = sampleVals;
            this.delta = delta;
            this.deltaLower = deltaLower;
            this.deltaUpper = deltaUpper;
            // The bounds arrays passed in are stored and then widened in place, so the caller's
            // arrays change too. Example: lower 1, upper 3, factor 0.5 gives width 2, upper 4 and
            // lower 0. The loop runs over delta.Length, so both bound arrays must be at least that
            // long.
            for (var ind = 0; ind < delta.Length; ind++)
            {
                var width = deltaUpper[ind] - deltaLower[ind];
                deltaUpper[ind] += (increaseFactor * width);
                deltaLower[ind] -= (increaseFactor * width);
            }
        }

        /// <summary>
        /// Reads the arrays in the order Write emits them. The widening is not applied again,
        /// because the stored bounds are already widened.
        /// </summary>
        public RecalRegion(BinaryReader reader)
        {
            sampleVals = FileUtils.ReadDoubleArray(reader);
            delta = FileUtils.ReadDoubleArray(reader);
            deltaLower = FileUtils.ReadDoubleArray(reader);
            deltaUpper = FileUtils.ReadDoubleArray(reader);
        }

        public void Write(BinaryWriter writer)
        {
            FileUtils.Write(sampleVals, writer);
            FileUtils.Write(delta, writer);
            FileUtils.Write(deltaLower, writer);
            FileUtils.Write(deltaUpper, writer);
        }

        public bool Fits(double sampleVal, double delta1)
        {
            var ind = BaseLibS.Num.ArrayUtils.ClosestIndex(sampleVals, sampleVal);
            // Both bounds are inclusive. Only the bounds at the single index returned for
            // sampleVal are checked, with no interpolation between neighbouring sample values.
            return (delta1 <= deltaUpper[ind]) && (delta1 >= deltaLower[ind]);
        }
    }
}
