/*
 * Holds DeutMass and DeutRatio values, either as a single pair or as three parallel arrays keyed
 * by MS/MS id that are saved to and loaded from one binary file. IsotopeCalculationResults fills
 * its arrays through Set or Read, and Write stores them in the order ids, DeutMass, DeutRatio,
 * which Read expects back in that same order. GetAtMs2Ind loads the file on first use and finds an
 * id by binary search. It returns one IsotopeCalculationResult built from the matching array
 * position.
 */
using System;
using System.IO;
using BaseLibS.Util;

namespace MsLib.Data.Evidence
{
    public class IsotopeCalculationResult
    {
        public double DeutMass { get; }
        public double DeutRatio { get; }

        public IsotopeCalculationResult(double deutMass, double deutRatio)
        {
            this.DeutMass = deutMass;
            this.DeutRatio = deutRatio;
        }

        /// <summary>
        /// Reads the two doubles in the order Write emits them, so a record written by Write reads
        /// back into the same property values.
        /// </summary>
        public IsotopeCalculationResult(BinaryReader reader)
        {
            this.DeutMass = reader.ReadDouble();
            this.DeutRatio = reader.ReadDouble();
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(DeutMass);
            writer.Write(DeutRatio);
        }
    }

    public class IsotopeCalculationResults
    {
        private readonly string filename;
        /// <summary>
        /// Parallel arrays: position i of deutMass and deutRatio belongs to msmsIds[i], and
        /// GetAtMs2Ind needs msmsIds sorted ascending for its binary search to find ids.
        /// </summary>
        private int[] msmsIds;
        private double[] deutMass;
        private double[] deutRatio;

        public IsotopeCalculationResults(string filename)
        {
            this.filename = filename;
        }

        public void Set(int[] msmsIds1, double[] deutMass1, double[] deutRatio1)
        {
            this.msmsIds = msmsIds1;
            this.deutMass = deutMass1;
            this.deutRatio = deutRatio1;
        }

        public void Read()
        {
            // A missing file is not an error here: the arrays keep their current values, which may
            // still be null.
            if (!File.Exists(filename))
            {
                return;
            }

            var reader = FileUtils.GetBinaryReader(filename);
            msmsIds = FileUtils.ReadInt32Array(reader);
            deutMass = FileUtils.ReadDoubleArray(reader);
            deutRatio = FileUtils.ReadDoubleArray(reader);
            reader.Close();
        }

        public void Write()
        {
            var writer = FileUtils.GetBinaryWriter(filename);
            FileUtils.Write(msmsIds, writer);
            FileUtils.Write(deutMass, writer);
            FileUtils.Write(deutRatio, writer);
            writer.Close();
        }

        /// <summary>
        /// Only releases the arrays; a later GetAtMs2Ind call sees null ids and reloads everything
        /// from the file.
        /// </summary>
        public void Dispose()
        {
            msmsIds = null;
            deutMass = null;
            deutRatio = null;
        }

        public IsotopeCalculationResult GetAtMs2Ind(int ms2Ind)
        {
            if (msmsIds == null)
            {
                Read();
            }
            // A negative result means the id is absent; for example, searching 7 in {2, 5, 9}
            // gives the complement of insertion index 2, which is -3, so null is returned.
            int ind = Array.BinarySearch(msmsIds, ms2Ind);
            if (ind < 0)
            {
                return null;
            }
            return new IsotopeCalculationResult(deutMass[ind], deutRatio[ind]);
        }
    }
}
