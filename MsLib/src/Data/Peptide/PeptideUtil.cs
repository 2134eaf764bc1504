/*
 * Collects static helpers for building, merging and identifying the peptide databases of a search.
 * Identity strings are built by joining per-FASTA codes (file MD5 or path hash) with decoy,
 * parsing, enzyme, length and modification settings, with no separators. MergeFilesPeptide joins
 * two key-sorted binary peptide files into one, combining entries with equal keys. GetNextPeptide
 * feeds that merge in buffered batches. ApplyVariableModifications runs a fixed sequence: write
 * two parameter text files, count the unmodified peptides, split that count into index ranges, run
 * ModifyPeptides over them, delete the parameter files, then reduce the temporary files into a
 * ModifiedPeptideSet.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BaseLibS.Data;
using BaseLibS.Ms.Search;
using BaseLibS.Util;
using MsLib.Data.ModPep;
using MsLib.Search;
using BaseLibS.Ms.Decoy;
using BaseLibS.Mol;
using MsLib.Data.Protein;
using MsLib.Work;
using BaseLibS.Num;

#endregion

namespace MsLib.Data.Peptide
{
    public static class PeptideUtil
    {
        /// <summary>
        /// Minimum peptide length put into the identity strings when the enzyme mode is Specific;
        /// otherwise the caller's no-enzyme minimum is used.
        /// </summary>
        public const int minPepLen = 6;
        /// <summary>
        /// Maximum length used for Specific enzyme mode, equal to 65535, the largest ushort.
        /// </summary>
        public const int maxPepLen = ushort.MaxValue; //2^16-1

        /// <summary>
        /// Codes are appended with no separator, so an empty array yields an empty string.
        /// </summary>
        public static string EncodeFilenames(FastaFileInfo[] fileInfo, bool disableMd5)
        {
            StringBuilder fastaPaths = new StringBuilder();
            foreach (FastaFileInfo f in fileInfo)
            {
                fastaPaths.Append(EncodeFilename(f, disableMd5));
            }
            return fastaPaths.ToString();
        }

        public static string EncodeFilename(FastaFileInfo fileInfo, bool disableMd5)
        {
            // By default the code is the MD5 of the file contents, so an edited FASTA gives a new
            // code. With disableMd5 only the path string is hashed, so the code stays the same
            // when the file contents change.
            string fastaCode;
            if (!disableMd5)
                fastaCode = BaseLibS.Util.FileUtils.GetMd5HashFromFile(fileInfo.fastaFilePath);
            else
                fastaCode = BaseLibS.Util.HashCode.GetDeterministicHashCode(fileInfo.fastaFilePath).ToString() ?? "";
            return fastaCode;
        }

        /// <summary>
        /// Merges two files whose entries must already be in ascending Key order, writing the
        /// result in the same order. Example: keys 1,3 in A and 2,3 in B give 1, 2, then one
        /// combined 3. The output first goes to "tempi"+index in folderName. After that, both
        /// inputs are deleted and the output takes name1's place.
        /// </summary>
        public static void MergeFilesPeptide(string name1, string name2, string folderName, int index)
        {
            // Cursors start at -1 so the first GetNextPeptide call moves to 0, finds the empty
            // buffer exhausted and loads the first batch.
            int a = -1;
            int b = -1;
            List<DatabasePeptidePair> listA = new List<DatabasePeptidePair>();
            List<DatabasePeptidePair> listB = new List<DatabasePeptidePair>();

            BinaryReader readerA = FileUtils.GetBinaryReader(name1);
            BinaryReader readerB = FileUtils.GetBinaryReader(name2);
            string folderOut = folderName + Path.DirectorySeparatorChar + "tempi" + index;
            BinaryWriter writer = FileUtils.GetBinaryWriter(folderOut);
            // Each side keeps at most 2,000,000 entries in memory at a time; the buffer is
            // refilled from the reader when used up.
            DatabasePeptidePair peptideA = GetNextPeptide(readerA, listA, ref a, 2000000);
            DatabasePeptidePair peptideB = GetNextPeptide(readerB, listB, ref b, 2000000);
            try
            {
                while (true)
                {
                    // The loop ends only when both sides are exhausted; until then a null side
                    // just means the other side is copied through.
                    if (peptideA == null && peptideB == null)
                    {
                        break;
                    }
                    if (peptideA == null)
                    {
                        peptideB.Write(writer);
                        peptideB = GetNextPeptide(readerB, listB, ref b, 2000000);
                    }
                    else if (peptideB == null)
                    {
                        peptideA.Write(writer);
                        peptideA = GetNextPeptide(readerA, listA, ref a, 2000000);
                    }
                    else if (peptideA.Key.Equals(peptideB.Key))
                    {
                        DatabasePeptidePair combined = Combine(new[] { peptideA, peptideB });
                        combined.SortProteinIndices();
                        combined.Write(writer);
                        peptideA = GetNextPeptide(readerA, listA, ref a, 2000000);
                        peptideB = GetNextPeptide(readerB, listB, ref b, 2000000);
                    }
                    else if (peptideA.Key.CompareTo(peptideB.Key) < 0)
                    {
                        peptideA.Write(writer);
                        peptideA = GetNextPeptide(readerA, listA, ref a, 2000000);
                    }
                    else
                    {
                        peptideB.Write(writer);
                        peptideB = GetNextPeptide(readerB, listB, ref b, 2000000);
                    }
                }
            }
            catch (OutOfMemoryException)
            {
                // A peptide whose protein list grows too large during Combine surfaces here as an
                // out-of-memory error and is reported with a length hint.
                throw new Exception(
                    "Too many positions for a peptide in the proteome. Consider increasing the minimum peptide length.");
            }

            // Streams are closed before the deletes, because the open readers would otherwise hold
            // the input files.
            writer.Close();
            readerA.Close();
            readerB.Close();
            // Deletion is retried every 200 ms, with errors ignored, for as long as the file still
            // exists. The loop does not return until the delete succeeds.
            while (File.Exists(name1))
            {
                try { File.Delete(name1); }
                catch (Exception) { }
                Thread.Sleep(200);
            }
            while (File.Exists(name2))
            {
                try { File.Delete(name2); }
                catch (Exception) { }
                Thread.Sleep(200);
            }
            // name1 must be gone first because File.Move throws if the destination already exists.
            File.Move(folderOut, name1);
        }

        /// <summary>
        /// Folds every later pair's proteins into the first pair, which is changed in place and
        /// returned. A single-element list is returned unchanged.
        /// </summary>
        private static DatabasePeptidePair Combine(IList<DatabasePeptidePair> peptides)
        {
            if (peptides.Count == 1)
            {
                return peptides[0];
            }
            DatabasePeptidePair first = peptides[0];
            for (int i = 1; i < peptides.Count; i++)
            {
                DatabasePeptidePair curr = peptides[i];
                // Each protein index of the pair is added with that pair's N- and C-terminal flags
                // and its own per-index mutation flag.
                for (int j = 0; j < curr.Peptide1.ProteinIndices.Count; j++)
                {
                    byte isMutated = curr.Peptide1.IsMutated[j];
                    string basePeptide = null;
                    // A base peptide is passed only for mutated positions, and only when the pair
                    // carries a BasePeptides list; otherwise null is passed.
                    if (isMutated > 0)
                    {
                        if (curr.Peptide1.BasePeptides != null)
                        {
                            basePeptide = curr.Peptide1.BasePeptides[j];
                        }
                    }
                    first.Peptide1.AddProtein(curr.Peptide1.ProteinIndices[j],
                        curr.Peptide1.IsProteinNterm,
                        curr.Peptide1.IsProteinCterm,
                        isMutated, basePeptide, curr.Peptide1.Proteogenomic);
                }
            }
            return first;
        }

        // retruns the current value
        private static DatabasePeptidePair GetNextPeptide(BinaryReader reader, IList<DatabasePeptidePair> list, ref int index, int max)
        {
            // Advancing past the buffered entries triggers a refill. The buffer is cleared and up
            // to max entries are read until Read returns null at the end of the stream.
            index = index + 1;
            if (index < list.Count)
            {
                return list[index];
            }
            list.Clear();
            while (list.Count < max)
            {
                DatabasePeptidePair p = DatabasePeptidePair.Read(reader);
                if (p == null)
                {
                    break;
                }
                list.Add(p);
            }
            if (list.Count > 0)
            {
                index = 0;
                return list[0];
            }

            // At the end of the stream the cursor resets to -1 and null is returned. The merge
            // loop takes null as "this side is exhausted".
            index = -1;
            return null;
        }

        /// <summary>
        /// Sites are checked in order and the first deciding site wins. A '-' site accepts any
        /// residue. If modifiedTermRes is set, the first non-'-' site returns false, so later sites
        /// are never reached. Otherwise a site whose residue equals c accepts. Example: sites K
        /// then '-' with modifiedTermRes true return false at K.
        /// </summary>
        internal static bool FitsTerm(Modification modification, char c, bool modifiedTermRes)
        {
            foreach (ModificationSite site in modification.Sites)
            {
                if (site.Aa == '-')
                {
                    return true;
                }
                if (modifiedTermRes)
                {
                    return false;
                }
                if (site.Aa == c)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Keeps the first peptide seen for each distinct modification-count projection and drops
        /// later ones with equal counts. The result order follows Dictionary.Values.
        /// </summary>
        internal static IList<ModifiedPeptide> FilterEqualMods(IEnumerable<ModifiedPeptide> peptides)
        {
            Dictionary<PeptideModificationCounts, ModifiedPeptide> dict = new Dictionary<PeptideModificationCounts, ModifiedPeptide>();
            foreach (ModifiedPeptide pep in peptides)
            {
                PeptideModificationCounts counts = pep.modifications.ProjectToCounts();
                if (!dict.ContainsKey(counts))
                {
                    dict.Add(counts, pep);
                }
            }
            return dict.Values.ToArray();
        }

        /// <summary>
        /// Same rule as above, but uses the counts already held by each pair instead of projecting
        /// them.
        /// </summary>
        internal static IList<ModifiedPeptidePair> FilterEqualMods(IEnumerable<ModifiedPeptidePair> peptides)
        {
            Dictionary<PeptideModificationCounts, ModifiedPeptidePair> dict = new Dictionary<PeptideModificationCounts, ModifiedPeptidePair>();
            foreach (ModifiedPeptidePair pep in peptides)
            {
                PeptideModificationCounts counts = pep.ModificationCounts;
                if (!dict.ContainsKey(counts))
                {
                    dict.Add(counts, pep);
                }
            }
            return dict.Values.ToArray();
        }


        /// <summary>
        /// Every produced entry shares the given index. Each entry also carries its peptide's mass
        /// and the hash code of its modifications.
        /// </summary>
        internal static IList<DatabaseModifiedPeptidePair> ConvertToDatabasePeptides(IEnumerable<ModifiedPeptide> peptides, long index)
        {
            List<DatabaseModifiedPeptidePair> list = new List<DatabaseModifiedPeptidePair>();
            foreach (ModifiedPeptide pep in peptides)
            {
                list.Add(new DatabaseModifiedPeptidePair(index, pep.mass, pep.modifications.GetHashCode()));
            }
            return list;
        }

        /// <summary>
        /// Same conversion for pairs, using their stored modification hash code.
        /// </summary>
        internal static IList<DatabaseModifiedPeptidePair> ConvertToDatabasePeptides(IEnumerable<ModifiedPeptidePair> peptides, long index)
        {
            List<DatabaseModifiedPeptidePair> list = new List<DatabaseModifiedPeptidePair>();
            foreach (ModifiedPeptidePair pep in peptides)
            {
                list.Add(new DatabaseModifiedPeptidePair(index, pep.mass, pep.ModificationHashCode));
            }
            return list;
        }

        /// <summary>
        /// proteinIndices must be sorted ascending for Array.BinarySearch to be valid. The method
        /// returns true at the first shared index, and false when indices is empty.
        /// </summary>
        internal static bool ProteinMatch(IEnumerable<int> indices, int[] proteinIndices)
        {
            foreach (int i in indices)
            {
                if (Array.BinarySearch(proteinIndices, i) >= 0)
                {
                    return true;
                }
            }
            return false;

        }

        /// <summary>
        /// Reads an Int32 count, then for each entry a string array of enzymes followed by an
        /// Int32. This must match the order used by WriteMissedCleavages.
        /// </summary>
        internal static Dictionary<EquatableArray<string>, int> ReadMissedCleavages(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            Dictionary<EquatableArray<string>, int> dict = new Dictionary<EquatableArray<string>, int>();
            for (int i = 0; i < count; i++)
            {
                EquatableArray<string> enzymes = new EquatableArray<string>(FileUtils.ReadStringArray(reader));
                int missed = reader.ReadInt32();
                dict.Add(enzymes, missed);
            }
            return dict;
        }

        internal static void WriteMissedCleavages(Dictionary<EquatableArray<string>, int> missedCleavages, BinaryWriter writer)
        {
            // The count is written first so that ReadMissedCleavages knows how many key/value
            // entries follow.
            writer.Write(missedCleavages.Count);
            foreach (EquatableArray<string> enzymes in missedCleavages.Keys)
            {
                FileUtils.Write(enzymes.Array, writer);
                writer.Write(missedCleavages[enzymes]);
            }
        }

        internal static ModifiedPeptideSet ApplyVariableModifications(string[] variableMods, string[] multiMods,
            string[][] labelMods, string folder, int maxMods, double maxPepMass, bool hasAddtlVarMods,
            string[][] addtlVarMods, string[][] addtlVarModProteins, string[] fixedMods, int nCores, string searchFolder,
            string infoFolder, FastaFileInfo[] fastaFiles, FastaFileInfo[] fastaFilesPg, DecoyStrategy decoyStrategy,
            bool includeContaminants, string[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes,
            int maxMissedCleavages, int minPepLenNoEnzyme, int maxPepLenNoEnzyme, CalculationType calculationType,
            bool useDotNetCore, bool profile, VariationMode variationMode, bool discardMd5)
        {
            // A null multiMods becomes empty so that its Length can be used below and an empty
            // line is written to the parameter file.
            if (multiMods == null) multiMods = new string[0];

            // Both parameter files must exist before ModifyPeptides starts, and they are deleted
            // once Start has returned.
            WriteTmpParametersPep(
                folder + Path.DirectorySeparatorChar + "tmpParametersPep", fixedMods, nCores, searchFolder, infoFolder,
                fastaFiles, fastaFilesPg, decoyStrategy, includeContaminants, enzymes, enzymeMode, independentEnzymes,
                maxMissedCleavages, minPepLenNoEnzyme, maxPepLenNoEnzyme, variationMode, discardMd5);

            WriteTmpParametersModPep(
                folder + Path.DirectorySeparatorChar + "tmpParametersModPep", variableMods, multiMods, labelMods,
                maxMods, maxPepMass, hasAddtlVarMods, addtlVarMods, addtlVarModProteins, fixedMods, searchFolder, fastaFiles,
                fastaFilesPg, decoyStrategy, includeContaminants, discardMd5);
            // Total number of unmodified peptides; this count is the index range that is divided
            // into work chunks.
            long n = GetNpep(searchFolder, infoFolder, fastaFiles, fastaFilesPg, decoyStrategy, includeContaminants,
                    enzymes, enzymeMode, independentEnzymes, maxMissedCleavages, fixedMods,
                    minPepLenNoEnzyme, maxPepLenNoEnzyme, calculationType, useDotNetCore, profile, variationMode, nCores, discardMd5);

            // There is one chunk per core for each variable or multi modification, with at least
            // one per core. Example: 3 variable mods, 1 multi mod and 4 cores give 16 index
            // ranges.
            int factor = Math.Max(1, variableMods.Length + multiMods.Length);
            long[] startInds, endInds;
            GetStartEnds(out startInds, out endInds, factor * nCores, n);
            // Both arrays are reversed together, so ranges keep their start/end pairing but the
            // highest indices come first.
            ArrayUtils.Revert(startInds);
            ArrayUtils.Revert(endInds);
            ModifyPeptides w = new ModifyPeptides(infoFolder, startInds, endInds, folder, calculationType, useDotNetCore, profile, nCores);
            w.Start();
            File.Delete(folder + Path.DirectorySeparatorChar + "tmpParametersPep");
            File.Delete(folder + Path.DirectorySeparatorChar + "tmpParametersModPep");

            // Temporary outputs of the modification step are reduced to a list of file names,
            // which ModifiedPeptideSet.Finish then consumes.
            string[] tempFileNames1 = ModPepUtil.ReduceTmpFilesBins(nCores, factor, infoFolder, calculationType, useDotNetCore, profile, folder);
            ModifiedPeptideSet set = new ModifiedPeptideSet(folder);
            set.Finish(nCores, infoFolder, tempFileNames1);
            return set;
        }

        /// <summary>
        /// Obtains the unmodified peptide set for these settings through PeptideListController and
        /// returns only its count.
        /// </summary>
        private static long GetNpep(string searchFolder, string infoFolder, FastaFileInfo[] fastaFiles,
            FastaFileInfo[] fastaFilesPg, DecoyStrategy decoyStrategy, bool includeContaminants, string[] enzymes,
            EnzymeMode enzymeMode, bool independentEnzymes, int maxMissedCleavages,
            string[] fixedMods, int minPepLenNoEnzyme, int maxPepLenNoEnzyme, CalculationType calculationType,
            bool useDotNetCore, bool profile, VariationMode variationMode, int nCores, bool disableMd5)
        {
            PeptideListController controller = new PeptideListController(searchFolder);
            PeptideSet peptideSet = controller.GetPeptideSet(searchFolder, fastaFiles, fastaFilesPg, decoyStrategy, includeContaminants,
                enzymes, enzymeMode, independentEnzymes, maxMissedCleavages, fixedMods, minPepLenNoEnzyme, maxPepLenNoEnzyme, nCores,
                infoFolder, calculationType, useDotNetCore, profile, variationMode, disableMd5);
            return peptideSet.Count;
        }

        private static void WriteTmpParametersPep(string filename,
            string[] fixedMods, int nCores, string searchFolder, string infoFolder, FastaFileInfo[] fastaFiles,
            FastaFileInfo[] fastaFilesPg, DecoyStrategy decoyStrategy, bool includeContaminants, string[] enzymes,
            EnzymeMode enzymeMode, bool independentEnzymes,
            int maxMissedCleavages, int minPepLenNoEnzyme, int maxPepLenNoEnzyme,
            VariationMode variationMode, bool discardMd5)
        {
            // Writes one value per line in a fixed order; any reader of this file has to consume
            // lines in that same order. A null decoy strategy gives an empty special-residue line.
            StreamWriter writer = new StreamWriter(filename);
            writer.WriteLine(StringUtils.Concat(",", fixedMods));
            writer.WriteLine(nCores);
            writer.WriteLine(searchFolder);
            writer.WriteLine(infoFolder);
            ProteinUtil.WriteFastaFiles(writer, fastaFiles);
            ProteinUtil.WriteFastaFiles(writer, fastaFilesPg);
            writer.WriteLine(AndromedaParams.DecoyModeStringFromStrategy(decoyStrategy));
            writer.WriteLine(decoyStrategy != null ? decoyStrategy.SpecialAas : "");
            writer.WriteLine(includeContaminants);
            writer.WriteLine(StringUtils.Concat(",", enzymes));
            writer.WriteLine(AndromedaParams.EnzymeModeToString(enzymeMode));
            writer.WriteLine(independentEnzymes);
            writer.WriteLine(AndromedaParams.VariationModeStringFromEnum(variationMode));
            writer.WriteLine(maxMissedCleavages);
            writer.WriteLine(minPepLenNoEnzyme);
            writer.WriteLine(maxPepLenNoEnzyme);
            writer.WriteLine(discardMd5);
            writer.Close();
        }

        private static void WriteTmpParametersModPep(string filename, string[] variableMods, string[] multiMods, string[][] labelMods,
            int maxMods, double maxPepMass, bool hasAddtlVarMods, string[][] addtlVarMods, string[][] addtlVarModProteins, string[] fixedMods,
            string searchFolder, FastaFileInfo[] fastaFiles, FastaFileInfo[] fastaFilesPg, DecoyStrategy decoyStrategy, bool includeContaminants, bool discardMd5)
        {
            // Empty arrays are turned into null so they are written as the literal line "null"
            // rather than an empty join.
            if (labelMods.Length == 0)
            {
                labelMods = null;
            }
            if (addtlVarMods.Length == 0)
            {
                addtlVarMods = null;
            }
            if (addtlVarModProteins.Length == 0)
            {
                addtlVarModProteins = null;
            }
            StreamWriter writer = new StreamWriter(filename);
            writer.WriteLine(StringUtils.Concat(",", variableMods));
            writer.WriteLine(StringUtils.Concat(",", multiMods));
            writer.WriteLine(labelMods != null ? StringUtils.Concat(";", ",", labelMods) : "null");
            writer.WriteLine(maxMods);
            writer.WriteLine(maxPepMass);
            writer.WriteLine(hasAddtlVarMods);
            writer.WriteLine(addtlVarMods != null ? StringUtils.Concat(";", ",", addtlVarMods) : "null");
            writer.WriteLine(addtlVarModProteins != null ? StringUtils.Concat(";", ",", addtlVarModProteins) : "null");
            writer.WriteLine(StringUtils.Concat(",", fixedMods));
            writer.WriteLine(searchFolder);
            ProteinUtil.WriteFastaFiles(writer, fastaFiles);
            ProteinUtil.WriteFastaFiles(writer, fastaFilesPg);
            writer.WriteLine(AndromedaParams.DecoyModeStringFromStrategy(decoyStrategy));
            writer.WriteLine(decoyStrategy != null ? decoyStrategy.SpecialAas : "");
            writer.WriteLine(includeContaminants);
            writer.WriteLine(discardMd5);
            writer.Close();
        }


        /// <summary>
        /// Splits the range [0, count) into nCores contiguous half-open ranges with rounded
        /// boundaries. Each end equals the next start, so no index is skipped. Example: count 10
        /// and nCores 4 give starts 0,2,5,8 and ends 2,5,8,10.
        /// </summary>
        private static void GetStartEnds(out long[] startInds, out long[] endInds, int nCores, long count)
        {
            if (count > nCores)
            {
                startInds = new long[nCores];
                endInds = new long[nCores];
                for (int i = 0; i < nCores; i++)
                {
                    startInds[i] = (long)Math.Round(i / (double)nCores * count);
                    endInds[i] = (long)Math.Round((i + 1.0) / nCores * count);
                }
            }
            else
            {
                // With no more items than chunks, each item gets its own one-element range. A
                // count of 0 gives empty arrays.
                startInds = new long[count];
                endInds = new long[count];
                for (int i = 0; i < count; i++)
                {
                    startInds[i] = i;
                    endInds[i] = i + 1;
                }
            }
        }

        public static string GetProteinString(FastaFileInfo[] fastaFiles, FastaFileInfo[] fastaFilesPg, DecoyStrategy decoyStrategy,
            bool includeContaminants, bool disableMd5)
        {
            string[] proteinIdentifierParsingRules = Tables.GetIdentifierParseRules(fastaFiles);
            string[] proteinIdentifierParsingRulesPg = Tables.GetIdentifierParseRules(fastaFilesPg);
            FastaFileInfo fastaFileInfo = FileUtils.GetContaminantFastaFile();

            // Covers protein inputs only: file codes for the target, proteogenomic and contaminant
            // FASTA files, the decoy hash, the identifier parse rules and the contaminant flag.
            return
                EncodeFilenames(fastaFiles, disableMd5) + EncodeFilenames(fastaFilesPg, disableMd5)
                + EncodeFilename(fastaFileInfo, disableMd5) + GetString(decoyStrategy) +
                StringUtils.Concat("x", proteinIdentifierParsingRules)
                + StringUtils.Concat("x", proteinIdentifierParsingRulesPg) + fastaFileInfo.identifierParseRule +
                includeContaminants;
        }

        public static string GetPeptideString(FastaFileInfo[] fastaFiles, FastaFileInfo[] fastaFilesPg,
            DecoyStrategy decoyStrategy,
            bool includeContaminants, string[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes,
            int maxMissedCleavages, string[] fixedMods, int minPepLenNoEnzyme, int maxPepLenNoEnzyme, VariationMode variationMode, bool disableMd5)
        {
            string[] proteinIdentifierParsingRules = Tables.GetIdentifierParseRules(fastaFiles);
            string[] proteinIdentifierParsingRulesPg = Tables.GetIdentifierParseRules(fastaFilesPg);
            FastaFileInfo fastaFileInfo = FileUtils.GetContaminantFastaFile();

            // Extends the protein string with the enzyme, missed-cleavage and fixed-modification
            // settings. Length bounds come from the no-enzyme arguments unless the mode is
            // Specific, in which case 6 and 65535 are used. A change to any of these settings
            // changes the string.
            return
                EncodeFilenames(fastaFiles, disableMd5) + EncodeFilenames(fastaFilesPg, disableMd5)
                + EncodeFilename(fastaFileInfo, disableMd5) + GetString(decoyStrategy) +
                StringUtils.Concat("x", proteinIdentifierParsingRules)
                + StringUtils.Concat("x", proteinIdentifierParsingRulesPg) + fastaFileInfo.identifierParseRule +
                includeContaminants + StringUtils.Concat("x", enzymes) + enzymeMode + independentEnzymes +
                maxMissedCleavages + StringUtils.Concat("_", fixedMods) +
                (enzymeMode != EnzymeMode.Specific ? minPepLenNoEnzyme : minPepLen) +
                (enzymeMode != EnzymeMode.Specific ? maxPepLenNoEnzyme : maxPepLen) + AndromedaParams.VariationModeStringFromEnum(variationMode);
        }

        public static string GetPeptideStringXl(FastaFileInfo[] fastaFiles, FastaFileInfo[] fastaFilesPg,
    DecoyStrategy decoyStrategy,
    bool includeContaminants, string[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes,
    int maxMissedCleavages, string[] fixedMods, int minPepLenXl, int maxPepLenNoEnzyme, VariationMode variationMode,
    string variationParseRule, bool disableMd5, bool isXl)
        {
            string[] proteinIdentifierParsingRules = Tables.GetIdentifierParseRules(fastaFiles);
            string[] proteinIdentifierParsingRulesPg = Tables.GetIdentifierParseRules(fastaFilesPg);
            FastaFileInfo fastaFileInfo = FileUtils.GetContaminantFastaFile();

            return
                EncodeFilenames(fastaFiles, disableMd5) + EncodeFilenames(fastaFilesPg, disableMd5)
                + EncodeFilename(fastaFileInfo, disableMd5) + GetString(decoyStrategy) +
                StringUtils.Concat("x", proteinIdentifierParsingRules)
                + StringUtils.Concat("x", proteinIdentifierParsingRulesPg) + fastaFileInfo.identifierParseRule +
                includeContaminants + StringUtils.Concat("x", enzymes) + enzymeMode + independentEnzymes +
                maxMissedCleavages + StringUtils.Concat("_", fixedMods) +
                (isXl ? minPepLenXl : minPepLen) +
                (enzymeMode != EnzymeMode.Specific ? maxPepLenNoEnzyme : maxPepLen) +
                AndromedaParams.VariationModeStringFromEnum(variationMode) + variationParseRule;
        }

        public static string GetModPeptideString(FastaFileInfo[] fastaFiles, FastaFileInfo[] fastaFilesPg,
            DecoyStrategy decoyStrategy,
            bool includeContaminants, string[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes,
            int maxMissedCleavages,
            string[] fixedMods, string[] varMods, string[] multiMods, string[][] labelMods,
            bool hasAddtlVarMods, string[][] addtlVarMods, string[][] addtlVarModProteins, double maxPeptideMass,
            int minPepLenNoEnzyme, int maxPepLenNoEnzyme, VariationMode variationMode, bool disableMd5)
        {
            string[] proteinIdentifierParsingRules = Tables.GetIdentifierParseRules(fastaFiles);
            string[] proteinIdentifierParsingRulesPg = Tables.GetIdentifierParseRules(fastaFilesPg);
            FastaFileInfo fastaFileInfo = FileUtils.GetContaminantFastaFile();

            // Adds the variable, multi and label modifications and the maximum peptide mass to the
            // peptide settings.
            string res = EncodeFilenames(fastaFiles, disableMd5) + EncodeFilenames(fastaFilesPg, disableMd5) +
                EncodeFilename(fastaFileInfo, disableMd5) + GetString(decoyStrategy) +
                StringUtils.Concat("x", proteinIdentifierParsingRules) +
                StringUtils.Concat("x", proteinIdentifierParsingRulesPg) + fastaFileInfo.identifierParseRule +
                includeContaminants + StringUtils.Concat("x", enzymes) + enzymeMode + independentEnzymes +
                maxMissedCleavages +
                StringUtils.Concat("_", fixedMods) + StringUtils.Concat("_", varMods) +
                StringUtils.Concat("_", multiMods) + StringUtils.Concat("_", "_", labelMods) + hasAddtlVarMods +
                maxPeptideMass + (enzymeMode != EnzymeMode.Specific ? minPepLenNoEnzyme : minPepLen) +
                (enzymeMode != EnzymeMode.Specific ? maxPepLenNoEnzyme : maxPepLen) + AndromedaParams.VariationModeStringFromEnum(variationMode);
            // Additional variable modifications and their protein lists count only when
            // hasAddtlVarMods is set, so otherwise they leave the string unchanged.
            if (hasAddtlVarMods)
            {
                res = res + StringUtils.Concat("_", addtlVarMods) + StringUtils.Concat("_", addtlVarModProteins);
            }



            return res;
        }

        internal static string GetString(DecoyStrategy decoyStrategy)
        {
            // A null strategy is written as "null"; otherwise the strategy's hash code is written
            // as a string.
            return decoyStrategy != null ? Parser.ToString(decoyStrategy.GetHashCode()) : "null";
        }

        internal static int[] GetSmallestFiles(int nCores, List<string> tempFileNames1)
        {
            long[] sizes = GetFileSizes(tempFileNames1);
            // Holds file indices taken from the size order. The list is cut to at most 2*nCores
            // entries and then to an even count, presumably so that entries can be taken in pairs.
            // Example: 7 files and nCores 2 give 4 indices; 5 files and nCores 4 give 4.
            int[] inds = sizes.Order();
            if (inds.Length > 2 * nCores)
            {
                inds = inds.SubArray(2 * nCores);
            }
            if (inds.Length % 2 == 1)
            {
                inds = inds.SubArray(inds.Length - 1);
            }
            return inds;
        }

        private static long[] GetFileSizes(IList<string> tempFileNames1)
        {
            long[] res = new long[tempFileNames1.Count];
            for (int i = 0; i < res.Length; i++)
            {
                // Sizes are read from disk, so every listed file must exist when this is called.
                FileInfo fileInfo = new FileInfo(tempFileNames1[i]);
                res[i] = fileInfo.Length;
            }
            return res;
        }
    }
}
