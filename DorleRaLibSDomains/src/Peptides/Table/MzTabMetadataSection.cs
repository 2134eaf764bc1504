/*
 * Writes the metadata section of an mzTab file as rows of MTD/Key/Value, with bare-key rows marked
 * COM. `Fill` emits the fixed header rows, then the fixed and variable modifications, then the
 * score definitions (chosen by whether the run is DIA), then format, location and ID-format rows
 * for each raw file. The file-name-to-`ms_run` mapping is kept in a shared static dictionary: it
 * is reset and rebuilt during `Fill` and reused by later lookups. `CreateColumns` must run before
 * any rows are added, since every row writes those column names.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BaseLibS.Mol;
using BaseLibS.Table;
using DorleRaLibS.Domains.Peptides.Basic;
using MsLib.Util;

namespace DorleRaLibS.Domains.Peptides.Table
{
    /// <summary>
    /// Declares one row but returns no row data; the content is written through the serializer by
    /// the static methods instead.
    /// </summary>
    internal class MzTabMetadataSection : VirtualDataTable
    {
        /// <summary>
        /// This static cache maps a file name without its extension to an "ms_run[n]" label. It
        /// is rebuilt whenever a metadata section is filled, and later lookups reuse that mapping
        /// until the next fill.
        /// </summary>
        internal static Dictionary<string, string> FileName_MsRun;

        public MzTabMetadataSection() : base("MzTab Metadata", "", 1)
        {
        }

        public override object[] GetRowData(long row)
        {
            return null;
        }

        public static void CreateColumns(DataTableWriterSerializer table)
        {
            table.AddColumn("MTD", 60, ColumnType.Expression);
            table.AddColumn("Key", 60, ColumnType.Expression);
            table.AddColumn("Value", 60, ColumnType.Expression);
        }

        /// <summary>
        /// Modification indices run on across all groups and across every site, so one fixed
        /// modification with two sites yields `fixed_mod[1]` and `fixed_mod[2]`. The same
        /// modification in two groups is emitted again under new indices, and each modification is
        /// preceded by a COM row.
        /// </summary>
        public static void GetAllModifications(GroupParams[] groups, DataTableWriterSerializer table, bool isFixedMod)
        {
            int indexMods = 1;
            string Mods = "fixed_mod";
            for (int group = 0; group < groups.Length; group++)
            {
                GroupParams param = groups[group];
                string[] modifications = param.fixedModifications;
                // For variable modifications, both the key prefix and the source list switch.
                if (!isFixedMod)
                {
                    Mods = "variable_mod";
                    modifications = param.variableModifications;
                }
                foreach (string modificationName in modifications)
                {
                    Modification mod = Tables.Modifications[modificationName];
                    AddRow("[, CHEMMOD:" + mod.DeltaMass.ToString(CultureInfo.InvariantCulture) + ", " + modificationName + ",]", table);

                    ModificationSite[] modSites = mod.Sites;
                    ModificationPosition modPos = mod.Position;
                    foreach (ModificationSite s in modSites)
                    {
                        AddRow(Mods + "[" + indexMods.ToString() + "]", "[, , CHEMMOD:" + mod.DeltaMass.ToString(CultureInfo.InvariantCulture) + ",]", table);

                        string modSite = s.Site;
                        // A site of "-" marks a terminal modification, so the site value is taken
                        // from the position instead.
                        if (s.Site == "-")
                        {
                            string modPositionSite = PrepareModSite(modPos);
                            AddRow(Mods + "[" + indexMods.ToString() + "]-site", modPositionSite, table);
                        }
                        else
                        {
                            AddRow(Mods + "[" + indexMods.ToString() + "]-site", modSite, table);
                        }
                        string modPosition = PrepareModPosition(modPos);
                        AddRow(Mods + "[" + indexMods.ToString() + "]-position", modPosition, table);
                        indexMods += 1;
                    }
                }
            }
            // If no site rows were written, a single placeholder row at index 1 records that none
            // were searched.
            if (indexMods == 1 & isFixedMod)
            {
                AddRow("fixed_mod[1]", "[MS, MS:1002453, No fixed modifications searched, ]", table);
            }
            else if (indexMods == 1 && !isFixedMod)
            {
                AddRow("variable_mod[1]", "[MS, MS:1002454, No variable modifications searched, ]", table);
            }
        }
        /// <summary>
        /// Works from the enum name's suffix, so any position name ending in Cterm or Nterm maps to
        /// a terminus. Every other position returns null, which becomes an empty site value.
        /// </summary>
        private static string PrepareModSite(ModificationPosition modificationPosition)
        {
            // in case anywhere term or missing
            if (modificationPosition.ToString().EndsWith("Cterm"))
                return "C-term";
            else if (modificationPosition.ToString().EndsWith("Nterm"))
                return "N-term";
            else
                return null;
        }
        /// <summary>
        /// Each position not listed here, including plain anywhere, falls through to "Anywhere".
        /// </summary>
        private static string PrepareModPosition(ModificationPosition modificationPosition)
        {
            switch (modificationPosition)
            {
                case ModificationPosition.AnyCterm:
                    return "C-term";

                case ModificationPosition.AnyNterm:
                    return "N-term";

                case ModificationPosition.ProteinCterm:
                    return "Protein C-term";

                case ModificationPosition.ProteinNterm:
                    return "Protein N-term";

                case ModificationPosition.NotCterm:
                    return "Not C-term";

                case ModificationPosition.NotNterm:
                    return "Not N-term";

                default:
                    return "Anywhere";
            }
        }
        /// <summary>
        /// Row order here is the output order: header rows, fixed modifications, variable
        /// modifications, score definitions, then per-run rows.
        /// </summary>
        public static void Fill(DataTableWriterSerializer table, DorleRaParams mqpar, string combinedFolder)
        {
            AddRow("mzTab-version", "1.0.0", table);
            AddRow("mzTab-mode", "Complete", table);
            AddRow("mzTab-type", "Identification", table);
            AddRow("title", "null", table);
            AddRow("description", "null", table);
            AddRow("software[1]", "[MS, MS:1001583, DorleRa," + mqpar.DorleRaVersion + "]", table);
            GetAllModifications(mqpar.groups, table, true);
            GetAllModifications(mqpar.groups, table, false);
            // DIA and non-DIA runs define different score terms, each with one protein score, one
            // peptide score and two PSM scores.
            if (mqpar.HasDia)
            {
                AddRow("protein_search_engine_score[" + 1.ToString() + "]", "[MS, MS:1003097, DorleRa protein group-level score, ]", table);
                AddRow("peptide_search_engine_score[" + 1.ToString() + "]", "[MS, MS:1003099, DorleRa-DIA peptide PEP, ]", table);
                AddRow("psm_search_engine_score[" + 1.ToString() + "]", "[MS, MS:1003100, DorleRa-DIA score, ]", table);
                AddRow("psm_search_engine_score[" + 2.ToString() + "]", "[MS, MS:1003101, DorleRa-DIA PEP, ]", table);
            }
            else
            {
                AddRow("protein_search_engine_score[" + 1.ToString() + "]", "[MS, MS:1002375, protein group-level combined FDRscore, ]", table);
                AddRow("peptide_search_engine_score[" + 1.ToString() + "]", "[MS, MS:1001250, local FDR, ]", table);
                AddRow("psm_search_engine_score[" + 1.ToString() + "]", "[MS, MS:1002338, Andromeda:score, ]", table);
                AddRow("psm_search_engine_score[" + 2.ToString() + "]", "[MS, MS:1002995, Andromeda PEP, ]", table);
            }
            RunRawFileBased(table, mqpar);
        }

        private static void RunRawFileBased(DataTableWriterSerializer table, DorleRaParams mqpar)
        {
            // Clearing the cache forces the mapping to be rebuilt from the current parameters
            // instead of reusing one from an earlier fill.
            FileName_MsRun = null;
            FileName_MsRun = GetMsRun_fileNum(mqpar);
            for (int i = 0; i < mqpar.FilePaths.Length; i++)
            {
                string path = mqpar.FilePaths[i];
                string name = Path.GetFileNameWithoutExtension(path);
                // Files whose name has no label are skipped; labels follow the order of
                // `FilePaths`.
                bool success = GetMsRun_fileNum(mqpar).TryGetValue(name, out var msRun);
                if (success)
                {
                    AddRow(msRun + "-format", GetMsRunFormat(path.ToLower()), table);
                    AddRow(msRun + "-location", ("file://" + path).Replace("\\", "/"), table);
                    AddRow(msRun + "-id_format", GetMsRunIdFormat(path.ToLower()), table);
                }
            }
        }

        /// <summary>
        /// Lazily builds labels numbered from 1 in `FilePaths` order, for example two files give
        /// `ms_run[1]` and `ms_run[2]`. An empty dictionary also triggers a rebuild, and two paths
        /// with the same name without extension make `Add` throw.
        /// </summary>
        public static Dictionary<string, string> GetMsRun_fileNum(DorleRaParams mqpar)
        {
            if (FileName_MsRun == null || FileName_MsRun.Count == 0)
            {
                int runNumber = 1;
                FileName_MsRun = new Dictionary<string, string>(mqpar.FilePaths.Length);
                for (int i = 0; i < mqpar.FilePaths.Length; i++)
                {
                    string runName = Path.GetFileNameWithoutExtension(mqpar.FilePaths[i]);
                    string msRunName = "ms_run[" + runNumber.ToString() + "]";
                    FileName_MsRun.Add(runName, msRunName);
                    runNumber += 1;
                }
            }
            return FileName_MsRun;
        }

        /// <summary>
        /// Callers pass a lower-cased path, so extension matching is effectively case-insensitive;
        /// an unrecognised extension gets a term with empty fields.
        /// </summary>
        public static string GetMsRunFormat(string name)
        {
            if (name.EndsWith(".raw"))
                return "[MS, MS:1000563, Thermo RAW format, ]";
            else if (name.EndsWith(".wiff"))
                return "[MS, MS:1000562, ABI WIFF format, ]";
            else if (name.EndsWith(".d"))
                return "[MS, , Bruker D file, ]";
            else
                return "[MS, , ,]";
        }

        public static string GetMsRunIdFormat(string name)
        {
            if (name.EndsWith(".raw"))
                return "[MS, MS:1000768, Thermo nativeID format, ]";
            else if (name.EndsWith(".wiff"))
                return "[MS, MS:1000770, WIFF nativeID format, ]";
            else if (name.EndsWith(".d"))
                return "[MS, , Bruker D file, ]";
            else
                return "[MS, , ,]";
        }

        /// <summary>
        /// A row with only a key is marked COM and leaves Value unset.
        /// </summary>
        private static void AddRow(string key, DataTableWriterSerializer table)
        {
            DataRow2 r = table.NewRow();
            r["MTD"] = "COM";
            r["Key"] = key;
            table.AddRow(r);
        }

        private static void AddRow(string key, string value, DataTableWriterSerializer table)
        {
            DataRow2 r = table.NewRow();
            r["MTD"] = "MTD";
            r["Key"] = key;
            r["Value"] = value;
            table.AddRow(r);
        }
    }
}
