/*
 * Reads an indexed mzML file by random access. The constructor finds the index offset near the end
 * of the file, reads the spectrum index, and maps each scan number to the byte position of its
 * spectrum element. GetScanHeader and GetMassListFromScanNum then seek the shared StreamReader to
 * that position, cut out the spectrum's XML text and parse it with XmlTextReader. The first reads
 * cvParam metadata, and the second decodes base64, optionally zlib-compressed binary arrays into
 * m/z and intensity rows. GetSpectrumFromScanNum builds on the mass list and reorders it by mass.
 * Every lookup moves the one shared stream, so calls on one instance must not run concurrently.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Text.RegularExpressions;
using zlib;
using BaseLibS.Num;
using BaseLibS.Ms;
using BaseLibS.Util;
using BaseLibS.Num;
using BaseLibS.Ms;

namespace MsLib.Util {

    public class MzMl {
        /// <summary>
        /// One entry of the spectrum index: the scan number it is keyed by and the byte offset of
        /// its spectrum element in the file.
        /// </summary>
        private class Index
        {
            public int ScanNumber;
            public string Id;
            public long Position;
        }

        public class Header
        {
            public int ScanCount { get; set; }
            public double StartTime { get; set; }
            public double EndTime { get; set; }
            public String ParentFile { get; set; }
            public string ParentFileSha1 { get; set; }
            public string MachineModel { get; set; }
            public string MachineManufacturer { get; set; }
            public int Resolution { get; set; }
        }

        /// <summary>
        /// Filled by GetScanHeader from one spectrum's cvParam and userParam elements. A field
        /// whose accession is absent keeps its default value, except FragmentationType, which
        /// starts as Unknown.
        /// </summary>
        public class ScanHeader
        {
            public int MsLevel { get; set; }
            public int ScanNumber { get; set; }
            public float RetentionTime { get; set; }
            public double LowMz { get; set; }
            public double HighMz { get; set; }
            public double BasePeakMz { get; set; }
            public float BasePeakIntensity { get; set; }
            public float TotalIonCurrent { get; set; }
            public ScanType ScanType { get; set; }
            public string Polarity { get; set; }
            public SignalType SignalType { get; set; }
            public string FilterLine { get; set; }
            public double IsolationMin { get; set; }
            public double IsolationMax { get; set; }
            public double PrecursorMz { get; set; }
            public int PrecursorCharge { get; set; }
            public float PrecursorIntensity { get; set; }
            public float CollisionEnergy { get; set; }
            public FragmentationTypeEnum FragmentationType { get; set; }
        }

        private string _filename;
        /// <summary>
        /// Opened in the constructor and kept open for the object's lifetime. Every seek-and-read
        /// method repositions it, and DiscardBufferedData must follow each Seek, because the
        /// reader's internal buffer would otherwise still return text from the old position.
        /// </summary>
        private StreamReader _stream;
        /// <summary>
        /// These start at int.MaxValue and int.MinValue so that the first index entry sets both.
        /// With no spectrum entries they stay inverted, and every range check in GetScanHeader and
        /// GetMassListFromScanNum throws.
        /// </summary>
        private int _minScanNumber;
        private int _maxScanNumber;
        private Header _header;
        /// <summary>
        /// Captures the first run of digits; GetIndexData uses it to pull the offset number out of
        /// the indexListOffset text.
        /// </summary>
        private readonly Regex _regexInteger = new Regex(@"([\d]+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Keyed by the scan number parsed from each idRef, not by the position of the entry in the
        /// index, unless the idRef has no scan token.
        /// </summary>
        private Dictionary<int, Index> _scanNumberToIndex = new Dictionary<int, Index>();

        public MzMl(string filename)
        {
            _filename = filename;
            _stream = new StreamReader(_filename);
            _minScanNumber = int.MaxValue;
            _maxScanNumber = int.MinValue;
            // Reads the indexList text, located through the offset stored near the end of the
            // file.
            string indexData = GetIndexData();
            XmlTextReader xmlTextReader = new XmlTextReader(new StringReader(indexData));
            // Set on each index start tag, so only offset elements under an index named spectrum
            // are recorded; offsets under any other index name are skipped.
            bool inSpectrum = false;
            while (xmlTextReader.Read())
            {
                xmlTextReader.MoveToElement();
                if (xmlTextReader.IsStartElement("index"))
                {
                    string s = xmlTextReader.GetAttribute("name");
                    inSpectrum = (s != null && s == "spectrum");
                }
                else if (inSpectrum && xmlTextReader.IsStartElement("offset"))
                {
                    string idRef = xmlTextReader.GetAttribute("idRef");
                    if (idRef == null)
                    {
                        continue;
                    }
                    // Splitting on space and '=' turns "controllerType=0 controllerNumber=1
                    // scan=17" into tokens in which 17 follows "scan". An id without a scan token,
                    // such as "index=4", takes its 1-based position in the index instead.
                    string[] idrefs = idRef.Split(new char[] { ' ', '=' });
                    int scanToken = idrefs.IndexOf("scan");
                    int scanNumber = scanToken < 0 ? _scanNumberToIndex.Count + 1 : int.Parse(idrefs[scanToken + 1]);
                    _minScanNumber = Math.Min(_minScanNumber, scanNumber);
                    _maxScanNumber = Math.Max(_maxScanNumber, scanNumber);
                    // ReadString stops on the offset's end tag, so the loop's next Read also
                    // finds an offset that follows it directly.
                    Index index = new Index
                    {
                        ScanNumber = scanNumber,
                        Position = long.Parse(xmlTextReader.ReadString())
                    };
                    // Add throws if two entries yield the same scan number. Duplicate scan tokens,
                    // or a scan token equal to a fallback position, therefore abort construction.
                    _scanNumberToIndex.Add(scanNumber, index);

                }

            }
        }

        public Header GetHeader()
        {
            return _header;
        }
        public int GetNumSpectra()
        {
            return _scanNumberToIndex.Count;
        }
        public int GetFirstSpectrumNumber()
        {
            return _minScanNumber;
        }

        public int GetLastSpectrumNumber()
        {
            return _maxScanNumber;
        }

        public ScanHeader GetScanHeader(int scannumber)
        {
            // The range check only bounds the number. A number inside the range with no index
            // entry still fails in GetScanHeaderData, where the dictionary indexer throws
            // KeyNotFoundException.
            if (scannumber < _minScanNumber || scannumber > _maxScanNumber)
            {
                throw new Exception("Undefined scan number: " + scannumber + " outside (" + _minScanNumber + "," + _maxScanNumber + ")");
            }
            ScanHeader sh = new ScanHeader();
            sh.FragmentationType = FragmentationTypeEnum.Unknown;
            // Only the text before the binary arrays is parsed here, so base64 payloads are not
            // read for header queries.
            string scanHeaderData = GetScanHeaderData(scannumber);
            XmlTextReader xmlTextReader = new XmlTextReader(new StringReader(scanHeaderData));
            while (xmlTextReader.Read())
            {
                xmlTextReader.MoveToElement();
                if (xmlTextReader.IsStartElement("spectrum"))
                {
                    string id = xmlTextReader.GetAttribute("id");
                    string[] idrefs = id.Split(new char[] { ' ', '=' });
                    // The scan number is taken from the spectrum id in the same way as from the
                    // index idRef; an id without a scan token keeps the number it was looked up by.
                    int scanToken = idrefs.IndexOf("scan");
                    sh.ScanNumber = scanToken < 0 ? scannumber : int.Parse(idrefs[scanToken + 1]);
                }
                else if (xmlTextReader.IsStartElement("cvParam"))
                {

                    // Each accession sets the field it is compared with. If one occurs more than
                    // once, the last occurrence in the spectrum wins, and accessions not listed
                    // are ignored.
                    string accession = xmlTextReader.GetAttribute("accession");
                    if (accession == "MS:1000511")
                    {
                        sh.MsLevel = int.Parse(xmlTextReader.GetAttribute("value"));
                    }
                    else if (accession == "MS:1000127")
                    {
                        sh.SignalType = SignalType.Centroid;
                    }
                    else if (accession == "MS:1000128")
                    {
                        sh.SignalType = SignalType.Profile;
                    }
                    else if (accession == "MS:1000129")
                    {
                        sh.Polarity = "negative";
                    }
                    else if (accession == "MS:1000130")
                    {
                        sh.Polarity = "positive";
                    }
                    else if (accession == "MS:1000579")
                    {
                        sh.ScanType = ScanType.FullScan;
                    }
                    else if (accession == "MS:1000580")
                    {
                        sh.ScanType = ScanType.Ms2;
                    }
                    else if (accession == "MS:1000504")
                    {
                        sh.BasePeakMz = Parser.Double(xmlTextReader.GetAttribute("value"));
                    }
                    else if (accession == "MS:1000505")
                    {
                        sh.BasePeakIntensity = Parser.Float(xmlTextReader.GetAttribute("value"));
                    }
                    else if (accession == "MS:1000285")
                    {
                        sh.TotalIonCurrent = Parser.Float(xmlTextReader.GetAttribute("value"));
                    }
                    else if (accession == "MS:1000528")
                    {
                        sh.LowMz = Parser.Double(xmlTextReader.GetAttribute("value"));
                    }
                    else if (accession == "MS:1000527")
                    {
                        sh.HighMz = Parser.Double(xmlTextReader.GetAttribute("value"));
                    }
                    else if (accession == "MS:1000512")
                    {
                        sh.FilterLine = xmlTextReader.GetAttribute("value");
                    }
                    else if (accession == "MS:1000016")
                    {
                        sh.RetentionTime = Parser.Float(xmlTextReader.GetAttribute("value"));
                    }
                    else if (accession == "MS:1000744")
                    {
                        sh.PrecursorMz = Parser.Double(xmlTextReader.GetAttribute("value"));
                    }
                    else if (accession == "MS:1000041")
                    {
                        sh.PrecursorCharge = int.Parse(xmlTextReader.GetAttribute("value"));
                    }
                    else if (accession == "MS:1000045")
                    {
                        sh.CollisionEnergy = Parser.Float(xmlTextReader.GetAttribute("value"));
                    }
                    else if (accession == "MS:1000133")
                    {
                        sh.FragmentationType = FragmentationTypeEnum.Cid;
                    }
                    else if (accession == "MS:1000598")
                    {
                        sh.FragmentationType = FragmentationTypeEnum.Etd;
                    }
                    else if (accession == "MS:1000794")
                    {
                        sh.IsolationMin = Parser.Double(xmlTextReader.GetAttribute("value"));
                    }
                    else if (accession == "MS:1000793")
                    {
                        sh.IsolationMax = Parser.Double(xmlTextReader.GetAttribute("value"));
                    }
                }
                else if (xmlTextReader.IsStartElement("userParam"))
                {
                    string name = xmlTextReader.GetAttribute("name");
                    // This userParam also writes PrecursorMz, so whichever of it and the
                    // MS:1000744 cvParam appears later in the spectrum decides the value.
                    if (name == "[Thermo Trailer Extra]Monoisotopic M/Z:")
                    {
                        sh.PrecursorMz = Parser.Double(xmlTextReader.GetAttribute("value"));
                    }
                }

            }
            return sh;
        }

        public Spectrum GetSpectrumFromScanNum(int scanNumber)
        {
            double[,] data = GetMassListFromScanNum(scanNumber);
            // data has two rows, so data.Length / 2 is the number of peaks; for 3 peaks Length is
            // 6.
            double[] masses = new double[data.Length / 2];
            var intensities = new float[data.Length / 2];
            for (int i = 0; i < data.Length / 2; i++)
            {
                masses[i] = data[0, i];
                intensities[i] = (float)data[1, i];
            }
            // The permutation from Order is applied to both arrays, so each intensity stays paired
            // with its mass while the arrays are reordered for Spectrum.
            int[] precIndex = masses.Order();
            masses = masses.SubArray(precIndex);
            intensities = intensities.SubArray(precIndex);
            return new Spectrum(masses, intensities);
        }
        /// <summary>
        /// Returns a 2 x n array: row 0 holds m/z values and row 1 intensities, with index i in
        /// both rows belonging to one peak.
        /// </summary>
        public double[,] GetMassListFromScanNum(int scanNumber)
        {

            if (scanNumber < _minScanNumber || scanNumber > _maxScanNumber)
            {
                throw new Exception("Undefined scan number: " + scanNumber + " outside (" + _minScanNumber + "," + _maxScanNumber + ")");
            }

            // These are the defaults when a binary array carries no cvParam for them: zlib
            // compression, 32-bit values and the m/z axis. They are not reset between arrays, so a
            // setting read for the first array stays in effect for the second unless its own
            // cvParams change it.
            bool zlibCompressed = true;
            int bitlength = 32;
            var axis = 0;
            double[] mz = null;
            double[] intensity = null;
            string scanPeakData = GetScanPeakData(scanNumber);
            XmlTextReader xmlTextReader = new XmlTextReader(new StringReader(scanPeakData));
            while (xmlTextReader.Read())
            {
                xmlTextReader.MoveToElement();
                if (xmlTextReader.IsStartElement("cvParam"))
                {
                    string accession = xmlTextReader.GetAttribute("accession");
                    if (accession == "MS:1000521") // 32 bit float
                    {
                        bitlength = 32;
                    }
                    else if (accession == "MS:1000523") // 64 bit float
                    {
                        bitlength = 64;
                    }
                    else if (accession == "MS:1000576") // no compression
                    {
                        zlibCompressed = false;
                    }
                    else if (accession == "MS:1000514") // mz
                    {
                        axis = 0;
                    }
                    else if (accession == "MS:1000515") // intensity
                    {
                        axis = 1;
                    }

                }
                else if (xmlTextReader.IsStartElement("binary"))
                {
                    // The cvParams read before a binary element decide how it is decoded. The text
                    // is base64-decoded first, then inflated if compressed, then converted with
                    // ByteArray.endianLittle and the current bitlength.
                    byte[] data = Convert.FromBase64String(xmlTextReader.ReadElementContentAsString());
                    if (zlibCompressed)
                    {
                        data = Decompress(data);
                    }
                    double[] set = data.ToDoubleArray(ByteArray.endianLittle, bitlength);
                    // Any axis other than m/z is stored as intensity. If two arrays share an axis,
                    // the later one replaces the earlier.
                    if (axis == 0)
                    {
                        mz = set;
                    }
                    else
                    {
                        intensity = set;
                    }
                }
            }
            // Both arrays must be present; a spectrum that yields only one of them throws.
            if (mz == null || intensity == null)
            {
                throw new Exception("Malformed mzMl format.");
            }
            // Sized by the m/z array; the intensity array is read at the same indices.
            double[,] massList = new double[2, mz.Length];
            for (int i = 0; i < mz.Length; i++)
            {
                massList[0, i] = mz[i];
                massList[1, i] = intensity[i];
            }
            return massList;
        }

        private string GetIndexData()
        {
            // Reads lines backwards from the end until the closing indexedmzML tag, then further
            // back to the line holding the closing indexListOffset tag. It then keeps adding
            // earlier lines, each appended after the text already held, until the opening tag is
            // included.
            string currentLine = null;
            using (StreamBackwardReader streamBackwardReader = new StreamBackwardReader(_filename))
            {
                bool found = false;
                while (!found)
                {
                    currentLine = streamBackwardReader.ReadLine();
                    if (currentLine.Contains("</indexedmzML>"))
                    {
                        found = true;
                    }
                }
                if (!found)
                {
                    throw new Exception("Invalid mzML file; couldn't locate the ending </indexedmzML> tag.");
                }
                while (!currentLine.Contains("</indexListOffset>"))
                {
                    currentLine = streamBackwardReader.ReadLine();
                }
                while (!currentLine.Contains("<indexListOffset>"))
                {
                    currentLine += streamBackwardReader.ReadLine();
                }
            }
            // For a single line <indexListOffset>123456</indexListOffset> the loops stop at once
            // and the regex takes 123456. If the number sat alone on a line between the tags, the
            // joined text would be </indexListOffset>123456<indexListOffset>, and the first digit
            // run is still 123456.
            long offset = long.Parse(_regexInteger.Match(currentLine).Groups[1].ToString());

            // The offset is a byte position, so the base stream is moved and the reader's buffer
            // is discarded before lines are read.
            _stream.BaseStream.Seek(offset, SeekOrigin.Begin);
            _stream.DiscardBufferedData();
            StringBuilder stringBuilder = new StringBuilder();
            do
            {
                currentLine = _stream.ReadLine();
                stringBuilder.Append(currentLine);
                stringBuilder.Append("\n");
            } while (!currentLine.Contains("</indexList>"));
            string indexData = stringBuilder.ToString();
            // The joined lines are trimmed to start at <indexList and end after </indexList>; the
            // + 12 is the length of that closing tag, so it is kept.
            int startPosition = indexData.IndexOf("<indexList", StringComparison.InvariantCulture);
            return indexData.Substring(startPosition, indexData.IndexOf("</indexList>", StringComparison.InvariantCulture) + 12 - startPosition);
        }

        /// <summary>
        /// Seeks to the scan's index position and skips lines until one contains &lt;spectrum. It
        /// then collects lines, joined without separators, until one contains &lt;/spectrum&gt;.
        /// The result runs from &lt;spectrum through the 11 characters of &lt;/spectrum&gt;,
        /// dropping any text before or after them on the edge lines.
        /// </summary>
        private string GetScanPeakData(int scannumber)
        {
            _stream.BaseStream.Seek(_scanNumberToIndex[scannumber].Position, SeekOrigin.Begin);
            _stream.DiscardBufferedData();
            string currentLine;
            do
            {
                currentLine = _stream.ReadLine();
            } while (!currentLine.Contains("<spectrum"));
            StringBuilder stringBuilder = new StringBuilder(currentLine);
            do
            {
                currentLine = _stream.ReadLine();
                stringBuilder.Append(currentLine);
            } while (!currentLine.Contains("</spectrum>"));
            string scanInfo = stringBuilder.ToString();
            int startPosition = scanInfo.IndexOf("<spectrum", StringComparison.InvariantCulture);
            return scanInfo.Substring(startPosition, scanInfo.IndexOf("</spectrum>", StringComparison.InvariantCulture) + 11 - startPosition);
        }

        /// <summary>
        /// Uses the same seek and line scan as GetScanPeakData, but stops at the first line holding
        /// &lt;binaryDataArrayList. The returned text therefore has the spectrum's metadata without
        /// its binary arrays.
        /// </summary>
        private string GetScanHeaderData(int scannumber)
        {
            _stream.BaseStream.Seek(_scanNumberToIndex[scannumber].Position, SeekOrigin.Begin);
            _stream.DiscardBufferedData();
            string currentLine;
            do
            {
                currentLine = _stream.ReadLine();
            } while (!currentLine.Contains("<spectrum"));
            StringBuilder stringBuilder = new StringBuilder(currentLine);
            do
            {
                currentLine = _stream.ReadLine();
                stringBuilder.Append(currentLine);
            } while (!currentLine.Contains("<binaryDataArrayList"));
            string scanInfo = stringBuilder.ToString();
            int startPosition = scanInfo.IndexOf("<spectrum", StringComparison.InvariantCulture);
            // The substring ends just before "<binaryDataArrayList", and "</spectrum>" is
            // appended so that the cut spectrum element is closed.
            return scanInfo.Substring(startPosition, scanInfo.IndexOf("<binaryDataArrayList", StringComparison.InvariantCulture) - startPosition) + "</spectrum>";
        }


        /// <summary>
        /// Inflates a zlib-wrapped byte array in 1024-byte chunks. Each call to inflate with flush
        /// value 0 fills a fresh buffer, the buffer is kept in a list, and resultLen adds the bytes
        /// actually written, which is 1024 minus avail_out.
        /// </summary>
        private static byte[] Decompress(byte[] bytes)
        {
            var stream = new ZStream();

            stream.next_in = bytes;
            stream.next_in_index = 0;

            stream.avail_in = bytes.Length;

            stream.inflateInit();

            int resultLen = 0;
            List<byte[]> buffers = new List<byte[]>();
            while (true)
            {
                stream.next_out = new byte[1024];
                stream.next_out_index = 0;
                stream.avail_out = 1024;

                buffers.Add(stream.next_out);

                // Z_STREAM_END ends the loop after its partial buffer has been counted; any return
                // code other than Z_OK throws with the stream's message.
                int ret = stream.inflate(0);
                resultLen += 1024 - stream.avail_out;

                if (ret == zlibConst.Z_STREAM_END)
                {
                    break;
                }

                if (ret != zlibConst.Z_OK)
                {
                    throw new ZStreamException(stream.msg);
                }
            }

            stream.inflateEnd();

            // For example, 2500 inflated bytes give three buffers, copied as 1024, 1024 and 452
            // bytes, because each copy is capped by what remains of resultLen.
            byte[] result = new byte[resultLen];
            int index = 0;
            foreach (byte[] buffer in buffers)
            {
                Buffer.BlockCopy(buffer, 0, result, index, resultLen - index > 1024 ? 1024 : resultLen - index);
                index += buffer.Length;
            }

            return result;
        }
    }
}
