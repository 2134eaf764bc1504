/*
 * Keeps one set of three ratio arrays and one intensity array per integer index, and saves both
 * maps to one binary file. The constructor that takes data writes the file at once. The
 * filename-only constructor loads nothing until a getter, ContainsIsotopeIndex or Add finds a map
 * null and calls Read. Dispose drops the in-memory maps, so the next access reloads them from the
 * file. Add changes memory only, so Write must be called to save a merge.
 */
using System.Collections.Generic;
using System.IO;
using BaseLibS.Num;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Features
{
    public class ReQuantResult
    {
        private readonly string filename;
        /// <summary>
        /// Each value holds three arrays: slot 0 is returned as ratios, slot 1 as normalized ratios
        /// and slot 2 as shifts. Write and Read both assume exactly three.
        /// </summary>
        private Dictionary<int, double[][]> ratioInfo;
        private Dictionary<int, double[]> intensityInfo;

        public ReQuantResult(string filename)
        {
            this.filename = filename;
        }

        public ReQuantResult(string filename, Dictionary<int, double[][]> ratioInfo, Dictionary<int, double[]> intensityInfo)
        {
            this.filename = filename;
            this.ratioInfo = ratioInfo;
            this.intensityInfo = intensityInfo;
            // Write reads the Count of both dictionaries, so passing null for either one throws
            // here.
            Write();
        }

        public double[] GetIntensities(int index)
        {
            if (intensityInfo == null)
            {
                Read();
            }
            if (intensityInfo == null)
            {
                return null;
            }
            return intensityInfo.ContainsKey(index) ? intensityInfo[index] : null;
        }

        public double[] GetRatios(int index)
        {
            if (ratioInfo == null)
            {
                Read();
            }
            if (ratioInfo == null)
            {
                return null;
            }
            return ratioInfo.ContainsKey(index) ? ratioInfo[index][0] : null;
        }

        public int[] GetShifts(int index)
        {
            if (ratioInfo == null)
            {
                Read();
            }
            if (ratioInfo == null)
            {
                return null;
            }
            // Shifts are stored as doubles in slot 2 and are converted with ArrayUtils.ToInts on
            // every call.
            return ratioInfo.ContainsKey(index) ? ArrayUtils.ToInts(ratioInfo[index][2]) : null;
        }

        public double[] GetNormalizedRatios(int index)
        {
            if (ratioInfo == null)
            {
                Read();
            }
            if (ratioInfo == null)
            {
                return null;
            }
            return ratioInfo.ContainsKey(index) ? ratioInfo[index][1] : null;
        }

        /// <summary>
        /// The layout is the ratio count, then each key with its three arrays, then the intensity
        /// count, then each key with its array. Read consumes the same order, so a change here
        /// needs a matching change there.
        /// </summary>
        public void Write()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(filename);
            writer.Write(ratioInfo.Count);
            foreach (int key in ratioInfo.Keys)
            {
                writer.Write(key);
                double[][] temp = ratioInfo[key];
                for (int i = 0; i < 3; i++)
                {
                    FileUtils.Write(temp[i], writer);
                }
            }
            writer.Write(intensityInfo.Count);
            foreach (int key in intensityInfo.Keys)
            {
                writer.Write(key);
                double[] temp = intensityInfo[key];
                FileUtils.Write(temp, writer);
            }
            writer.Close();
        }

        /// <summary>
        /// If the file is missing, the fields are left as they are, so a caller that found null
        /// still sees null and returns null. Otherwise both dictionaries are replaced, even when
        /// only one was null.
        /// </summary>
        public void Read()
        {
            if (!File.Exists(filename))
            {
                return;
            }
            ratioInfo = new Dictionary<int, double[][]>();
            intensityInfo = new Dictionary<int, double[]>();
            BinaryReader reader = FileUtils.GetBinaryReader(filename);
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                int index = reader.ReadInt32();
                double[][] temp = new double[3][];
                for (int j = 0; j < 3; j++)
                {
                    temp[j] = FileUtils.ReadDoubleArray(reader);
                }
                ratioInfo.Add(index, temp);
            }
            count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                int index = reader.ReadInt32();
                double[] temp = FileUtils.ReadDoubleArray(reader);
                intensityInfo.Add(index, temp);
            }
            reader.Close();
        }

        public bool ContainsIsotopeIndex(int id)
        {
            if (ratioInfo == null)
            {
                Read();
            }
            return ratioInfo != null && ratioInfo.ContainsKey(id);
        }

        /// <summary>
        /// Only memory is released and the file stays, so later access reloads it through Read.
        /// </summary>
        public void Dispose()
        {
            if (ratioInfo != null)
            {
                ratioInfo.Clear();
                ratioInfo = null;
            }
            if (intensityInfo != null)
            {
                intensityInfo.Clear();
                intensityInfo = null;
            }
        }

        /// <summary>
        /// Existing keys win: an incoming pair whose key is already present is ignored. For
        /// example, key 5 keeps its arrays even if ratioInfoIn also has key 5.
        /// </summary>
        public void Add(Dictionary<int, double[][]> ratioInfoIn, Dictionary<int, double[]> intensityInfoIn)
        {
            if (ratioInfo == null)
            {
                // If the file does not exist, empty dictionaries are created instead.
                Read();
            }
            if (ratioInfo == null)
            {
                ratioInfo = new Dictionary<int, double[][]>();
            }
            if (intensityInfo == null)
            {
                intensityInfo = new Dictionary<int, double[]>();
            }

            foreach (var pair in ratioInfoIn)
            {
                if (!ratioInfo.ContainsKey(pair.Key))
                {
                    ratioInfo.Add(pair.Key, pair.Value);
                }
            }

            foreach (var pair in intensityInfoIn)
            {
                if (!intensityInfo.ContainsKey(pair.Key))
                {
                    intensityInfo.Add(pair.Key, pair.Value);
                }
            }
        }
    }
}
