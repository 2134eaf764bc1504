/*
 * Stores combined identification results as binary files in one folder and loads each part lazily
 * on first use. Protein groups, peptides, sites, label-free, ibaq and topN results each have their
 * own file. Getters and accessors read a file only while the matching field is still null, so a
 * missing file leaves the field null and the next access tries again. Paired index arrays map
 * modification-specific peptides and evidence back to their parent and their position in it.
 * GetModifiedPeptideAt and GetEvidenceAt use them to turn a flat index into an entry of the loaded
 * peptide list. Subclasses fill the data through SetData or the setters, then call the protected
 * writers, whose layouts the readers mirror.
 */
namespace MsLib.Data.Protein
{
    using BaseLibS.Graph;
    using BaseLibS.Mol;
    using BaseLibS.Num.Vector;
    using BaseLibS.Param;
    using BaseLibS.Util;
    using MsLib.Data.Evidence;
    using MsLib.Data.ModPep;
    using MsLib.Data.Peptide;
    using MsLib.Data.Psm;
    using MsLib.Data.Sites;
    using MsLib.Search;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Every file name is fixed relative to Folder, so two instances that share a folder read and
    /// overwrite the same files.
    /// </summary>
    public abstract class CombinedDataBase
    {
        /// <summary>
        /// Backing fields for the lazily read results; null means either not loaded yet or no file
        /// on disk.
        /// </summary>
        private LabelFreeQuantResult[] labelFree;
        private IbaqResult ibaq;
        private TopNQuantResult topN;
        protected int[] modpepToPep, modpepToPepImodpep, msmsHitToEvidence, msmsHitToEvidenceImsmsHit, fragmentToEvidence, fragmentToEvidenceIfragment,
            evidenceToModpep, evidenceToModpepIevidence;

        /// <summary>
        /// Keyed first by raw file index, then by scan number, giving the Id of an msms hit. The
        /// secpep variant holds hits whose evidence is MultipletSecpepEvidence. Both are rebuilt in
        /// SetData and stored in the index file.
        /// </summary>
        protected Dictionary<int, Dictionary<int, int>> msmsHitLookup, msmsSecpepHitLookup;

        protected CombinedDataBase(string folder)
        {
            Folder = folder;
        }

        public Site[][] Sites { get; set; } = null!;

        public ProteinGroup[] ProteinGroups { get; set; } = null!;

        public string Folder { get; }

        public IdentifiedPeptideList Peptides { get; set; } = null!;

        /// <summary>
        /// Directory.CreateDirectory also creates missing parent folders; each writer in this class
        /// calls this before opening its file.
        /// </summary>
        protected void EnsureFolder()
        {
            if (!Directory.Exists(Folder))
            {
                Directory.CreateDirectory(Folder);
            }
        }

        /// <summary>
        /// Reads the labelFree file on first access and stays null when that file is absent, so
        /// callers must handle null. Setting a value changes nothing on disk until WriteLabelFree
        /// runs.
        /// </summary>
        public LabelFreeQuantResult[] LabelFreeResult
        {
            get
            {
                if (labelFree == null)
                {
                    ReadLabelFree();
                }
                return labelFree;
            }
            set => labelFree = value;
        }


        /// <summary>
        /// Layout: an Int32 count followed by that many LabelFreeQuantResult records, each parsing
        /// itself from the reader. A missing file returns without touching the field.
        /// </summary>
        public void ReadLabelFree()
        {
            var path = Path.Combine(Folder, "labelFree");
            if (!File.Exists(path))
            {
                return;
            }
            var reader = FileUtils.GetBinaryReader(path);
            var n = reader.ReadInt32();
            labelFree = new LabelFreeQuantResult[n];
            for (var i = 0; i < n; i++)
            {
                labelFree[i] = new LabelFreeQuantResult(reader);
            }
            reader.Close();
        }

        public void WriteLabelFree()
        {
            // When no result was read or set, nothing is written and any existing file stays as it
            // is.
            if (labelFree == null)
            {
                return;
            }
            EnsureFolder();
            var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "labelFree"));
            writer.Write(labelFree.Length);
            foreach (var t in labelFree)
            {
                t.Write(writer);
            }
            writer.Close();
        }

        /// <summary>
        /// Uses the same count-then-records layout as the labelFree file; returns early, leaving
        /// ProteinGroups unchanged, when the folder or file is missing.
        /// </summary>
        public void ReadProteinGroups()
        {
            if (!Directory.Exists(Folder))
            {
                return;
            }

            var path = Path.Combine(Folder, "identifiedProteinGroups");
            if (!File.Exists(path))
            {
                return;
            }
            var reader = FileUtils.GetBinaryReader(path);
            var n = reader.ReadInt32();
            ProteinGroups = new ProteinGroup[n];
            for (var i = 0; i < n; i++)
            {
                ProteinGroups[i] = new ProteinGroup(reader);
            }
            reader.Close();
        }

        /// <summary>
        /// ProteinGroups must be set. The count goes first so that ReadProteinGroups can size its
        /// array.
        /// </summary>
        protected void WriteProteinGroups()
        {
            EnsureFolder();
            var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "identifiedProteinGroups"));
            writer.Write(ProteinGroups.Length);
            foreach (var t in ProteinGroups)
            {
                t.Write(writer);
            }
            writer.Close();
        }

        /// <summary>
        /// Triggers a read when nothing is loaded and reports 0 instead of failing when no file
        /// exists.
        /// </summary>
        public int ProteinGroupCount
        {
            get
            {
                if (ProteinGroups == null)
                {
                    ReadProteinGroups();
                }
                return ProteinGroups?.Length ?? 0;
            }
        }

        /// <summary>
        /// The list is built from the open reader and is also given the file path; the reader is
        /// closed once construction returns.
        /// </summary>
        public void ReadPeptides()
        {
            var path = Path.Combine(Folder, "identifiedPeptides");
            if (!File.Exists(path))
            {
                return;
            }
            var reader = FileUtils.GetBinaryReader(path);
            Peptides = new IdentifiedPeptideList(reader, path);
            reader.Close();
        }

        /// <summary>
        /// An empty outer array makes WriteSites write a zero count. It also stops GetSiteAt and
        /// GetSiteCount from reading the sites file, since they read only while Sites is null.
        /// </summary>
        public void InitSites()
        {
            Sites = new Site[0][];
        }

        /// <summary>
        /// Same lazy pattern as LabelFreeResult, applied to the ibaq file.
        /// </summary>
        public IbaqResult IbaqResult
        {
            get
            {
                if (ibaq == null)
                {
                    ReadIbaq();
                }
                return ibaq;
            }
            set => ibaq = value;
        }


        /// <summary>
        /// Single-record file: the IbaqResult parses the stream itself, with no leading count.
        /// </summary>
        private void ReadIbaq()
        {
            var path = Path.Combine(Folder, "ibaq");
            if (!File.Exists(path))
            {
                return;
            }
            var reader = FileUtils.GetBinaryReader(path);
            ibaq = new IbaqResult(reader);
            reader.Close();
        }

        public void WriteIbaq()
        {
            if (ibaq == null)
            {
                return;
            }
            EnsureFolder();
            var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "ibaq"));
            ibaq.Write(writer);
            writer.Close();
        }

        /// <summary>
        /// Same lazy pattern, applied to the topN file.
        /// </summary>
        public TopNQuantResult TopNResult
        {
            get
            {
                if (topN == null)
                {
                    ReadTopN();
                }
                return topN;
            }
            set => topN = value;
        }

        private void ReadTopN()
        {
            var path = Path.Combine(Folder, "topN");
            if (!File.Exists(path))
            {
                return;
            }
            var reader = FileUtils.GetBinaryReader(path);
            topN = new TopNQuantResult(reader);
            reader.Close();
        }

        public void WriteTopN()
        {
            if (topN == null)
            {
                return;
            }
            EnsureFolder();
            var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "topN"));
            topN.Write(writer);
            writer.Close();
        }


        /// <summary>
        /// Jagged layout: an Int32 outer count, then for each group an Int32 inner count followed
        /// by its Site records. WriteSites writes the same shape.
        /// </summary>
        public void ReadSites()
        {
            if (!Directory.Exists(Folder))
            {
                return;
            }

            var path = Path.Combine(Folder, "sites");
            if (!File.Exists(path))
            {
                return;
            }
            var reader = FileUtils.GetBinaryReader(path);
            var n = reader.ReadInt32();
            Sites = new Site[n][];
            for (var i = 0; i < n; i++)
            {
                var m = reader.ReadInt32();
                Sites[i] = new Site[m];
                for (var j = 0; j < m; j++)
                {
                    Sites[i][j] = new Site(reader);
                }
            }
            reader.Close();
        }

        /// <summary>
        /// Loads the peptide list on first use; the count comes from the loaded list.
        /// </summary>
        public int PeptideCount
        {
            get
            {
                if (Peptides == null)
                {
                    ReadPeptides();
                }
                return Peptides.Count;
            }
        }

        /// <summary>
        /// The first index into Sites is imod and the second is index, matching the outer and inner
        /// levels of the sites file. Null comes back only when no sites file could be read, while
        /// an index out of range throws.
        /// </summary>
        public Site? GetSiteAt(int index, int imod)
        {
            if (Sites == null)
            {
                ReadSites();
            }
            return Sites?[imod][index];
        }

        /// <summary>
        /// Reads the peptide file on demand and delegates to the list's Get.
        /// </summary>
        public IdentifiedPeptide GetPeptideAt(int index)
        {
            if (Peptides == null)
            {
                ReadPeptides();
            }
            return Peptides.Get(index);
        }

        /// <summary>
        /// Loads protein groups on demand; an index out of range throws from the array access.
        /// </summary>
        public ProteinGroup GetProteinGroupAt(int index)
        {
            if (ProteinGroups == null)
            {
                ReadProteinGroups();
            }
            return ProteinGroups[index];
        }
        public IdentifiedPeptideList GetPeptides()
        {
            if (Peptides == null)
            {
                ReadPeptides();
            }
            return Peptides;
        }

        /// <summary>
        /// Reads the file that WritePeptideIndex produces, in the same order. It holds four
        /// count-prefixed blocks of interleaved pairs (msms hit, fragment, evidence, modpep), then
        /// the two nested lookups. Each lookup is an outer count, then for every raw file key its
        /// inner count and its scan-to-Id pairs. A change to the order on one side has to be made
        /// on the other.
        /// </summary>
        protected void ReadPeptideIndex()
        {
            if (!Directory.Exists(Folder))
            {
                return;
            }

            var path = Path.Combine(Folder, "identifiedPeptidesInd");
            if (!File.Exists(path))
            {
                return;
            }
            var reader = FileUtils.GetBinaryReader(path);
            var n = reader.ReadInt32();
            msmsHitToEvidence = new int[n];
            msmsHitToEvidenceImsmsHit = new int[n];
            // Each record holds the parent index and then the position inside that parent, filling
            // both parallel arrays in one pass.
            for (var i = 0; i < n; i++)
            {
                msmsHitToEvidence[i] = reader.ReadInt32();
                msmsHitToEvidenceImsmsHit[i] = reader.ReadInt32();
            }
            n = reader.ReadInt32();
            fragmentToEvidence = new int[n];
            fragmentToEvidenceIfragment = new int[n];
            for (var i = 0; i < n; i++)
            {
                fragmentToEvidence[i] = reader.ReadInt32();
                fragmentToEvidenceIfragment[i] = reader.ReadInt32();
            }
            n = reader.ReadInt32();
            evidenceToModpep = new int[n];
            evidenceToModpepIevidence = new int[n];
            for (var i = 0; i < n; i++)
            {
                evidenceToModpep[i] = reader.ReadInt32();
                evidenceToModpepIevidence[i] = reader.ReadInt32();
            }
            n = reader.ReadInt32();
            modpepToPep = new int[n];
            modpepToPepImodpep = new int[n];
            for (var i = 0; i < n; i++)
            {
                modpepToPep[i] = reader.ReadInt32();
                modpepToPepImodpep[i] = reader.ReadInt32();
            }

            n = reader.ReadInt32();
            msmsHitLookup = new Dictionary<int, Dictionary<int, int>>();
            for (var i = 0; i < n; i++)
            {
                var key = reader.ReadInt32();
                var k = reader.ReadInt32();
                var dict = new Dictionary<int, int>();
                for (var j = 0; j < k; j++)
                {
                    var key2 = reader.ReadInt32();
                    var val = reader.ReadInt32();
                    // Add throws on a repeated key, which a file written by WritePeptideIndex
                    // cannot contain because its keys come from dictionaries.
                    dict.Add(key2, val);
                }
                msmsHitLookup.Add(key, dict);
            }

            n = reader.ReadInt32();
            msmsSecpepHitLookup = new Dictionary<int, Dictionary<int, int>>();
            for (var i = 0; i < n; i++)
            {
                var key = reader.ReadInt32();
                var k = reader.ReadInt32();
                var dict = new Dictionary<int, int>();
                for (var j = 0; j < k; j++)
                {
                    var key2 = reader.ReadInt32();
                    var val = reader.ReadInt32();
                    dict.Add(key2, val);
                }
                msmsSecpepHitLookup.Add(key, dict);
            }


            reader.Close();
        }
        /// <summary>
        /// All eight arrays and both lookups must be set, through SetData or ReadPeptideIndex,
        /// before this call. Only the first array's length is written for each pair, so the second
        /// array of a pair must be at least as long.
        /// </summary>
        protected void WritePeptideIndex()
        {
            EnsureFolder();
            var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "identifiedPeptidesInd"));
            writer.Write(msmsHitToEvidence.Length);
            for (var i = 0; i < msmsHitToEvidence.Length; i++)
            {
                writer.Write(msmsHitToEvidence[i]);
                writer.Write(msmsHitToEvidenceImsmsHit[i]);
            }
            writer.Write(fragmentToEvidence.Length);
            for (var i = 0; i < fragmentToEvidence.Length; i++)
            {
                writer.Write(fragmentToEvidence[i]);
                writer.Write(fragmentToEvidenceIfragment[i]);
            }
            writer.Write(evidenceToModpep.Length);
            for (var i = 0; i < evidenceToModpep.Length; i++)
            {
                writer.Write(evidenceToModpep[i]);
                writer.Write(evidenceToModpepIevidence[i]);
            }
            writer.Write(modpepToPep.Length);
            for (var i = 0; i < modpepToPep.Length; i++)
            {
                writer.Write(modpepToPep[i]);
                writer.Write(modpepToPepImodpep[i]);
            }

            // Dictionary enumeration order decides the order on disk; the reader rebuilds the same
            // mapping whatever that order is.
            writer.Write(msmsHitLookup.Count);
            foreach (var key in msmsHitLookup.Keys)
            {
                var dict = msmsHitLookup[key];
                writer.Write(key);
                writer.Write(dict.Count);
                foreach (var key2 in dict.Keys)
                {
                    writer.Write(key2);
                    writer.Write(dict[key2]);
                }
            }

            writer.Write(msmsSecpepHitLookup.Count);
            foreach (var key in msmsSecpepHitLookup.Keys)
            {
                var dict = msmsSecpepHitLookup[key];
                writer.Write(key);
                writer.Write(dict.Count);
                foreach (var key2 in dict.Keys)
                {
                    writer.Write(key2);
                    writer.Write(dict[key2]);
                }
            }
            writer.Close();
        }

        /// <summary>
        /// Same lookup, with the owning peptide discarded.
        /// </summary>
        public ModificationSpecificPeptide? GetModifiedPeptideAt(int index)
        {
            return GetModifiedPeptideAt(index, out _);
        }
        /// <summary>
        /// Two-step lookup: modpepToPep picks the peptide, loading the peptide file if needed, and
        /// modpepToPepImodpep picks the entry in its ModifcationSpecificPeptides. For example, with
        /// modpepToPep[7] = 3 and modpepToPepImodpep[7] = 2, the result is the third
        /// modification-specific peptide of peptide 3, and peptide 3 comes back through the out
        /// parameter.
        /// </summary>
        public ModificationSpecificPeptide? GetModifiedPeptideAt(int index, out IdentifiedPeptide? peptide)
        {
            if (modpepToPep == null)
            {
                ReadPeptideIndex();
            }
            peptide = GetPeptideAt(modpepToPep[index]);
            return peptide.ModifcationSpecificPeptides[modpepToPepImodpep[index]];
        }

        /// <summary>
        /// Takes peptides from a caller-supplied map keyed by peptide index instead of the loaded
        /// list, so the peptide file is not read. The map must contain the index that modpepToPep
        /// gives.
        /// </summary>
        public ModificationSpecificPeptide GetModifiedPeptideAt(int index, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            if (modpepToPep == null)
            {
                ReadPeptideIndex();
            }
            return peptideMap[modpepToPep[index]].ModifcationSpecificPeptides[modpepToPepImodpep[index]];
        }

        /// <summary>
        /// Installs freshly computed results: a null protein group array keeps the current groups,
        /// while the peptide list and all index arrays are replaced outright. Both msms hit lookups
        /// are then rebuilt from scratch by walking every peptide, its modification-specific
        /// peptides, their evidence and each evidence's msms hits. peptides must not be null.
        /// </summary>
        public void SetData(ProteinGroup[] proteinGroups1,
            IdentifiedPeptideList peptides,
            int[] modpepToPep1, int[] modpepToPepImodpep1,
            int[] evidenceToModpep1, int[] evidenceToModpepIevidence1,
            int[] msmsHitToEvidence1, int[] msmsHitToEvidenceImsmsHit1,
            int[] fragmentToEvidence1, int[] fragmentToEvidenceIfragment1)
        {
            if (proteinGroups1 != null)
            {
                ProteinGroups = proteinGroups1;
            }

            Peptides = peptides;
            modpepToPep = modpepToPep1;
            modpepToPepImodpep = modpepToPepImodpep1;
            evidenceToModpep = evidenceToModpep1;
            evidenceToModpepIevidence = evidenceToModpepIevidence1;
            fragmentToEvidence = fragmentToEvidence1;
            fragmentToEvidenceIfragment = fragmentToEvidenceIfragment1;
            msmsHitToEvidence = msmsHitToEvidence1;
            msmsHitToEvidenceImsmsHit = msmsHitToEvidenceImsmsHit1;
            msmsHitLookup = new Dictionary<int, Dictionary<int, int>>();
            msmsSecpepHitLookup = new Dictionary<int, Dictionary<int, int>>();
            for (var i = 0; i < peptides.Count; i++)
            {
                var peptide = peptides.Get(i);
                foreach (var t in peptide.ModifcationSpecificPeptides)
                {
                    foreach (var ev in t.Evidence)
                    {
                        foreach (var mh in ev.MsmsHits)
                        {
                            var rawFileIndex = mh.RawFileIndex;
                            var scanNumber = mh.ScanNumber;
                            // Hits of MultipletSecpepEvidence go to the secpep lookup and all
                            // others to msmsHitLookup. In either lookup, a later hit with the same
                            // raw file index and scan number overwrites the Id stored for an
                            // earlier one.
                            if (ev is MultipletSecpepEvidence)
                            {
                                if (!msmsSecpepHitLookup.ContainsKey(rawFileIndex))
                                {
                                    msmsSecpepHitLookup.Add(rawFileIndex, new Dictionary<int, int>());
                                }

                                var key = scanNumber;
                                if (msmsSecpepHitLookup[rawFileIndex].ContainsKey(key))
                                {
                                    msmsSecpepHitLookup[rawFileIndex][key] = mh.Id;
                                }
                                else
                                {
                                    msmsSecpepHitLookup[rawFileIndex][key] = mh.Id;
                                }
                            }
                            else
                            {
                                if (!msmsHitLookup.ContainsKey(rawFileIndex))
                                {
                                    msmsHitLookup.Add(rawFileIndex, new Dictionary<int, int>());
                                }

                                var key = scanNumber;
                                if (msmsHitLookup[rawFileIndex].ContainsKey(key))
                                {
                                    msmsHitLookup[rawFileIndex][key] = mh.Id;
                                }
                                else
                                {
                                    msmsHitLookup[rawFileIndex].Add(key, mh.Id);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resolves through evidenceToModpep to a modification-specific peptide, then through
        /// evidenceToModpepIevidence to its Evidence entry. Any exception on the way yields null,
        /// for example an index out of range or index arrays still unset after the read.
        /// </summary>
        public AbstractEvidence? GetEvidenceAt(int index)
        {
            if (modpepToPep == null)
            {
                ReadPeptideIndex();
            }

            try
            {
                return GetModifiedPeptideAt(evidenceToModpep[index]).Evidence[evidenceToModpepIevidence[index]];
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Number of entries in the modpep index, read from the index file when not yet loaded.
        /// </summary>
        public int ModSpecificPeptideCount
        {
            get
            {
                if (modpepToPep == null)
                {
                    ReadPeptideIndex();
                }

                return modpepToPep.Length;
            }
        }

        /// <summary>
        /// Number of sites at outer index imod; 0 when no sites file exists.
        /// </summary>
        public int GetSiteCount(int imod)
        {
            if (Sites == null)
            {
                ReadSites();
            }

            return Sites?[imod].Length ?? 0;
        }
        /// <summary>
        /// Sites must be set, at least to the empty array from InitSites. The layout is the one
        /// ReadSites expects.
        /// </summary>
        protected void WriteSites()
        {
            EnsureFolder();
            var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "sites"));
            writer.Write(Sites.Length);
            foreach (var s in Sites)
            {
                writer.Write(s.Length);
                foreach (var si in s)
                {
                    si.Write(writer);
                }
            }
            writer.Close();
        }
    }
}
