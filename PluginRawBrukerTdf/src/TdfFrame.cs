/*
 * Holds the metadata of one TIMS frame and copies it to and from the binary data.ser cache.
 */
using System;
using System.IO;

namespace PluginRawBrukerTdf
{
    [Serializable]
    public class TdfFrame
    {
        public int id;
        public double time;
        public bool positive;
        /// <summary>
        /// 0 marks an MS1 frame; the reader class treats any other value as MS2.
        /// </summary>
        public int msmsType;
        public long timsId;
        public double maxIntensity;
        public double summedIntensities;
        public int numScans;

        public TdfFrame(int id, double time, bool positive, int msmsType, long timsId,
            double maxIntensity, double summedIntensities, int numScans)
        {
            this.id = id;
            this.time = time;
            this.positive = positive;
            this.msmsType = msmsType;
            this.timsId = timsId;
            this.maxIntensity = maxIntensity;
            this.summedIntensities = summedIntensities;
            this.numScans = numScans;
        }

        /// <summary>
        /// Reads the fields in the exact order Write emits them, which differs from the
        /// constructor's parameter order. The two methods must change together, or cached files
        /// will be misread.
        /// </summary>
        public TdfFrame(BinaryReader reader)
        {
            id = reader.ReadInt32();
            maxIntensity = reader.ReadDouble();
            msmsType = reader.ReadInt32();
            numScans = reader.ReadInt32();
            positive = reader.ReadBoolean();
            summedIntensities = reader.ReadDouble();
            time = reader.ReadDouble();
            timsId = reader.ReadInt64();
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(id);
            writer.Write(maxIntensity);
            writer.Write(msmsType);
            writer.Write(numScans);
            writer.Write(positive);
            writer.Write(summedIntensities);
            writer.Write(time);
            writer.Write(timsId);
        }
    }
}
