/*
 * Collects database peptides and crosslinked peptide combinations in a dictionary. Each entry is
 * keyed by mass, one or two sequences, link counts and cleavable-arm symmetry. When an add call
 * finds 4,000,000 pending entries, the dictionary is sorted and written to a numbered temp file.
 * Finish2 writes the remainder, so it must come before Finish. Finish merges the temp files into
 * the peptides file and builds a sparse offset index. Write saves that index and Init reloads it,
 * so Init must run before any random access. GetPeptide, PositionAt and GetPeptides seek to an
 * indexed entry and read forward, while Reset, Next and HasNext stream entries in stored order.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;

using BaseLibS.Num;
using BaseLibS.Util;
using BaseLibS.Ms.Decoy;
using BaseLibS.Mol;
using MsLib.Data.ModPep;
using MsLib.Data.Protein;

namespace MsLib.Data.Peptide {
    public class PeptideSet: IDisposable{
        /// <summary>
        /// Checked once at the start of each add call, before anything is inserted, so a crosslink
        /// add that inserts several keys can leave the dictionary above this size until the next
        /// call.
        /// </summary>
        private const int maxTmpEntries = 4000000;
        /// <summary>
        /// Upper bound on the length of the offset index; when Count exceeds it, several
        /// consecutive entries share one index slot and reads skip forward within the bin.
        /// </summary>
        private const int maxIndexLength = 10000000;
        /// <summary>
        /// Parallel to entryIndex: byte offset in the peptides file where the entry numbered
        /// entryIndex[i] starts.
        /// </summary>
        private long[] filePointers;
        /// <summary>
        /// Ascending entry numbers that have a stored offset; entryIndex[0] is always 0 after
        /// Finish.
        /// </summary>
        private long[] entryIndex;
        private readonly String folderName;
        public long Count {get; private set;}
        /// <summary>
        /// Opened lazily by GetPeptide, PositionAt, GetPeptides and Reset, and shared by all of
        /// them, so their reads move the same stream.
        /// </summary>
        public BinaryReader dataReader;
        /// <summary>
        /// Number of entries Next has returned since Reset; it is an entry count, unlike the
        /// byte-based Position property.
        /// </summary>
        public long position;
        private BinaryReader shortDataReader;
        /// <summary>
        /// Set to 1 when every entry has its own offset, otherwise Count / index length, for
        /// example 25,000,000 / 10,000,000 = 2; GetPeptides uses it to decide when reseeking beats
        /// reading forward.
        /// </summary>
        public int EntriesPerBin {get; private set;}
        /// <summary>
        /// When set, it is inserted into temp file names, so sets built by different tasks in the
        /// same folder get different names.
        /// </summary>
        private readonly int? taskIndex;

        /// <summary>
        /// Paths of the sorted temp files, in dump order; its count also supplies the numeric
        /// suffix of the next temp file name.
        /// </summary>
        internal List<String> tempFileNames = new List<string>();
        /// <summary>
        /// Pending entries not yet dumped; a key collision either merges protein references or is
        /// skipped, depending on the add method.
        /// </summary>
        Dictionary<PeptideSetKey, DatabasePeptidePair> dic = new Dictionary<PeptideSetKey, DatabasePeptidePair>();

        public PeptideSet(String folderName){
            this.folderName = folderName;
            taskIndex = null;
        }

        public PeptideSet(String folderName, int taskIndex){
            this.folderName = folderName;
            this.taskIndex = taskIndex;
        }

        /// <summary>
        /// Reads the layout Write produces: Count as Int64, EntriesPerBin as Int32, the index
        /// length as Int32, then one (file pointer, entry index) pair of Int64 values per slot.
        /// </summary>
        public void Init(){
            BinaryReader indexReader = FileUtils.GetBinaryReader(IndexFile);
            Count = indexReader.ReadInt64();
            this.EntriesPerBin = indexReader.ReadInt32();
            int length = indexReader.ReadInt32();
            filePointers = new long[length];
            entryIndex = new long[length];
            for(int i = 0; i < length; i++){
                filePointers[i] = indexReader.ReadInt64();
                entryIndex[i] = indexReader.ReadInt64();
            }
            indexReader.Close();
        }

        private String PeptideFile => Path.Combine(folderName, "peptides");

        private String ShortPeptideFile => Path.Combine(folderName, "peptides.short");

        private String IndexFile => Path.Combine(folderName, "peptides.ind");

        private String StatFile => Path.Combine(folderName, "peptides.stat");

        private String TmpIndexFile => Path.Combine(folderName, "peptides.ind_tmp");

        /// <summary>
        /// The name is built before DumpTempFile appends it to tempFileNames. With taskIndex 3 and
        /// two files already dumped this gives "tmpPeptides3_2"; without a task index it gives
        /// "tmpPeptides2".
        /// </summary>
        private String TmpPeptidesPath {
            get {
                String fileName = "tmpPeptides";
                if (taskIndex != null) {
                    fileName = fileName + taskIndex + "_";
                }
                fileName += tempFileNames.Count;
                return Path.Combine(folderName, fileName);
            }
        }

        /// <summary>
        /// Writes a tab-separated key/value table holding only the entry count.
        /// </summary>
        public void WriteStatistics() {
            var writer = new StreamWriter(StatFile);
            writer.WriteLine("Key\tValue");
            writer.WriteLine("Number of entries" + "\t" + Count);
            writer.Close();
        }

        /// <summary>
        /// Writes the index built by Finish in the layout Init reads back.
        /// </summary>
        public void Write(){
            BinaryWriter indWriter = FileUtils.GetBinaryWriter(IndexFile);
            indWriter.Write(Count);
            indWriter.Write(EntriesPerBin);
            indWriter.Write(filePointers.Length);
            for(int i = 0; i < filePointers.Length; i++){
                indWriter.Write(filePointers[i]);
                indWriter.Write(entryIndex[i]);
            }
            indWriter.Close();
        }

        /// <summary>
        /// For decoys the sequence is transformed first, and the transformed sequence feeds both
        /// the fixed-modification masses and the key. A decoy therefore merges only with entries
        /// that have the same transformed sequence and mass.
        /// </summary>
        internal void Add(string sequence, int proteinIndex, bool isNterm, bool isCterm, byte isMutated, string baseSequence,
            bool decoy, double nterm, double cterm, Dictionary<char, double> masses, DecoyStrategy decoyStrategy, 
            bool proteogenomic){
            if (decoy && decoyStrategy!=null) {
                sequence = decoyStrategy.ProcessPeptide(sequence);
            }
            DatabasePeptide p = new DatabasePeptide(sequence, proteinIndex, isNterm, isCterm, isMutated, baseSequence, proteogenomic);
            p.ApplyFixedModifications(nterm, cterm, masses, sequence);
            Add(p, sequence, proteinIndex, isNterm, isCterm, isMutated, baseSequence, proteogenomic);
        }

        /// <summary>
        /// When a key with the same mass and sequence already exists, the protein reference is
        /// added to that pair's first peptide and p is dropped. A peptide occurring in several
        /// proteins is therefore stored once, with all its proteins.
        /// </summary>
        private void Add(DatabasePeptide p, String sequence, int proteinIndex, bool isNterm, bool isCterm, byte isMutated, string baseSequence, 
            bool proteogenomic){
            if (dic.Count >= maxTmpEntries) {
                    DumpTempFile();
            }
            PeptideSetKey key = new PeptideSetKey(p.MonoisotopicMass, sequence);
            if (dic.ContainsKey(key)) {
                dic[key].Peptide1.AddProtein(proteinIndex, isNterm, isCterm, isMutated, baseSequence, proteogenomic);
            }
            else {
                DatabasePeptidePair pair = new DatabasePeptidePair(p);
                dic.Add(key, pair);
            }
        }

        /// <summary>
        /// Does no duplicate check: Dictionary.Add throws ArgumentException if an equal key is
        /// already pending.
        /// </summary>
        public void Add(DatabasePeptide p) {
            if (dic.Count >= maxTmpEntries) {
                DumpTempFile();
            }
            PeptideSetKey key = new PeptideSetKey(p.MonoisotopicMass, p.Sequence);
            DatabasePeptidePair pair = new DatabasePeptidePair(p);
            dic.Add(key, pair);
        }

        /// <summary>
        /// Enumerates monolink variants of one peptide, skipping the unlinked case. For example,
        /// with 3 binding sites, max saturated 1 and max unsaturated 2: nSat 0 gives nUnsat 1..2,
        /// and nSat 1 gives nUnsat 0..min(3-2,2)=1, so four keys. Each key mass is the peptide mass
        /// plus LinkedMass*nSat plus HydrolyzedMass*nUnsat. It returns null when the peptide has no
        /// binding site, otherwise the live pending dictionary.
        /// </summary>
        public Dictionary<PeptideSetKey, DatabasePeptidePair> AddCrosslinkSingle(DatabasePeptide peptide, CrossLinker linker, int crosslinkMaxMonoUnsaturated, int crosslinkMaxMonoSaturated, HashSet<char> specificity, bool doesCrosslinkProteinNterm, bool doesCrosslinkProteinCterm) {
            if (dic.Count >= maxTmpEntries) {
                DumpTempFile();
            }
            int numBinds = GetNumBinds(specificity, peptide, doesCrosslinkProteinNterm, doesCrosslinkProteinCterm);
            if (numBinds == 0)
                return null;
            int maxNSaturatedLinks = Math.Min(numBinds, crosslinkMaxMonoSaturated);
            for (int nSat = 0; nSat <= maxNSaturatedLinks; nSat++) {
                // Each saturated link uses two sites; when numBinds - 2*nSat is negative the inner
                // loop runs zero times, so with 1 site and nSat 1 nothing is added.
                int maxNUnsaturatedLinks = Math.Min(numBinds - 2 * nSat, crosslinkMaxMonoUnsaturated);
                for (int nUnsat = 0; nUnsat <= maxNUnsaturatedLinks; nUnsat++) {
                    if (nSat == 0 && nUnsat == 0)
                        continue; // unlinked peptide
                    double linkMass = linker.LinkedMass * nSat + linker.HydrolyzedMass * nUnsat;
                    DatabasePeptidePair pair = new DatabasePeptidePair(peptide);
                    pair.SaturatedLinkCount = (ushort)nSat;
                    pair.UnsaturatedLinkCount = (ushort)nUnsat;
                    pair.LinkMass = linkMass;
                    double pairMass = peptide.MonoisotopicMass + linkMass;
                    PeptideSetKey key = new PeptideSetKey(pairMass, peptide.Sequence, null, pair.SaturatedLinkCount, pair.UnsaturatedLinkCount);
                    if (!dic.ContainsKey(key)) {
                        dic.Add(key, pair);
                    }
                }
            }
            return dic;
        }

        /// <summary>
        /// For each saturated count from 1 to min(sites, crosslinkMaxLinks), adds two entries, one
        /// per cleavable arm, with no unsaturated links. Nothing is added when the peptide has no
        /// binding site.
        /// </summary>
        public void AddCrosslinkSingleCleavableType2(DatabasePeptide peptide, CrossLinker linker, int crosslinkMaxLinks, HashSet<char> specificity, bool doesCrosslinkProteinNterm, bool doesCrosslinkProteinCterm) {
            if (dic.Count >= maxTmpEntries) {
                DumpTempFile();
            }
            int numBinds = GetNumBinds(specificity, peptide, doesCrosslinkProteinNterm, doesCrosslinkProteinCterm);
            if (numBinds == 0) {
                return;
            }
            int maxNSaturatedLinks = Math.Min(numBinds, crosslinkMaxLinks);
            for (int nSat = 1; nSat <= maxNSaturatedLinks; nSat++) {
                double longLinkMass = linker.CrossFragmentLongMass;
                double shortLinkMass = linker.CrossFragmentShortMass;
                UpdateMs3CleavableCross(peptide, nSat, MsCleavableSymmetry.ShorterArmCrosslinker, shortLinkMass);
                UpdateMs3CleavableCross(peptide, nSat, MsCleavableSymmetry.LongerArmCrosslinker, longLinkMass);
            }
        }

        /// <summary>
        /// The arm symmetry is part of the key, so the short-arm and long-arm entries for the same
        /// count are kept apart even if their masses coincide. Existing keys are left unchanged.
        /// </summary>
        private void UpdateMs3CleavableCross(DatabasePeptide peptide, int nSat, MsCleavableSymmetry mscsym, double linkFragmentMass) {
            double linkMass = linkFragmentMass * nSat;
            DatabasePeptidePair pair = new DatabasePeptidePair(peptide);
            pair.SaturatedLinkCount = (ushort)nSat;
            pair.UnsaturatedLinkCount = 0;
            pair.LinkMass = linkMass;
            pair.Msclsym = mscsym;
            double pairMass = peptide.MonoisotopicMass + linkMass;
            PeptideSetKey key = new PeptideSetKey(pairMass, peptide.Sequence, null, pair.SaturatedLinkCount, (ushort)0, mscsym);
            if (!dic.ContainsKey(key)) {
                dic.Add(key, pair);
            }
        }

        /// <summary>
        /// Returns early if either peptide has no binding site or the saturated limit is 0.
        /// Otherwise nSat runs from 1 to min(total sites / 2, limit). Example: 2 and 1 sites with
        /// limits 2 saturated and 1 unsaturated give total 3, so nSat is 1 only with nUnsat
        /// 0..min(1,1), which makes two entries. The key need not order the sequences, because
        /// PeptideSetKey compares them order-independently.
        /// </summary>
        public void AddCrosslinkPair(DatabasePeptide peptide1, DatabasePeptide peptide2, CrossLinker linker,
            int crosslinkMaxDiUnsaturated, int crosslinkMaxDiSaturated, HashSet<char> specificity1, HashSet<char> specificity2) {
            if (dic.Count >= maxTmpEntries) {
                DumpTempFile();
            }
            int numBinds1 = GetNumBinds(specificity1, peptide1, linker.DoesCrosslinkProteinNterm1, linker.DoesCrosslinkProteinCterm1);
            int numBinds2 = GetNumBinds(specificity2, peptide2, linker.DoesCrosslinkProteinNterm2, linker.DoesCrosslinkProteinCterm2);
            int maxLinkedPairs = Math.Min(Math.Min(numBinds1, numBinds2), crosslinkMaxDiSaturated);
            if (maxLinkedPairs == 0)
                return;
            int totalNumBinds = numBinds1 + numBinds2;
            int maxNSaturatedLinks = Math.Min(totalNumBinds / 2, crosslinkMaxDiSaturated);
            for (int nSat = 1; nSat <= maxNSaturatedLinks; nSat++) {
                int maxNUnsaturatedLinks = Math.Min(totalNumBinds - 2 * nSat, crosslinkMaxDiUnsaturated);
                for (int nUnsat = 0; nUnsat <= maxNUnsaturatedLinks; nUnsat++) {
                    double linkMass = linker.LinkedMass * nSat + linker.HydrolyzedMass * nUnsat;
                    DatabasePeptidePair pair = new DatabasePeptidePair(peptide1, peptide2);
                    pair.SaturatedLinkCount = (ushort)nSat;
                    pair.UnsaturatedLinkCount = (ushort)nUnsat;
                    pair.LinkMass = linkMass;
                    double pairMass = peptide1.MonoisotopicMass + peptide2.MonoisotopicMass + linkMass;
                    PeptideSetKey key = new PeptideSetKey(pairMass, peptide1.Sequence, peptide2.Sequence,
                        pair.SaturatedLinkCount, pair.UnsaturatedLinkCount);
                    if (!dic.ContainsKey(key)) {
                        dic.Add(key, pair);
                    }
                }
            }
        }

        /// <summary>
        /// Recreates the dictionary and temp file list when they were cleared by Finish2 or
        /// Dispose, so this overload can be used after them. It returns the live pending
        /// dictionary. modMass ends as the two modified-peptide masses plus the link mass of the
        /// last combination generated, or 0 when none is generated.
        /// </summary>
        public Dictionary<PeptideSetKey, DatabasePeptidePair> AddCrosslinkPair(DatabasePeptide peptide1, DatabasePeptide peptide2,
            DatabaseModifiedPeptidePair dmp1, DatabaseModifiedPeptidePair dmp2, 
            CrossLinker linker, int crosslinkMaxDiUnsaturated, int crosslinkMaxDiSaturated, HashSet<char> specificity1, 
            HashSet<char> specificity2, out double modMass) {

            if (this.dic == null)
            {
                this.dic = new Dictionary<PeptideSetKey, DatabasePeptidePair>();
                this.tempFileNames = new List<string>();
            }

            if (dic.Count >= maxTmpEntries) {
                DumpTempFile();
            }
            modMass = 0.0;
            int numBinds1 = GetNumBinds(specificity1, peptide1, linker.DoesCrosslinkProteinNterm1, linker.DoesCrosslinkProteinCterm1);
            int numBinds2 = GetNumBinds(specificity2, peptide2, linker.DoesCrosslinkProteinNterm2, linker.DoesCrosslinkProteinCterm2);
            int maxLinkedPairs = Math.Min(Math.Min(numBinds1, numBinds2), crosslinkMaxDiSaturated);
            if (maxLinkedPairs == 0)
                return this.dic;
            int totalNumBinds = numBinds1 + numBinds2;
            int maxNSaturatedLinks = Math.Min(totalNumBinds / 2, crosslinkMaxDiSaturated);
            for (int nSat = 1; nSat <= maxNSaturatedLinks; nSat++) {
                int maxNUnsaturatedLinks = Math.Min(totalNumBinds - 2 * nSat, crosslinkMaxDiUnsaturated);
                for (int nUnsat = 0; nUnsat <= maxNUnsaturatedLinks; nUnsat++) {
                    double linkMass = linker.LinkedMass * nSat + linker.HydrolyzedMass * nUnsat;
                    DatabasePeptidePair pair = new DatabasePeptidePair(peptide1, peptide2);
                    pair.SaturatedLinkCount = (ushort)nSat;
                    pair.UnsaturatedLinkCount = (ushort)nUnsat;
                    pair.LinkMass = linkMass;
                    double pairMass = peptide1.MonoisotopicMass + peptide2.MonoisotopicMass + linkMass;
                    modMass = dmp1.mass + dmp2.mass + linkMass;
                    PeptideSetKey key = new PeptideSetKey(pairMass, peptide1.Sequence, peptide2.Sequence, pair.SaturatedLinkCount, pair.UnsaturatedLinkCount);

                    //sort the peptide sequence in lexicographic order
                    if (String.Compare(peptide1.Sequence, peptide2.Sequence, StringComparison.InvariantCulture) > 0)
                        key = new PeptideSetKey(pairMass, peptide2.Sequence, peptide1.Sequence, pair.SaturatedLinkCount, pair.UnsaturatedLinkCount);
                    // Keys already present keep their first pair, so repeated calls for the same
                    // peptide pair add nothing.
                    if (!dic.ContainsKey(key)) {
                        dic.Add(key, pair);
                    }
                }
            }
            return this.dic;
        }

        /// <summary>
        /// Counts crosslinkable sites in one of three modes. The protein C-term flag is tested
        /// first, so it wins when both flags are set. In C-term mode every specific residue counts,
        /// and a protein C-terminal peptide also gains its last residue if that residue was not
        /// already counted. In N-term mode the last residue never counts through specificity.
        /// Example: "KAK" with {K} and a protein N-terminal peptide counts the first K only, giving
        /// 1.
        /// </summary>
        private static int GetNumBinds(ICollection<char> specificity, DatabasePeptide peptide, bool doesCrosslinkProteinNterm, bool doesCrosslinkProteinCterm) {
            int numBinds = 0;
            if (doesCrosslinkProteinCterm) {
                for (int i = 0; i < peptide.Sequence.Length; i++) {
                    char c = peptide.Sequence.ElementAt(i);
                    if (specificity.Contains(c)) {
                        numBinds++;
                    }
                    else if (i == peptide.Sequence.Length - 1 && peptide.IsProteinCterm) {
                        numBinds++;
                    }
                }
            }
            else if (doesCrosslinkProteinNterm) {
                for (int i = 0; i < peptide.Sequence.Length; i++) {
                    char c = peptide.Sequence.ElementAt(i);
                    if (specificity.Contains(c) && i != peptide.Sequence.Length - 1)
                        numBinds++;
                    else if (i == 0 && peptide.IsProteinNterm)
                        numBinds++;
                }
            }
            else {
                string pepString = peptide.Sequence;
                for (int i = 0; i < pepString.Length; i++) {
                    char c = pepString[i];
                    if (specificity.Contains(c))
                        numBinds++;
                }
            }
            return numBinds;
        }

        /// <summary>
        /// Picks the bin that ArrayUtils.FloorIndex returns for index and seeks to its stored
        /// offset. Only bin starts have offsets, so it then reads and discards index -
        /// entryIndex[i] entries. If the bin starts at entry 6 and index is 7, one entry is
        /// skipped.
        /// </summary>
        internal DatabasePeptidePair GetPeptide(long index){
            if (dataReader == null){
                dataReader = FileUtils.GetBinaryReader(PeptideFile);
            }
            int i = ArrayUtils.FloorIndex(entryIndex, index);
            dataReader.BaseStream.Seek(filePointers[i], SeekOrigin.Begin);
            int skip = (int)(index - entryIndex[i]);
            for(int k = 0; k < skip; k++){
                DatabasePeptidePair.Read(dataReader);
            }
            return DatabasePeptidePair.Read(dataReader);
        }

        /// <summary>
        /// Leaves the shared reader just before entry index, so the next DatabasePeptidePair.Read
        /// returns it. The position counter used by Next is not changed.
        /// </summary>
        public void PositionAt(long index){
            if (dataReader == null){
                dataReader = FileUtils.GetBinaryReader(PeptideFile);
            }
            int i = ArrayUtils.FloorIndex(entryIndex, index);
            dataReader.BaseStream.Seek(filePointers[i], SeekOrigin.Begin);
            int skip = (int)(index - entryIndex[i]);
            for(int k = 0; k < skip; k++){
                DatabasePeptidePair.Read(dataReader);
            }
        }

        /// <summary>
        /// Reads forward from the first requested entry, so indices are expected in ascending
        /// order. After each match, the gap to the next wanted index is compared with max(50,
        /// 3*EntriesPerBin). A larger gap reseeks; otherwise entries are read one by one. Example
        /// with EntriesPerBin 1 and indices [10,20,100]: entries 11..20 are read sequentially, then
        /// it seeks to 100. Slots stay null if the file ends first.
        /// </summary>
        internal DatabasePeptidePair[] GetPeptides(long[] indices){
            if(dataReader == null){
                dataReader = FileUtils.GetBinaryReader(PeptideFile);
            }
            var pairs = new DatabasePeptidePair[indices.Length];
            int found = 0;
            DatabasePeptidePair pair;
            long index = indices[0];
            PositionAt(indices[0]);
            while((pair = DatabasePeptidePair.Read(dataReader)) != null){
                if(indices[found] == index){
                    pairs[found] = pair;
                    found++;
                }
                if(found == indices.Length){
                    return pairs;
                }
                // index tracks the entry number of the next pair to be read, so it is reset to the
                // target after a seek and incremented after a sequential read.
                if(indices[found] - indices[found - 1] > Math.Max(50, 3 * EntriesPerBin)){
                    index = indices[found];
                    PositionAt(indices[found]);
                }
                else{
                    index++;
                }
            }
            return pairs;
        }

        /// <summary>
        /// Sorting keys with PeptideSetKey.CompareTo makes every temp file ordered, which the later
        /// join of temp files relies on. Protein indices are sorted inside each pair before it is
        /// written. Afterwards the dictionary is emptied and a garbage collection is forced so the
        /// memory of up to millions of entries can be reclaimed before more adds.
        /// </summary>
        private void DumpTempFile(){
            PeptideSetKey[] keys = dic.Keys.ToArray();
            Array.Sort(keys);
            BinaryWriter writer;
            String fname = TmpPeptidesPath;
            tempFileNames.Add(fname);
            writer = FileUtils.GetBinaryWriter(fname);
            foreach (PeptideSetKey key in keys) {
                DatabasePeptidePair pair = dic[key];
                pair.SortProteinIndices();
                pair.Write(writer);
            }
            writer.Close();
            dic.Clear();
            GC.Collect();
        }

        /// <summary>
        /// Needs Finish2 first, so the last pending entries are in a temp file. It throws unless
        /// reduction leaves exactly one file, which includes the case where nothing was ever
        /// dumped. The copy loop reads the first entry before looping, so the single file must hold
        /// at least one entry. Count is incremented onto its current value for each copied entry.
        /// </summary>
        public void Finish(int nCores, String infoFolder, CalculationType calculationType, bool useDotNetCore, bool profile){
            ReduceTmpFiles(nCores, infoFolder, calculationType, useDotNetCore, profile);
            int nLeft = tempFileNames.Count;
            if (nLeft != 1) {
                throw new Exception("Tmp files are not reduced.");
            }
            BinaryReader reader = FileUtils.GetBinaryReader(tempFileNames[0]);
            DatabasePeptidePair last = DatabasePeptidePair.Read(reader);
            BinaryWriter writer = FileUtils.GetBinaryWriter(PeptideFile);
            BinaryWriter indexWriter = FileUtils.GetBinaryWriter(TmpIndexFile);
            Stream writerStream = writer.BaseStream;
            while(true){
                DatabasePeptidePair next = last;
                // Records the offset where each entry starts before writing it; the temp index
                // thus holds one Int64 per entry, in entry order.
                indexWriter.Write(writerStream.Position);
                next.Write(writer);
                Count++;
                last = DatabasePeptidePair.Read(reader);
                if (last == null)
                    break;
            }
            writer.Close();
            indexWriter.Close();
            reader.Close();
            File.Delete(tempFileNames[0]);
            // Dropping the list means only the AddCrosslinkPair overload that recreates it can add
            // entries afterwards.
            tempFileNames = null;
            int indexLength = (int)Math.Min(Count, maxIndexLength);
            filePointers = new long[indexLength];
            entryIndex = new long[indexLength];
            BinaryReader indexReader = FileUtils.GetBinaryReader(TmpIndexFile);
            // Up to 10,000,000 entries each get their own offset and the bin size is 1.
            if(indexLength == Count){
                EntriesPerBin = 1;
                for(int i = 0; i < indexLength; i++){
                    long filePointer = indexReader.ReadInt64();
                    filePointers[i] = filePointer;
                    entryIndex[i] = i;
                }
            }
            else{
                // Spreads the slots evenly: entryIndex[i] = Count*i/indexLength. With Count
                // 25,000,000 this gives 0, 2, 5, 7 and so on. The inner loop reads entryIndex[i] -
                // lastIndex offsets and keeps the last one, which belongs to entry entryIndex[i];
                // for i = 0 it reads exactly one offset, because lastIndex starts at -1.
                EntriesPerBin = (int)(Count / indexLength);
                long lastIndex = -1;
                for(int i = 0; i < indexLength; i++){
                    long index = Count * i / indexLength;
                    entryIndex[i] = index;
                    long filePointer = long.MaxValue;
                    for(int k = 0; k < entryIndex[i] - lastIndex; k++){
                        filePointer = indexReader.ReadInt64();
                    }
                    filePointers[i] = filePointer;
                    lastIndex = entryIndex[i];
                }
            }
            indexReader.Close();
            File.Delete(TmpIndexFile);
        }

        /// <summary>
        /// Dumps whatever is pending and drops the dictionary. Later adds need it recreated through
        /// CleanX or the AddCrosslinkPair overload that checks for null.
        /// </summary>
        public void Finish2() {
            if (dic.Count > 0) {
                DumpTempFile();
            }
            dic = null;
        }

        /// <summary>
        /// Repeatedly takes the file indices from PeptideUtil.GetSmallestFiles and pairs the first
        /// half with the second half in reverse: for indices [a,b,c,d], a pairs with d and b with
        /// c. Each pair goes to one JoinTmpPeptideFiles task. Afterwards only the "remove" names
        /// are dropped from the list, so the "join" names remain for the next round, until one file
        /// is left.
        /// </summary>
        private void ReduceTmpFiles(int nCores, String infoFolder, CalculationType calculationType, bool useDotNetCore, bool profile){
            while(tempFileNames.Count > 1){
                int[] indices = PeptideUtil.GetSmallestFiles(nCores, tempFileNames);
                int half = indices.Length / 2;
                String[] join = new String[half];
                String[] remove = new String[half];
                for(int i = 0; i < half; i++){
                    join[i] = tempFileNames[indices[i]];
                    remove[i] = tempFileNames[indices[indices.Length - i - 1]];
                }
                var task = new Work.JoinTmpPeptideFiles(infoFolder, folderName, join, remove, calculationType, useDotNetCore, profile);
                task.Start();
                foreach (String s in remove){
                    tempFileNames.Remove(s);
                }
            }
        }

        /// <summary>
        /// Deletes the final output files that exist; temp files are not touched here.
        /// </summary>
        public void DeleteFiles() {
            if (File.Exists(PeptideFile))
                File.Delete(PeptideFile);
            if (File.Exists(ShortPeptideFile))
                File.Delete(ShortPeptideFile);
            if (File.Exists(IndexFile))
                File.Delete(IndexFile);
            if (File.Exists(StatFile))
                File.Delete(StatFile);
        }

        /// <summary>
        /// Opens the peptides file on first use or rewinds the shared reader to its start, then
        /// restarts the entry counter used by Next and HasNext.
        /// </summary>
        public void Reset() {
            if (dataReader == null){
                dataReader = FileUtils.GetBinaryReader(PeptideFile);
            }
            else {
                dataReader.BaseStream.Seek(0, SeekOrigin.Begin);
            }
            position = 0;
        }

        /// <summary>
        /// Returns null once Count entries have been read since Reset, without touching the stream;
        /// otherwise it reads the next entry at the reader's current byte position.
        /// </summary>
        public DatabasePeptidePair Next() {
            if (position >= Count) {
                return null;
            }
            position++;
            return DatabasePeptidePair.Read(dataReader);
        }

        /// <summary>
        /// Byte offset of the shared reader. Setting it moves the stream but not the position
        /// counter, so HasNext and Next still count from the old value.
        /// </summary>
        public long Position {
            set { dataReader.BaseStream.Position = value; }
            get { return dataReader.BaseStream.Position; }
        }

        public bool HasNext() {
            return position < Count;
        }

        /// <summary>
        /// Closes both readers and drops the index, temp file list and pending entries; the files
        /// on disk are left in place.
        /// </summary>
        public void Dispose() {
            if (dataReader != null){
                dataReader.Close();
                dataReader = null;
            }
            if (shortDataReader != null){
                shortDataReader.Close();
                shortDataReader = null;
            }
            filePointers = null;
            entryIndex = null;
            if (tempFileNames != null) {
                tempFileNames.Clear();
                tempFileNames = null;
            }
            if (dic != null) {
                dic.Clear();
                dic = null;
            }
        }

        /// <summary>
        /// Guarantees an empty pending dictionary: it creates one if missing and replaces a
        /// non-empty one without dumping it, so pending entries are discarded.
        /// </summary>
        public void CleanX()
        {
            if (dic == null)
                dic = new Dictionary<PeptideSetKey, DatabasePeptidePair>();
            if (dic.Count>0)
                this.dic = new Dictionary<PeptideSetKey, DatabasePeptidePair>();
        }
    }

    /// <summary>
    /// Identity and sort order of one pending entry: mass first, then sequences, then link counts
    /// and cleavable-arm symmetry. Two sequences are compared through their smaller and larger
    /// value, so their stored order does not matter.
    /// </summary>
    public class PeptideSetKey: IComparable<PeptideSetKey> {
        readonly double mass;
        readonly string sequence1;
        readonly string sequence2;
        readonly ushort saturatedLinkCount;
        readonly ushort unsaturatedLinkCount;
        readonly MsCleavableSymmetry mscnSymmetry;

        /// <summary>
        /// For plain peptides: sequence2 stays null, link counts are zero, and the symmetry keeps
        /// the enum's default value.
        /// </summary>
        public PeptideSetKey(double mass, string sequence1) {
            this.mass = mass;
            this.sequence1 = sequence1;
        }

        /// <summary>
        /// Culture-invariant choice of the smaller of the two sequences, for example "AAK" out of
        /// "PEPK" and "AAK"; for single-sequence keys both properties return sequence1.
        /// </summary>
        private string SequenceMin => sequence2 == null ? sequence1 : 
            string.Compare(sequence1, sequence2, StringComparison.InvariantCulture) < 0 ? sequence1 : sequence2;
        private string SequenceMax => sequence2 == null ? sequence1 : 
            string.Compare(sequence1, sequence2, StringComparison.InvariantCulture) > 0 ? sequence1 : sequence2;

        public PeptideSetKey(double mass, string sequence1, string sequence2, ushort saturatedLinkCount, 
            ushort unsaturatedLinkCount) {
            this.mass = mass;
            this.sequence1 = sequence1;
            this.sequence2 = sequence2;
            this.saturatedLinkCount = saturatedLinkCount;
            this.unsaturatedLinkCount = unsaturatedLinkCount;
            mscnSymmetry = MsCleavableSymmetry.None;
        }

        public PeptideSetKey(double mass, string sequence1, string sequence2, ushort saturatedLinkCount,
            ushort unsaturatedLinkCount, MsCleavableSymmetry mscnSymmetry) {
            this.mass = mass;
            this.sequence1 = sequence1;
            this.sequence2 = sequence2;
            this.saturatedLinkCount = saturatedLinkCount;
            this.unsaturatedLinkCount = unsaturatedLinkCount;
            this.mscnSymmetry = mscnSymmetry;
        }

        /// <summary>
        /// Orders by mass, then ordinally by the smaller sequence, with single-sequence keys before
        /// pairs, then by the larger sequence. Link counts come last: saturated count first, then
        /// unsaturated count. Mass is compared exactly, so only identical double values fall
        /// through to the sequence comparison.
        /// </summary>
        public int CompareTo(PeptideSetKey other) {

            if (mass != other.mass)
                return mass.CompareTo(other.mass);
            if (!Equals(SequenceMin, other.SequenceMin))
                return string.CompareOrdinal(SequenceMin, other.SequenceMin);
            if (sequence2 != null && other.sequence2 == null)
                return 1;
            if (sequence2 == null && other.sequence2 != null)
                return -1;
            if (sequence2 != null && other.sequence2 != null) {
                if (!Equals(SequenceMax, other.SequenceMax))
                    return string.CompareOrdinal(SequenceMax, other.SequenceMax);
            }
            if (mscnSymmetry != other.mscnSymmetry)
                return -1;
            return saturatedLinkCount == other.saturatedLinkCount ? unsaturatedLinkCount.CompareTo(other.unsaturatedLinkCount) :
                saturatedLinkCount.CompareTo(other.saturatedLinkCount);
        }

        /// <summary>
        /// Requires exactly the PeptideSetKey type, so an instance of a derived type never equals a
        /// base key.
        /// </summary>
        public override bool Equals(object obj) {
            if (obj == null)
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            return obj.GetType() == typeof(PeptideSetKey) && Equals((PeptideSetKey)obj);
        }

        /// <summary>
        /// Checks the same fields as CompareTo, with exact mass equality. Swapped sequences are
        /// equal: key(m,"AK","CK") equals key(m,"CK","AK"), which lets crosslink pairs given in
        /// either order collide in the dictionary.
        /// </summary>
        public bool Equals(PeptideSetKey other) {
            if (other == null)
                return false;
            if (ReferenceEquals(this, other))
                return true;
            if (mass != other.mass)
                return false;
            if (!SequenceMin.Equals(other.SequenceMin))
                return false;
            if (sequence2 != null && other.sequence2 == null)
                return false;
            if (sequence2 == null && other.sequence2 != null)
                return false;
            if (sequence2 != null && other.sequence2 != null) {
                if (!SequenceMax.Equals(other.SequenceMax))
                    return false;
            }
            if (mscnSymmetry != other.mscnSymmetry)
                return false;
            return saturatedLinkCount == other.saturatedLinkCount && unsaturatedLinkCount == other.unsaturatedLinkCount;
        }

         /// <summary>
         /// Hashes the smaller and larger sequence rather than sequence1 and sequence2, so swapped
         /// pairs hash alike, matching Equals. Zero link counts are left out of the mix. unchecked
         /// lets the multiplications by 397 wrap instead of throwing in a checked build.
         /// </summary>
         public override int GetHashCode() {
            unchecked {
                int hash = mass.GetHashCode();
                hash = (hash * 397) ^ SequenceMin.GetHashCode();
                if (sequence2 != null) {
                    hash = (hash * 397) ^ SequenceMax.GetHashCode();
                }
                if (saturatedLinkCount != 0)
                    hash = (hash * 397) ^ saturatedLinkCount.GetHashCode();
                if (unsaturatedLinkCount != 0)
                    hash = (hash * 397) ^ unsaturatedLinkCount.GetHashCode();
                 hash = (hash * 397) ^ (int)mscnSymmetry;
                return hash;
            }
        }
    }
}
