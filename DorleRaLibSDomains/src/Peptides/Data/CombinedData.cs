/*
 * Gives lazy, file-backed access to a combined peptide and protein result stored in a folder.
 * Small binary side files hold the run settings (fileInfo), custom protein groups and custom
 * quantification results. For each output table, a side file also holds the byte offset of every
 * row in a matching .ser file under the ser subfolder. Getters check a cached field for null, load
 * it from its side file on first use and return the cache afterwards; a missing file leaves the
 * field null. Row access seeks a per-table FileStream, kept open between calls, to the stored
 * offset and deserializes one object[] with BinaryFormatter, so offset files and .ser files must
 * come from the same write. Evidence, MS/MS hit and DIA fragment lookups go through index arrays,
 * and ReadPeptideIndex is called whenever modpepToPep is still null.
 */
using BaseLibS.Data;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Parse.Uniprot;
using BaseLibS.Util;
using DorleRaLibS.Domains.Peptides.Basic;
using MsLib.Data.Evidence;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Data.Psm;
using MsLib.Search;
using Bls = BaseLibS.Util.StringUtils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;

namespace DorleRaLibS.Domains.Peptides.Data {

     /// <summary>
     /// Serializable, so the object itself can be written with a binary formatter; every field
     /// tagged NonSerialized below is left out of that stream, and the caches and open streams
     /// among them are refilled behind null checks when next used.
     /// </summary>
     [Serializable]
     public class CombinedData : CombinedDataBase, IProteinQuantData, ICombinedDataProvider {

          /// <summary>
          /// Persisted as the last Int32 of fileInfo; ReadFileInfo sets it only when that file
          /// exists, so otherwise it keeps its default of 0.
          /// </summary>
          public int TotalMaxCharge { get; set; }

          /// <summary>
          /// These three flags are written and read as consecutive booleans in fileInfo, after
          /// maxMissedCleavages and before TotalMaxCharge; changing their order in only one of
          /// WriteFileInfo or ReadFileInfo makes existing files read wrongly.
          /// </summary>
          public bool HasMsms { get; set; }
          public bool HasTims { get; set; }
          public bool HasQuantificationOnly { get; set; }
          /// <summary>
          /// Shared by every Get*TableRow method to deserialize one row object[] from whatever
          /// position that method has just seeked its stream to.
          /// </summary>
          [NonSerialized] readonly BinaryFormatter formatter = new BinaryFormatter();

          /// <summary>
          /// Maps each protein id to the index of its protein group, built on the first
          /// GetProteinGroupIds call; an id may appear in only one group because Dictionary.Add
          /// throws on a repeated key.
          /// </summary>
          [NonSerialized] private Dictionary<string, int> protId2Pg;

          /// <summary>
          /// Custom label-free and iBAQ results, loaded on demand from the customLabelFree and
          /// customIbaq files or assigned through their properties.
          /// </summary>
          [NonSerialized] private LabelFreeQuantResult[] customLabelFree;
          [NonSerialized] private IbaqResult customIbaq;
          /// <summary>
          /// Byte offsets into the matching .ser file under SerFolder, one per table row and
          /// indexed by row number; each stays null until its property or Get*Count method reads it
          /// from the side file of the same name.
          /// </summary>
          [NonSerialized] private long[] proteinTableFilePos;
          [NonSerialized] private long[] customProteinTableFilePos;
          [NonSerialized] private long[] peptideTableFilePos;
          [NonSerialized] private long[] modifiedPeptideTableFilePos;
          [NonSerialized] private long[] evidenceTableFilePos;
          [NonSerialized] private long[] msmsTableFilePos;
          [NonSerialized] private long[] crosslinkMsmsTableFilePos;
          [NonSerialized] private long[] fragmentTableFilePos;
          [NonSerialized] private long[] matchedFeaturesTableFilePos;
          [NonSerialized] private long[] libraryMatchTableFilePos;
          /// <summary>
          /// LongList offsets are indexed by long row numbers and come from *Indices side files
          /// whose count is stored as an Int64, unlike the Int32 count used by the plain array
          /// files.
          /// </summary>
          [NonSerialized] private LongList<long> allPeptidesTableFilePos;
          [NonSerialized] private long[] parametersTableFilePos;
          [NonSerialized] private long[] summaryTableFilePos;
          [NonSerialized] private long[] diaLibraryTableFilePos;
          [NonSerialized] private LongList<long> msScansTableFilePos;
          [NonSerialized] private LongList<long> msmsScansTableFilePos;
          [NonSerialized] private LongList<long> pasefMsmsScansTableFilePos;
          [NonSerialized] private LongList<long> accumulatedPasefMsmsScansTableFilePos;
          [NonSerialized] private LongList<long> ms3ScansTableFilePos;
          [NonSerialized] private LongList<long> mzRangeTableFilePos;
          /// <summary>
          /// One offset array per site table, indexed first by modification index and then by row
          /// within that table.
          /// </summary>
          [NonSerialized] private long[][] siteTableFilePos;
          /// <summary>
          /// Open read-only streams on the .ser files, each created on the first row request for
          /// its table and kept so that later requests only seek; ClearRowReaders closes them.
          /// </summary>
          [NonSerialized] private FileStream allPeptideTableRowReader;
          [NonSerialized] private FileStream matchedFeaturesTableRowReader;
          [NonSerialized] private FileStream simPeptideTableRowReader;
          [NonSerialized] private FileStream proteinTableRowReader;
          [NonSerialized] private FileStream peptideTableRowReader;
          [NonSerialized] private FileStream modifiedPeptideTableRowReader;
          [NonSerialized] private FileStream evidenceTableRowReader;
          [NonSerialized] private FileStream msmsTableRowReader;
          [NonSerialized] private FileStream crosslinkMsmsTableRowReader;
          [NonSerialized] private FileStream fragmentTableRowReader;
          [NonSerialized] private FileStream parametersTableRowReader;
          [NonSerialized] private FileStream summaryTableRowReader;
          [NonSerialized] private FileStream msScansTableRowReader;
          [NonSerialized] private FileStream simScansTableRowReader;
          [NonSerialized] private FileStream msmsScansTableRowReader;
          [NonSerialized] private FileStream pasefMsmsScansTableRowReader;
          [NonSerialized] private FileStream accumulatedPasefMsmsScansTableRowReader;
          [NonSerialized] private FileStream ms3ScansTableRowReader;
          [NonSerialized] private FileStream mzRangeTableRowReader;
          [NonSerialized] private FileStream libraryMatchTableRowReader;
          /// <summary>
          /// Parallel to siteTableFilePos: one stream slot per modification index, each opened only
          /// when that site table is first read.
          /// </summary>
          [NonSerialized] private FileStream[] siteTableRowReader;
          /// <summary>
          /// Public and not marked NonSerialized, so unlike the caches it travels with the object
          /// when it is serialized; null means it has not yet been read from the
          /// customProteinGroups file.
          /// </summary>
          public ProteinGroup[] customProteinGroups;
          /// <summary>
          /// Run settings that ReadFileInfo fills together in one pass from fileInfo; each lazy
          /// property below calls ReadFileInfo while its own field, or allEnzymes for
          /// MaxMissedCleavages, is still null.
          /// </summary>
          [NonSerialized] protected string[] allVarMods;
          [NonSerialized] protected HashSet<ushort> restrictQuantificationMods;
          [NonSerialized] protected char[] allAas;
          [NonSerialized] protected EquatableArray<string>[] allEnzymes;
          [NonSerialized] protected int maxMissedCleavages;
          [NonSerialized] protected byte[] allMultiplicities;

          public UnidentifiedPeptideList UnidentifiedPeptides { get; set; }

          /// <summary>
          /// With readFileInfo false, nothing is read here and the settings are read on first
          /// access to one of the lazy properties instead; the folder itself is handed to the base
          /// class.
          /// </summary>
          public CombinedData(string folder, bool readFileInfo)
               : base(folder) {
               if (readFileInfo) {
                    ReadFileInfo();
               }
          }

          /// <summary>
          /// Convenience form that reads fileInfo immediately when the folder and file exist.
          /// </summary>
          public CombinedData(string folder)
               : this(folder, true) {
          }

          /// <summary>
          /// from proteinGroups, not affected by features (such as ModificationSites)
          /// </summary>
          public FeatureType[] GetAllFeatureTypes() {
               // Collects every feature type key across all protein annotations of all groups into
               // a set, so a type found in many proteins is kept once. The result is then sorted
               // by FeatureType's default ordering. With zero protein groups the result is an
               // empty array.
               var set = new HashSet<FeatureType>();
               for (int i = 0; i < ProteinGroupCount; i++) {
                   ProteinGroup pg = this.GetProteinGroupAt(i);
                   foreach (var ft in pg.ProteinAnnotations.SelectMany(pa => pa.Features.Keys)) {
                         set.Add(ft);
                    }
               }
               FeatureType[] fs = set.ToArray();
               Array.Sort(fs);
               return fs;
          }

          /// <summary>
          /// Uses allEnzymes as the marker for whether fileInfo was loaded, since an int field has
          /// no null state and ReadFileInfo sets maxMissedCleavages in the same pass; if fileInfo
          /// is absent the getter returns 0.
          /// </summary>
          public int MaxMissedCleavages {
               get {
                    if (allEnzymes == null) {
                         ReadFileInfo();
                    }
                    return maxMissedCleavages;
               }
               set { maxMissedCleavages = value; }
          }

          /// <summary>
          /// Each enzyme entry is one string array wrapped in EquatableArray; the list is filled by
          /// ReadFileInfo on first access.
          /// </summary>
          public EquatableArray<string>[] AllEnzymes {
               get {
                    if (allEnzymes == null) {
                         ReadFileInfo();
                    }
                    return allEnzymes;
               }
               set { allEnzymes = value; }
          }

          /// <summary>
          /// The getter is private, so code outside this class reaches the multiplicities only
          /// through MaxMultiplicity.
          /// </summary>
          public byte[] AllMultiplicities {
               private get {
                    if (allMultiplicities == null) {
                         ReadFileInfo();
                    }
                    return allMultiplicities;
               }
               set {
                    allMultiplicities = value;
               }
          }

          /// <summary>
          /// Largest entry of the multiplicities read from fileInfo; for multiplicities 1, 3 and 2
          /// it returns 3.
          /// </summary>
          public byte MaxMultiplicity {
               get {
                    return ArrayUtils.Max(AllMultiplicities);
               }
          }
          /// <summary>
          /// Amino acid characters read from fileInfo, in the order they were written there.
          /// </summary>
          public char[] AllAas {
               get {
                    if (allAas == null) {
                         ReadFileInfo();
                    }
                    return allAas;
               }
               set { allAas = value; }
          }

          /// <summary>
          /// Modification type codes accepted for quantification; AreQuantifiableModifications
          /// checks types against this set.
          /// </summary>
          public HashSet<ushort> RestrictQuantificationMods {
               get {
                    if (restrictQuantificationMods == null) {
                         ReadFileInfo();
                    }
                    return restrictQuantificationMods;
               }
               set { restrictQuantificationMods = value; }
          }

          /// <summary>
          /// True as soon as one group that is neither reverse nor contaminant has protein names;
          /// reverse and contaminant groups never count, and zero groups give false. The scan is
          /// repeated on every call.
          /// </summary>
          public bool HasProteinNames {
               get {
                    for (int i = 0; i < ProteinGroupCount; i++) {
                        ProteinGroup pg = this.GetProteinGroupAt(i);
                        if (pg.HasProteinNames && !pg.IsReverse && !pg.IsContaminant) {
                              return true;
                         }
                    }
                    return false;
               }
          }

          /// <summary>
          /// Same scan as HasProteinNames, testing gene names instead.
          /// </summary>
          public bool HasGeneNames {
               get {
                    for (int i = 0; i < ProteinGroupCount; i++) {
                        ProteinGroup pg = this.GetProteinGroupAt(i);
                        if (pg.HasGeneNames && !pg.IsReverse && !pg.IsContaminant) {
                              return true;
                         }
                    }
                    return false;
               }
          }

          /// <summary>
          /// Reads customProteinGroups on first use; if the folder or file is missing the field
          /// stays null, the count is 0 and the next call tries the read again.
          /// </summary>
          public int CustomProteinGroupCount {
               get {
                    if (customProteinGroups == null) {
                         ReadCustomProteinGroups();
                    }
                    return customProteinGroups != null ? customProteinGroups.Length : 0;
               }
          }

          /// <summary>
          /// Loads the unidentified peptide list on first use and then delegates to its Get; when
          /// no unidentifiedPeptides file exists the list stays null and the call fails.
          /// </summary>
          public UnidentifiedPeptide GetUnidentifiedPeptideAt(int index) {
               if (UnidentifiedPeptides == null) {
                    ReadUnidentifiedPeptides();
               }
               return UnidentifiedPeptides.Get(index);
          }

          /// <summary>
          /// Reports 0 instead of failing when no unidentifiedPeptides file exists.
          /// </summary>
          public int UnidentifiedPeptideCount {
               get {
                    if (UnidentifiedPeptides == null) {
                         ReadUnidentifiedPeptides();
                    }
                    return UnidentifiedPeptides != null ? UnidentifiedPeptides.Count : 0;
               }
          }

          /// <summary>
          /// A null modpepToPep is the sign that the peptide index is not loaded yet; the count is
          /// the length of evidenceToModpep, which holds one entry per evidence.
          /// </summary>
          public int EvidenceCount {
               get {
                    if (modpepToPep == null) {
                         ReadPeptideIndex();
                    }
                    return evidenceToModpep.Length;
               }
          }

          /// <summary>
          /// Resolves a global MS/MS hit index in two steps: msmsHitToEvidence gives the evidence
          /// and msmsHitToEvidenceImsmsHit gives the position in that evidence's MsmsHits. For
          /// example, if entry 5 maps to evidence 12 and position 1, the result is the second hit
          /// of evidence 12.
          /// </summary>
          public MsmsHit GetMsmsHitAt(int index) {
               if (modpepToPep == null) {
                    ReadPeptideIndex();
               }
               return GetEvidenceAt(msmsHitToEvidence[index]).MsmsHits[msmsHitToEvidenceImsmsHit[index]];
          }

          /// <summary>
          /// Same two-step resolution as the single-argument overload, but through the
          /// out-parameter GetEvidenceAt, so the evidence, its modification-specific peptide and
          /// its peptide are returned with the hit.
          /// </summary>
          public MsmsHit GetMsmsHitAt(int index, out AbstractEvidence ae, out ModificationSpecificPeptide modPep, out IdentifiedPeptide peptide) {
               if (modpepToPep == null) {
                    ReadPeptideIndex();
               }
               ae = GetEvidenceAt(msmsHitToEvidence[index], out modPep, out peptide);
               return ae.MsmsHits[msmsHitToEvidenceImsmsHit[index]];
          }

          /// <summary>
          /// msmsHitToEvidence has one entry per MS/MS hit, so its length is the hit count.
          /// </summary>
          public int MsmsHitCount {
               get {
                    if (modpepToPep == null) {
                         ReadPeptideIndex();
                    }
                    return msmsHitToEvidence.Length;
               }
          }

          /// <summary>
          /// Maps a global fragment index to an evidence and a position in its fragments array. The
          /// evidence is cast to DiaEvidence, so an index whose evidence is of another type raises
          /// InvalidCastException.
          /// </summary>
          public DiaFragmentHit GetFragmentAt(int index) {
               if (modpepToPep == null) {
                    ReadPeptideIndex();
               }
               return ((MsLib.Data.Evidence.Dia.DiaEvidence)GetEvidenceAt(fragmentToEvidence[index])).fragments[fragmentToEvidenceIfragment[index]];
          }

          /// <summary>
          /// Out-parameter form of GetFragmentAt with the same DiaEvidence cast rule.
          /// </summary>
          public DiaFragmentHit GetFragmentAt(int index, out AbstractEvidence ae, out ModificationSpecificPeptide modPep, out IdentifiedPeptide peptide) {
               if (modpepToPep == null) {
                    ReadPeptideIndex();
               }
               ae = GetEvidenceAt(fragmentToEvidence[index], out modPep, out peptide);
               return ((MsLib.Data.Evidence.Dia.DiaEvidence)ae).fragments[fragmentToEvidenceIfragment[index]];
          }

          /// <summary>
          /// fragmentToEvidence has one entry per DIA fragment, so its length is the fragment
          /// count.
          /// </summary>
          public int FragmentCount {
               get {
                    if (modpepToPep == null) {
                         ReadPeptideIndex();
                    }
                    return fragmentToEvidence.Length;
               }
          }

          /// <summary>
          /// This class always reports standard, non-custom quantification.
          /// </summary>
          public bool IsCustomQuantification {
               get {
                    return false;
               }
          }

          /// <summary>
          /// Folder joined to tmpLfq with the platform separator, so a folder of /run/combined
          /// gives /run/combined/tmpLfq.
          /// </summary>
          public string TmpLfqPrefix {
               get {
                    return Folder + Path.DirectorySeparatorChar + "tmpLfq";
               }
          }

          /// <summary>
          /// The result ends in an underscore, for example /run/combined/lfqNorm_, so names are
          /// appended directly to it.
          /// </summary>
          public string LfqNormPrefix {
               get {
                    return Folder + Path.DirectorySeparatorChar + "lfqNorm_";
               }
          }

          /// <summary>
          /// Lazily read from customLabelFree; while that file is absent the field stays null and
          /// the read is tried again on each access.
          /// </summary>
          public LabelFreeQuantResult[] CustomLabelFreeResult {
               get {
                    if (customLabelFree == null) {
                         ReadCustomLabelFree();
                    }
                    return customLabelFree;
               }
               set { customLabelFree = value; }
          }

          /// <summary>
          /// Lazily read from customIbaq, with the same retry-on-null behaviour as
          /// CustomLabelFreeResult.
          /// </summary>
          public IbaqResult CustomIbaqResult {
               get {
                    if (customIbaq == null) {
                         ReadCustomIbaq();
                    }
                    return customIbaq;
               }
               set { customIbaq = value; }
          }

          /// <summary>
          /// The getter is private; other classes reach these offsets through GetPeptideTableRow
          /// and GetPeptideTableCount.
          /// </summary>
          public long[] PeptideTableFilePos {
               private get {
                    if (peptideTableFilePos == null) {
                         ReadPeptideTableFilePos();
                    }
                    return peptideTableFilePos;
               }
               set { peptideTableFilePos = value; }
          }

          /// <summary>
          /// Also has a private getter; GetSummaryTableCount and GetSummaryTableRow use it.
          /// </summary>
          public long[] SummaryTableFilePos {
               private get {
                    if (summaryTableFilePos == null) {
                         ReadSummaryTableFilePos();
                    }
                    return summaryTableFilePos;
               }
               set { summaryTableFilePos = value; }
          }

          /// <summary>
          /// Scan table offsets, read from msScansTableIndices on first access.
          /// </summary>
          public LongList<long> MsScansTableFilePos {
               get {
                    if (msScansTableFilePos == null) {
                         ReadMsScansTableIndices();
                    }
                    return msScansTableFilePos;
               }
               set { msScansTableFilePos = value; }
          }

          public LongList<long> MzRangeTableFilePos {
               get {
                    if (mzRangeTableFilePos == null) {
                         ReadMzRangeTableIndices();
                    }
                    return mzRangeTableFilePos;
               }
               set { mzRangeTableFilePos = value; }
          }

          /// <summary>
          /// The setter only replaces the cache; SetMsmsScansTableFilePos is the method that also
          /// writes the indices file.
          /// </summary>
          public LongList<long> MsmsScansTableFilePos {
               get {
                    if (msmsScansTableFilePos == null) {
                         ReadMsmsScansTableIndices();
                    }
                    return msmsScansTableFilePos;
               }
               set {
                    msmsScansTableFilePos = value;
               }
          }

          public LongList<long> PasefMsmsScansTableFilePos {
               get {
                    if (pasefMsmsScansTableFilePos == null) {
                         ReadPasefMsmsScansTableIndices();
                    }
                    return pasefMsmsScansTableFilePos;
               }
               set {
                    pasefMsmsScansTableFilePos = value;
               }
          }

          public LongList<long> AccumulatedPasefMsmsScansTableFilePos {
               get {
                    if (accumulatedPasefMsmsScansTableFilePos == null) {
                         ReadAccumulatedPasefMsmsScansTableIndices();
                    }
                    return accumulatedPasefMsmsScansTableFilePos;
               }
               set {
                    accumulatedPasefMsmsScansTableFilePos = value;
               }
          }

          public LongList<long> Ms3ScansTableFilePos {
               get {
                    if (ms3ScansTableFilePos == null) {
                         ReadMs3ScansTableIndices();
                    }
                    return ms3ScansTableFilePos;
               }
               set {
                    ms3ScansTableFilePos = value;
               }
          }

          /// <summary>
          /// All-peptides offsets; GetAllPeptideTimsTableRow and its count also read through this
          /// property.
          /// </summary>
          public LongList<long> AllPeptidesTableFilePos {
               get {
                    if (allPeptidesTableFilePos == null) {
                         ReadAllPeptidesTableIndices();
                    }
                    return allPeptidesTableFilePos;
               }
               set { allPeptidesTableFilePos = value; }
          }

          /// <summary>
          /// Modification-specific peptide table offsets, read through ReadFilePos on first access.
          /// </summary>
          public long[] ModifiedPeptideTableFilePos {
               get {
                    if (modifiedPeptideTableFilePos == null) {
                         ReadModifiedPeptideTableFilePos();
                    }
                    return modifiedPeptideTableFilePos;
               }
               set { modifiedPeptideTableFilePos = value; }
          }

          /// <summary>
          /// Evidence table offsets; GetEvidenceTableCount takes their length.
          /// </summary>
          public long[] EvidenceTableFilePos {
               get {
                    if (evidenceTableFilePos == null) {
                         ReadEvidenceTableFilePos();
                    }
                    return evidenceTableFilePos;
               }
               set { evidenceTableFilePos = value; }
          }

          public long[] MsmsTableFilePos {
               get {
                    if (msmsTableFilePos == null) {
                         ReadMsmsTableFilePos();
                    }
                    return msmsTableFilePos;
               }
               set { msmsTableFilePos = value; }
          }

          public long[] FragmentTableFilePos {
               get {
                    if (fragmentTableFilePos == null) {
                         ReadFragmentTableFilePos();
                    }
                    return fragmentTableFilePos;
               }
               set { fragmentTableFilePos = value; }
          }

          public long[] MatchedFeaturesTableFilePos {
               get {
                    if (matchedFeaturesTableFilePos == null) {
                         ReadMatchedFeaturesTableFilePos();
                    }
                    return matchedFeaturesTableFilePos;
               }
               set { matchedFeaturesTableFilePos = value; }
          }

          public long[] LibraryMatchTableFilePos {
               get {
                    if (libraryMatchTableFilePos == null) {
                         ReadLibraryMatchTableFilePos();
                    }
                    return libraryMatchTableFilePos;
               }
               set { libraryMatchTableFilePos = value; }
          }

          /// <summary>
          /// Protein group table offsets; GetProteinGroupTableCount takes their length, so a
          /// missing proteinTableFilePos file leaves this null.
          /// </summary>
          public long[] ProteinTableFilePos {
               get {
                    if (proteinTableFilePos == null) {
                         ReadProteinTableFilePos();
                    }
                    return proteinTableFilePos;
               }
               set { proteinTableFilePos = value; }
          }

          public long[] DiaLibraryTableFilePos {
               get {
                    if (diaLibraryTableFilePos == null) {
                         ReadDiaLibraryTableFilePos();
                    }
                    return diaLibraryTableFilePos;
               }
               set { diaLibraryTableFilePos = value; }
          }

          public long[] CrosslinkMsmsTableFilePos {
               get {
                    if (crosslinkMsmsTableFilePos == null) {
                         ReadCrosslinkMsmsTableFilePos();
                    }
                    return crosslinkMsmsTableFilePos;
               }
               set { crosslinkMsmsTableFilePos = value; }
          }

          public long[] CustomProteinTableFilePos {
               get {
                    if (customProteinTableFilePos == null) {
                         ReadCustomProteinTableFilePos();
                    }
                    return customProteinTableFilePos;
               }
               set { customProteinTableFilePos = value; }
          }

          public long[] ParametersTableFilePos {
               get {
                    if (parametersTableFilePos == null) {
                         ReadParametersTableFilePos();
                    }
                    return parametersTableFilePos;
               }
               set { parametersTableFilePos = value; }
          }

          /// <summary>
          /// The first call sizes both the offset array and the stream array to n; later calls
          /// ignore n and only fill slot i, so the first call must pass the full number of site
          /// tables and i must stay below it.
          /// </summary>
          public void SetSiteTableFilePos(long[] filePos, int i, int n) {
               if (siteTableFilePos == null) {
                    siteTableFilePos = new long[n][];
                    siteTableRowReader = new FileStream[n];
               }
               siteTableFilePos[i] = filePos;
          }

          /// <summary>
          /// Loads all site offsets on first use; i selects the modification's site table.
          /// </summary>
          public long[] GetSiteTableFilePos(int i) {
               if (siteTableFilePos == null) {
                    ReadSiteTableFilePos();
               }
               return siteTableFilePos[i];
          }

          /// <summary>
          /// Writes each persisted part in sequence: protein groups, peptides, unidentified
          /// peptides when present, the peptide index, fileInfo, then the label-free, iBAQ, top-N
          /// and site outputs. Peptides is dereferenced without a check, and WriteFileInfo needs
          /// the settings fields set.
          /// </summary>
          public void Write() {
               WriteProteinGroups();
               Peptides.Write();
               if (UnidentifiedPeptides != null) {
                    UnidentifiedPeptides.Write();
               }
               WritePeptideIndex();
               WriteFileInfo();
               WriteLabelFree();
               WriteIbaq();
               WriteTopN();
               WriteSites();
          }

          /// <summary>
          /// Layout shared by every Write*TableFilePos method and read back by ReadFilePos: an
          /// Int32 row count followed by one Int64 offset per row, so three rows take 4 + 3×8 = 28
          /// bytes. The field itself is written, so it must be non-null.
          /// </summary>
          public void WriteProteinTableFilePos() {
               EnsureFolder();
               var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "proteinTableFilePos"));
               writer.Write(proteinTableFilePos.Length);
               foreach (long pos in proteinTableFilePos) {
                    writer.Write(pos);
               }
               writer.Close();
          }

          /// <summary>
          /// Same count-then-offsets layout as WriteProteinTableFilePos, under the
          /// diaLibraryTableFilePos name.
          /// </summary>
          public void WriteDiaLibraryTableFilePos() {
               EnsureFolder();
               var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "diaLibraryTableFilePos"));
               writer.Write(diaLibraryTableFilePos.Length);
               foreach (long pos in diaLibraryTableFilePos) {
                    writer.Write(pos);
               }
               writer.Close();
          }

          public void WriteCrosslinkMsmsTableFilePos() {
               EnsureFolder();
               var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "crosslinkMsmsTableFilePos"));
               writer.Write(crosslinkMsmsTableFilePos.Length);
               foreach (long pos in crosslinkMsmsTableFilePos) {
                    writer.Write(pos);
               }
               writer.Close();
          }

          public void WriteCustomProteinTableFilePos() {
               EnsureFolder();
               var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "customProteinTableFilePos"));
               writer.Write(customProteinTableFilePos.Length);
               foreach (long pos in customProteinTableFilePos) {
                    writer.Write(pos);
               }
               writer.Close();
          }

          /// <summary>
          /// Writes the field directly rather than the lazy property, so the offsets must have been
          /// assigned before this call.
          /// </summary>
          public void WritePeptideTableFilePos() {
               EnsureFolder();
               var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "peptideTableFilePos"));
               writer.Write(peptideTableFilePos.Length);
               foreach (long pos in peptideTableFilePos) {
                    writer.Write(pos);
               }
               writer.Close();
          }

          public void WriteModifiedPeptideTableFilePos() {
               EnsureFolder();
               var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "modifiedPeptideTableFilePos"));
               writer.Write(modifiedPeptideTableFilePos.Length);
               foreach (long pos in modifiedPeptideTableFilePos) {
                    writer.Write(pos);
               }
               writer.Close();
          }

          public void WriteEvidenceTableFilePos() {
               EnsureFolder();
               var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "evidenceTableFilePos"));
               writer.Write(evidenceTableFilePos.Length);
               foreach (long pos in evidenceTableFilePos) {
                    writer.Write(pos);
               }
               writer.Close();
          }

          /// <summary>
          /// The msmsTableFilePos file written here is what GetMsmsTableRow later seeks by.
          /// </summary>
          public void WriteMsmsTableFilePos() {
               EnsureFolder();
               var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "msmsTableFilePos"));
               writer.Write(msmsTableFilePos.Length);
               foreach (long pos in msmsTableFilePos) {
                    writer.Write(pos);
               }
               writer.Close();
          }

          public void WriteFragmentTableFilePos() {
               EnsureFolder();
               var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "fragmentTableFilePos"));
               writer.Write(fragmentTableFilePos.Length);
               foreach (long pos in fragmentTableFilePos) {
                    writer.Write(pos);
               }
               writer.Close();
          }

          public void WriteMatchedFeaturesTableFilePos() {
               EnsureFolder();
               var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "matchedFeaturesTableFilePos"));
               writer.Write(matchedFeaturesTableFilePos.Length);
               foreach (long pos in matchedFeaturesTableFilePos) {
                    writer.Write(pos);
               }
               writer.Close();
          }

          public void WriteLibraryMatchTableFilePos() {
               EnsureFolder();
               var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "libraryMatchTableFilePos"));
               writer.Write(libraryMatchTableFilePos.Length);
               foreach (long pos in libraryMatchTableFilePos) {
                    writer.Write(pos);
               }
               writer.Close();
          }

          public void WriteParametersTableFilePos() {
               EnsureFolder();
               var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "parametersTableFilePos"));
               writer.Write(parametersTableFilePos.Length);
               foreach (long pos in parametersTableFilePos) {
                    writer.Write(pos);
               }
               writer.Close();
          }

          public void WriteSummaryTableFilePos() {
               EnsureFolder();
               var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "summaryTableFilePos"));
               writer.Write(summaryTableFilePos.Length);
               foreach (long pos in summaryTableFilePos) {
                    writer.Write(pos);
               }
               writer.Close();
          }

          /// <summary>
          /// A null offset table is first replaced by an empty one and written as a single Int32 0.
          /// Otherwise the outer count comes first, then for each site table its Int32 length and
          /// its Int64 offsets; tables of 2 and 1 rows take 4 + (4 + 16) + (4 + 8) = 36 bytes.
          /// </summary>
          public void WriteSiteTableFilePos() {
               EnsureFolder();
               var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "siteTableFilePos"));
               if (siteTableFilePos == null) {
                    siteTableFilePos = new long[0][];
               }
               writer.Write(siteTableFilePos.Length);
               foreach (long[] pos in siteTableFilePos) {
                    writer.Write(pos.Length);
                    foreach (long p in pos) {
                         writer.Write(p);
                    }
               }
               writer.Close();
          }

          /// <summary>
          /// LongList Count is a long, so the count is written as eight bytes to match the
          /// ReadInt64 in ReadMsmsScansTableIndices; the same pairing holds for each *Indices
          /// writer below.
          /// </summary>
          internal void WriteMsmsScansTableIndices() {
               EnsureFolder();
               var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "msmsScansTableIndices"));
               writer.Write(msmsScansTableFilePos.Count);
               foreach (long pos in msmsScansTableFilePos) {
                    writer.Write(pos);
               }
               writer.Close();
          }

          internal void WritePasefMsmsScansTableIndices() {
               EnsureFolder();
               var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "pasefMsmsScansTableIndices"));
               writer.Write(pasefMsmsScansTableFilePos.Count);
               foreach (long pos in pasefMsmsScansTableFilePos) {
                    writer.Write(pos);
               }
               writer.Close();
          }

          internal void WriteAccumulatedPasefMsmsScansTableIndices() {
               EnsureFolder();
               var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "accumulatedPasefMsmsScansTableIndices"));
               writer.Write(accumulatedPasefMsmsScansTableFilePos.Count);
               foreach (long pos in accumulatedPasefMsmsScansTableFilePos) {
                    writer.Write(pos);
               }
               writer.Close();
          }

          internal void WriteMs3ScansTableIndices() {
               EnsureFolder();
               var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "ms3ScansTableIndices"));
               writer.Write(ms3ScansTableFilePos.Count);
               foreach (long pos in ms3ScansTableFilePos) {
                    writer.Write(pos);
               }
               writer.Close();
          }

          internal void WriteMsScansTableIndices() {
               EnsureFolder();
               var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "msScansTableIndices"));
               writer.Write(msScansTableFilePos.Count);
               foreach (long pos in msScansTableFilePos) {
                    writer.Write(pos);
               }
               writer.Close();
          }

          internal void WriteMzRangeTableIndices() {
               EnsureFolder();
               var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "mzRangeTableIndices"));
               writer.Write(mzRangeTableFilePos.Count);
               foreach (long pos in mzRangeTableFilePos) {
                    writer.Write(pos);
               }
               writer.Close();
          }

          internal void WriteAllPeptidesTableIndices() {
               EnsureFolder();
               var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "allPeptidesTableIndices"));
               writer.Write(allPeptidesTableFilePos.Count);
               foreach (long pos in allPeptidesTableFilePos) {
                    writer.Write(pos);
               }
               writer.Close();
          }

          /// <summary>
          /// A missing file returns without setting the field, so the property returns null and
          /// tries again on the next access. Otherwise the Int64 count is read, then that many
          /// Int64 offsets in order.
          /// </summary>
          private void ReadMsmsScansTableIndices() {
               string file = Path.Combine(Folder, "msmsScansTableIndices");
               if (!File.Exists(file)) {
                    return;
               }
               var reader = FileUtils.GetBinaryReader(file);
               long n = reader.ReadInt64();
               msmsScansTableFilePos = new LongList<long>();
               for(long i = 0; i < n; i++) {
                    msmsScansTableFilePos.Add(reader.ReadInt64());
               }
               reader.Close();
          }

          private void ReadPasefMsmsScansTableIndices() {
               string file = Path.Combine(Folder, "pasefMsmsScansTableIndices");
               if (!File.Exists(file)) {
                    return;
               }
               var reader = FileUtils.GetBinaryReader(file);
               long n = reader.ReadInt64();
               pasefMsmsScansTableFilePos = new LongList<long>();
               for(long i = 0; i < n; i++) {
                    pasefMsmsScansTableFilePos.Add(reader.ReadInt64());
               }
               reader.Close();
          }

          private void ReadAccumulatedPasefMsmsScansTableIndices() {
               string file = Path.Combine(Folder, "accumulatedPasefMsmsScansTableIndices");
               if (!File.Exists(file)) {
                    return;
               }
               var reader = FileUtils.GetBinaryReader(file);
               long n = reader.ReadInt64();
               accumulatedPasefMsmsScansTableFilePos = new LongList<long>();
               for(long i = 0; i < n; i++) {
                    accumulatedPasefMsmsScansTableFilePos.Add(reader.ReadInt64());
               }
               reader.Close();
          }

          private void ReadMs3ScansTableIndices() {
               string file = Path.Combine(Folder, "ms3ScansTableIndices");
               if (!File.Exists(file)) {
                    return;
               }
               var reader = FileUtils.GetBinaryReader(file);
               long n = reader.ReadInt64();
               ms3ScansTableFilePos = new LongList<long>();
               for(long i = 0; i < n; i++) {
                    ms3ScansTableFilePos.Add(reader.ReadInt64());
               }
               reader.Close();
          }

          private void ReadMsScansTableIndices() {
               string file = Path.Combine(Folder, "msScansTableIndices");
               if (!File.Exists(file)) {
                    return;
               }
               var reader = FileUtils.GetBinaryReader(file);
               long n = reader.ReadInt64();
               msScansTableFilePos = new LongList<long>();
               for(long i = 0; i < n; i++) {
                    msScansTableFilePos.Add(reader.ReadInt64());
               }
               reader.Close();
          }

          private void ReadMzRangeTableIndices() {
               string file = Path.Combine(Folder, "mzRangeTableIndices");
               if (!File.Exists(file)) {
                    return;
               }
               var reader = FileUtils.GetBinaryReader(file);
               long n = reader.ReadInt64();
               mzRangeTableFilePos = new LongList<long>();
               for(long i = 0; i < n; i++) {
                    mzRangeTableFilePos.Add(reader.ReadInt64());
               }
               reader.Close();
          }

          /// <summary>
          /// Same Int64-count format as the other *Indices readers.
          /// </summary>
          private void ReadAllPeptidesTableIndices() {
               string file = Path.Combine(Folder, "allPeptidesTableIndices");
               if (!File.Exists(file)) {
                    return;
               }
               var reader = FileUtils.GetBinaryReader(file);
               long n = reader.ReadInt64();
               allPeptidesTableFilePos = new LongList<long>();
               for(long i = 0; i < n; i++) {
                    allPeptidesTableFilePos.Add(reader.ReadInt64());
               }
               reader.Close();
          }

          /// <summary>
          /// Removes only the side file; any offsets already cached in msmsScansTableFilePos stay
          /// in memory until replaced.
          /// </summary>
          public void DeleteMsmsScansTableIndices() {
               string file = Path.Combine(Folder, "msmsScansTableIndices");
               if (File.Exists(file)) {
                    File.Delete(file);
               }
          }

          public void DeletePasefMsmsScansTableIndices() {
               string file = Path.Combine(Folder, "pasefMsmsScansTableIndices");
               if (File.Exists(file)) {
                    File.Delete(file);
               }
          }

          public void DeleteAccumulatedPasefMsmsScansTableIndices() {
               string file = Path.Combine(Folder, "accumulatedPasefMsmsScansTableIndices");
               if (File.Exists(file)) {
                    File.Delete(file);
               }
          }

          public void DeleteMs3ScansTableIndices() {
               string file = Path.Combine(Folder, "ms3ScansTableIndices");
               if (File.Exists(file)) {
                    File.Delete(file);
               }
          }

          public void DeleteMzRangeTableIndices() {
               string file = Path.Combine(Folder, "mzRangeTableIndices");
               if (File.Exists(file)) {
                    File.Delete(file);
               }
          }

          public void DeleteMsScansTableIndices() {
               string file = Path.Combine(Folder, "msScansTableIndices");
               if (File.Exists(file)) {
                    File.Delete(file);
               }
          }

          /// <summary>
          /// As with the other delete methods, the cached allPeptidesTableFilePos is left as it is.
          /// </summary>
          public void DeleteAllPeptidesTableIndices() {
               string file = Path.Combine(Folder, "allPeptidesTableIndices");
               if (File.Exists(file)) {
                    File.Delete(file);
               }
          }

          /// <summary>
          /// Shared reader for the Int32-count offset files. It returns null when the file is
          /// absent, and otherwise an array of exactly the stored count. A file shorter than its
          /// count makes ReadInt64 throw EndOfStreamException, which reaches the caller.
          /// </summary>
          private long[] ReadFilePos(string fileName) {
               string file = Path.Combine(Folder, fileName);
               if (!File.Exists(file)) {
                    return null;
               }
               var reader = FileUtils.GetBinaryReader(file);
               int n = reader.ReadInt32();
               var filePos = new long[n];
               for (int i = 0; i < n; i++) {
                    try {
                        filePos[i] = reader.ReadInt64();
                    }
                    catch (Exception ex) {
                        throw ex;
                    }
               }
               reader.Close();
               return filePos;
          }

          /// <summary>
          /// Each of these one-line loaders fills its field from the side file of the same name
          /// through ReadFilePos, so a missing file leaves that field null.
          /// </summary>
          private void ReadProteinTableFilePos() => proteinTableFilePos = ReadFilePos("proteinTableFilePos");

          private void ReadDiaLibraryTableFilePos() => diaLibraryTableFilePos = ReadFilePos("diaLibraryTableFilePos");

          private void ReadCrosslinkMsmsTableFilePos() => crosslinkMsmsTableFilePos = ReadFilePos("crosslinkMsmsTableFilePos");
          private void ReadCustomProteinTableFilePos() => customProteinTableFilePos = ReadFilePos("customProteinTableFilePos");
          private void ReadPeptideTableFilePos() => peptideTableFilePos = ReadFilePos("peptideTableFilePos");
          private void ReadModifiedPeptideTableFilePos() => modifiedPeptideTableFilePos = ReadFilePos("modifiedPeptideTableFilePos");
          private void ReadEvidenceTableFilePos() => evidenceTableFilePos = ReadFilePos("evidenceTableFilePos");
          private void ReadMsmsTableFilePos() => msmsTableFilePos = ReadFilePos("msmsTableFilePos");
          private void ReadFragmentTableFilePos() => fragmentTableFilePos = ReadFilePos("fragmentTableFilePos");
          private void ReadMatchedFeaturesTableFilePos() => matchedFeaturesTableFilePos = ReadFilePos("matchedFeaturesTableFilePos");
          private void ReadLibraryMatchTableFilePos() => libraryMatchTableFilePos = ReadFilePos("libraryMatchTableFilePos");
          private void ReadParametersTableFilePos() => parametersTableFilePos = ReadFilePos("parametersTableFilePos");
          private void ReadSummaryTableFilePos() => summaryTableFilePos = ReadFilePos("summaryTableFilePos");

          /// <summary>
          /// Mirror of WriteSiteTableFilePos: an outer Int32 count, then for each site table an
          /// Int32 length and that many Int64 offsets. It replaces the whole jagged array,
          /// including any slots filled earlier by SetSiteTableFilePos.
          /// </summary>
          private void ReadSiteTableFilePos() {
               string file = Path.Combine(Folder, "siteTableFilePos");
               if (!File.Exists(file)) {
                    return;
               }
               var reader = FileUtils.GetBinaryReader(file);
               int n = reader.ReadInt32();
               siteTableFilePos = new long[n][];
               for (int i = 0; i < n; i++) {
                    int m = reader.ReadInt32();
                    siteTableFilePos[i] = new long[m];
                    for (int j = 0; j < m; j++) {
                         siteTableFilePos[i][j] = reader.ReadInt64();
                    }
               }
               reader.Close();
          }

          /// <summary>
          /// The list constructor reads from the open reader and also receives the file path; the
          /// reader is closed once construction returns.
          /// </summary>
          private void ReadUnidentifiedPeptides() {
               string file = Path.Combine(Folder, "unidentifiedPeptides");
               if (!File.Exists(file)) {
                    return;
               }
               var reader = FileUtils.GetBinaryReader(file);
               UnidentifiedPeptides = new UnidentifiedPeptideList(reader, file);
               reader.Close();
          }

          /// <summary>
          /// Layout: an Int32 count followed by that many LabelFreeQuantResult records, each read
          /// by its own constructor in file order.
          /// </summary>
          public void ReadCustomLabelFree() {
               string file = Path.Combine(Folder, "customLabelFree");
               if (!File.Exists(file)) {
                    return;
               }
               var reader = FileUtils.GetBinaryReader(file);
               int n = reader.ReadInt32();
               customLabelFree = new LabelFreeQuantResult[n];
               for (int i = 0; i < n; i++) {
                    customLabelFree[i] = new LabelFreeQuantResult(reader);
               }
               reader.Close();
          }

          /// <summary>
          /// The file holds a single IbaqResult record.
          /// </summary>
          private void ReadCustomIbaq() {
               string file = Path.Combine(Folder, "customIbaq");
               if (!File.Exists(file)) {
                    return;
               }
               var reader = FileUtils.GetBinaryReader(file);
               customIbaq = new IbaqResult(reader);
               reader.Close();
          }

          /// <summary>
          /// Does nothing while no custom label-free result is set; otherwise writes the count and
          /// then each result in order, matching ReadCustomLabelFree.
          /// </summary>
          public void WriteCustomLabelFree() {
               if (customLabelFree == null) {
                    return;
               }
               EnsureFolder();
               var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "customLabelFree"));
               writer.Write(customLabelFree.Length);
               foreach (LabelFreeQuantResult r in customLabelFree) {
                    r.Write(writer);
               }
               writer.Close();
          }

          /// <summary>
          /// No file is written while no custom iBAQ result is set, so an older customIbaq file
          /// stays on disk.
          /// </summary>
          public void WriteCustomIbaq() {
               if (customIbaq == null) {
                    return;
               }
               EnsureFolder();
               var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "customIbaq"));
               customIbaq.Write(writer);
               writer.Close();
          }

          /// <summary>
          /// Writes the count-then-records layout that ReadCustomProteinGroups reads;
          /// customProteinGroups must be non-null.
          /// </summary>
          private void WriteCustomProteinGroups() {
               EnsureFolder();
               var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "customProteinGroups"));
               writer.Write(customProteinGroups.Length);
               foreach (ProteinGroup r in customProteinGroups) {
                    r.Write(writer);
               }
               writer.Close();
          }

          /// <summary>
          /// Two-level lookup from raw file index and scan number to an MS/MS hit index. Null is
          /// returned when the lookup table is absent, the raw file has no entry, or the scan has
          /// no hit; GetMsmsHitAt is called only when all three levels match.
          /// </summary>
          public MsmsHit GetMsmsHit(int rawFileIndex, int scanNumber) {
               if (modpepToPep == null) {
                    ReadPeptideIndex();
               }
               if (msmsHitLookup == null) {
                    return null;
               }
               if (!msmsHitLookup.ContainsKey(rawFileIndex)) {
                    return null;
               }
               Dictionary<int, int> dict = msmsHitLookup[rawFileIndex];
               int iScanNumber = scanNumber;
               if (!dict.ContainsKey(iScanNumber)) {
                    return null;
               }
               return GetMsmsHitAt(dict[iScanNumber]);
          }

          /// <summary>
          /// Same three-level null handling as GetMsmsHit, but against msmsSecpepHitLookup.
          /// </summary>
          public MsmsHit GetSecondMsmsHit(int rawFileIndex, int scanNumber) {
               if (modpepToPep == null) {
                    ReadPeptideIndex();
               }
               if (msmsSecpepHitLookup == null) {
                    return null;
               }
               if (!msmsSecpepHitLookup.ContainsKey(rawFileIndex)) {
                    return null;
               }
               Dictionary<int, int> dict = msmsSecpepHitLookup[rawFileIndex];
               int iScanNumber = scanNumber;
               if (!dict.ContainsKey(iScanNumber)) {
                    return null;
               }
               return GetMsmsHitAt(dict[iScanNumber]);
          }

          /// <summary>
          /// Resolves the raw file name to its index through the parameters object, then defers to
          /// the index overload.
          /// </summary>
          public MsmsHit GetMsmsHit(DorleRaParams mqpar, string rawFileName, int scanNumber) {
               int rawFileIndex = mqpar.GetRawFileIndex(rawFileName);
               return GetMsmsHit(rawFileIndex, scanNumber);
          }

          public MsmsHit GetSecondMsmsHit(DorleRaParams mqpar, string rawFileName, int scanNumber) {
               int rawFileIndex = mqpar.GetRawFileIndex(rawFileName);
               return GetSecondMsmsHit(rawFileIndex, scanNumber);
          }

          /// <summary>
          /// Walks from hit to evidence to modified peptide to peptide: the hit is fetched again by
          /// its Id, its EvidenceId gives the evidence, ModifiedPeptideId gives the
          /// modification-specific peptide, and PeptideId gives the entry in Peptides.
          /// </summary>
          public IdentifiedPeptide GetPeptide(MsmsHit msmsHit) {
               if (Peptides == null) {
                    ReadPeptides();
               }
               return Peptides.Get(GetModifiedPeptideAt(GetEvidenceAt(GetMsmsHitAt(msmsHit.Id).EvidenceId).ModifiedPeptideId).PeptideId);
          }

          /// <summary>
          /// A null argument leaves any existing list in place rather than clearing it.
          /// </summary>
          public void SetData(UnidentifiedPeptideList unidentifiedPeptides) {
               if (unidentifiedPeptides != null) {
                    UnidentifiedPeptides = unidentifiedPeptides;
               }
          }

         /// <summary>
         /// Subfolder holding the .ser table files that the row readers open.
         /// </summary>
         public string SerFolder {
              get { return Path.Combine(Folder, "ser"); }
         }

          /// <summary>
          /// mqpar.xml is looked up in the parent of Folder, so /run/combined gives /run/mqpar.xml.
          /// </summary>
          public string GetMqParamsFile() {
               return Path.Combine(Path.GetDirectoryName(Folder), "mqpar.xml");
          }

         /// <summary>
         /// Opens allPeptides.ser once and reuses it. Each call seeks to the stored offset for row
         /// i and deserializes exactly one object[], so the offset list must come from the same
         /// write of that file.
         /// </summary>
         public object[] GetAllPeptideTableRow(long i) {
              if (allPeptideTableRowReader == null) {
                   allPeptideTableRowReader = new FileStream(Path.Combine(SerFolder, "allPeptides.ser"), FileMode.Open,
                        FileAccess.Read);
              }
              allPeptideTableRowReader.Seek(AllPeptidesTableFilePos[i], SeekOrigin.Begin);
              return (object[])formatter.Deserialize(allPeptideTableRowReader);
         }

          /// <summary>
          /// Same seek-and-deserialize pattern on matchedFeatures.ser, with offsets from
          /// MatchedFeaturesTableFilePos.
          /// </summary>
          public object[] GetMatchedFeaturesTableRow(long i) {
               if (matchedFeaturesTableRowReader == null) {
                    matchedFeaturesTableRowReader = new FileStream(Path.Combine(SerFolder, "matchedFeatures.ser"), FileMode.Open, FileAccess.Read);
               }
               matchedFeaturesTableRowReader.Seek(MatchedFeaturesTableFilePos[i], SeekOrigin.Begin);
               return (object[])formatter.Deserialize(matchedFeaturesTableRowReader);
          }

          /// <summary>
          /// Row i of proteinGroups.ser; ProteinTableFilePos is loaded on first use if still null.
          /// </summary>
          public object[] GetProteinGroupTableRow(long i) {
               if (proteinTableRowReader == null) {
                    proteinTableRowReader = new FileStream(Path.Combine(SerFolder, "proteinGroups.ser"), FileMode.Open,
                         FileAccess.Read);
               }
               proteinTableRowReader.Seek(ProteinTableFilePos[i], SeekOrigin.Begin);
               return (object[])formatter.Deserialize(proteinTableRowReader);
          }

          public object[] GetPeptideTableRow(long i) {
               if (peptideTableRowReader == null) {
                    peptideTableRowReader = new FileStream(Path.Combine(SerFolder, "peptides.ser"), FileMode.Open,
                         FileAccess.Read);
               }
               peptideTableRowReader.Seek(PeptideTableFilePos[i], SeekOrigin.Begin);
               return (object[])formatter.Deserialize(peptideTableRowReader);
          }

          /// <summary>
          /// Modification-specific peptide rows come from modificationSpecificPeptides.ser, not
          /// from a file named after the field.
          /// </summary>
          public object[] GetModifiedPeptideTableRow(long i) {
               if (modifiedPeptideTableRowReader == null) {
                    modifiedPeptideTableRowReader = new FileStream(Path.Combine(SerFolder,
                         "modificationSpecificPeptides.ser"), FileMode.Open, FileAccess.Read);
               }
               modifiedPeptideTableRowReader.Seek(ModifiedPeptideTableFilePos[i], SeekOrigin.Begin);
               return (object[])formatter.Deserialize(modifiedPeptideTableRowReader);
          }

          public object[] GetEvidenceTableRow(long i) {
               if (evidenceTableRowReader == null) {
                    evidenceTableRowReader = new FileStream(Path.Combine(SerFolder, "evidence.ser"), FileMode.Open,
                         FileAccess.Read);
               }
               evidenceTableRowReader.Seek(EvidenceTableFilePos[i], SeekOrigin.Begin);
               return (object[])formatter.Deserialize(evidenceTableRowReader);
          }

          /// <summary>
          /// Row i of msms.ser; unlike the scan tables, a deserialization failure here propagates
          /// to the caller.
          /// </summary>
          public object[] GetMsmsTableRow(long i) {
               if (msmsTableRowReader == null) {
                    msmsTableRowReader = new FileStream(Path.Combine(SerFolder, "msms.ser"), FileMode.Open,
                         FileAccess.Read);
               }
               msmsTableRowReader.Seek(MsmsTableFilePos[i], SeekOrigin.Begin);
               
               return (object[])formatter.Deserialize(msmsTableRowReader);
          }

          /// <summary>
          /// Crosslink MS/MS rows use their own file and offsets, separate from the plain msms
          /// table.
          /// </summary>
          public object[] GetCrosslinkMsmsTableRow(long i) {
               if (crosslinkMsmsTableRowReader == null) {
                    crosslinkMsmsTableRowReader = new FileStream(Path.Combine(SerFolder, "crosslinkMsms.ser"), FileMode.Open,
                         FileAccess.Read);
               }
               crosslinkMsmsTableRowReader.Seek(CrosslinkMsmsTableFilePos[i], SeekOrigin.Begin);

               return (object[])formatter.Deserialize(crosslinkMsmsTableRowReader);
          }

          /// <summary>
          /// Fragment rows come from fragment.ser; this stream is not among those that
          /// ClearRowReaders closes.
          /// </summary>
          public object[] GetFragmentTableRow(long i) {
               if (fragmentTableRowReader == null) {
                    fragmentTableRowReader = new FileStream(Path.Combine(SerFolder, "fragment.ser"), FileMode.Open,
                         FileAccess.Read);
               }
               fragmentTableRowReader.Seek(FragmentTableFilePos[i], SeekOrigin.Begin);
               return (object[])formatter.Deserialize(fragmentTableRowReader);
          }

          /// <summary>
          /// On the first site row request the offsets are loaded and the stream array is sized to
          /// the number of site tables. Each modification then gets its own stream on a file named
          /// from mod, passed through ReplaceCharactersForFilename with Sites.ser appended; imod
          /// must be the index whose offsets belong to that file.
          /// </summary>
          public object[] GetSiteTableRow(long row, string mod, int imod) {
               if (siteTableRowReader == null) {
                    ReadSiteTableFilePos();
                    siteTableRowReader = new FileStream[siteTableFilePos.Length];
               }
               if (siteTableRowReader[imod] == null) {
                    siteTableRowReader[imod] = new FileStream(Path.Combine(SerFolder,
                         StringUtils.ReplaceCharactersForFilename(mod) + "Sites.ser"), FileMode.Open,
                         FileAccess.Read);
               }
               // GetSiteTableFilePos(imod) returns the offsets loaded above, and row indexes into
               // that table.
               siteTableRowReader[imod].Seek(GetSiteTableFilePos(imod)[row], SeekOrigin.Begin);
               return (object[])formatter.Deserialize(siteTableRowReader[imod]);
          }

          /// <summary>
          /// The row count equals the number of stored offsets.
          /// </summary>
          public int GetSummaryTableCount() {
               return SummaryTableFilePos.Length;
          }

          public int GetProteinGroupTableCount() {
               return ProteinTableFilePos.Length;
          }

          public object[] GetSummaryTableRow(long row) {
               if (summaryTableRowReader == null) {
                    summaryTableRowReader = new FileStream(Path.Combine(SerFolder, "summary.ser"), FileMode.Open,
                         FileAccess.Read);
               }
               summaryTableRowReader.Seek(SummaryTableFilePos[row], SeekOrigin.Begin);
               return (object[])formatter.Deserialize(summaryTableRowReader);
          }

          /// <summary>
          /// Returns a long to match the LongList count.
          /// </summary>
          public long GetMsScansTableCount() {
               return MsScansTableFilePos.Count;
          }

          public long GetAllPeptideTableCount() {
               return AllPeptidesTableFilePos.Count;
          }

          public long GetMzRangeTableCount() {
               return MzRangeTableFilePos.Count;
          }

          /// <summary>
          /// Loads the offsets through the field check rather than the property, with the same
          /// effect.
          /// </summary>
          public long GetMsmsScansTableCount() {
               if (msmsScansTableFilePos == null) {
                    ReadMsmsScansTableIndices();
               }
               return msmsScansTableFilePos.Count;
          }

          public long GetPasefMsmsScansTableCount() {
               if (pasefMsmsScansTableFilePos == null) {
                    ReadPasefMsmsScansTableIndices();
               }
               return pasefMsmsScansTableFilePos.Count;
          }

          public long GetAccumulatedPasefMsmsScansTableCount() {
               if (accumulatedPasefMsmsScansTableFilePos == null) {
                    ReadAccumulatedPasefMsmsScansTableIndices();
               }
               return accumulatedPasefMsmsScansTableFilePos.Count;
          }

          public long GetMs3ScansTableCount() {
               if (ms3ScansTableFilePos == null) {
                    ReadMs3ScansTableIndices();
               }
               return ms3ScansTableFilePos.Count;
          }

          /// <summary>
          /// Row of msScans.ser; offsets are loaded from msScansTableIndices on first use.
          /// </summary>
          public object[] GetMsScansTableRow(long row) {
               if (msScansTableRowReader == null) {
                    msScansTableRowReader = new FileStream(Path.Combine(SerFolder, "msScans.ser"), FileMode.Open,
                         FileAccess.Read);
               }
               msScansTableRowReader.Seek(MsScansTableFilePos[row], SeekOrigin.Begin);
               return (object[])formatter.Deserialize(msScansTableRowReader);
          }

          public object[] GetMzRangeTableRow(long row) {
               if (mzRangeTableRowReader == null) {
                    mzRangeTableRowReader = new FileStream(Path.Combine(SerFolder, "mzRange.ser"), FileMode.Open,
                         FileAccess.Read);
               }
               mzRangeTableRowReader.Seek(MzRangeTableFilePos[row], SeekOrigin.Begin);
               return (object[])formatter.Deserialize(mzRangeTableRowReader);
          }

          public int GetParametersTableCount() {
               return ParametersTableFilePos.Length;
          }

          /// <summary>
          /// Row of parameters.ser, located by ParametersTableFilePos.
          /// </summary>
          public object[] GetParametersTableRow(long row) {
               if (parametersTableRowReader == null) {
                    parametersTableRowReader = new FileStream(Path.Combine(SerFolder, "parameters.ser"), FileMode.Open,
                         FileAccess.Read);
               }
               parametersTableRowReader.Seek(ParametersTableFilePos[row], SeekOrigin.Begin);
               return (object[])formatter.Deserialize(parametersTableRowReader);
          }

          /// <summary>
          /// Any exception while deserializing this row is swallowed and an empty object[] is
          /// returned, so callers must handle a zero-length row. The seek is outside the try and
          /// can still throw.
          /// </summary>
          public object[] GetMsmsScansTableRow(long row) {
               if (msmsScansTableRowReader == null) {
                    msmsScansTableRowReader = new FileStream(Path.Combine(SerFolder, "msmsScans.ser"), FileMode.Open,
                         FileAccess.Read);
               }
               msmsScansTableRowReader.Seek(MsmsScansTableFilePos[row], SeekOrigin.Begin);

               try {
                    return (object[])formatter.Deserialize(msmsScansTableRowReader);
               } catch (Exception) {
                    return new object[0];
               }
          }

          /// <summary>
          /// Same empty-row fallback on failure as GetMsmsScansTableRow.
          /// </summary>
          public object[] GetPasefMsmsScansTableRow(long row) {
               if (pasefMsmsScansTableRowReader == null) {
                    pasefMsmsScansTableRowReader = new FileStream(Path.Combine(SerFolder, "pasefMsmsScans.ser"), FileMode.Open,
                         FileAccess.Read);
               }
               pasefMsmsScansTableRowReader.Seek(PasefMsmsScansTableFilePos[row], SeekOrigin.Begin);

               try {
                    return (object[])formatter.Deserialize(pasefMsmsScansTableRowReader);
               } catch (Exception) {
                    return new object[0];
               }
          }

          /// <summary>
          /// Same empty-row fallback on failure as GetMsmsScansTableRow.
          /// </summary>
          public object[] GetAccumulatedPasefMsmsScansTableRow(long row) {
               if (accumulatedPasefMsmsScansTableRowReader == null) {
                    accumulatedPasefMsmsScansTableRowReader = new FileStream(Path.Combine(SerFolder, "accumulatedPasefMsmsScans.ser"), FileMode.Open,
                         FileAccess.Read);
               }
               accumulatedPasefMsmsScansTableRowReader.Seek(AccumulatedPasefMsmsScansTableFilePos[row], SeekOrigin.Begin);

               try {
                    return (object[])formatter.Deserialize(accumulatedPasefMsmsScansTableRowReader);
               } catch (Exception) {
                    return new object[0];
               }
          }

          /// <summary>
          /// Same empty-row fallback on failure as GetMsmsScansTableRow.
          /// </summary>
          public object[] GetMs3ScansTableRow(long row) {
               if (ms3ScansTableRowReader == null) {
                    ms3ScansTableRowReader = new FileStream(Path.Combine(SerFolder, "ms3Scans.ser"), FileMode.Open,
                         FileAccess.Read);
               }
               ms3ScansTableRowReader.Seek(Ms3ScansTableFilePos[row], SeekOrigin.Begin);

               try {
                    return (object[])formatter.Deserialize(ms3ScansTableRowReader);
               } catch (Exception) {
                    return new object[0];
               }
          }
          
          /// <summary>
          /// Writes the given offsets to msmsScansTableIndices and then drops the cache, so the
          /// next access rereads them from the file instead of holding the caller's list.
          /// </summary>
          public void SetMsmsScansTableFilePos(LongList<long> longs) {
               msmsScansTableFilePos = longs;
               WriteMsmsScansTableIndices();
               msmsScansTableFilePos = null;
          }

          /// <summary>
          /// Same write-then-clear pattern for the PASEF MS/MS scan offsets.
          /// </summary>
          public void SetPasefMsmsScansTableFilePos(LongList<long> longs) {
               pasefMsmsScansTableFilePos = longs;
               WritePasefMsmsScansTableIndices();
               pasefMsmsScansTableFilePos = null;
          }

          /// <summary>
          /// Same write-then-clear pattern for the accumulated PASEF offsets.
          /// </summary>
          public void SetAccumulatedPasefMsmsScansTableFilePos(LongList<long> longs) {
               accumulatedPasefMsmsScansTableFilePos = longs;
               WriteAccumulatedPasefMsmsScansTableIndices();
               accumulatedPasefMsmsScansTableFilePos = null;
          }

          public void SetMs3ScansTableFilePos(LongList<long> longs) {
               ms3ScansTableFilePos = longs;
               WriteMs3ScansTableIndices();
               ms3ScansTableFilePos = null;
          }

          public void SetMzRangeTableFilePos(LongList<long> longs) {
               mzRangeTableFilePos = longs;
               WriteMzRangeTableIndices();
               mzRangeTableFilePos = null;
          }

          public void SetMsScansTableFilePos(LongList<long> longs) {
               msScansTableFilePos = longs;
               WriteMsScansTableIndices();
               msScansTableFilePos = null;
          }

          /// <summary>
          /// Same write-then-clear pattern; afterwards AllPeptidesTableFilePos reloads from
          /// allPeptidesTableIndices.
          /// </summary>
          public void SetAllPeptidesTableFilePos(LongList<long> longs) {
               allPeptidesTableFilePos = longs;
               WriteAllPeptidesTableIndices();
               allPeptidesTableFilePos = null;
          }

         /// <summary>
         /// Any failure to read mqpar.xml, including a missing file, yields null.
         /// </summary>
         public DorleRaParams GetMqParams() {
              try {
                   return DorleRaParams.Read(GetMqParamsFile());
              } catch (Exception) {
                   return null;
              }
         }

         /// <summary>
         /// Builds the id-to-group map on first use, then collects the group index of each known
         /// id; unknown ids are skipped and repeated groups collapse. With ids A and B in group 0
         /// and C in group 2, input A, B, C, X yields 0 and 2, in the set's enumeration order
         /// rather than input order.
         /// </summary>
         public int[] GetProteinGroupIds(IEnumerable<string> proteinIds) {
              if (protId2Pg == null) {
                   CreateProtId2Pg();
              }
              var set = new HashSet<int>();
              foreach (string proteinId in proteinIds.Where(proteinId => protId2Pg.ContainsKey(proteinId))) {
                   set.Add(protId2Pg[proteinId]);
              }
              int[] pgIndices = set.ToArray();
              return pgIndices;
         }

         /// <summary>
         /// Every protein id of group i maps to i; Dictionary.Add throws ArgumentException if one
         /// id belongs to two groups.
         /// </summary>
         private void CreateProtId2Pg() {
              protId2Pg = new Dictionary<string, int>();
              for (int i = 0; i < ProteinGroupCount; i++) {
                  ProteinGroup pg = this.GetProteinGroupAt(i);
                  foreach (var protId in pg.ProteinIds) {
                    protId2Pg.Add(protId, i);
                    }
              }
         }

          /// <summary>
          /// Closes each stream checked below and nulls its field, so the next row request for that
          /// table reopens the file. Site streams are closed one by one, then the array itself is
          /// dropped and rebuilt on the next GetSiteTableRow.
          /// </summary>
          public void ClearRowReaders() {
               if (allPeptideTableRowReader != null) {
                    allPeptideTableRowReader.Close();
                    allPeptideTableRowReader = null;
               }
               if (matchedFeaturesTableRowReader != null) {
                    matchedFeaturesTableRowReader.Close();
                    matchedFeaturesTableRowReader = null;
               }
               if (simPeptideTableRowReader != null) {
                    simPeptideTableRowReader.Close();
                    simPeptideTableRowReader = null;
               }
               if (proteinTableRowReader != null) {
                    proteinTableRowReader.Close();
                    proteinTableRowReader = null;
               }
               if (peptideTableRowReader != null) {
                    peptideTableRowReader.Close();
                    peptideTableRowReader = null;
               }
               if (modifiedPeptideTableRowReader != null) {
                    modifiedPeptideTableRowReader.Close();
                    modifiedPeptideTableRowReader = null;
               }
               if (evidenceTableRowReader != null) {
                    evidenceTableRowReader.Close();
                    evidenceTableRowReader = null;
               }
               if (msmsTableRowReader != null) {
                    msmsTableRowReader.Close();
                    msmsTableRowReader = null;
               }
               if (crosslinkMsmsTableRowReader != null) {
                    crosslinkMsmsTableRowReader.Close();
                    crosslinkMsmsTableRowReader = null;
               }
               if (parametersTableRowReader != null) {
                    parametersTableRowReader.Close();
                    parametersTableRowReader = null;
               }
               if (summaryTableRowReader != null) {
                    summaryTableRowReader.Close();
                    summaryTableRowReader = null;
               }
               if (msScansTableRowReader != null) {
                    msScansTableRowReader.Close();
                    msScansTableRowReader = null;
               }
               if (simScansTableRowReader != null) {
                    simScansTableRowReader.Close();
                    simScansTableRowReader = null;
               }
               if (msmsScansTableRowReader != null) {
                    msmsScansTableRowReader.Close();
                    msmsScansTableRowReader = null;
               }
               if (pasefMsmsScansTableRowReader != null) {
                    pasefMsmsScansTableRowReader.Close();
                    pasefMsmsScansTableRowReader = null;
               }
               if (accumulatedPasefMsmsScansTableRowReader != null) {
                    accumulatedPasefMsmsScansTableRowReader.Close();
                    accumulatedPasefMsmsScansTableRowReader = null;
               }
               if (ms3ScansTableRowReader != null) {
                    ms3ScansTableRowReader.Close();
                    ms3ScansTableRowReader = null;
               }
               if (mzRangeTableRowReader != null) {
                    mzRangeTableRowReader.Close();
                    mzRangeTableRowReader = null;
               }
               if (libraryMatchTableRowReader != null) {
                    libraryMatchTableRowReader.Close();
                    libraryMatchTableRowReader = null;
               }
               if (siteTableRowReader != null) {
                    for (int i = 0; i < siteTableRowReader.Length; i++) {
                         if (siteTableRowReader[i] != null) {
                              siteTableRowReader[i].Close();
                              siteTableRowReader[i] = null;
                         }
                    }
                    siteTableRowReader = null;
               }
          }

          /// <summary>
          /// Seek-and-deserialize on libraryMatch.ser; ClearRowReaders closes this stream.
          /// </summary>
          public object[] GetLibraryMatchTableRow(long row) {
               if (libraryMatchTableRowReader == null) {
                    libraryMatchTableRowReader = new FileStream(Path.Combine(SerFolder, "libraryMatch.ser"), FileMode.Open,
                         FileAccess.Read);
               }
               libraryMatchTableRowReader.Seek(LibraryMatchTableFilePos[row], SeekOrigin.Begin);
               return (object[])formatter.Deserialize(libraryMatchTableRowReader);
          }

          /// <summary>
          /// Resolves the evidence through its modified peptide using the caller's peptide map. Any
          /// exception, such as an index out of range, makes it return null instead of throwing.
          /// </summary>
          public AbstractEvidence GetEvidenceAt(int index, IDictionary<int, IdentifiedPeptide> peptideMap) {
               if (modpepToPep == null) {
                    ReadPeptideIndex();
               }
               try {
                    return GetModifiedPeptideAt(evidenceToModpep[index], peptideMap).Evidence[evidenceToModpepIevidence[index]];
               } catch (Exception) {
                    return null;
               }
          }

          /// <summary>
          /// Unlike the map overload, this one lets exceptions through. evidenceToModpep gives the
          /// modified peptide and evidenceToModpepIevidence gives the position in its Evidence
          /// list.
          /// </summary>
          public AbstractEvidence GetEvidenceAt(int index, out ModificationSpecificPeptide modPep, out IdentifiedPeptide peptide) {
               if (modpepToPep == null) {
                    ReadPeptideIndex();
               }
               modPep = GetModifiedPeptideAt(evidenceToModpep[index], out peptide);
               return modPep.Evidence[evidenceToModpepIevidence[index]];
          }

          /// <summary>
          /// Loads custom groups on first use; if their file is absent the array stays null and
          /// indexing it fails.
          /// </summary>
          public ProteinGroup GetCustomProteinGroupAt(int index) {
               if (customProteinGroups == null) {
                    ReadCustomProteinGroups();
               }
               return customProteinGroups[index];
          }

          /// <summary>
          /// Peptides is read on first use, and index is the peptide's position in that list.
          /// </summary>
          public string GetPeptideSequenceAt(int index) {
               if (Peptides == null) {
                    ReadPeptides();
               }
               return Peptides.Get(index).Sequence;
          }

          public bool PeptideIsUniqueProtein(int index) {
               if (Peptides == null) {
                    ReadPeptides();
               }
               return Peptides.Get(index).UniqueProtein;
          }

          public bool PeptideIsUniqueGroup(int index) {
               if (Peptides == null) {
                    ReadPeptides();
               }
               return Peptides.Get(index).UniqueGroup;
          }

          /// <summary>
          /// Returns false at the first type that is neither ushort.MaxValue nor in
          /// restrictQuantificationMods. ushort.MaxValue entries are skipped, so an array holding
          /// only them, or an empty array, gives true.
          /// </summary>
          public bool AreQuantifiableModifications(ushort[] types) {
               foreach (ushort modificationType in types) {
                    if (modificationType != ushort.MaxValue && !restrictQuantificationMods.Contains(modificationType)) {
                         return false;
                    }
               }
               return true;
          }

          /// <summary>
          /// Keeps only variable modifications found in Tables.Modifications that act on at least
          /// one amino acid (AaCount above 0) and are internal; names missing from the table are
          /// dropped. It returns an empty array when fileInfo supplied no variable modifications.
          /// </summary>
          public string[] GetInternalModifications() {
               var mods = new List<string>();
               string[] varmods = AllVarMods;
               if (varmods == null) {
                    return new string[0];
               }
               foreach (string modif in varmods) {
                    if (!Tables.Modifications.ContainsKey(modif)) {
                         continue;
                    }
                    Modification mod = Tables.Modifications[modif];
                    if (mod.AaCount <= 0 || !mod.IsInternal) {
                         continue;
                    }
                    mods.Add(modif);
               }
               return mods.ToArray();
          }

          public string[] AllVarMods {
               get {
                    if (allVarMods == null) {
                         ReadFileInfo();
                    }
                    return allVarMods;
               }
               set { allVarMods = value; }
          }

          /// <summary>
          /// Reads fileInfo in a fixed order: the quantification set (Int32 count, UInt16 codes),
          /// amino acids (Int32 count, chars), enzymes (Int32 count, string arrays), then variable
          /// modifications, multiplicities, max missed cleavages, three flags and TotalMaxCharge. A
          /// missing folder or file returns without touching any field.
          /// </summary>
          public void ReadFileInfo() {
               if (!Directory.Exists(Folder)) {
                    return;
               }
               string file = Path.Combine(Folder, "fileInfo");
               if (!File.Exists(file)) {
                    return;
               }
               var reader = FileUtils.GetBinaryReader(file);
               int n = reader.ReadInt32();
               // Replaced rather than merged, so values set through the properties before this
               // call are overwritten.
               restrictQuantificationMods = new HashSet<ushort>();
               for (int i = 0; i < n; i++) {
                    restrictQuantificationMods.Add(reader.ReadUInt16());
               }
               n = reader.ReadInt32();
               allAas = new char[n];
               for (int i = 0; i < n; i++) {
                    allAas[i] = reader.ReadChar();
               }
               n = reader.ReadInt32();
               allEnzymes = new EquatableArray<string>[n];
               for (int i = 0; i < n; i++) {
                    allEnzymes[i] = new EquatableArray<string>(reader.ReadStringArray());
               }
               // Whole-array reader extensions, paired with the array Write extensions used in
               // WriteFileInfo.
               allVarMods = reader.ReadStringArray();
               allMultiplicities = reader.ReadByteArray();
               maxMissedCleavages = reader.ReadInt32();
               this.HasMsms = reader.ReadBoolean();
               this.HasTims = reader.ReadBoolean();
               this.HasQuantificationOnly = reader.ReadBoolean();
               this.TotalMaxCharge = reader.ReadInt32();
               reader.Close();
          }

          /// <summary>
          /// Writes the same sequence that ReadFileInfo expects. A null quantification set is
          /// written as an empty one, but allAas, allEnzymes, allVarMods and allMultiplicities are
          /// dereferenced, so they must be set first.
          /// </summary>
          public void WriteFileInfo() {
               if (!Directory.Exists(Folder)) {
                    Directory.CreateDirectory(Folder);
               }
               var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "fileInfo"));
               if (restrictQuantificationMods == null) {
                    restrictQuantificationMods = new HashSet<ushort>();
               }
               writer.Write(restrictQuantificationMods.Count);
               // The set's enumeration order decides the order on disk; ReadFileInfo loads the
               // codes back into a set, so that order has no effect.
               foreach (ushort restrictQuantificationMod in restrictQuantificationMods.ToArray()) {
                    writer.Write(restrictQuantificationMod);
               }
               writer.Write(allAas.Length);
               foreach (char aa in allAas) {
                    writer.Write(aa);
               }
               writer.Write(allEnzymes.Length);
               foreach (EquatableArray<string> ea in allEnzymes) {
                    ea.Array.Write(writer);
               }
               allVarMods.Write(writer);
               allMultiplicities.Write(writer);
               writer.Write(maxMissedCleavages);
               writer.Write(this.HasMsms);
               writer.Write(this.HasTims);
               writer.Write(this.HasQuantificationOnly);
               writer.Write(this.TotalMaxCharge);
               writer.Close();
          }

          /// <summary>
          /// Count-then-records layout; a missing folder or file leaves customProteinGroups null.
          /// </summary>
          protected void ReadCustomProteinGroups() {
               if (!Directory.Exists(Folder)) {
                    return;
               }
               string file = Path.Combine(Folder, "customProteinGroups");
               if (!File.Exists(file)) {
                    return;
               }
               var reader = FileUtils.GetBinaryReader(file);
               int n = reader.ReadInt32();
               customProteinGroups = new ProteinGroup[n];

               for (int i = 0; i < n; i++) {
                    customProteinGroups[i] = new ProteinGroup(reader);
               }
               reader.Close();
          }

          /// <summary>
          /// Each table count below is the number of offsets in that table's position file, loaded
          /// through its lazy property.
          /// </summary>
          public int GetEvidenceTableCount() {
               return EvidenceTableFilePos.Length;
          }

          public int GetLibraryMatchTableCount() {
               return LibraryMatchTableFilePos.Length;
          }

          public int GetMatchedFeaturesTableCount() {
               return MatchedFeaturesTableFilePos.Length;
          }

          public int GetModifiedPeptideTableCount() {
               return ModifiedPeptideTableFilePos.Length;
          }

          public int GetPeptideTableCount() {
               return PeptideTableFilePos.Length;
          }

          public int GetMsmsTableCount() {
               return MsmsTableFilePos.Length;
          }

          public int GetCrosslinkMsmsTableCount() {
               return CrosslinkMsmsTableFilePos.Length;
          }

          public int GetFragmentTableCount() {
               return FragmentTableFilePos.Length;
          }

          /// <summary>
          /// Reads the same all-peptides file and offsets as GetAllPeptideTableRow.
          /// </summary>
          public object[] GetAllPeptideTimsTableRow(long row) {
               return GetAllPeptideTableRow(row);
          }

          public long GetAllPeptideTimsTableCount() {
               return GetAllPeptideTableCount();
          }

          /// <summary>
          /// Isotopic cluster offsets and stream, each created on first access by the
          /// expression-bodied properties below.
          /// </summary>
          [NonSerialized] private long[] _isotopicClusterFilePos;
          [NonSerialized] private FileStream _isotopicClusterTableRowReader;
          /// <summary>
          /// Offsets use the Int32-count format read by ReadFilePos, under a file name taken from
          /// MsLib.Util.Suffix.
          /// </summary>
          public long GetIsotopicClusterTableCount()=>IsotopicClusterFilePos.Length;

          /// <summary>
          /// The ?? assigns the read result on first access; because ReadFilePos returns null for a
          /// missing file, the read is tried again on each access until the file exists.
          /// </summary>
          public long[] IsotopicClusterFilePos => _isotopicClusterFilePos ?? (_isotopicClusterFilePos = ReadFilePos(MsLib.Util.Suffix.isotopicClustersPos));
          /// <summary>
          /// Opens the isotopic cluster .ser file under SerFolder on first access and keeps it
          /// open.
          /// </summary>
          public FileStream IsotopicClusterTableRowReader => _isotopicClusterTableRowReader ?? (_isotopicClusterTableRowReader = new FileStream(Path.Combine(SerFolder, MsLib.Util.Suffix.isotopicClustersSer), FileMode.Open,
               FileAccess.Read));

          /// <summary>
          /// Seeks the cached stream to the row's offset and deserializes one object[], like the
          /// other row readers.
          /// </summary>
          public object[] GetIsotopicClusterTableRow(long row) {

               IsotopicClusterTableRowReader.Seek(IsotopicClusterFilePos[row], SeekOrigin.Begin);
               return (object[])formatter.Deserialize(IsotopicClusterTableRowReader);

          }

     }

}
