/*
 * Reads and writes a plain-text peak-list format. Each block sits between "peaklist start" and
 * "peaklist end" lines, with key=value header lines (mz, fragmentation, charge, header, aacounts)
 * followed by tab-separated mass and intensity lines. Reading works one entry ahead: HasNext calls
 * Next and caches the result in next, and the following Next call returns that cached entry. Parse
 * drives this loop and passes each entry to handleEntry, which must be set before parsing. The
 * WriteBlock overloads write the same format to an AplBuffer or a TextWriter.
 */
using System;
using System.IO;
using BaseLibS.Ms;
using BaseLibS.Util;
using MsLib.Fragment;

namespace MsLib.Search
{

    public class AplParser
    {
        /// <summary>
        /// Callback invoked once per parsed entry by both Parse overloads.
        /// </summary>
        private Action<AplEntry> handleEntry;
        /// <summary>
        /// Entry already read by HasNext but not yet returned by Next.
        /// </summary>
        private AplEntry next;
        /// <summary>
        /// Counts physical lines read since Reset, including blank ones; used only in the parse
        /// error message.
        /// </summary>
        private int count;
        private string filename;
        private System.IO.StreamReader reader;
        /// <summary>
        /// Checked after each entry is handled, so a handler that sets it stops parsing once the
        /// current entry is done.
        /// </summary>
        private bool pleaseStop;

        public AplParser ()
        {

        }

        public AplParser (Action<AplEntry> handleEntry)
        {
            this.handleEntry = handleEntry;
        }

        /// <summary>
        /// Opens or rewinds the reader and always closes it in the finally block, even when parsing
        /// throws.
        /// </summary>
        public void Parse (string fname)
        {
            try {
                Reset (fname);
                while (HasNext ()) {
                    handleEntry (Next ());
                    if (pleaseStop) {
                        break;
                    }
                }
            } finally {
                Close ();
            }
        }

        /// <summary>
        /// Reads from a caller-supplied reader and leaves it open. count and next are not reset
        /// here.
        /// </summary>
        public void Parse(StreamReader reader1)
        {
            reader = reader1;
            while (HasNext())
            {
                handleEntry(Next());
                if (pleaseStop)
                {
                    return;
                }
            }
        }

        public bool PleaseStop {
            set { pleaseStop = value; }
        }

        public Action<AplEntry> HandleEntry {
            set { handleEntry = value; }
        }

        /// <summary>
        /// A negative charge writes the block twice, once as charge 2 and once as charge 3, with
        /// the same peaks.
        /// </summary>
        public static void WriteBlock(AplBuffer writer, double mz, FragmentationTypeEnum fragmentation, int ch, string title, double[] masses, double[] intensities)
        {
            if (ch < 0)
            {
                WriteBlock(writer, mz, fragmentation, 2, title, masses, intensities);
                WriteBlock(writer, mz, fragmentation, 3, title, masses, intensities);
                return;
            }
            var f = FragmentationType.FromEnum(fragmentation);
            writer.AppendLine("peaklist start");
            writer.AppendLine("mz=" + Parser.ToString(mz));
            writer.AppendLine("fragmentation=" + f.Name.ToUpper());
            writer.AppendLine("charge=" + ch);
            writer.AppendLine("header=" + title);
            for (var i = 0; i < masses.Length; i++)
            {
                // Masses are rounded to 8 significant digits before formatting; intensities are
                // written as given.
                writer.AppendLine(Parser.ToString(BaseLibS.Num.NumUtils.RoundSignificantDigits(masses[i], 8)) + "\t" +
                                  Parser.ToString(intensities[i]));
            }
            writer.AppendLine("peaklist end");
            writer.AppendLine("");
        }

        public static void WriteBlock (AplBuffer writer, double mz, FragmentationTypeEnum fragmentation, int ch, string title, double[] masses,
                                       float[] intensities)
        {
            if (ch < 0) {
                WriteBlock (writer, mz, fragmentation, 2, title, masses, intensities);
                WriteBlock (writer, mz, fragmentation, 3, title, masses, intensities);
                return;
            }
            var f = FragmentationType.FromEnum (fragmentation);
            writer.AppendLine ("peaklist start");
            writer.AppendLine ("mz=" + Parser.ToString (mz));
            writer.AppendLine ("fragmentation=" + f.Name.ToUpper());
            writer.AppendLine ("charge=" + ch);
            writer.AppendLine ("header=" + title);
            for (var i = 0; i < masses.Length; i++) {
                writer.AppendLine (Parser.ToString (BaseLibS.Num.NumUtils.RoundSignificantDigits(masses[i], 8)) + "\t" +
                                   Parser.ToString (intensities[i]));
            }
            writer.AppendLine ("peaklist end");
            writer.AppendLine ("");
        }

        public static void WriteBlock(TextWriter writer, double mz, FragmentationTypeEnum fragmentation, int ch, string title, double[] masses,
                                      float[] intensities)
        {
            if (ch < 0)
            {
                WriteBlock(writer, mz, fragmentation, 2, title, masses, intensities);
                WriteBlock(writer, mz, fragmentation, 3, title, masses, intensities);
                return;
            }
            var f = FragmentationType.FromEnum(fragmentation);
            writer.WriteLine("peaklist start");
            writer.WriteLine("mz=" + Parser.ToString(mz));
            writer.WriteLine("fragmentation=" + f.Name.ToUpper());
            writer.WriteLine("charge=" + ch);
            writer.WriteLine("header=" + title);
            for (var i = 0; i < masses.Length; i++)
            {
                writer.WriteLine(Parser.ToString(BaseLibS.Num.NumUtils.RoundSignificantDigits(masses[i], 8)) + "\t" +
                                 Parser.ToString(intensities[i]));
            }
            writer.WriteLine("peaklist end");
            writer.WriteLine();
        }

        /// <summary>
        /// Enum.Parse without ignoreCase is case-sensitive, so entry.Fragmentation must spell a
        /// FragmentationTypeEnum member exactly. A negative PrecursorCharge, such as -3 from a "3-"
        /// line, goes through the negative-charge branch and is written as charges 2 and 3.
        /// </summary>
        public static void WriteBlock (TextWriter writer, AplEntry entry)
        {
            WriteBlock (writer, entry.Mz, (FragmentationTypeEnum) Enum.Parse(typeof(FragmentationTypeEnum),entry.Fragmentation),
                        entry.PrecursorCharge, entry.Title,
                        entry.Masses, entry.Intensities);
        }

        /// <summary>
        /// Clears the read-ahead state. When no reader is open yet, one is opened on fname.
        /// </summary>
        public void Reset (string fname)
        {
            count = 0;
            next = null;
            filename = fname;
            if (reader == null)
            {
                reader = FileUtils.GetReader(fname, false);
            }
            else
            {
                // An existing reader is rewound instead of reopened. DiscardBufferedData is needed
                // so that text the reader had already buffered is not returned after the seek.
                reader.BaseStream.Seek(0, SeekOrigin.Begin);
                reader.DiscardBufferedData();
            }
        }

        public void Close ()
        {
            if (reader != null)
            {
                reader.Close();
                reader = null;
            }
        }

        public AplEntry Next ()
        {
            // Returns the entry cached by HasNext first, so calling HasNext several times never
            // skips an entry.
            if (next != null) {
                var entry1 = next;
                next = null;
                return entry1;
            }
            var isStart = false;
            var entry = new AplEntry ();
            string line;
            while ((line = reader.ReadLine()) != null) {
                count++;
                // Lines are trimmed before the prefix tests, so indented keys and markers are
                // still recognised.
                line = line.Trim();
                if (line.Length == 0) {
                    continue;
                }
                if (line.StartsWith("peaklist start")) {
                    isStart = true;
                    continue;
                }
                // Keys are recognised by prefix on the trimmed line, in this order, so any line
                // starting with "mz" is read as the precursor m/z.
                if (line.StartsWith("mz")) {
                    // Everything after the first '=' is kept, which is why a header title that
                    // itself contains '=' survives intact.
                    entry.Mz = Parser.Double (line.Substring (line.IndexOf ('=') + 1));
                    continue;
                }
                if (line.StartsWith("fragmentation")) {
                    entry.Fragmentation = line.Substring (line.IndexOf ('=') + 1);
                    continue;
                }
                if (line.StartsWith ("charge")) {
                    var chs = line.Substring (line.IndexOf ('=') + 1);
                    // A trailing sign is normalised: "2+" becomes 2 and "3-" becomes -3.
                    if (chs.EndsWith ("+")) {
                        chs = chs.Substring (0, chs.Length - 1);
                    }
                    if (chs.EndsWith("-")) {
                        chs = "-" + chs.Substring (0, chs.Length - 1);
                    }
                    // A charge that still fails to parse is stored as 0 instead of raising an
                    // error.
                    var ok = int.TryParse(chs, out var charge);
                    if (!ok)
                    {
                        charge = 0;
                    }
                    entry.PrecursorCharge = charge;
                    continue;
                }
                if (line.StartsWith ("header")) {
                    entry.Title = line.Substring (line.IndexOf ('=') + 1);
                    continue;
                }
                if (line.StartsWith("aacounts"))
                {
                    entry.Aacount = line.Substring(line.IndexOf('=') + 1);
                    continue;
                }
                // A block end returns the entry collected since the last call. An end with no
                // start seen in this call throws.
                if (line.StartsWith ("peaklist end")) {
                    if (!isStart) {
                        throw new IOException(
                                              "Found the closing 'peaklist end' without the opening 'peaklist start'");
                    }
                    return entry;
                }
                var split = line.Split ('\t');
                // Any other non-blank line must be a tab-separated mass and intensity pair; with
                // fewer than two fields, parsing stops with the line number and file name.
                if (split.Length < 2) {
                    throw new Exception("Error parsing line " + count + " of apl file '" + filename + "': " +
                                        line);
                }
                Parser.TryDouble (split [0], out var mass);
                Parser.TryDouble (split [1], out var intensity);
                entry.Add (mass, intensity);
            }
            // At end of input the method returns null, and any partly read block is discarded.
            return null;
        }

        /// <summary>
        /// Reads ahead at most one entry; returns false only when Next finds no further complete
        /// block.
        /// </summary>
        public bool HasNext ()
        {
            if (next == null) {
                next = Next ();
            }
            return (next != null);
        }
    }
}
