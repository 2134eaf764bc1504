/*
 * Runs protein quantification from existing evidence files and writes a proteinGroups table. The
 * entry point validates the input, parses FASTA files into a protein set with reverted decoys,
 * parses the evidence into an EvidenceInfo, removes a leftover labelFree file, runs the enabled
 * quantification steps and then writes txt/proteinGroups.txt. The same EvidenceInfo and protein
 * set are passed through every step, so parsing comes first, quantification second and table
 * writing last.
 */
using System;
using System.IO;
using BaseLibS.Data;
using BaseLibS.Num;
using BaseLibS.Table;
using DorleRaLibS.Domains.Peptides.Table;
using MsLib.Data.Protein;
using BaseLibS.Mol;
using BaseLibS.Ms.Data.Protein;
using BaseLibS.Ms.Decoy;
using BaseLibS.Ms.Search;
using MsLib.Data.Peptide;
using MsLib.Util;

namespace DorleRaLibS.Domains.Peptides.ProteinTasks
{
    public static class QuantUtils
    {
        /// <summary>
        /// Progress and errors are reported only through the message callback. If the evidence
        /// files contain duplicates or no output folder is given, it reports this and returns
        /// before creating any folder or file.
        /// </summary>
        public static void QuantifyFromEvidenceFiles(ProteinQuantParams pqp, Action<string> message)
        {
            var hasDuplicates = ProtAssembly.CheckDuplicates(pqp.evidenceFiles);
            if (hasDuplicates)
            {
                message("There are duplicates among the evidence files.");
                return;
            }
            if (string.IsNullOrEmpty(pqp.outputFolder))
            {
                message("Please specify an output folder.");
                return;
            }
            if (!Directory.Exists(pqp.outputFolder))
            {
                Directory.CreateDirectory(pqp.outputFolder);
            }
            var plc = new PeptideListController(Path.Combine(pqp.outputFolder, "search"));
            message("Parsing fasta files");
            var proteinSet = plc.GetProteinSet(pqp.fastaFiles, new FastaFileInfo[0],
                new DecoyStrategyRevert("KR"), true, false);
            var info = ProtAssembly.Parse(pqp.evidenceFiles, pqp.outputFolder, proteinSet, message, pqp);
            DeleteFiles(info);
            Quantify(info, pqp, proteinSet, message);
            var txtFolder = Path.Combine(pqp.outputFolder, "txt");
            if (!Directory.Exists(txtFolder))
            {
                Directory.CreateDirectory(txtFolder);
            }
            message("Writing output tables.");
            WriteTables(info, txtFolder, proteinSet, pqp);
            message("Done.");
        }

        /// <summary>
        /// Deletes the labelFree file directly under the evidence folder when it exists; a missing
        /// file is not treated as an error.
        /// </summary>
        private static void DeleteFiles(EvidenceInfo evidenceInfo)
        {
            var f = Path.Combine(evidenceInfo.Folder, "labelFree");
            if (File.Exists(f))
            {
                File.Delete(f);
            }
        }

        private static void WriteTables(EvidenceInfo info, string txtFolder, ProteinSet proteinSet, ProteinQuantParams pqp)
        {
            // Columns are declared first and filled afterwards. The options passed to both calls
            // mirror each other, including the pqp flags for matches, iBAQ, Top3 and avalon.
            var proteinGroup = new DataTableWriterSerializer(txtFolder + Path.DirectorySeparatorChar + @"proteinGroups.txt", null, false);
            ProteinGroupTable.CreateColumns(proteinGroup, info, info.HasProteinNames, info.HasGeneNames, info.GetInternalModifications(), true,
                info.allGlobalExperimentValues, VariationMode.none, false, info.hasFractions,
                info.allFractionValues, pqp.includeMatches, s => 1, true,
                exp => info.projectEvidence[info.globalExpName2EvidenceFileIndex[exp]].multiplicity,
                false, pqp.ibaq, pqp.top3, pqp.avalon, false, "", new string[0], false);
            // Maps an experiment name to the global raw file indices behind it. For a name ending
            // in NoExperiment whose evidence file has no experiment-to-raw-file map, it returns
            // 0..n-1 for n experiments. Otherwise any prefix up to and including "_:_" is dropped,
            // so "e1_:_A" becomes "A". That name is then binary-searched in allExperimentValues,
            // so the array must be sorted and must contain the name.
            Func<string, System.Collections.Generic.HashSet<int>> rawFileIndices = exp =>
            {
                int evidenceFileIndex = info.globalExpName2EvidenceFileIndex[exp];
                ProjectEvidenceInfo evInfo = info.projectEvidence[evidenceFileIndex];
                if (exp.EndsWith(@"NoExperiment") && evInfo.expInd2GlobalRawFileIndices == null)
                {
                    return new System.Collections.Generic.HashSet<int>(ArrayUtils.ConsecutiveInts(evInfo.experiments
                        .Length));
                }
                var expEx = exp.Contains(@"_:_") ? exp.Substring(exp.IndexOf(@"_:_", StringComparison.InvariantCulture) + @"_:_".Length) : exp;
                return evInfo.expInd2GlobalRawFileIndices[Array.BinarySearch(evInfo.allExperimentValues, expEx)];
            };
            // Raw files that have no entry in their evidence file's fraction map get
            // short.MaxValue as their fraction.
            ProteinGroupTable.Fill(proteinGroup, info, proteinSet, info.HasProteinNames, info.HasGeneNames, info.AllEnzymes, info.GetInternalModifications(),
                true, info.allGlobalExperimentValues, VariationMode.none, false, info.hasFractions, pqp.includeMatches,
                s => 1, true,
                exp =>
                {
                    // A multiplicity of 0 or less is passed on as -1. For example, 3 stays 3 and 0
                    // becomes -1.
                    int evidenceFileCount = info.projectEvidence[info.globalExpName2EvidenceFileIndex[exp]].multiplicity;
                    return evidenceFileCount > 0 ? evidenceFileCount : -1;
                },
                false, pqp.ibaq, pqp.top3, pqp.avalon, false, "", new string[0], false,
                new EquatableArray<string>(new[] {"Trypsin/P"}), false, 7, rawFileIndices, rawFileIndices,
                QuantMode.Razor, false, true,
                1, 0.005, false, null, exp => new EquatableArray<string>(new[] {"Trypsin/P"}),
                j => info.projectEvidence[info.globalFileIndex2EvidenceFileIndex[j]].globalRawFileIndex2Fraction.ContainsKey(j) ? info.projectEvidence[info.globalFileIndex2EvidenceFileIndex[j]].globalRawFileIndex2Fraction[j] : short.MaxValue,
                exp => new ReporterQuantParams(), false, pqp.peptideFilter);
            proteinGroup.Close();
        }

        /// <summary>
        /// Runs each enabled method in a fixed order: MaxLFQ when lfqMode is not None, then iBAQ,
        /// Top3 and avalon, each gated by its pqp flag. Every step is bracketed by a start message
        /// and a finish message.
        /// </summary>
        private static void Quantify(EvidenceInfo info, ProteinQuantParams pqp, ProteinSet proteinSet, Action<string> message)
        {
            if (pqp.lfqMode != LfqMode.None)
            {
                message("Starting MaxLFQ.");
                MaxLfq.QuantifyLfq(info, pqp, message);
                message("MaxLFQ finished.");
            }

            if (pqp.ibaq)
            {
                message("Starting iBAQ.");
                // iBAQ is the only step here that also receives the protein set.
                AbsoluteQuant.QuantifyIbaq(info, pqp, proteinSet);
                message("iBAQ finished.");
            }

            if (pqp.top3)
            {
                message("Starting Top3.");
                QuantifyTop3(info, pqp);
                message("Top3 finished.");
            }

            if (pqp.avalon)
            {
                message("Starting avalon.");
                QuantifyAvalon(info, pqp);
                message("avalon finished.");
            }
        }

        private static void QuantifyTop3(EvidenceInfo info, ProteinQuantParams pqp)
        {
        }

        private static void QuantifyAvalon(EvidenceInfo info, ProteinQuantParams pqp)
        {
        }
    }
}
