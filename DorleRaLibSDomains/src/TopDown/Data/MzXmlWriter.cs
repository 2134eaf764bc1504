using System;
using System.Globalization;
using System.Text;

namespace DorleRaLibS.Domains.TopDown.Data {
    /// <summary>
    /// Text pieces of an mzXML file, written in order: the header, one line per scan, then the
    /// footer with the scan index. Times are in minutes; the file states them in seconds.
    /// </summary>
    public static class MzXmlWriter {
        public static string XmlHeader(double startTime, double endTime) {
            return "<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>\n" +
                   "<mzXML xmlns=\"http://sashimi.sourceforge.net/schema_revision/mzXML_3.2\">\n" +
                   "<msRun startTime=\"" + Duration(startTime) + "\" endTime=\"" + Duration(endTime) + "\">";
        }

        /// <summary>
        /// One MS1 scan whose peaks above threshold are stored as big-endian 64-bit m/z and
        /// intensity pairs in base64.
        /// </summary>
        public static string ToXmlLine(double[] masses, double[] intensities, int scanNum, double retentionTime, double threshold) {
            byte[] bytes = new byte[16 * masses.Length];
            int count = 0;
            double tic = 0;
            for (int i = 0; i < masses.Length; i++) {
                if (intensities[i] <= threshold) {
                    continue;
                }
                PutDouble(bytes, 16 * count, masses[i]);
                PutDouble(bytes, 16 * count + 8, intensities[i]);
                tic += intensities[i];
                count++;
            }
            return new StringBuilder().Append("<scan num=\"").Append(scanNum).Append("\" msLevel=\"1\" peaksCount=\"").Append(count)
                .Append("\" retentionTime=\"").Append(Duration(retentionTime)).Append("\" totIonCurrent=\"").Append(tic.ToString("R", CultureInfo.InvariantCulture))
                .Append("\"><peaks precision=\"64\" byteOrder=\"network\" pairOrder=\"m/z-int\">")
                .Append(Convert.ToBase64String(bytes, 0, 16 * count)).Append("</peaks></scan>").ToString();
        }

        /// <summary>
        /// offsets holds the byte position of each scan line, in the order written.
        /// </summary>
        public static string XmlFooter(int scanCount, long[] offsets) {
            StringBuilder sb = new StringBuilder("</msRun>\n<index name=\"scan\">\n");
            for (int i = 0; i < scanCount; i++) {
                sb.Append("<offset id=\"").Append(i).Append("\">").Append(offsets[i]).Append("</offset>\n");
            }
            return sb.Append("</index>\n</mzXML>").ToString();
        }

        private static string Duration(double minutes) {
            return "PT" + (minutes * 60).ToString("R", CultureInfo.InvariantCulture) + "S";
        }

        private static void PutDouble(byte[] bytes, int pos, double value) {
            byte[] b = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian) {
                Array.Reverse(b);
            }
            Array.Copy(b, 0, bytes, pos, 8);
        }
    }
}
