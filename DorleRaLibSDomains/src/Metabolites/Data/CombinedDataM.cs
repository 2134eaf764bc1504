/*
 * Stores and retrieves the results kept in one output folder: a small flag file, lazily loaded
 * feature lists, and tables whose rows are serialized objects in files under the "ser" subfolder.
 * Each table has an index file in the folder itself, holding an Int32 count followed by that many
 * Int64 byte offsets. A Write method saves the cached offset array, and a private Read method
 * restores it the first time its property is read. Row getters open one read stream per table on
 * first use, seek to the offset for the requested row and deserialize a single object array with
 * the shared formatter. Those streams stay open between calls until ClearRowReaders closes them.
 */
using BaseLibS.Param;
using BaseLibS.Util;
using System;
using System.IO;
using DorleRaLibS.Domains.Metabolites.Basic;
using DorleRaLibS.Domains.Metabolites.Data;
using Directory = System.IO.Directory;

namespace DorleRaLibS.Domains.Metabolites.Data
{
    public class CombinedDataM
    {
        /// <summary>
        /// Byte offsets of each row in the matching serialized table file, one slot per row in row
        /// order. Null means not loaded yet, and the property getters use that as the cue to read
        /// the index file.
        /// </summary>
        private long[] matchedFeaturesTableFilePos;
        private long[] identifiedFeaturesTableFilePos;
        private long[] peaksTableFilePos;
        private long[] isotopePatternsTableFilePos;
        private long[] parametersTableFilePos;
        private long[] summaryTableFilePos;
        private long[] msScansTableFilePos;
        private long[] msmsScansTableFilePos;
        private long[] mzRangeTableFilePos;

        /// <summary>
        /// One formatter serves every row getter. Each call deserializes exactly one object graph,
        /// starting at the stream position it is given.
        /// </summary>
        private readonly System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter =
            new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

        private readonly string folder;

        /// <summary>
        /// Read streams over the serialized table files. The row getters open them lazily and keep
        /// them open, so repeated row reads skip reopening. ClearRowReaders closes them and resets
        /// them to null.
        /// </summary>
        private FileStream isotopePatternsTableRowReader;
        private FileStream peaksTableRowReader;
        private FileStream matchedFeaturesTableRowReader;
        private FileStream identifiedFeaturesTableRowReader;
        private FileStream parametersTableRowReader;
        private FileStream summaryTableRowReader;
        private FileStream msScansTableRowReader;
        private FileStream msmsScansTableRowReader;
        private FileStream mzRangeTableRowReader;

        /// <summary>
        /// Together with HasMsms and HasQuantificationOnly, this value is stored in the "fileInfo"
        /// file. The three values round-trip only through WriteFileInfo and ReadFileInfo.
        /// </summary>
        public int TotalMaxCharge { get; set; }

        public bool HasMsms { get; set; }

        public bool HasQuantificationOnly { get; set; }

        public string Folder => folder;

        /// <summary>
        /// Passing false leaves the flags and charge at their defaults (false, false, 0) until
        /// ReadFileInfo is called explicitly. Nothing else in the folder is read here.
        /// </summary>
        public CombinedDataM(string folder, bool readFileInfo)
        {
            this.folder = folder;
            if (readFileInfo)
            {
                ReadFileInfo();
            }
        }

        public CombinedDataM(string folder) : this(folder, true)
        {
        }

        /// <summary>
        /// Loads the three values written by WriteFileInfo. A missing folder or missing file
        /// returns quietly and leaves the current values unchanged, so a fresh folder reads as no
        /// MS/MS, not quantification-only and charge 0 unless they were set otherwise.
        /// </summary>
        public void ReadFileInfo()
        {
            if (!Directory.Exists(folder))
            {
                return;
            }

            string file = Path.Combine(folder, "fileInfo");
            if (!File.Exists(file))
            {
                return;
            }

            // Field order must match WriteFileInfo exactly: two booleans, then one Int32.
            // BinaryWriter lays these out as one byte, one byte and four bytes, six bytes in all.
            BinaryReader reader = FileUtils.GetBinaryReader(file);
            HasMsms = reader.ReadBoolean();
            HasQuantificationOnly = reader.ReadBoolean();
            TotalMaxCharge = reader.ReadInt32();
            reader.Close();
        }

        /// <summary>
        /// Creates the folder if needed, then overwrites "fileInfo" with the current HasMsms,
        /// HasQuantificationOnly and TotalMaxCharge values, in the order ReadFileInfo expects.
        /// </summary>
        public void WriteFileInfo()
        {
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            BinaryWriter writer = FileUtils.GetBinaryWriter(Path.Combine(folder, "fileInfo"));
            writer.Write(HasMsms);
            writer.Write(HasQuantificationOnly);
            writer.Write(TotalMaxCharge);
            writer.Close();
        }

        /// <summary>
        /// Only builds the subfolder path; nothing here creates the folder or checks that it
        /// exists.
        /// </summary>
        public string InfoFolder => Path.Combine(folder, "proc");
      

        /// <summary>
        /// Loads the unidentified list from disk on first use. If the "unidentifiedPeptides" file
        /// is absent, the list stays null and Get is then called on null, so the file must be
        /// present (or the property set) before this is called.
        /// </summary>
        public UnidentifiedMatchedFeature GetUnidentifiedPeptideAt(int index)
        {
            if (UnidentifiedMolecules == null)
            {
                ReadUnidentifiedMolecules();
            }

            return UnidentifiedMolecules.Get(index);
        }

        public IdentifiedFeature GetIdentifiedFeatureAt(int index)
        {
            if (IdentifiedFeatures == null)
            {
                ReadIdentifiedFeatures();
            }

            return IdentifiedFeatures.Get(index);
        }

        /// <summary>
        /// Triggers the same lazy load as the getters above, but reports 0 instead of failing when
        /// the file is missing. A list assigned through the property setter is counted as it is,
        /// without touching disk.
        /// </summary>
        public int UnidentifiedMoleculeCount
        {
            get
            {
                if (UnidentifiedMolecules == null)
                {
                    ReadUnidentifiedMolecules();
                }

                return UnidentifiedMolecules?.Count ?? 0;
            }
        }

        public int IdentifiedFeatureCount
        {
            get
            {
                if (IdentifiedFeatures == null)
                {
                    ReadIdentifiedFeatures();
                }

                return IdentifiedFeatures?.Count ?? 0;
            }
        }


        /// <summary>
        /// The getter is private, so outside code can only replace these offsets.
        /// GetSummaryTableRow and GetSummaryTableCount read them, loading "summaryTableFilePos" if
        /// nothing is cached.
        /// </summary>
        public long[] SummaryTableFilePos
        {
            private get
            {
                if (summaryTableFilePos == null)
                {
                    ReadSummaryTableFilePos();
                }

                return summaryTableFilePos;
            }
            set => summaryTableFilePos = value;
        }


        /// <summary>
        /// All the offset properties below follow the same lazy pattern: the first read with a null
        /// field loads its index file, and a missing file leaves the result null. A value assigned
        /// through the setter is used as it is and is not written to disk until the matching Write
        /// method runs.
        /// </summary>
        public long[] MsScansTableFilePos
        {
            get
            {
                if (msScansTableFilePos == null)
                {
                    ReadMsScansTableIndices();
                }

                return msScansTableFilePos;
            }
            set => msScansTableFilePos = value;
        }

        public long[] MzRangeTableFilePos
        {
            get
            {
                if (mzRangeTableFilePos == null)
                {
                    ReadMzRangeTableIndices();
                }

                return mzRangeTableFilePos;
            }
            set => mzRangeTableFilePos = value;
        }

        public long[] MsmsScansTableFilePos
        {
            get
            {
                if (msmsScansTableFilePos == null)
                {
                    ReadMsmsScansTableIndices();
                }

                return msmsScansTableFilePos;
            }
            set => msmsScansTableFilePos = value;
        }

        public long[] IsotopePatternsTableFilePos
        {
            get
            {
                if (isotopePatternsTableFilePos == null)
                {
                    ReadIsotopePatternsTableIndices();
                }

                return isotopePatternsTableFilePos;
            }
            set => isotopePatternsTableFilePos = value;
        }

        public long[] PeaksTableFilePos
        {
            get
            {
                if (peaksTableFilePos == null)
                {
                    ReadPeaksTableIndices();
                }

                return peaksTableFilePos;
            }
            set => peaksTableFilePos = value;
        }


        public long[] MatchedFeaturesTableFilePos
        {
            get
            {
                if (matchedFeaturesTableFilePos == null)
                {
                    ReadMatchedFeaturesTableFilePos();
                }

                return matchedFeaturesTableFilePos;
            }
            set => matchedFeaturesTableFilePos = value;
        }

        public long[] IdentifiedFeaturesTableFilePos
        {
            get
            {
                if (identifiedFeaturesTableFilePos == null)
                {
                    ReadIdentifiedFeaturesTableFilePos();
                }

                return identifiedFeaturesTableFilePos;
            }
            set => identifiedFeaturesTableFilePos = value;
        }

        public long[] ParametersTableFilePos
        {
            get
            {
                if (parametersTableFilePos == null)
                {
                    ReadParametersTableFilePos();
                }

                return parametersTableFilePos;
            }
            set => parametersTableFilePos = value;
        }

        /// <summary>
        /// These lists are filled either by assignment or by the lazy loaders
        /// ReadUnidentifiedMolecules and ReadIdentifiedFeatures. The Write methods below save them.
        /// </summary>
        public UnidentifiedMatchedFeatureList UnidentifiedMolecules { get; set; }
        public IdentifiedFeatureList IdentifiedFeatures { get; set; }

        /// <summary>
        /// Saves the list when one is set, then always rewrites "fileInfo", so the flags on disk
        /// match the in-memory ones after each save.
        /// </summary>
        public void WriteUnidentifiedFeatures()
        {
            UnidentifiedMolecules?.Write();
            WriteFileInfo();
        }

        public void WriteIdentifiedFeatures()
        {
            IdentifiedFeatures?.Write();
            WriteFileInfo();
        }


        /// <summary>
        /// Every Write...FilePos and Write...Indices method uses the same layout: an Int32 row
        /// count followed by one Int64 offset per row. For three rows at offsets 0, 120 and 260,
        /// the file holds 3, 0, 120, 260 and is 4 + 3 × 8 = 28 bytes long.
        /// </summary>
        public void WriteMatchedFeaturesTableFilePos()
        {
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            BinaryWriter writer = FileUtils.GetBinaryWriter(Path.Combine(folder, "matchedFeaturesTableFilePos"));
            // The array has to be assigned first; a null field throws here when its Length is
            // read.
            writer.Write(matchedFeaturesTableFilePos.Length);
            foreach (long filePos in matchedFeaturesTableFilePos)
            {
                writer.Write(filePos);
            }

            writer.Close();
        }

        public void WriteIdentifiedFeaturesTableFilePos()
        {
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            BinaryWriter writer = FileUtils.GetBinaryWriter(Path.Combine(folder, "identifiedFeaturesTableFilePos"));
            writer.Write(identifiedFeaturesTableFilePos.Length);
            foreach (long filePos in identifiedFeaturesTableFilePos)
            {
                writer.Write(filePos);
            }

            writer.Close();
        }

        public void WriteParametersTableFilePos()
        {
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            BinaryWriter writer = FileUtils.GetBinaryWriter(Path.Combine(folder, "parametersTableFilePos"));
            writer.Write(parametersTableFilePos.Length);
            foreach (long filePos in parametersTableFilePos)
            {
                writer.Write(filePos);
            }

            writer.Close();
        }

        public void WriteSummaryTableFilePos()
        {
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            BinaryWriter writer = FileUtils.GetBinaryWriter(Path.Combine(folder, "summaryTableFilePos"));
            writer.Write(summaryTableFilePos.Length);
            foreach (long filePos in summaryTableFilePos)
            {
                writer.Write(filePos);
            }

            writer.Close();
        }

        /// <summary>
        /// Internal, because the public Set...FilePos methods call it after briefly placing the
        /// offsets in the field.
        /// </summary>
        internal void WriteMsmsScansTableIndices()
        {
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            BinaryWriter writer = FileUtils.GetBinaryWriter(Path.Combine(folder, "msmsScansTableIndices"));
            writer.Write(msmsScansTableFilePos.Length);
            foreach (long filePos in msmsScansTableFilePos)
            {
                writer.Write(filePos);
            }

            writer.Close();
        }

        internal void WriteMsScansTableIndices()
        {
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            BinaryWriter writer = FileUtils.GetBinaryWriter(Path.Combine(folder, "msScansTableIndices"));
            writer.Write(msScansTableFilePos.Length);
            foreach (long filePos in msScansTableFilePos)
            {
                writer.Write(filePos);
            }

            writer.Close();
        }

        internal void WriteMzRangeTableIndices()
        {
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            BinaryWriter writer = FileUtils.GetBinaryWriter(Path.Combine(folder, "mzRangeTableIndices"));
            writer.Write(mzRangeTableFilePos.Length);
            foreach (long filePos in mzRangeTableFilePos)
            {
                writer.Write(filePos);
            }

            writer.Close();
        }

        internal void WriteIsotopePatternsTableIndices()
        {
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            BinaryWriter writer = FileUtils.GetBinaryWriter(Path.Combine(folder, "isotopePatternsTableIndices"));
            writer.Write(isotopePatternsTableFilePos.Length);
            foreach (long filePos in isotopePatternsTableFilePos)
            {
                writer.Write(filePos);
            }

            writer.Close();
        }

        internal void WritePeaksTableIndices()
        {
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            BinaryWriter writer = FileUtils.GetBinaryWriter(Path.Combine(folder, "peaksTableIndices"));
            writer.Write(peaksTableFilePos.Length);
            foreach (long filePos in peaksTableFilePos)
            {
                writer.Write(filePos);
            }

            writer.Close();
        }


        /// <summary>
        /// Mirrors WriteMsmsScansTableIndices: reads the count, allocates exactly that many slots
        /// and fills them in order. A missing file leaves the field null, so the next property
        /// access tries again.
        /// </summary>
        private void ReadMsmsScansTableIndices()
        {
            string file = Path.Combine(folder, "msmsScansTableIndices");
            if (!File.Exists(file))
            {
                return;
            }

            BinaryReader reader = FileUtils.GetBinaryReader(file);
            // A count of 0 gives an empty array, which is cached and counts as loaded, unlike a
            // missing file.
            int num = reader.ReadInt32();
            msmsScansTableFilePos = new long[num];
            for (int i = 0; i < num; i++)
            {
                msmsScansTableFilePos[i] = reader.ReadInt64();
            }

            reader.Close();
        }

        private void ReadMsScansTableIndices()
        {
            string file = Path.Combine(folder, "msScansTableIndices");
            if (!File.Exists(file))
            {
                return;
            }

            BinaryReader reader = FileUtils.GetBinaryReader(file);
            int num = reader.ReadInt32();
            msScansTableFilePos = new long[num];
            for (int i = 0; i < num; i++)
            {
                msScansTableFilePos[i] = reader.ReadInt64();
            }

            reader.Close();
        }

        private void ReadMzRangeTableIndices()
        {
            string file = Path.Combine(folder, "mzRangeTableIndices");
            if (!File.Exists(file))
            {
                return;
            }

            BinaryReader reader = FileUtils.GetBinaryReader(file);
            int num = reader.ReadInt32();
            mzRangeTableFilePos = new long[num];
            for (int i = 0; i < num; i++)
            {
                mzRangeTableFilePos[i] = reader.ReadInt64();
            }

            reader.Close();
        }

        /// <summary>
        /// Removes only the index file. The cached offsets in memory and the serialized rows under
        /// SerFolder are left alone, so a cached array still answers until it is replaced.
        /// </summary>
        public void DeleteMsmsScansTableIndices()
        {
            string file = Path.Combine(folder, "msmsScansTableIndices");
            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }

        public void DeleteMzRangeTableIndices()
        {
            string file = Path.Combine(folder, "mzRangeTableIndices");
            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }

        public void DeleteMsScansTableIndices()
        {
            string file = Path.Combine(folder, "msScansTableIndices");
            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Deletes the isotope patterns index file, which is the same file that
        /// SetAllPeptidesTableFilePos writes.
        /// </summary>
        public void DeleteAllPeptidesTableIndices()
        {
            string file = Path.Combine(folder, "isotopePatternsTableIndices");
            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }

        public void DeleteAllPeaksTableIndices()
        {
            string file = Path.Combine(folder, "peaksTableIndices");
            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }

        private void ReadIsotopePatternsTableIndices()
        {
            string file = Path.Combine(folder, "isotopePatternsTableIndices");
            if (!File.Exists(file))
            {
                return;
            }

            BinaryReader reader = FileUtils.GetBinaryReader(file);
            int num = reader.ReadInt32();
            isotopePatternsTableFilePos = new long[num];
            for (int i = 0; i < num; i++)
            {
                isotopePatternsTableFilePos[i] = reader.ReadInt64();
            }

            reader.Close();
        }


        private void ReadPeaksTableIndices()
        {
            string file = Path.Combine(folder, "peaksTableIndices");
            if (!File.Exists(file))
            {
                return;
            }

            BinaryReader reader = FileUtils.GetBinaryReader(file);
            int num = reader.ReadInt32();
            peaksTableFilePos = new long[num];
            for (int i = 0; i < num; i++)
            {
                peaksTableFilePos[i] = reader.ReadInt64();
            }

            reader.Close();
        }


        private void ReadMatchedFeaturesTableFilePos()
        {
            string file = Path.Combine(folder, "matchedFeaturesTableFilePos");
            if (!File.Exists(file))
            {
                return;
            }

            BinaryReader reader = FileUtils.GetBinaryReader(file);
            int num = reader.ReadInt32();
            matchedFeaturesTableFilePos = new long[num];
            for (int i = 0; i < num; i++)
            {
                matchedFeaturesTableFilePos[i] = reader.ReadInt64();
            }

            reader.Close();
        }

        private void ReadIdentifiedFeaturesTableFilePos()
        {
            string file = Path.Combine(folder, "identifiedFeaturesTableFilePos");
            if (!File.Exists(file))
            {
                return;
            }

            BinaryReader reader = FileUtils.GetBinaryReader(file);
            int num = reader.ReadInt32();
            identifiedFeaturesTableFilePos = new long[num];
            for (int i = 0; i < num; i++)
            {
                identifiedFeaturesTableFilePos[i] = reader.ReadInt64();
            }

            reader.Close();
        }

        private void ReadParametersTableFilePos()
        {
            string file = Path.Combine(folder, "parametersTableFilePos");
            if (!File.Exists(file))
            {
                return;
            }

            BinaryReader reader = FileUtils.GetBinaryReader(file);
            int num = reader.ReadInt32();
            parametersTableFilePos = new long[num];
            for (int i = 0; i < num; i++)
            {
                parametersTableFilePos[i] = reader.ReadInt64();
            }

            reader.Close();
        }

        private void ReadSummaryTableFilePos()
        {
            string file = Path.Combine(folder, "summaryTableFilePos");
            if (!File.Exists(file))
            {
                return;
            }

            BinaryReader reader = FileUtils.GetBinaryReader(file);
            int num = reader.ReadInt32();
            summaryTableFilePos = new long[num];
            for (int i = 0; i < num; i++)
            {
                summaryTableFilePos[i] = reader.ReadInt64();
            }

            reader.Close();
        }


        /// <summary>
        /// Reads from the file named "unidentifiedPeptides". The list constructor receives both the
        /// open reader and the file path, and the reader is closed as soon as construction returns.
        /// </summary>
        private void ReadUnidentifiedMolecules()
        {
            string file = Path.Combine(folder, "unidentifiedPeptides");
            if (!File.Exists(file))
            {
                return;
            }

            BinaryReader reader = FileUtils.GetBinaryReader(file);
            this.UnidentifiedMolecules = new UnidentifiedMatchedFeatureList(reader, file);
            reader.Close();
        }


        private void ReadIdentifiedFeatures()
        {
            string file = Path.Combine(folder, "identifiedFeatures");
            if (!File.Exists(file))
            {
                return;
            }

            BinaryReader reader = FileUtils.GetBinaryReader(file);
            this.IdentifiedFeatures = new IdentifiedFeatureList(reader, file);
            reader.Close();
        }

        /// <summary>
        /// Falls back to 1 when the folder or the "nprec" file does not exist. The file is plain
        /// text whose first line must parse as an integer; int.Parse throws on any other content.
        /// </summary>
        public static int ReadNumberOfPrecursors(string folder)
        {
            if (!Directory.Exists(folder))
            {
                return 1;
            }

            string file = Path.Combine(folder, "nprec");
            if (!File.Exists(file))
            {
                return 1;
            }

            StreamReader reader = new StreamReader(file);
            int result = int.Parse(reader.ReadLine());
            reader.Close();
            return result;
        }

        /// <summary>
        /// Unlike the binary writers, this one does not create the folder. When the folder is
        /// missing the call does nothing, and a later ReadNumberOfPrecursors yields 1.
        /// </summary>
        public static void WriteNumberOfPrecursor(string folder, int numberOfPrecursorInMsms)
        {
            if (!Directory.Exists(folder))
            {
                return;
            }

            string file = Path.Combine(folder, "nprec");
            StreamWriter writer = new StreamWriter(file);
            writer.WriteLine(numberOfPrecursorInMsms);
            writer.Close();
        }

        /// <summary>
        /// Holds the serialized table files that the row getters open. The offset index files live
        /// in the folder itself, not here.
        /// </summary>
        public string SerFolder => Path.Combine(folder, "ser");

        /// <summary>
        /// Looks one level up from the folder, so a folder "out/combined" maps to "out/mqpar.xml".
        /// </summary>
        public string GetMqParamsFile()
        {
            return Path.Combine(Path.GetDirectoryName(folder), "mqpar.xml");
        }


        /// <summary>
        /// The row index is a long and is used directly as the index into the offset array. For i =
        /// 2, the stream seeks to IsotopePatternsTableFilePos[2] from the file start and
        /// deserializes the object array stored there, leaving the stream just past that row.
        /// </summary>
        public object[] GetIsotopePatternTableRow(long i)
        {
            if (isotopePatternsTableRowReader == null)
            {
                isotopePatternsTableRowReader = new FileStream(Path.Combine(SerFolder, "isotopePatterns.ser"),
                    FileMode.Open, FileAccess.Read);
            }

            // Seeking from the beginning on every call makes each call independent of where the
            // previous one left the shared stream.
            isotopePatternsTableRowReader.Seek(IsotopePatternsTableFilePos[i], SeekOrigin.Begin);
            return (object[]) formatter.Deserialize(isotopePatternsTableRowReader);
        }

        public object[] GetPeaksTableRow(long i)
        {
            if (peaksTableRowReader == null)
            {
                peaksTableRowReader = new FileStream(Path.Combine(SerFolder, "Peaks.ser"), FileMode.Open,
                    FileAccess.Read);
            }

            peaksTableRowReader.Seek(PeaksTableFilePos[i], SeekOrigin.Begin);
            return (object[]) formatter.Deserialize(peaksTableRowReader);
        }


        public object[] GetMatchedFeaturesTableRow(long i)
        {
            if (matchedFeaturesTableRowReader == null)
            {
                matchedFeaturesTableRowReader = new FileStream(Path.Combine(SerFolder, "matchedFeatures.ser"),
                    FileMode.Open, FileAccess.Read);
            }

            matchedFeaturesTableRowReader.Seek(MatchedFeaturesTableFilePos[i], SeekOrigin.Begin);
            return (object[]) formatter.Deserialize(matchedFeaturesTableRowReader);
        }

        public object[] GetIdentifiedFeaturesTableRow(long i)
        {
            if (identifiedFeaturesTableRowReader == null)
            {
                identifiedFeaturesTableRowReader = new FileStream(Path.Combine(SerFolder, "identifiedFeatures.ser"),
                    FileMode.Open, FileAccess.Read);
            }

            identifiedFeaturesTableRowReader.Seek(IdentifiedFeaturesTableFilePos[i], SeekOrigin.Begin);
            return (object[]) formatter.Deserialize(identifiedFeaturesTableRowReader);
        }

        /// <summary>
        /// Count methods report the length of the offset array, loading the index file first if
        /// needed; no serialized rows are read.
        /// </summary>
        public int GetIdentifiedFeaturesTableCount()
        {
            return IdentifiedFeaturesTableFilePos.Length;
        }

        public int GetIsotopePatternTableCount()
        {
            return IsotopePatternsTableFilePos.Length;
        }

        public int GetPeaksTableCount()
        {
            return PeaksTableFilePos.Length;
        }

        public int GetSummaryTableCount()
        {
            return SummaryTableFilePos.Length;
        }

        /// <summary>
        /// Reads rows of "summary.ser", addressed through SummaryTableFilePos, which loads
        /// "summaryTableFilePos" on first access.
        /// </summary>
        public object[] GetSummaryTableRow(long row)
        {
            if (summaryTableRowReader == null)
            {
                summaryTableRowReader =
                    new FileStream(Path.Combine(SerFolder, "summary.ser"), FileMode.Open, FileAccess.Read);
            }

            summaryTableRowReader.Seek(SummaryTableFilePos[row], SeekOrigin.Begin);
            return (object[]) formatter.Deserialize(summaryTableRowReader);
        }

        public int GetMsScansTableCount()
        {
            return MsScansTableFilePos.Length;
        }

        public int GetMatchedFeaturesTableCount()
        {
            return MatchedFeaturesTableFilePos.Length;
        }

        public object[] GetMsScansTableRow(long row)
        {
            if (msScansTableRowReader == null)
            {
                msScansTableRowReader =
                    new FileStream(Path.Combine(SerFolder, "msScans.ser"), FileMode.Open, FileAccess.Read);
            }

            msScansTableRowReader.Seek(MsScansTableFilePos[row], SeekOrigin.Begin);
            return (object[]) formatter.Deserialize(msScansTableRowReader);
        }

        public int GetMzRangeTableCount()
        {
            return MzRangeTableFilePos.Length;
        }

        /// <summary>
        /// Takes an int row, unlike most other getters, but addresses rows the same way through the
        /// lazily loaded offsets.
        /// </summary>
        public object[] GetMzRangeTableRow(int row)
        {
            if (mzRangeTableRowReader == null)
            {
                mzRangeTableRowReader =
                    new FileStream(Path.Combine(SerFolder, "mzRange.ser"), FileMode.Open, FileAccess.Read);
            }

            mzRangeTableRowReader.Seek(MzRangeTableFilePos[row], SeekOrigin.Begin);
            return (object[]) formatter.Deserialize(mzRangeTableRowReader);
        }

        public int GetParametersTableCount()
        {
            return ParametersTableFilePos.Length;
        }

        public object[] GetParametersTableRow(int row)
        {
            if (parametersTableRowReader == null)
            {
                parametersTableRowReader =
                    new FileStream(Path.Combine(SerFolder, "parameters.ser"), FileMode.Open, FileAccess.Read);
            }

            parametersTableRowReader.Seek(ParametersTableFilePos[row], SeekOrigin.Begin);
            return (object[]) formatter.Deserialize(parametersTableRowReader);
        }

        /// <summary>
        /// Performs the lazy load on the field itself instead of going through
        /// MsmsScansTableFilePos; the result is the same array either way.
        /// </summary>
        public int GetMsmsScansTableCount()
        {
            if (msmsScansTableFilePos == null)
            {
                ReadMsmsScansTableIndices();
            }

            return msmsScansTableFilePos.Length;
        }

        /// <summary>
        /// Unlike the other row getters, a deserialization failure here returns an empty array
        /// instead of propagating. Failures when opening the file or seeking still throw.
        /// </summary>
        public object[] GetMsmsScansTableRow(long row)
        {
            if (msmsScansTableRowReader == null)
            {
                msmsScansTableRowReader = new FileStream(Path.Combine(SerFolder, "msmsScans.ser"), FileMode.Open,
                    FileAccess.Read);
            }

            msmsScansTableRowReader.Seek(MsmsScansTableFilePos[row], SeekOrigin.Begin);
            try
            {
                return (object[]) formatter.Deserialize(msmsScansTableRowReader);
            }
            catch (Exception)
            {
                return new object[0];
            }
        }

        /// <summary>
        /// Writes the offsets to "msmsScansTableIndices" by placing them in the field just long
        /// enough for the Write method to read them.
        /// </summary>
        public void SetMsmsScansTableFilePos(long[] longs)
        {
            msmsScansTableFilePos = longs;
            WriteMsmsScansTableIndices();
            // Clearing the field afterwards means the next access to MsmsScansTableFilePos reloads
            // the array from the file just written, so reads reflect what is on disk.
            msmsScansTableFilePos = null;
        }

        public void SetMzRangeTableFilePos(long[] longs)
        {
            mzRangeTableFilePos = longs;
            WriteMzRangeTableIndices();
            mzRangeTableFilePos = null;
        }

        public void SetMsScansTableFilePos(long[] longs)
        {
            msScansTableFilePos = longs;
            WriteMsScansTableIndices();
            msScansTableFilePos = null;
        }

        /// <summary>
        /// Stores offsets for the isotope patterns table: they are written to
        /// "isotopePatternsTableIndices" and then dropped from memory, like the other setters.
        /// </summary>
        public void SetAllPeptidesTableFilePos(long[] longs)
        {
            isotopePatternsTableFilePos = longs;
            WriteIsotopePatternsTableIndices();
            isotopePatternsTableFilePos = null;
        }

        public void SetPeaksTableFilePos(long[] longs)
        {
            peaksTableFilePos = longs;
            WritePeaksTableIndices();
            peaksTableFilePos = null;
        }

        /// <summary>
        /// Any exception while reading the parameter file, including a missing file, yields null,
        /// so callers must handle null.
        /// </summary>
        public DorleRaMParams GetMqParams()
        {
            try
            {
                return DorleRaMParams.Read(GetMqParamsFile());
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Closes each open row stream and resets it to null, so the next row getter reopens its
        /// file; cached offset arrays are kept. Calling it when nothing is open does nothing.
        /// </summary>
        public void ClearRowReaders()
        {
            if (isotopePatternsTableRowReader != null)
            {
                isotopePatternsTableRowReader.Close();
                isotopePatternsTableRowReader = null;
            }

            if (peaksTableRowReader != null)
            {
                peaksTableRowReader.Close();
                peaksTableRowReader = null;
            }

            if (matchedFeaturesTableRowReader != null)
            {
                matchedFeaturesTableRowReader.Close();
                matchedFeaturesTableRowReader = null;
            }

            if (identifiedFeaturesTableRowReader != null)
            {
                identifiedFeaturesTableRowReader.Close();
                identifiedFeaturesTableRowReader = null;
            }

            if (parametersTableRowReader != null)
            {
                parametersTableRowReader.Close();
                parametersTableRowReader = null;
            }

            if (summaryTableRowReader != null)
            {
                summaryTableRowReader.Close();
                summaryTableRowReader = null;
            }

            if (msScansTableRowReader != null)
            {
                msScansTableRowReader.Close();
                msScansTableRowReader = null;
            }

            if (msmsScansTableRowReader != null)
            {
                msmsScansTableRowReader.Close();
                msmsScansTableRowReader = null;
            }

            if (mzRangeTableRowReader != null)
            {
                mzRangeTableRowReader.Close();
                mzRangeTableRowReader = null;
            }
        }
    }
}
