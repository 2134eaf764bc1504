/*
 * Stores an MS3 scan index with an optional ReporterResult, and serializes it as a presence flag,
 * then the result if present, then the index.
 */
using System.IO;
using BaseLibS.Graph;
using MsLib.Data.Evidence;

namespace MsLib.Data.Psm
{
    public class Ms3Hit
    {
        public ReporterResult ReporterResult { get; set; }

        public int Ms3Ind { get; set; }
        

        public Ms3Hit(BinaryReader reader)
        {
            // A false flag means no ReporterResult bytes follow, so it stays null.
            bool contains = reader.ReadBoolean();
            if (contains)
            {
                ReporterResult = new ReporterResult(reader);
            }

            Ms3Ind = reader.ReadInt32();
        }

        /// <summary>
        /// Leaves ReporterResult null and Ms3Ind at 0.
        /// </summary>
        public Ms3Hit()
        {
        }

        public void Write(BinaryWriter writer)
        {
            bool cont = ReporterResult != null;
            
            writer.Write(cont);
            if (cont)
            {
                ReporterResult.Write(writer);
            }
            writer.Write(Ms3Ind);
        }
    }
}
