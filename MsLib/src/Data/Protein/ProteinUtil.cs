/*
 * Turns protein database settings into a digested peptide set by handing work to parallel workers
 * through files in a shared folder. Digest writes the settings as a line-based file, runs
 * DigestProteins, then gathers the temporary peptide file names that each worker index listed, and
 * finishes the set. DigestImpl is the per-worker side. It reads the settings back in the order
 * they were written, digests every nCores-th protein, and records its own temporary files in a
 * per-index list file. The writer and the reader of the settings file must be changed together,
 * because they rely only on line order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BaseLibS.Mol;
using BaseLibS.Ms.Data.Protein;
using BaseLibS.Ms.Decoy;
using BaseLibS.Ms.Search;
using BaseLibS.Util;
using MsLib.Data.Peptide;
using MsLib.Search;
using MsLib.Work;

namespace MsLib.Data.Protein
{
    public static class ProteinUtil
    {
        /// <summary>
        /// This fixed seed is passed to the randomizing decoy strategy, so every worker builds its
        /// decoys from the same seed.
        /// </summary>
        private const int proteinRandomizationSeed = 9;

        internal static PeptideSet Digest(FastaFileInfo[] fastaFiles, FastaFileInfo[] fastaFilesPg, DecoyStrategy decoyStrategy, bool includeContaminants, string[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, int missedCleavages, string folder, int minPepLen, int maxPepLen, string[] fixedMods, int nCores, string searchFolder, string infoFolder, CalculationType calculationType, bool useDotNetCore, bool profile, VariationMode variationMode, bool discardMd5)
        {
            // The settings file must exist before DigestProteins starts. It is deleted only after
            // Start returns and the per-index lists have been read.
            WriteTmpParameters(TmpParameterPath(folder), fastaFiles, fastaFilesPg, decoyStrategy, includeContaminants, enzymes, enzymeMode, independentEnzymes, missedCleavages, minPepLen, maxPepLen, nCores, searchFolder, fixedMods, variationMode, discardMd5);
            var digest = new DigestProteins(infoFolder, nCores, folder, calculationType, useDotNetCore, profile);
            digest.Start();
            // Reads one list file for each index from 0 to nCores-1, so this expects exactly
            // nCores list files in the folder.
            var peptideSet = new PeptideSet(folder) { tempFileNames = GetTmpFileNames(folder, nCores) };
            File.Delete(TmpParameterPath(folder));
            peptideSet.Finish(nCores, infoFolder, calculationType, useDotNetCore, profile);
            return peptideSet;
        }

        /// <summary>
        /// Each list file holds a count on its first line and then one file name per line. The
        /// names are appended in index order, and each list file is deleted after it is read. For
        /// example, a file with the lines "2", "a", "b" adds a and b.
        /// </summary>
        private static List<string> GetTmpFileNames(string folder, int nCores)
        {
            var tmpFileNames = new List<string>();
            for (int i = 0; i < nCores; i++)
            {
                var reader = new StreamReader(TmpPeptidePath(folder, i));
                string line = reader.ReadLine();
                var nfiles = Int32.Parse(line);
                int count = 0;
                while ((line = reader.ReadLine()) != null)
                {
                    tmpFileNames.Add(line);
                    count++;
                }
                // A count that differs from the number of lines read, such as a file cut short by
                // a worker that had not finished writing, throws rather than returning a partial
                // list.
                if (count != nfiles)
                {
                    throw new Exception("Wrong number of file names.");
                }
                reader.Close();
                File.Delete(TmpPeptidePath(folder, i));
            }
            return tmpFileNames;
        }

        /// <summary>
        /// Writes seven lines in a fixed order: paths, identifier rules, description rules,
        /// taxonomy rules, taxonomy ids, variation rules and modification rules. Each line is
        /// quoted CSV. ReadFastaFiles expects exactly this order.
        /// </summary>
        internal static void WriteFastaFiles(StreamWriter writer, FastaFileInfo[] fastaFiles)
        {
            writer.WriteLine(FastaFileInfo.GetFastaFilePath(fastaFiles).JoinQuotedCsv());
            writer.WriteLine(FastaFileInfo.GetIdentifierParseRule(fastaFiles).JoinQuotedCsv());
            writer.WriteLine(FastaFileInfo.GetDescriptionParseRule(fastaFiles).JoinQuotedCsv());
            writer.WriteLine(FastaFileInfo.GetTaxonomyParseRule(fastaFiles).JoinQuotedCsv());
            writer.WriteLine(FastaFileInfo.GetTaxonomyId(fastaFiles).JoinQuotedCsv());
            writer.WriteLine(FastaFileInfo.GetVariationParseRule(fastaFiles).JoinQuotedCsv());
            writer.WriteLine(FastaFileInfo.GetModificationParseRule(fastaFiles).JoinQuotedCsv());
        }

        /// <summary>
        /// Reads the seven lines written by WriteFastaFiles. A line that is blank after trimming
        /// becomes an empty array instead of being parsed, so an empty file list round-trips as
        /// empty arrays.
        /// </summary>
        internal static FastaFileInfo[] ReadFastaFiles(StreamReader reader)
        {
            var line = reader.ReadLine().Trim();
            string[] fastaFilepaths = line.Length == 0 ? new string[0] : line.SplitQuotedCsv();
            line = reader.ReadLine().Trim();
            string[] identifierParseRules = line.Length == 0 ? new string[0] : line.SplitQuotedCsv();
            line = reader.ReadLine().Trim();
            string[] descriptionParseRules = line.Length == 0 ? new string[0] : line.SplitQuotedCsv();
            line = reader.ReadLine().Trim();
            string[] taxonomyParseRules = line.Length == 0 ? new string[0] : line.SplitQuotedCsv();
            line = reader.ReadLine().Trim();
            string[] taxonomyIds = line.Length == 0 ? new string[0] : line.SplitQuotedCsv();
            line = reader.ReadLine().Trim();
            string[] variationParseRules = line.Length == 0 ? new string[0] : line.SplitQuotedCsv();
            line = reader.ReadLine().Trim();
            string[] modificationParseRules = line.Length == 0 ? new string[0] : line.SplitQuotedCsv();
            return AndromedaParams.CreateFastaFiles(fastaFilepaths, identifierParseRules, descriptionParseRules, taxonomyParseRules, taxonomyIds, variationParseRules, modificationParseRules);
        }

        /// <summary>
        /// The line order here must match the reads in DigestImpl: two FASTA blocks of seven lines
        /// each, then fixed mods, decoy mode, variation mode, special amino acids, contaminants
        /// flag, enzymes, enzyme mode, independent-enzymes flag, missed cleavages, minimum length,
        /// maximum length, core count, search folder and discard flag.
        /// </summary>
        private static void WriteTmpParameters(string filename, FastaFileInfo[] fastaFiles, FastaFileInfo[] fastaFilesPg, DecoyStrategy decoyStrategy, bool includeContaminants, string[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, int missedCleavages, int minPepLen, int maxPepLen, int nCores, string searchFolder, string[] fixedMods, VariationMode variationMode, bool discardMd5)
        {
            var writer = new StreamWriter(filename);
            WriteFastaFiles(writer, fastaFiles);
            WriteFastaFiles(writer, fastaFilesPg);
            writer.WriteLine(string.Join(",", fixedMods));
            writer.WriteLine(AndromedaParams.DecoyModeStringFromStrategy(decoyStrategy));
            writer.WriteLine(AndromedaParams.VariationModeStringFromEnum(variationMode));
            // Without a decoy strategy an empty line is still written, so the following lines keep
            // their positions.
            writer.WriteLine(decoyStrategy != null ? decoyStrategy.SpecialAas : "");
            writer.WriteLine(includeContaminants);
            writer.WriteLine(string.Join(",", enzymes));
            writer.WriteLine(AndromedaParams.EnzymeModeToString(enzymeMode));
            writer.WriteLine(independentEnzymes);
            writer.WriteLine(missedCleavages);
            writer.WriteLine(minPepLen);
            writer.WriteLine(maxPepLen);
            writer.WriteLine(nCores);
            writer.WriteLine(searchFolder);
            writer.WriteLine(discardMd5);
            writer.Close();
        }


        /// <summary>
        /// Runs the work for one worker index. It rebuilds the protein set from the settings file,
        /// converts the fixed modifications into per-residue and terminal mass shifts, and sends
        /// every peptide produced by digestion into a PeptideSet tied to this index. It then writes
        /// the list of temporary files that GetTmpFileNames reads back.
        /// </summary>
        public static void DigestImpl(int index, string folder)
        {
            double nterm, cterm;
            var reader = new StreamReader(TmpParameterPath(folder));
            FastaFileInfo[] fastaFiles = ReadFastaFiles(reader);
            FastaFileInfo[] fastaFilesPg = ReadFastaFiles(reader);
            string line = reader.ReadLine().Trim();
            // An empty line means no fixed modifications. Splitting it would give one empty string
            // instead.
            string[] fixedMods = line.Length > 0 ? line.Split(',') : new string[0];
            DecoyMode decoyMode = AndromedaParams.StringToDecoyMode(reader.ReadLine());
            VariationMode variationMode = AndromedaParams.StringToVariationMode(reader.ReadLine());
            string specialAas = reader.ReadLine();
            bool includeContaminants = Boolean.Parse(reader.ReadLine());
            line = reader.ReadLine();
            string[] enzymes = line.Length > 0 ? line.Split(',') : new string[0];
            line = reader.ReadLine();
            EnzymeMode enzymeMode = AndromedaParams.StringToEnzymeMode(line);
            bool independentEnzymes = Boolean.Parse(reader.ReadLine());
            int missedCleavages = Int32.Parse(reader.ReadLine());
            int minPepLen = Int32.Parse(reader.ReadLine());
            int maxPepLen = Int32.Parse(reader.ReadLine());
            int nCores = Int32.Parse(reader.ReadLine());
            string searchFolder = reader.ReadLine();
            bool discardMd5 = Boolean.Parse(reader.ReadLine());
            reader.Close();
            var pgController = new PeptideListController(searchFolder);
            DecoyStrategy decoyStrategy = GetDecoyStrategy(decoyMode, specialAas);
            ProteinSet proteinSet = pgController.GetProteinSet(fastaFiles, fastaFilesPg, decoyStrategy, includeContaminants, discardMd5);
            Enzyme[] enz = enzymes.ToEnzymes();
            var peptideSet = new PeptideSet(folder, index);
            Modification2[] fmods = Modification2.FromStrings(fixedMods);
            Dictionary<char, double> masses = GetModMasses(fmods, out nterm, out cterm);
            // Proteins are split round-robin across workers. With nCores = 4, index 1 handles
            // proteins 1, 5, 9 and so on, so each protein is digested by exactly one index.
            for (int i = index; i < proteinSet.Count; i += nCores)
            {
                // A C# for-loop variable is a single variable shared by every closure. Copying it
                // gives the callback this protein's index even if the callback runs after i has
                // moved on.
                int pind = i;
                BaseLibS.Ms.Data.Protein.Protein p = proteinSet.Get(i);
                p.Digest(enzymeMode, minPepLen, maxPepLen, missedCleavages, enz, independentEnzymes, (sequence, isNterm, isCterm, isMutated, names, basePep) => peptideSet.Add(sequence, pind, isNterm, isCterm, isMutated, basePep, p.Decoy, nterm, cterm, masses, decoyStrategy, p.Proteogenomic), variationMode, "", false);
            }
            peptideSet.Finish2();
            var file = new StreamWriter(TmpPeptidePath(folder, index));
            file.WriteLine(peptideSet.tempFileNames.Count);
            foreach (string tmpFileName in peptideSet.tempFileNames)
            {
                file.WriteLine(tmpFileName);
            }
            file.Flush();
            file.Close();
            // Need to wait for large files, otherwise there is a chance the files are not fully written when the last
            // process checks if all results exist
            System.Threading.Thread.Sleep(500);
        }

        /// <summary>
        /// Builds the fixed-modification masses. Residue-specific mods fill a map from residue to
        /// mass shift, and N- or C-terminal mods add up into nterm and cterm. For example, two
        /// N-terminal mods of 42.0 and 1.0 give nterm = 43.0.
        /// </summary>
        private static Dictionary<char, double> GetModMasses(IEnumerable<Modification2> fmods, out double nterm, out double cterm)
        {
            nterm = 0;
            cterm = 0;
            var masses = new Dictionary<char, double>();
            foreach (Modification2 mod in fmods)
            {
                if (mod.IsProteinTerminal)
                {
                    throw new Exception("Protein terminal fixed modifications are not supported.");
                }
                if (mod.IsInternal)
                {
                    for (int i = 0; i < mod.AaCount; i++)
                    {
                        // Two fixed mods on the same residue would give it two masses, so any
                        // overlap throws instead of keeping one of them.
                        if (masses.ContainsKey(mod.GetAaAt(i)))
                        {
                            throw new Exception("Conflicting fixed modifications.");
                        }
                        masses.Add(mod.GetAaAt(i), mod.DeltaMass);
                    }
                }
                else
                {
                    if (mod.IsNterminal)
                    {
                        nterm += mod.DeltaMass;
                    }
                    else
                    {
                        cterm += mod.DeltaMass;
                    }
                }
            }
            return masses;
        }

        internal static string TmpParameterPath(string folder)
        {
            return Path.Combine(folder, "tmpParameters");
        }

        internal static string TmpPeptidePath(string folder, int index)
        {
            return Path.Combine(folder, "tmpPeptideFiles" + index);
        }

        /// <summary>
        /// Maps the decoy mode to a strategy object. Only the randomize strategy takes the constant
        /// seed.
        /// </summary>
        public static DecoyStrategy GetDecoyStrategy(DecoyMode decoyMode, string specialAas)
        {
            switch (decoyMode)
            {
                case DecoyMode.randomize:
                    return new DecoyStrategyRandomize(specialAas, proteinRandomizationSeed);
                case DecoyMode.revert:
                    return new DecoyStrategyRevert(specialAas);
                case DecoyMode.reward:
                    return new DecoyStrategyReward(specialAas);
            }
            // Any mode not listed above gives null, so callers get no decoy strategy for it.
            return null;
        }
    }
}
