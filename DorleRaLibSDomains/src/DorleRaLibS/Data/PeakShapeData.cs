/*
 * Bundles a peak-shape interpolator, an integer maximum index and an FWHM interpolator, and saves
 * or loads all three as one binary file.
 */
using System.IO;
using BaseLibS.Num;
using BaseLibS.Util;

// ReSharper disable RedundantNameQualifier

namespace DorleRaLibS.Data
{
    public class PeakShapeData
    {
        public LinearInterpolator peakShape;
        public int peakShapeMaxInd;
        public LinearInterpolator peakShapeFwhm;

        public PeakShapeData(LinearInterpolator peakShape, int peakShapeMaxInd, LinearInterpolator peakShapeFwhm)
        {
            this.peakShape = peakShape;
            this.peakShapeMaxInd = peakShapeMaxInd;
            this.peakShapeFwhm = peakShapeFwhm;
        }

        /// <summary>
        /// Reads in the same order that Write emits: shape, then FWHM, then the int. This differs
        /// from the field order, so changing either side alone breaks existing files.
        /// </summary>
        public PeakShapeData(string path)
        {
            BinaryReader reader = FileUtils.GetBinaryReader(path);
            peakShape = new LinearInterpolator(reader);
            peakShapeFwhm = new LinearInterpolator(reader);
            peakShapeMaxInd = reader.ReadInt32();
            reader.Close();
        }

        public void Write(string path)
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(path);
            peakShape.Write(writer);
            peakShapeFwhm.Write(writer);
            writer.Write(peakShapeMaxInd);
            writer.Close();
        }
    }
}
