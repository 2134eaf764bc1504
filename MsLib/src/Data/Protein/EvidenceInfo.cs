/*
 * Builds a combined data set from several evidence files. Each file is parsed into a
 * ProjectEvidenceInfo, its raw files receive consecutive global indices, and experiment names,
 * fraction values and modification indices are merged across files. The inherited CombinedDataBase
 * storage holds protein groups, peptides and indices. Write stores these together with the set of
 * modifications that still allow quantification. Most members of IProteinQuantData and
 * ICombinedDataProvider return fixed values.
 */
namespace MsLib.Data.Protein
{
    using BaseLibS.Mol;
    using BaseLibS.Util;
    using BaseLibS.Data;

    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using MsLib.Search;
    using MsLib.Data.Peptide;
    using System;
    using BaseLibS.Param;

    public class EvidenceInfo : CombinedDataBase, IProteinQuantData, ICombinedDataProvider
    {
        /// <summary>
        /// Names looked up in Tables.Modifications to seed restrictQuantificationMods;
        /// AreQuantifiableModifications rejects any other modification index.
        /// </summary>
        private static readonly string[] modsForQuant = { "Oxidation (M)", "Acetyl (Protein N-term)" };
        public ProjectEvidenceInfo[] projectEvidence;
        public bool hasExperimentDuplicates;
        public string[] truncatedFilePaths;
        public ushort[] allVarMods;
        public ushort[] allInternalMods;
        public string[] allGlobalExperimentValues;
        public short[] allFractionValues;
        public bool hasFractions;
        public Dictionary<string, int> globalExpName2EvidenceFileIndex;
        public Dictionary<int, int> globalFileIndex2EvidenceFileIndex;
        public Dictionary<int, int> globalFileIndex2LocalFileIndex;
        public Dictionary<int, string> globalFileIndex2GlobalExpName;
        /// <summary>
        /// Joins a shortened evidence file path and an experiment name when names clash across
        /// files; for example, experiment E from a file whose shortened path is P becomes "P_:_E".
        /// </summary>
        public const string separator = "_:_";
        private HashSet<ushort> restrictQuantificationMods;

        public EvidenceInfo(string[] evidenceFilePaths, string folder, Action<string> message, ProteinQuantParams pqp) : base(folder)
        {
            restrictQuantificationMods = PrepareQuantMods();
            projectEvidence = new ProjectEvidenceInfo[evidenceFilePaths.Length];
            // n is the running count of raw files seen so far and is also passed to each
            // ProjectEvidenceInfo. For example, if the first file lists 3 raw files and the second
            // lists 2, global indices 0 to 2 map to file 0 with local indices 0 to 2, and global
            // indices 3 and 4 map to file 1 with local indices 0 and 1.
            var n = 0;
            hasFractions = false;
            globalFileIndex2EvidenceFileIndex = new Dictionary<int, int>();
            globalFileIndex2LocalFileIndex = new Dictionary<int, int>();
            for (var i = 0; i < evidenceFilePaths.Length; i++)
            {
                message.Invoke("Parsing file " + evidenceFilePaths[i]);
                projectEvidence[i] = new ProjectEvidenceInfo(evidenceFilePaths[i], i, n, pqp);
                for (var j = 0; j < projectEvidence[i].allRawFileNames.Length; j++)
                {
                    var globalIndex = n + j;
                    globalFileIndex2EvidenceFileIndex.Add(globalIndex, i);
                    globalFileIndex2LocalFileIndex.Add(globalIndex, j);
                }
                n += projectEvidence[i].allRawFileNames.Length;
                hasFractions |= projectEvidence[i].hasFractions;
                message.Invoke(projectEvidence[i].GetParseMessage());
            }

            hasExperimentDuplicates = CheckHasExperimentDuplicates(projectEvidence);
            globalExpName2EvidenceFileIndex = new Dictionary<string, int>();
            var expList = new List<string>();
            // When any name repeats, every name in every file gets its file's shortened path as a
            // prefix, not only the repeated names. dict translates a file's own names into the
            // prefixed ones so its experiments array can be mapped.
            if (hasExperimentDuplicates)
            {
                truncatedFilePaths = StringUtils.RemoveCommonSubstrings(evidenceFilePaths, true);
                for (var i = 0; i < projectEvidence.Length; i++)
                {
                    var pei = projectEvidence[i];
                    var dict = new Dictionary<string, string>();
                    foreach (var name in pei.allExperimentValues)
                    {
                        var truncatedExpName = truncatedFilePaths[i] + separator + name;
                        globalExpName2EvidenceFileIndex.Add(truncatedExpName, i);
                        expList.Add(truncatedExpName);
                        dict.Add(name, truncatedExpName);
                    }

                    // globalExperiments is indexed like experiments, and its entries are filled in
                    // order just below.
                    if (pei.globalExperiments == null)
                    {
                        pei.globalExperiments = new string[pei.experiments.Length];
                    }

                    for (var j = 0; j < pei.experiments.Length; j++)
                    {
                        pei.globalExperiments[j] = dict[pei.experiments[j]];
                    }
                }
            }
            else
            {
                // Without duplicates the names are used as they stand, so Add on
                // globalExpName2EvidenceFileIndex cannot meet a repeated key.
                for (var i = 0; i < projectEvidence.Length; i++)
                {
                    var pei = projectEvidence[i];
                    foreach (var name in pei.allExperimentValues)
                    {
                        globalExpName2EvidenceFileIndex.Add(name, i);
                        expList.Add(name);
                    }

                    if (pei.globalExperiments == null)
                    {
                        pei.globalExperiments = new string[pei.experiments.Length];
                    }

                    for (var j = 0; j < pei.experiments.Length; j++)
                    {
                        pei.globalExperiments[j] = pei.experiments[j];
                    }
                }
            }
            allGlobalExperimentValues = expList.ToArray();

            // Only files that report fractions contribute. The merged values are sorted ascending,
            // and the array is empty when no file has fractions.
            var fs = new HashSet<short>();
            foreach (var pei in projectEvidence)
            {
                if (pei.hasFractions)
                {
                    foreach (var f in pei.allFractionValues)
                    {
                        fs.Add(f);
                    }
                }
            }
            allFractionValues = fs.ToArray();
            Array.Sort(allFractionValues);

            // Union of modification indices over all files; HashSet enumeration gives the arrays
            // no defined order.
            var pms = new HashSet<ushort>();
            var ims = new HashSet<ushort>();
            foreach (var pei in projectEvidence)
            {
                foreach (var pm in pei.allVarMods)
                {
                    pms.Add(pm);
                }
                foreach (var im in pei.allInternalMods)
                {
                    ims.Add(im);
                }
            }
            allVarMods = pms.ToArray();
            allInternalMods = ims.ToArray();

            globalFileIndex2GlobalExpName = new Dictionary<int, string>();
            // When two files give the same global raw file index, the experiment name from the
            // first file is kept.
            foreach (var pei in projectEvidence)
            {
                for (var j = 0; j < pei.globalRawFileIndices.Length; j++)
                {
                    if (!globalFileIndex2GlobalExpName.ContainsKey(pei.globalRawFileIndices[j]))
                    {
                        globalFileIndex2GlobalExpName.Add(pei.globalRawFileIndices[j], pei.globalExperiments[j]);
                    }
                }
            }
        }
        private HashSet<ushort> PrepareQuantMods()
        {
            var set = new HashSet<ushort>();
            foreach (var mod in modsForQuant)
            {
                set.Add(Tables.Modifications[mod].Index);
            }
            return set;
        }
        /// <summary>
        /// Counts all names, including repeats inside one file, against the distinct set. For
        /// example, {A, B} and {B, C} give 4 against 3, so duplicates are reported.
        /// </summary>
        private static bool CheckHasExperimentDuplicates(ProjectEvidenceInfo[] peis)
        {
            var set = new HashSet<string>();
            var total = 0;
            foreach (var pei in peis)
            {
                total += pei.allExperimentValues.Length;
                foreach (var diff in pei.allExperimentValues)
                {
                    set.Add(diff);
                }
            }
            return total != set.Count;
        }

        /// <summary>
        /// Entries equal to ushort.MaxValue are skipped. The result is true for an empty array, or
        /// when every other entry is in restrictQuantificationMods; for example, [MaxValue, index
        /// of Oxidation (M)] counts as quantifiable.
        /// </summary>
        public bool AreQuantifiableModifications(ushort[] types)
        {
            foreach (var t in types)
            {
                if (t != ushort.MaxValue)
                {
                    if (!restrictQuantificationMods.Contains(t))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        public bool HasGeneNames => true;
        public bool HasProteinNames => true;

        public byte MaxMultiplicity => 1;

        public int TotalMaxCharge { get; }

        public EquatableArray<string>[] AllEnzymes => new EquatableArray<string>[] { new EquatableArray<string>(new string[] { "Trypsin/P" }) };

        public char[] AllAas { get; }

        public string[] AllVarMods { get; }

        public bool HasTims => false;
        public bool HasMsms => true;

        /// <summary>
        /// Maps each merged internal modification index to its name through
        /// Tables.ModificationList, keeping the order of allInternalMods.
        /// </summary>
        public string[] GetInternalModifications()
        {
            var allFisrtInternal = new string[allInternalMods.Length];
            for (var i = 0; i < allFisrtInternal.Length; i++)
            {
                allFisrtInternal[i] = Tables.ModificationList[allInternalMods[i]].Name;
            }
            return allFisrtInternal;
        }

        public bool IsCustomQuantification => false;
        public string TmpLfqPrefix => Folder + Path.DirectorySeparatorChar + "tmpLfq";
        public string LfqNormPrefix => Folder + Path.DirectorySeparatorChar + "lfqNorm_";

        /// <summary>
        /// Write order is protein groups, peptides, peptide index, quant modification set, then
        /// label-free, ibaq and sites. ProteinGroups, Peptides, the index data and Sites must be
        /// set first, while unset label-free and ibaq results are skipped. The topN result is not
        /// written here.
        /// </summary>
        public void Write()
        {
            WriteProteinGroups();
            Peptides.Write();
            WritePeptideIndex();
            WriteFileInfo();
            WriteLabelFree();
            WriteIbaq();
            WriteSites();
        }

        public void SetData(UnidentifiedPeptideList proteinGroups)
        {
        }

        public bool HasMultipleIntensities => false;

        /// <summary>
        /// Reads back what WriteFileInfo wrote; a missing file leaves the modifications as they are.
        /// </summary>
        public void ReadFileInfo()
        {
            string file = Path.Combine(Folder, "fileInfo");
            if (!File.Exists(file))
            {
                return;
            }
            var reader = FileUtils.GetBinaryReader(file);
            int n = reader.ReadInt32();
            // The stored set replaces the one built from modsForQuant in the constructor.
            restrictQuantificationMods = new HashSet<ushort>();
            for (int i = 0; i < n; i++)
            {
                restrictQuantificationMods.Add(reader.ReadUInt16());
            }
            reader.Close();
        }

        /// <summary>
        /// Writes a count followed by the values, the layout ReadFileInfo reads; a null set is
        /// written as an empty one with count 0.
        /// </summary>
        public void WriteFileInfo()
        {
            if (!Directory.Exists(Folder))
            {
                Directory.CreateDirectory(Folder);
            }

            var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "fileInfo"));
            if (restrictQuantificationMods == null)
            {
                restrictQuantificationMods = new HashSet<ushort>();
            }
            writer.Write(restrictQuantificationMods.Count);
            foreach (var t in restrictQuantificationMods)
            {
                writer.Write(t);
            }
            writer.Close();
        }
    }
}
