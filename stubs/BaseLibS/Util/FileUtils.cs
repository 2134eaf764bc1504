// Stand-in for the outside library's file helpers: binary array (de)serialisation, paths, compression, hashing.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using BaseLibS.Mol;

namespace BaseLibS.Util {
    /// <summary>
    /// Arrays are written as their length (Int32) followed by the elements; the Read methods read that
    /// layout back. Jagged and 2D arrays write their dimensions first.
    /// </summary>
    public static class FileUtils {
        public static string executablePath = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>File dialog filter for FASTA files.</summary>
        public const string fastaFilter = "FASTA file (*.fasta;*.fas;*.fa;*.faa)|*.fasta;*.fas;*.fa;*.faa|All files (*.*)|*.*";

        /// <summary>Folder "conf" beside the running program, holding configuration files.</summary>
        public static bool IsUnix() => Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX;

        /// <summary>
        /// What keeps the program from running here: a program folder or a temporary folder that
        /// can't be written to. Null when all is well.
        /// </summary>
        public static string BasicChecks() {
            foreach (string folder in new[] { executablePath, Path.GetTempPath() }) {
                string probe = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp");
                try {
                    File.WriteAllText(probe, "");
                    File.Delete(probe);
                } catch (Exception e) {
                    return "The folder " + folder + " can't be written to: " + e.Message;
                }
            }
            return null;
        }

        public static string GetConfigPath() {
            return Path.Combine(executablePath, "conf");
        }

        public static FastaFileInfo GetContaminantFastaFile() {
            return new FastaFileInfo(Path.Combine(GetConfigPath(), "contaminants.fasta"), ">([^ ]*)", ">(.*)", "", "",
                "", "");
        }

        public static BinaryReader GetBinaryReader(string path) {
            return new BinaryReader(new BufferedStream(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read), 1 << 16));
        }

        public static BinaryWriter GetBinaryWriter(string path) {
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            return new BinaryWriter(new BufferedStream(new FileStream(path, FileMode.Create, FileAccess.Write), 1 << 16));
        }

        /// <summary>A text reader on the file; gzipped files are decompressed while reading.</summary>
        public static StreamReader GetReader(string path, bool gzipped) {
            Stream s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return gzipped ? new StreamReader(new GZipStream(s, CompressionMode.Decompress)) : new StreamReader(s);
        }

        public static void DeleteFile(string path) {
            if (File.Exists(path)) File.Delete(path);
        }

        /// <summary>Deletes the folder with all its content, if it exists.</summary>
        public static void Rmdir(string path) {
            if (Directory.Exists(path)) Directory.Delete(path, true);
        }

        /// <summary>Deletes the files directly in the folder whose names end with the suffix.</summary>
        public static void RemoveFiles(string folder, string suffix) {
            if (!Directory.Exists(folder)) return;
            foreach (string f in Directory.GetFiles(folder)) {
                if (f.EndsWith(suffix, StringComparison.Ordinal)) File.Delete(f);
            }
        }

        /// <summary>Hex MD5 of the file's content; empty for a file that does not exist.</summary>
        public static string GetMd5HashFromFile(string path) {
            if (!File.Exists(path)) return "";
            using (MD5 md5 = MD5.Create())
            using (FileStream s = File.OpenRead(path)) {
                return BitConverter.ToString(md5.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
            }
        }

        public static byte[] Compress(this byte[] data) {
            using (MemoryStream ms = new MemoryStream()) {
                using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress)) gz.Write(data, 0, data.Length);
                return ms.ToArray();
            }
        }

        public static byte[] Decompress(this byte[] data) {
            using (GZipStream gz = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (MemoryStream ms = new MemoryStream()) {
                gz.CopyTo(ms);
                return ms.ToArray();
            }
        }

        public static void WriteString(string s, BinaryWriter writer) {
            writer.Write(s != null);
            if (s != null) writer.Write(s);
        }

        public static string ReadString(BinaryReader reader) {
            return reader.ReadBoolean() ? reader.ReadString() : null;
        }

        private static void Write<T>(IList<T> x, BinaryWriter writer, Action<T> write) {
            writer.Write(x.Count);
            foreach (T t in x) write(t);
        }

        private static T[] Read<T>(BinaryReader reader, Func<T> read) {
            T[] result = new T[reader.ReadInt32()];
            for (int i = 0; i < result.Length; i++) result[i] = read();
            return result;
        }

        public static void Write(this IList<double> x, BinaryWriter writer) => Write(x, writer, writer.Write);
        public static void Write(this IList<float> x, BinaryWriter writer) => Write(x, writer, writer.Write);
        public static void Write(this IList<int> x, BinaryWriter writer) => Write(x, writer, writer.Write);
        public static void Write(this IList<long> x, BinaryWriter writer) => Write(x, writer, writer.Write);
        public static void Write(this IList<short> x, BinaryWriter writer) => Write(x, writer, writer.Write);
        public static void Write(this IList<ushort> x, BinaryWriter writer) => Write(x, writer, writer.Write);
        public static void Write(this IList<byte> x, BinaryWriter writer) => Write(x, writer, writer.Write);
        public static void Write(this IList<bool> x, BinaryWriter writer) => Write(x, writer, writer.Write);
        public static void Write(this IList<string> x, BinaryWriter writer) => Write(x, writer, s => WriteString(s, writer));
        public static void Write(this IList<double[]> x, BinaryWriter writer) => Write(x, writer, a => Write(a, writer));
        public static void Write(this IList<float[]> x, BinaryWriter writer) => Write(x, writer, a => Write(a, writer));
        public static void Write(this IList<int[]> x, BinaryWriter writer) => Write(x, writer, a => Write(a, writer));
        public static void Write(this IList<string[]> x, BinaryWriter writer) => Write(x, writer, a => Write(a, writer));

        public static void Write(this double[,] x, BinaryWriter writer) {
            writer.Write(x.GetLength(0));
            writer.Write(x.GetLength(1));
            foreach (double d in x) writer.Write(d);
        }

        public static void Write(this Dictionary<int, float> x, BinaryWriter writer) {
            writer.Write(x.Count);
            foreach (KeyValuePair<int, float> p in x) {
                writer.Write(p.Key);
                writer.Write(p.Value);
            }
        }

        public static void Write(this Dictionary<string, string> x, BinaryWriter writer) {
            writer.Write(x.Count);
            foreach (KeyValuePair<string, string> p in x) {
                WriteString(p.Key, writer);
                WriteString(p.Value, writer);
            }
        }

        public static double[] ReadDoubleArray(this BinaryReader reader) => Read(reader, reader.ReadDouble);
        public static float[] ReadFloatArray(this BinaryReader reader) => Read(reader, reader.ReadSingle);
        public static float[] ReadSingleArray(this BinaryReader reader) => Read(reader, reader.ReadSingle);
        public static int[] ReadInt32Array(this BinaryReader reader) => Read(reader, reader.ReadInt32);
        public static long[] ReadInt64Array(this BinaryReader reader) => Read(reader, reader.ReadInt64);
        public static short[] ReadInt16Array(this BinaryReader reader) => Read(reader, reader.ReadInt16);
        public static ushort[] ReadUshortArray(this BinaryReader reader) => Read(reader, reader.ReadUInt16);
        public static byte[] ReadByteArray(this BinaryReader reader) => Read(reader, reader.ReadByte);
        public static bool[] ReadBooleanArray(this BinaryReader reader) => Read(reader, reader.ReadBoolean);
        public static string[] ReadStringArray(this BinaryReader reader) => Read(reader, () => ReadString(reader));
        public static List<int> ReadInt32List(this BinaryReader reader) => new List<int>(ReadInt32Array(reader));
        public static List<double> ReadDoubleList(this BinaryReader reader) => new List<double>(ReadDoubleArray(reader));
        public static double[][] Read2DDoubleArray(this BinaryReader reader) => Read(reader, () => ReadDoubleArray(reader));
        public static float[][] Read2DFloatArray(this BinaryReader reader) => Read(reader, () => ReadFloatArray(reader));
        public static int[][] Read2DInt32Array(this BinaryReader reader) => Read(reader, () => ReadInt32Array(reader));
        public static string[][] Read2DStringArray(this BinaryReader reader) => Read(reader, () => ReadStringArray(reader));

        /// <summary>Reads a rectangular array written by Write(double[,], BinaryWriter).</summary>
        public static double[,] Read2DDoubleArray2(this BinaryReader reader) {
            int n0 = reader.ReadInt32();
            int n1 = reader.ReadInt32();
            double[,] result = new double[n0, n1];
            for (int i = 0; i < n0; i++) {
                for (int j = 0; j < n1; j++) result[i, j] = reader.ReadDouble();
            }
            return result;
        }

        public static Dictionary<string, string> ReadDictionaryStringString(this BinaryReader reader) {
            int n = reader.ReadInt32();
            Dictionary<string, string> result = new Dictionary<string, string>(n);
            for (int i = 0; i < n; i++) {
                string key = ReadString(reader);
                result.Add(key, ReadString(reader));
            }
            return result;
        }

        public static Dictionary<int, float> ReadDictionaryIntFloat(this BinaryReader reader) {
            int n = reader.ReadInt32();
            Dictionary<int, float> result = new Dictionary<int, float>(n);
            for (int i = 0; i < n; i++) {
                int key = reader.ReadInt32();
                result.Add(key, reader.ReadSingle());
            }
            return result;
        }
    }
}
