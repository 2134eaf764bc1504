using System.IO;
using System.Text;
using BaseLibS.Mol;
using BaseLibS.Util;

namespace DorleRaLibS.Data {
    public static class MsUtil {
        /// <summary>
        /// Reads a peak index file as WritablePeak.WritePeak writes it: the peak count, then per
        /// peak center m/z, record position, intensity, first and last time, first and last scan
        /// index and, with mass bounds, the lowest and highest m/z (else those arrays stay null).
        /// </summary>
        public static void ReadData(out double[] centerMz, out long[] filePos, out double[] intensities,
            out double[] minTimes, out double[] maxTimes, out int[] minRtInds, out int[] maxRtInds, string path,
            bool hasMassBounds, out double[] minMz, out double[] maxMz) {
            BinaryReader reader = FileUtils.GetBinaryReader(path);
            int n = reader.ReadInt32();
            centerMz = new double[n];
            filePos = new long[n];
            intensities = new double[n];
            minTimes = new double[n];
            maxTimes = new double[n];
            minRtInds = new int[n];
            maxRtInds = new int[n];
            minMz = hasMassBounds ? new double[n] : null;
            maxMz = hasMassBounds ? new double[n] : null;
            for (int i = 0; i < n; i++) {
                centerMz[i] = reader.ReadDouble();
                filePos[i] = reader.ReadInt64();
                intensities[i] = reader.ReadDouble();
                minTimes[i] = reader.ReadDouble();
                maxTimes[i] = reader.ReadDouble();
                minRtInds[i] = reader.ReadInt32();
                maxRtInds[i] = reader.ReadInt32();
                if (hasMassBounds) {
                    minMz[i] = reader.ReadDouble();
                    maxMz[i] = reader.ReadDouble();
                }
            }
            reader.Close();
        }

        /// <summary>
        /// The base path of the positive-mode files of a raw file:
        /// folder/name/p0/name, with name the file name without its extension.
        /// </summary>
        public static string CalcBasePathPos(string rawFilePath) {
            string name = Path.GetFileNameWithoutExtension(rawFilePath);
            return Path.Combine(Path.GetDirectoryName(rawFilePath) ?? "", name, "p0", name);
        }

        /// <summary>Characters that cannot stand in a file name become '_'.</summary>
        public static string ReplaceBadCharacters(string name) {
            var sb = new StringBuilder(name);
            foreach (char c in Path.GetInvalidFileNameChars()) {
                sb.Replace(c, '_');
            }
            foreach (char c in new[] {':', '*', '?', '"', '<', '>', '|', '/', '\\', ' '}) {
                sb.Replace(c, '_');
            }
            return sb.ToString();
        }

        /// <summary>
        /// The modified sequence "_(N-term mod)PEPM(Oxidation (M))K(C-term mod)_": each
        /// modification name in parentheses after its residue.
        /// </summary>
        public static string GetModifiedSequence(string sequence, PeptideModificationState mods) {
            var sb = new StringBuilder("_");
            if (mods != null && mods.NTermModification != PeptideModificationState.unmodifiedIndex) {
                sb.Append('(').Append(Tables.ModificationList[mods.NTermModification].Name).Append(')');
            }
            for (int i = 0; i < sequence.Length; i++) {
                sb.Append(sequence[i]);
                if (mods != null && i < mods.Length && mods.GetModificationAt(i) != PeptideModificationState.unmodifiedIndex) {
                    sb.Append('(').Append(Tables.ModificationList[mods.GetModificationAt(i)].Name).Append(')');
                }
            }
            if (mods != null && mods.CTermModification != PeptideModificationState.unmodifiedIndex) {
                sb.Append('(').Append(Tables.ModificationList[mods.CTermModification].Name).Append(')');
            }
            return sb.Append('_').ToString();
        }
    }
}
