/*
 * MS/MS spectrum entry with a score and parallel arrays of fragment intensities and match labels,
 * which can be read from and written to a binary stream.
 */
using BaseLibS.Num;
using System;
using System.IO;

namespace DorleRaLibS.Domains.Peptides.Dia.Library
{
    [Serializable]
    public class MsmsEntry
    {
        public float Score { get; }
        public float[] Intensities { get; }
        public string[] Matches { get; }

        public MsmsEntry(float score, string[] matches, float[] intensities) {
            this.Score = score;
            this.Intensities = intensities;
            this.Matches = matches;
            // Both arrays are permuted with one reversed Order index list, which keeps each match
            // beside its intensity. The two arrays must have the same length.
            int[] order = this.Intensities.Order();
            Array.Reverse(order);
            this.Intensities = this.Intensities.SubArray(order);
            this.Matches = this.Matches.SubArray(order);
        }

        /// <summary>
        /// Arrays read from the stream keep their stored order and are not sorted again.
        /// </summary>
        public MsmsEntry(BinaryReader reader) {
            this.Score = reader.ReadSingle();
            this.Intensities = BaseLibS.Util.FileUtils.ReadFloatArray(reader);
            this.Matches = BaseLibS.Util.FileUtils.ReadStringArray(reader);
        }

        public void Write(BinaryWriter writer) {
            writer.Write(this.Score);
            BaseLibS.Util.FileUtils.Write(this.Intensities, writer);
            BaseLibS.Util.FileUtils.Write(this.Matches, writer);
        }

        public MsmsEntry Clone() => new MsmsEntry(this.Score, this.Matches, this.Intensities);
    }
}
