/*
 * Writes one slice's data to a numbered file next to the raw-file base path, and builds the
 * matching data and quant path names. With the compress flag set, the slice's bytes are written as
 * one compressed block; otherwise the slice writes itself to the stream.
 */
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Dia.Data {

    public class DiaDataFactory {

        public static readonly bool compress = true;

        public static void Write(DiaSliceData data, string posLayerBasePath, int ind) {
            string path = DataPath(posLayerBasePath, ind);
            var writer = FileUtils.GetBinaryWriter(path);
            if (compress) {
                FileUtils.Write(FileUtils.Compress(data.GetBytes()), writer);
            }
            else {
                data.Write(writer); 
            }
            writer.Close();
        }

        internal static string DataPath(string rawFilePath, int ind) {
            // Example: "run.raw" and 3 give "run.raw.diadatas3".
            return rawFilePath + ".diadatas" + ind;
        }

        internal static string QuantPath(string rawFilePath) {
            return rawFilePath + ".diaQuant";
        }
    }
}
