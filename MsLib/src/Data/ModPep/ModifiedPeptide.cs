using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Util;
using MsLib.Data.Peptide;

namespace MsLib.Data.ModPep
{
    /// <summary>
    /// For the implementation of exclusion/inclusion lists a very compact way of modeling a peptide is
    /// needed. A peptide will be modelled as a mass, where this object will only contain the length of the
    /// peptide and a set of modifications. One can then retrieve a set of peptides that match the mass, where
    /// precision of such a match will have a low value, which can then be set to high and explicitly within
    /// the exclusion/inclusion lists checked. The advantage of this set-mass based approach is the superior
    /// speed of retrieval of matches.
    /// 
    /// The DatabasePeptidePair object contains a peptide and a possible position peptide of a crosslink with
    /// the indices of the corresponding amino acids. However, since we shift to a mass-based approach, these
    /// indices should also be retrieved from the peptide in the database. We encapsulate this object with
    /// the indices of the amino acids as a modelling ingredient.
    /// </summary>
    public class ModifiedPeptide
    {
        public PeptideModificationState modifications;
        public double mass;

        /// <summary>
        /// Empty constructor
        /// </summary>
        private ModifiedPeptide() { }

        /// <summary>
        /// Create new peptide
        /// </summary>
        /// <param name="dp">peptide</param>
        public ModifiedPeptide(DatabasePeptide dp) : this(dp.MonoisotopicMass, dp.Sequence.Length) { }

        /// <summary>
        /// Create new peptide
        /// </summary>
        /// <param name="mass">mass</param>
        /// <param name="seqLen">length</param>
        public ModifiedPeptide(double mass, int seqLen)
        {
            modifications = new PeptideModificationState(seqLen);
            this.mass = mass;
        }

        /// <summary>
        /// This copies this peptide and returns the copy.
        /// </summary>
        /// <returns>copy of this peptide</returns>
        public ModifiedPeptide Copy()
        {
            ModifiedPeptide pep = new ModifiedPeptide();

            pep.modifications = modifications.Clone();
            pep.mass = mass;

            return pep;
        }
    }

    /// <summary>
    /// For the implementation of exclusion/inclusion lists a very compact way of modeling a peptide is
    /// needed. A peptide will be modelled as a mass, where this object will only contain the length of the
    /// peptide and a set of modifications. One can then retrieve a set of peptides that match the mass, where
    /// precision of such a match will have a low value, which can then be set to high and explicitly within
    /// the exclusion/inclusion lists checked. The advantage of this set-mass based approach is the superior
    /// speed of retrieval of matches.
    /// 
    /// The DatabasePeptidePair object contains a peptide and a possible position peptide of a crosslink with
    /// the indices of the corresponding amino acids. However, since we shift to a mass-based approach, these
    /// indices should also be retrieved from the peptide in the database. We encapsulate this object with
    /// the indices of the amino acids as a modelling ingredient.
    /// </summary>
    public class ModifiedPeptidePair
    {
        public PeptideModificationState modifications1;
        public PeptideModificationState modifications2;
        public double mass;

        /// <summary>
        /// Empty constructor
        /// </summary>
        private ModifiedPeptidePair() { }

        /// <summary>
        /// Create new peptide pair
        /// </summary>
        /// <param name="dp">peptide pair</param>
        public ModifiedPeptidePair(DatabasePeptidePair dp)
        {
            int len1 = dp.Peptide1.Sequence.Length;
            modifications1 = new PeptideModificationState(len1);
            if (dp.Peptide2 != null)
            {
                int len2 = dp.Peptide2.Sequence.Length;
                modifications2 = new PeptideModificationState(len2);
            }
            mass = dp.MonoisotopicMass;
        }

        /// <summary>
        /// This copies this peptide pair and returns the copy.
        /// </summary>
        /// <returns>copy of this peptide pair</returns>
        public ModifiedPeptidePair Copy()
        {
            ModifiedPeptidePair pep = new ModifiedPeptidePair();

            pep.modifications1 = modifications1.Clone();
            // modifications2 may be null when there is no second peptide. The copy keeps it null.
            pep.modifications2 = modifications2?.Clone();
            pep.mass = mass;

            return pep;
        }

        /// <summary>
        /// Retrieve modification counts of this peptide pair
        /// </summary>
        public PeptideModificationCounts ModificationCounts
        {
            get
            {
                PeptideModificationCounts counts = modifications1.ProjectToCounts();
                // The second peptide is optional, so the counts come from the first peptide alone
                // when it is absent.
                return modifications2 == null ? counts : counts.Add(modifications2.ProjectToCounts());
            }
        }

        /// <summary>
        /// Gets the modification hash code
        /// </summary>
        public int ModificationHashCode
        {
            get
            {
                // The hash combines both states through Tuple, so a missing second peptide is
                // included in the hash as null.
                return new Tuple<PeptideModificationState, PeptideModificationState>(modifications1, modifications2)
                    .GetHashCode();
            }
        }

        /// <summary>
        /// Gets the modification count
        /// </summary>
        public int ModificationCount => modifications1.Count + (modifications2?.Count ?? 0);
    }

    /// <summary>
    /// For the implementation of exclusion/inclusion lists a very compact way of modeling a peptide is
    /// needed. A peptide will be modelled as a mass, where this object will only contain the length of the
    /// peptide and a set of modifications. One can then retrieve a set of peptides that match the mass, where
    /// precision of such a match will have a low value, which can then be set to high and explicitly within
    /// the exclusion/inclusion lists checked. The advantage of this set-mass based approach is the superior
    /// speed of retrieval of matches.
    /// 
    /// The DatabasePeptidePair object contains a peptide and a possible position peptide of a crosslink with
    /// the indices of the corresponding amino acids. However, since we shift to a mass-based approach, these
    /// indices should also be retrieved from the peptide in the database. We encapsulate this object with
    /// the indices of the amino acids as a modelling ingredient.
    /// </summary>
    public class ModifiedPeptideSet : System.IDisposable
    {
        private const int maxIndexLength = 16000000;

        private System.IO.BinaryReader[] dataReaders;
        private double[] masses;
        private long[] counts;
        private long[] indexLengths;
        private long[] indexLengthFloors;
        private long binSize;

        private long position;
        private int fileIndex;
        private readonly string folderName;

        /// <summary>
        /// Number of peptides
        /// </summary>
        internal long Count { get; private set; }


        /// <summary>
        /// Create a new set
        /// </summary>
        /// <param name="folderName">folder name</param>
        public ModifiedPeptideSet(string folderName)
        {
            this.folderName = folderName;
        }

        /// <summary>
        /// Initializes the peptide set
        /// </summary>
        public void Init()
        {
            // The header is read in the same order that Write writes it: Count, binSize, then the
            // counts, indexLengths, indexLengthFloors and masses arrays.
            var reader = FileUtils.GetBinaryReader(IndexFile);

            Count = reader.ReadInt64();
            binSize = reader.ReadInt64();

            counts = FileUtils.ReadInt64Array(reader);
            indexLengths = FileUtils.ReadInt64Array(reader);
            indexLengthFloors = FileUtils.ReadInt64Array(reader);
            masses = FileUtils.ReadDoubleArray(reader);
            reader.Close();
        }

        /// <summary>
        /// Writes the peptide set
        /// </summary>
        public void Write()
        {
            var writer = FileUtils.GetBinaryWriter(IndexFile);

            writer.Write(Count);
            writer.Write(binSize);
            FileUtils.Write(counts, writer);
            FileUtils.Write(indexLengths, writer);
            FileUtils.Write(indexLengthFloors, writer);
            FileUtils.Write(masses, writer);

            writer.Close();
        }

        private string GetPeptideFile(int ind)
        {
            return System.IO.Path.Combine(folderName, "modPeptides" + ind);
        }

        private string IndexFile => System.IO.Path.Combine(folderName, "modPeptides.ind");

        private string StatFile => System.IO.Path.Combine(folderName, "modPeptides.stat");


        private long FilePosition
        {
            get => dataReaders[fileIndex].BaseStream.Position;
            set => dataReaders[fileIndex].BaseStream.Seek(value, System.IO.SeekOrigin.Begin);
        }

        /// <summary>
        /// Retrieves the sorted indices of the peptides in the given mass ranges
        /// </summary>
        /// <param name="maxEntries">maximum number of indices</param>
        /// <param name="minMasses">lower limits of the mass ranges</param>
        /// <param name="maxMasses">upper limits of the mass ranges</param>
        /// <param name="mass">mass to start from</param>
        /// <returns>sorted peptide indices</returns>
        internal long[] GetPeptideIndices(int maxEntries, double[] minMasses, IList<double> maxMasses, double mass)
        {
            // A HashSet removes duplicate peptide indices, since ranges can overlap. The result is
            // then sorted by index, not by mass.
            var results = new HashSet<long>();

            // Ranges before the one that contains mass are skipped. In the first range scanned,
            // mass takes the place of the lower limit.
            int start = ArrayUtils.FloorIndex(minMasses, mass);
            // Range lookups move the shared reader and fileIndex. Both are saved here and restored
            // before returning so that a Next/MoveToMass iteration in progress is not disturbed.
            var filePosition = FilePosition;
            int fileIndex = this.fileIndex;

            long[] res;
            for (int i = start; i < minMasses.Length; i++)
            {
                // The remaining budget, maxEntries minus what has been collected, is passed on so
                // that each range scan can stop early.
                var ress = GetPeptidesInRange(i == start ? mass : minMasses[i], maxMasses[i], maxEntries - results.Count);
                foreach (var re in ress)
                {
                    results.Add(re.peptideIndex);
                    if (results.Count >= maxEntries)
                    {
                        this.fileIndex = fileIndex;
                        FilePosition = filePosition;
                        
                        var r = results.ToArray();
                        System.Array.Sort(r);
                        return r;
                    }
                }
            }

            this.fileIndex = fileIndex;
            FilePosition = filePosition;

            res = results.ToArray();
            System.Array.Sort(res);
            return res;
        }

        public void WriteStatistics(string[] variableMods, string[] multiMods, string[][] labelMods, string folder,
            int maxMods, double maxPepMass, bool hasAddtlVarMods, string[][] addtlVarMods,
            string[][] addtlVarModProteins, string[] fixedMods, int nCores, string searchFolder, string infoFolder,
            FastaFileInfo[] fastaFiles, BaseLibS.Ms.Decoy.DecoyStrategy decoyStrategy, bool includeContaminants,
            string[] enzymes, EnzymeMode enzymeMode, int maxMissedCleavages, int minPepLenNoEnzyme,
            int maxPepLenNoEnzyme)
        {
            var streamWriter = new System.IO.StreamWriter(StatFile);
            streamWriter.WriteLine("Key\tValue");
            streamWriter.WriteLine("variableMods\t" + StringUtils.Concat(",", variableMods));
            streamWriter.WriteLine("multiMods\t" + StringUtils.Concat(",", multiMods));
            streamWriter.WriteLine("labelMods\t" + StringUtils.Concat(";", ",", labelMods));
            streamWriter.WriteLine("folder\t" + folder);
            streamWriter.WriteLine("maxMods\t" + maxMods);
            streamWriter.WriteLine("maxPepMass\t" + maxPepMass);
            streamWriter.WriteLine("hasAddtlVarMods\t" + hasAddtlVarMods);
            streamWriter.WriteLine("addtlVarMods\t" + StringUtils.Concat(";", ",", addtlVarMods));
            streamWriter.WriteLine("addtlVarModProteins\t" + StringUtils.Concat(";", ",", addtlVarModProteins));
            streamWriter.WriteLine("fixedMods\t" + StringUtils.Concat(",", fixedMods));
            streamWriter.WriteLine("nCores\t" + nCores);
            streamWriter.WriteLine("searchFolder\t" + searchFolder);
            streamWriter.WriteLine("infoFolder\t" + infoFolder);
            streamWriter.WriteLine("fastaFiles\t" + StringUtils.Concat(",", fastaFiles));
            streamWriter.WriteLine("decoyMode\t" + (decoyStrategy == null ? "" : decoyStrategy.DecoyMode.ToString()));
            streamWriter.WriteLine("specialAas\t" + (decoyStrategy == null ? "" : decoyStrategy.SpecialAas));
            streamWriter.WriteLine("includeContaminants\t" + includeContaminants);
            streamWriter.WriteLine("enzyme\t" + StringUtils.Concat(",", enzymes));
            streamWriter.WriteLine("enzymeMode\t" + enzymeMode);
            streamWriter.WriteLine("maxMissedCleavages\t" + maxMissedCleavages);
            streamWriter.WriteLine("minPepLenNoEnzyme\t" + minPepLenNoEnzyme);
            streamWriter.WriteLine("maxPepLenNoEnzyme\t" + maxPepLenNoEnzyme);
            streamWriter.WriteLine("Number of entries\t" + Count);
            streamWriter.Close();
        }


        internal void DeleteFiles()
        {
            // indexLengthFloors has one entry per peptide file, so this loop covers every
            // modPeptides file.
            for (int i = 0; i < indexLengthFloors.Length; i++)
            {
                if (System.IO.File.Exists(GetPeptideFile(i)))
                {
                    System.IO.File.Delete(GetPeptideFile(i));
                }
            }

            if (System.IO.File.Exists(IndexFile))
            {
                System.IO.File.Delete(IndexFile);
            }

            if (System.IO.File.Exists(StatFile))
            {
                System.IO.File.Delete(StatFile);
            }
        }


        /// <summary>
        /// Retrieves the peptides in the bin with the given index
        /// </summary>
        /// <param name="index">bin index</param>
        /// <returns>peptides in the bin</returns>
        private IEnumerable<DatabaseModifiedPeptidePair> GetPeptidesInBin(long index)
        {
            if (dataReaders == null)
            {
                // Readers are opened lazily, one per peptide file, and stay open until Dispose.
                dataReaders = new System.IO.BinaryReader[indexLengthFloors.Length];
            }

            fileIndex = ArrayUtils.FloorIndex(indexLengthFloors, index);

            if (dataReaders[fileIndex] == null)
            {
                dataReaders[fileIndex] = FileUtils.GetBinaryReader(GetPeptideFile(fileIndex));
            }

            long j = index - indexLengthFloors[fileIndex];
            // Every bin holds binSize peptides except the last bin of a file, which holds what
            // remains of counts. For example, 10 peptides with a bin size of 3 make bin 3 hold 10
            // - 9 = 1.
            long numInBin = j < indexLengths[fileIndex] - 1 ? binSize : counts[fileIndex] - binSize * j;

            dataReaders[fileIndex].BaseStream
                .Seek(GetFilePointer(j), System.IO.SeekOrigin.Begin);
            var results = new DatabaseModifiedPeptidePair[numInBin];
            for (long k = 0; k < numInBin; k++) results[k] = DatabaseModifiedPeptidePair.Read(dataReaders[fileIndex]);

            return results;
        }

        /// <summary>
        /// Retrieve a set of peptides within the limits of the given masses
        /// </summary>
        /// <param name="minMass">minimum mass</param>
        /// <param name="maxMass">maximum mass</param>
        /// <returns>retrieved peptides</returns>
        public DatabaseModifiedPeptidePair[] GetPeptidesInRange(double minMass, double maxMass)
        {
            return GetPeptidesInRange(minMass, maxMass, long.MaxValue);
        }

        /// <summary>
        /// Retrieve a set of peptides within the limits of the given masses
        /// </summary>
        /// <param name="minMass">minimum mass</param>
        /// <param name="maxMass">maximum mass</param>
        /// <param name="maxNum">maximum number of peptides to return</param>
        /// <returns>retrieved peptides</returns>
        internal DatabaseModifiedPeptidePair[] GetPeptidesInRange(double minMass, double maxMass, long maxNum)
        {
            // FloorIndex gives the last bin whose first mass is at or below the limit. Because the
            // bin before a limit can still contain matching masses, each peptide is filtered again
            // by its exact mass below.
            int startIndex = ArrayUtils.FloorIndex(masses, minMass);
            // A minMass below the first bin's mass gives -1, so the scan starts at bin 0 instead.
            if (startIndex == -1) startIndex = 0;
            int endIndex = ArrayUtils.FloorIndex(masses, maxMass);

            var results = new List<DatabaseModifiedPeptidePair>();
            for (int j = startIndex; j <= endIndex; j++)
            {
                var todo = GetPeptidesInBin(j);
                foreach (var pep in todo)
                {
                    // The bounds are inclusive at both ends.
                    if (pep.mass < minMass || pep.mass > maxMass) continue;
                    results.Add(pep);
                }

                // maxNum is only checked after a whole bin has been read, so the result can hold
                // up to one bin more than maxNum.
                if (results.Count >= maxNum)
                {
                    return results.ToArray();
                }
            }

            return results.ToArray();
        }

        /// <summary>
        /// Builds the mass index from the temporary peptide files
        /// </summary>
        /// <param name="nCores">number of cores used</param>
        /// <param name="infoFolder">information folder</param>
        /// <param name="tmpFileNames">temporary file names</param>
        public void Finish(int nCores, string infoFolder, string[] tmpFileNames)
        {
            Count = 0;
            counts = new long[tmpFileNames.Length];
            var tmpFileNames2 = new string[tmpFileNames.Length];
            for (int i = 0; i < tmpFileNames.Length; i++)
            {
                tmpFileNames2[i] = System.IO.Path.Combine(folderName, "modPeptides.ind_tm" + i);
                var writer = FileUtils.GetBinaryWriter(tmpFileNames2[i]);
                var reader = FileUtils.GetBinaryReader(tmpFileNames[i]);

                // Each chunk is assumed to hold at least one peptide, because the first record is
                // written before the null check. Read returning null marks the end of the file.
                var pep = DatabaseModifiedPeptidePair.Read(reader);
                while (true)
                {
                    // Only the masses are copied to a side file, which is then used to sample the
                    // first mass of each bin.
                    writer.Write(pep.mass);

                    Count++;
                    counts[i]++;
                    pep = DatabaseModifiedPeptidePair.Read(reader);
                    if (pep == null) break;
                }

                writer.Close();
                reader.Close();

                // The chunk file is renamed to become the permanent peptide file for index i. Its
                // peptides must already be in mass order.
                System.IO.File.Move(tmpFileNames[i], GetPeptideFile(i));
            }

            long maxIndexLength2 = System.Math.Min(Count, ModifiedPeptideSet.maxIndexLength);
            // binSize is the ceiling of Count / min(Count, 16000000), so the mass index never has
            // more than 16000000 entries. For example, Count 40000000 gives (39999999 / 16000000)
            // + 1 = 3 peptides per bin, and Count 1000 gives a bin size of 1. A Count of zero
            // makes the divisor zero and throws.
            binSize = (Count - 1) / maxIndexLength2 + 1;
            indexLengths = new long[tmpFileNames.Length];
            var masses2 = new double[tmpFileNames.Length][];
            for (int i = 0; i < tmpFileNames.Length; i++)
            {
                // Bins in each chunk file are counted separately as a ceiling division, so only
                // the last bin of a file can be partial. For example, 10 peptides with a bin size
                // of 3 give 4 bins of 3, 3, 3 and 1.
                indexLengths[i] = (counts[i] - 1) / binSize + 1;
                masses2[i] = new double[indexLengths[i]];
                var reader = FileUtils.GetBinaryReader(tmpFileNames2[i]);
                if (binSize == 1)
                {
                    for (int j = 0; j < indexLengths[i]; j++)
                    {
                        double mass = reader.ReadDouble();
                        masses2[i][j] = mass;
                    }
                }
                else
                {
                    for (int j = 0; j < indexLengths[i]; j++)
                    {
                        double mass = double.NaN;
                        // The first bin stores the mass of its first peptide, and each later bin
                        // stores the mass of the peptide binSize places further on. With a bin
                        // size of 3 the stored masses are those of peptides 0, 3, 6 and so on, so
                        // each entry is the lowest mass in its bin, provided the chunk file is
                        // sorted by mass.
                        for (int k = 0; k < (j == 0 ? 1 : binSize); k++)
                        {
                            mass = reader.ReadDouble();
                        }

                        masses2[i][j] = mass;
                    }
                }

                reader.Close();
                System.IO.File.Delete(tmpFileNames2[i]);
            }

            indexLengthFloors = new long[tmpFileNames.Length];
            // indexLengthFloors[i] is the global bin number of the first bin in file i.
            // GetPeptidesInBin and Next rely on this when they use FloorIndex to map a global bin
            // back to its file.
            for (int i = 1; i < tmpFileNames.Length; i++)
            {
                indexLengthFloors[i] = indexLengthFloors[i - 1] + indexLengths[i - 1];
            }

            // The per-file mass arrays are joined in file order, so a position in masses is the
            // same global bin number that indexLengthFloors uses.
            masses = ArrayUtils.Concat((IList<double[]>) masses2);
        }

        /// <summary>
        /// Dispose the peptide set
        /// </summary>
        public void Dispose()
        {
            if (dataReaders != null)
            {
                for (int i = 0; i < dataReaders.Length; i++)
                {
                    if (dataReaders[i] != null)
                    {
                        dataReaders[i].Close();
                        dataReaders[i] = null;
                    }
                }

                dataReaders = null;
            }

            masses = null;
        }

        /// <summary>
        /// The file position
        /// </summary>
        /// <param name="i">index</param>
        /// <returns>file position</returns>
        private long GetFilePointer(long i)
        {
            // Each bin starts binSize * 20 bytes after the previous one, which assumes every
            // serialized DatabaseModifiedPeptidePair takes exactly 20 bytes.
            return binSize * 20 * i;
        }


        /// <summary>
        /// Reset
        /// </summary>
        internal void Reset()
        {
            if (dataReaders == null)
            {
                dataReaders = new System.IO.BinaryReader[counts.Length];
            }

            if (dataReaders[0] == null)
            {
                dataReaders[0] = FileUtils.GetBinaryReader(GetPeptideFile(0));
            }
            else
            {
                dataReaders[0].BaseStream.Seek(0, System.IO.SeekOrigin.Begin);
            }

            position = 0;
            fileIndex = 0;
        }
        private void Reset(int index)
        {
            if (dataReaders == null)
            {
                dataReaders = new System.IO.BinaryReader[counts.Length];
            }

            if (dataReaders[index] == null)
            {
                dataReaders[index] = FileUtils.GetBinaryReader(GetPeptideFile(index));
            }
            else
            {
                dataReaders[index].BaseStream.Seek(0, System.IO.SeekOrigin.Begin);
            }

            position = 0;
            fileIndex = 0;
        }
        /// <summary>
        /// Move to next
        /// </summary>
        internal DatabaseModifiedPeptidePair Next()
        {
            if (position >= Count) return null;
            position++;
            // index is the global bin of the record about to be read. Moving to a different file
            // reopens that file's reader at offset zero. Otherwise reading simply continues from
            // the current stream position.
            long index = (position - 1) / binSize;
            int newFileIndex = ArrayUtils.FloorIndex(indexLengthFloors, index);

            if (newFileIndex != fileIndex)
            {
                // Reset(int) sets fileIndex to 0, so fileIndex is assigned again right after the
                // call.
                Reset(newFileIndex);
                fileIndex = newFileIndex;
            }

            return DatabaseModifiedPeptidePair.Read(dataReaders[fileIndex]);
        }

        /// <summary>
        /// Checks whether there is a next position
        /// </summary>
        /// <returns>next position existence</returns>
        internal bool HasNext()
        {
            return position < Count;
        }

        /// <summary>
        /// Move to mass position
        /// </summary>
        /// <param name="mass">mass</param>
        internal void MoveToMass(double mass)
        {
            long index = position / binSize;

            // The loop moves forward only from the current bin until it reaches a bin whose first
            // mass is at or above the target. It then steps back one bin, because peptides of the
            // target mass may begin in the bin before.
            while (index < masses.Length - 1 && masses[index] < mass)
            {
                index++;
            }

            index--;
            if (index < 0) index = 0;


            int newFileIndex = ArrayUtils.FloorIndex(indexLengthFloors, index);

            if (newFileIndex != fileIndex)
            {
                Reset(newFileIndex);
                fileIndex = newFileIndex;
                long j = index - indexLengthFloors[fileIndex];
                dataReaders[fileIndex].BaseStream.Seek(GetFilePointer(j), System.IO.SeekOrigin.Begin);
                // position is set to the bin's first peptide so that position / binSize in Next
                // stays consistent with the seek.
                position = index * binSize;
            }

            else if (index * binSize > position && (index * binSize - position) > 100)
            {
                position = index * binSize;
                long j = index - indexLengthFloors[fileIndex];

                dataReaders[fileIndex].BaseStream.Seek(GetFilePointer(j), System.IO.SeekOrigin.Begin);
            }
        }
    }

    /// <summary>
    /// For the implementation of exclusion/inclusion lists a very compact way of modeling a peptide is
    /// needed. A peptide will be modelled as a mass, where this object will only contain the length of the
    /// peptide and a set of modifications. One can then retrieve a set of peptides that match the mass, where
    /// precision of such a match will have a low value, which can then be set to high and explicitly within
    /// the exclusion/inclusion lists checked. The advantage of this set-mass based approach is the superior
    /// speed of retrieval of matches.
    /// 
    /// The DatabasePeptidePair object contains a peptide and a possible position peptide of a crosslink with
    /// the indices of the corresponding amino acids. However, since we shift to a mass-based approach, these
    /// indices should also be retrieved from the peptide in the database. We encapsulate this object with
    /// the indices of the amino acids as a modelling ingredient.
    /// </summary>
    public class ModifiedPeptideSetCreator
    {
        internal const int massBinSize = 4;
        private const int maxChunkSize = 40000000;

        private readonly string tempPrefix;
        private readonly string folderName;
        public List<string> tempFileNames = new List<string>();
        private Dictionary<int, List<string>> tempFileNamesBins = new Dictionary<int, List<string>>();

        private List<long> ind = new List<long>();
        private List<double> m = new List<double>();
        private List<int> hash = new List<int>();


        /// <summary>
        /// Create new set creator
        /// </summary>
        /// <param name="tempPrefix">temporary file prefix</param>
        /// <param name="folderName">folder name</param>
        public ModifiedPeptideSetCreator(string folderName, string tempPrefix)
        {
            this.folderName = folderName;
            this.tempPrefix = tempPrefix;
        }

        public void Add(DatabaseModifiedPeptidePair pep)
        {
            // The buffer is flushed once it reaches 40000000 peptides, which limits memory use.
            // Every flush adds a temporary file name.
            if (ind.Count >= maxChunkSize) DumpTempFile();
            ind.Add(pep.peptideIndex);
            m.Add(pep.mass);
            hash.Add(pep.modHash);
        }

        private void DumpTempFile()
        {
            // o orders the buffered peptides by ascending mass. Bins and the sub-arrays written
            // for them follow this order.
            int[] o = ArrayUtils.Order(m);

            string filename = System.IO.Path.Combine(folderName, tempPrefix + tempFileNames.Count);
            DumpTempFileBins(filename, o);
            ind.Clear();
            m.Clear();
            hash.Clear();
        }


        private void DumpTempFileBins(string filename, IList<int> o)
        {
            tempFileNames.Add(filename);
            int[] bins, startInds;
            GetBins(filename, o, out bins, out startInds);

            for (int i = 0; i < bins.Length; i++)
            {
                int bin = bins[i];
                string name = filename + "bin" + bin;
                if (!tempFileNamesBins.ContainsKey(bin))
                {
                    tempFileNamesBins.Add(bin, new List<string>());
                }

                // Each bin gathers one file from every dump that had peptides in it.
                tempFileNamesBins[bin].Add(name);
                // sub lists the original buffer positions of this bin's peptides, in mass order,
                // and selects the matching index, mass and hash values.
                int[] sub = ArrayUtils.SubArray(o, startInds[i], startInds[i + 1]);
                long[] ii = ArrayUtils.SubArray(ind, sub);
                double[] mi = ArrayUtils.SubArray(m, sub);
                int[] hi = ArrayUtils.SubArray(hash, sub);
                ModPepUtil.WriteBin(name, ii, mi, hi);
            }
        }

        private void GetBins(string filename, IList<int> o, out int[] bins, out int[] startInds)
        {
            int last = -1;
            // DumpTempFileBins has already added this filename, so tempFileNames receives it twice
            // for each dump.
            tempFileNames.Add(filename);
            var binList = new List<int>();
            var startIndList = new List<int>();
            for (int i = 0; i < m.Count; i++)
            {
                double mas = m[o[i]];
                // Bins are 4 mass units wide and numbered by floor(mass / 4). For example, a mass
                // of 1001.3 falls into bin 250.
                int bin = (int) System.Math.Floor(mas / massBinSize);
                // A new run begins whenever the bin number changes. This gives one run per bin
                // only because the masses are visited in sorted order.
                if (bin != last)
                {
                    binList.Add(bin);
                    startIndList.Add(i);
                }

                last = bin;
            }

            // A closing start index equal to the count lets each run i use startInds[i] and
            // startInds[i + 1] as its bounds.
            startIndList.Add(m.Count);

            bins = binList.ToArray();
            startInds = startIndList.ToArray();
        }

        public void Finish()
        {
            // Peptides still in the buffer are flushed. After this the buffers are null, so Add
            // can no longer be called.
            if (m.Count > 0) DumpTempFile();
            m = null;
            ind = null;
            hash = null;
        }

        internal void WriteFileNamesMassBins(System.IO.TextWriter nameWriter)
        {
            var map = tempFileNamesBins;
            // Output layout: the number of bins, then for each bin in ascending order its number,
            // how many files it has, and one file name per line.
            nameWriter.WriteLine(map.Count);
            var keys = map.Keys.ToArray();
            System.Array.Sort(keys);
            foreach (int k in keys)
            {
                nameWriter.WriteLine(k);
                var l = map[k];

                nameWriter.WriteLine(l.Count);
                foreach (string fileName in l)
                {
                    nameWriter.WriteLine(fileName);
                }
            }
        }


        public void Dispose()
        {
            if (tempFileNames != null)
            {
                tempFileNames.Clear();
                tempFileNames = null;
            }

            if (tempFileNamesBins != null)
            {
                tempFileNamesBins.Clear();
                tempFileNamesBins = null;
            }

            if (ind != null)
            {
                ind.Clear();
                ind = null;
            }

            if (m != null)
            {
                m.Clear();
                m = null;
            }

            if (hash != null)
            {
                hash.Clear();
                hash = null;
            }
        }
    }

    /// <summary>
    /// A modified specific peptide pair
    /// </summary>
    public class ModifiedSpecificPeptidePair
    {
        private ModifiedPeptide modPep1;
        private ModifiedPeptide modPep2;
        private readonly double mass;


        /// <summary>
        /// Create new pair
        /// </summary>
        /// <param name="modPep1">first peptide</param>
        /// <param name="modPep2">second peptide (may be null)</param>
        /// <param name="mass">mass of the peptide/peptide pair</param>
        public ModifiedSpecificPeptidePair(ModifiedPeptide modPep1, ModifiedPeptide modPep2, double mass)
        {
            this.modPep1 = modPep1;
            this.modPep2 = modPep2;
            this.mass = mass;
        }
    }
}
