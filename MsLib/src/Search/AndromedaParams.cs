/*
 * Holds the settings of one peptide search and moves them between three forms: constructor
 * arguments, a text file of "key=value" lines, and the public properties the rest of the search
 * reads. Reading goes through GetSearchEngineParams. It first sets defaults, then overwrites
 * properties line by line, and it rebuilds the two FASTA file lists from parallel per-file
 * columns. Write emits the same keys, so a written file reads back into the same values. Enzyme,
 * decoy and variation modes are kept as strings and converted to their enums only on access,
 * through paired conversion functions that must stay in step. SetFromFragmentationType fills the
 * fragment-matching settings that the argument constructors leave unset.
 */
using BaseLibS.Mol;
using BaseLibS.Ms.Decoy;
using BaseLibS.Ms.Search;
using BaseLibS.Num;
using BaseLibS.Num.Vector;
using BaseLibS.Util;
using MsLib.Fragment;
using System;
using System.IO;

namespace MsLib.Search
{
    /// <summary>
    /// Most properties have public setters and can be changed after construction. TopxWindow can
    /// only be set by reading text or by calling SetFromFragmentationType.
    /// </summary>
    public class AndromedaParams
    {
        /// <summary>
        /// Per-file columns collected while reading text, one entry per FASTA file; entry i of each
        /// array describes the same file. Each stays null until its key appears, and
        /// CreateFastaFiles then uses "" for that column.
        /// </summary>
        private string[] fastaFilePath, identifierParseRule, descriptionParseRule, taxonomyParseRule, taxonomyId, variationParseRule, modificationParseRule;
        /// <summary>
        /// The same columns for the second FASTA list, read from the keys ending in " pg" and
        /// turned into FastaFilesPg.
        /// </summary>
        private string[] fastaFilePathPg, identifierParseRulePg, descriptionParseRulePg, taxonomyParseRulePg, taxonomyIdPg, variationParseRulePg, modificationParseRulePg;

        /// <summary>
        /// Reading text gives this a default of 6. The argument constructors leave it at 0 until
        /// SetFromFragmentationType copies it from the spectrum settings.
        /// </summary>
        public int Topx { get; set; }

        /// <summary>
        /// Reading text gives this a default of 100. The argument constructors leave it at 0 until
        /// SetFromFragmentationType sets it.
        /// </summary>
        public double TopxWindow { get; private set; }

        /// <summary>
        /// Interpreted in FragmentIonTolUnit. Like its unit, it is not set by the argument
        /// constructors.
        /// </summary>
        public double FragmentIonTol { get; set; }

        public string FragType { get; set; }

        public string MassAnalyzer { get; set; }

        public string[] FixedModifications { get; set; }

        public string[] VariableModifications { get; set; }

        public string Crosslink { get; set; }

        public string[] MultiModifications { get; set; }

        /// <summary>
        /// Groups of modification names. In text, groups are separated by ';' and names within a
        /// group by ','. Both construction paths start it as an empty array.
        /// </summary>
        public string[][] LabelModifications { get; set; }

        public int MaxMissedCleavages { get; set; }

        public string[] Enzymes { get; set; }

        /// <summary>
        /// Holds the text form produced by EnzymeModeToString. Text read from a file is stored
        /// without checking, so a bad value only throws when EnzymeModeEnum is read.
        /// </summary>
        public string EnzymeMode { get; set; }

        public bool IndependentEnzymes { get; set; }

        /// <summary>
        /// Holds "none", "codons" or "file". VariationModeEnum turns any other text into none
        /// instead of throwing.
        /// </summary>
        public string VariationModeString { get; set; }

        public bool HigherCharges { get; set; }

        /// <summary>
        /// Holds "ppm" or "Da". When read from text, either word is accepted in any casing and kept
        /// as written; any other text throws during the read.
        /// </summary>
        public string FragmentIonTolUnit { get; set; }

        public double PeptideMassTol { get; set; }

        /// <summary>
        /// Holds "ppm" or "Da". GetPeptideDeltaM treats any value other than "da", ignoring case,
        /// as ppm.
        /// </summary>
        public string PeptideMassTolUnit { get; set; }

        public double MaxPeptideMass { get; set; }

        /// <summary>
        /// Built from the per-file columns when reading text. Write splits it back into those
        /// columns.
        /// </summary>
        public FastaFileInfo[] FastaFiles { get; set; }

        public FastaFileInfo[] FastaFilesPg { get; set; }

        /// <summary>
        /// Holds one of the strings of DecoyModeToString. DecoyModeEnum reads and writes through
        /// this string.
        /// </summary>
        public string DecoyMode { get; set; }

        public bool IncludeContaminants { get; set; }

        public string SpecialAas { get; set; }

        public int MaxCombinations { get; set; }

        public bool IncludeWater { get; set; }

        public bool IncludeAmmonia { get; set; }

        public bool DependentLosses { get; set; }

        public bool HasAdditionalVariableModifications { get; set; }

        /// <summary>
        /// Groups of modification names. In text, groups are separated by tabs and names within a
        /// group by commas.
        /// </summary>
        public string[][] AdditionalVariableModifications { get; set; }

        /// <summary>
        /// Stored in the same tab and comma form as AdditionalVariableModifications.
        /// </summary>
        public string[][] AdditionalVariableModificationProteins { get; set; }

        public int MaxNmods { get; set; }

        public int MaxPepLenNoEnzyme { get; set; }

        public int MinPepLenNoEnzyme { get; set; }

        /// <summary>
        /// The argument constructors set this to 10. A text read leaves it at 0 unless the "number
        /// of candidates" key is present.
        /// </summary>
        public int NumberOfCandidates { get; set; }

        public int MaxCharge { get; set; }

        public bool DisableMd5 { get; set; }

        public int CacheSize { get; set; }

        public bool CacheBinInds { get; set; }

        public bool EtdIncludeB { get; set; }

        public bool Connected { get; set; }

        public double ConnectedScore0 { get; set; }

        public double ConnectedScore1 { get; set; }

        public double ConnectedScore2 { get; set; }

        public bool InternalFragments { get; set; }

        public double InternalFragmentWeight { get; set; }

        public string InternalFragmentAas { get; set; }

        /// <summary>
        /// Stored in text as a quoted CSV list. An empty value reads back as an empty array.
        /// </summary>
        public string[] IntensityPredictionsFile { get; set; }

        public bool IntensPred { get; set; }

        public bool IntensPredModelReTrain { get; set; }


        /// <summary>
        /// Forwards to the private constructor with an empty set of label modifications, so callers
        /// of this overload cannot supply labels. Fragment settings such as the fragment tolerance,
        /// Topx and the fragmentation type are not among its arguments. They stay at their defaults
        /// until SetFromFragmentationType is called.
        /// </summary>
        public AndromedaParams(string[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, int maxMissedCleavages, string[] varMods, string[] multiMods, string[] fixedMods,
            FastaFileInfo[] fastaFiles, FastaFileInfo[] fastaFilesPg, DecoyMode decoyMode, bool includeContaminants, string specialAas, double searchTol, bool searchTolInPpm,
            int maxCombinations, bool hasAddtlVarMods, string[][] addtlVarMods, string[][] addtlVarModProteins, double maxPeptideMass, int maxNmods, int minPepLenNoEnzyme, int maxPepLenNoEnzyme, int maxCharge,
            VariationMode variationMode, bool disableMd5, string crosslink, int cacheSize, bool cacheBinInds, bool etdIncludeB, string[] intensityPredictionsFile, bool intensPred, bool intensPredModelReTrain)
            : this(enzymes, enzymeMode, independentEnzymes, maxMissedCleavages, varMods, multiMods, fixedMods, new string[0][], fastaFiles, fastaFilesPg, decoyMode, includeContaminants, specialAas, searchTol, searchTolInPpm, maxCombinations, hasAddtlVarMods, addtlVarMods,
                addtlVarModProteins, maxPeptideMass, maxNmods, minPepLenNoEnzyme, maxPepLenNoEnzyme, maxCharge, variationMode, disableMd5, crosslink, cacheSize, cacheBinInds, etdIncludeB, intensityPredictionsFile, intensPred, intensPredModelReTrain)
        {
        }


        /// <summary>
        /// varMods, multiMods and fixedMods must be non-null because they are copied with Clone.
        /// The other arrays, including both FASTA lists, are stored by reference and stay shared
        /// with the caller.
        /// </summary>
        private AndromedaParams(string[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, int maxMissedCleavages, string[] varMods, string[] multiMods, string[] fixedMods, string[][] labelMods,
            FastaFileInfo[] fastaFiles, FastaFileInfo[] fastaFilesPg, DecoyMode decoyMode, bool includeContaminants, string specialAas, double searchTol, bool searchTolInPpm,
            int maxCombinations, bool hasAdditionalVarMods, string[][] addtlVarMods, string[][] addtlVarModProteins, double maxPeptideMass, int maxNmods, int minPepLenNoEnzyme, int maxPepLenNoEnzyme, int maxCharge,
            VariationMode variationMode, bool disableMd5, string crosslink, int cacheSize, bool cacheBinInds, bool etdIncludeB, string[] intensityPredictionsFile, bool intensPred, bool intensPredModelReTrain)
        {
            // These defaults have no matching arguments: higher charges, water loss, ammonia loss
            // and dependent losses are all switched on, and NumberOfCandidates is set to 10
            // further down.
            HigherCharges = true;
            Enzymes = enzymes;
            // Mode enums are turned into their stored strings here. An enum value outside the
            // handled cases throws, so construction fails.
            EnzymeMode = EnzymeModeToString(enzymeMode);
            IndependentEnzymes = independentEnzymes;
            VariationModeString = VariationModeStringFromEnum(variationMode);
            PeptideMassTol = searchTol;
            MaxPeptideMass = maxPeptideMass;
            MaxCombinations = maxCombinations;
            // These unit strings are the ones the text reader accepts and GetPeptideDeltaM tests.
            PeptideMassTolUnit = searchTolInPpm ? "ppm" : "Da";
            MaxMissedCleavages = maxMissedCleavages;
            // The three modification lists are copied, so later changes to the caller's arrays do
            // not reach this object.
            VariableModifications = (string[])varMods.Clone();
            MultiModifications = (string[])multiMods.Clone();
            FixedModifications = (string[])fixedMods.Clone();
            LabelModifications = labelMods;
            FastaFiles = fastaFiles;
            FastaFilesPg = fastaFilesPg;
            DecoyMode = DecoyModeToString(decoyMode);
            IncludeWater = true;
            IncludeAmmonia = true;
            DependentLosses = true;
            IncludeContaminants = includeContaminants;
            SpecialAas = specialAas;
            HasAdditionalVariableModifications = hasAdditionalVarMods;
            AdditionalVariableModifications = addtlVarMods;
            AdditionalVariableModificationProteins = addtlVarModProteins;
            MaxNmods = maxNmods;
            MinPepLenNoEnzyme = minPepLenNoEnzyme;
            MaxPepLenNoEnzyme = maxPepLenNoEnzyme;
            NumberOfCandidates = 10;
            MaxCharge = maxCharge;
            DisableMd5 = disableMd5;
            CacheSize = cacheSize;
            CacheBinInds = cacheBinInds;
            EtdIncludeB = etdIncludeB;
            Crosslink = crosslink;
            IntensityPredictionsFile = intensityPredictionsFile;
            IntensPred = intensPred;
            IntensPredModelReTrain = intensPredModelReTrain;
        }


        /// <summary>
        /// The strings must match StringToEnzymeMode so that values survive a write and read back.
        /// Example: Semispecific is written as "semispecific".
        /// </summary>
        internal static string EnzymeModeToString(EnzymeMode enzymeMode)
        {
            switch (enzymeMode)
            {
                case BaseLibS.Mol.EnzymeMode.Specific:
                    return "specific";
                case BaseLibS.Mol.EnzymeMode.SemispecificFreeNterminus:
                    return "semispecific_n";
                case BaseLibS.Mol.EnzymeMode.SemispecificFreeCterminus:
                    return "semispecific_c";
                case BaseLibS.Mol.EnzymeMode.Semispecific:
                    return "semispecific";
                case BaseLibS.Mol.EnzymeMode.Unspecific:
                    return "unspecific";
                case BaseLibS.Mol.EnzymeMode.None:
                    return "none";
                default:
                    throw new Exception("Never get here.");
            }
        }


        /// <summary>
        /// Inverse of EnzymeModeToString. Matching is case-sensitive, unlike StringToDecoyMode, so
        /// "Specific" throws.
        /// </summary>
        internal static EnzymeMode StringToEnzymeMode(string s)
        {
            switch (s)
            {
                case "specific":
                    return BaseLibS.Mol.EnzymeMode.Specific;
                case "semispecific_n":
                    return BaseLibS.Mol.EnzymeMode.SemispecificFreeNterminus;
                case "semispecific_c":
                    return BaseLibS.Mol.EnzymeMode.SemispecificFreeCterminus;
                case "semispecific":
                    return BaseLibS.Mol.EnzymeMode.Semispecific;
                case "unspecific":
                    return BaseLibS.Mol.EnzymeMode.Unspecific;
                case "none":
                    return BaseLibS.Mol.EnzymeMode.None;
                default:
                    throw new Exception("Never get here.");
            }
        }


        public AndromedaParams(string filename)
        {
            // Opens the file read-only while still letting other readers open it.
            var file = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
            var reader = new StreamReader(file);
            GetSearchEngineParams(reader);
            // Closing the reader also closes the underlying file stream.
            reader.Close();
        }


        /// <summary>
        /// Reads from the reader's current position to its end. The caller keeps ownership of the
        /// reader and must close it.
        /// </summary>
        public AndromedaParams(TextReader reader)
        {
            GetSearchEngineParams(reader);
        }


        private void GetSearchEngineParams(TextReader reader)
        {
            // Defaults are set before the loop so that keys present in the text overwrite them,
            // while absent keys leave the defaults in place.
            LabelModifications = new string[0][];
            HigherCharges = true;
            Topx = 6;
            TopxWindow = 100;
            DependentLosses = true;
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // Each non-blank line is split at its first '=': the key is trimmed and
                // lower-cased, and the value is only trimmed. A non-blank line with no '=' makes
                // IndexOf return -1, and Substring then throws.
                line = line.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                var ind = line.IndexOf('=');
                // Lower-casing lets capitalised keys still match a case. For example, "peptide
                // mass tolerance Unit= ppm" gives the key "peptide mass tolerance unit" and the
                // value "ppm".
                var name = line.Substring(0, ind).Trim().ToLower();
                // Only the first '=' splits the line, so a value may itself contain '='.
                var value = line.Substring(ind + 1).Trim();
                switch (name)
                {
                    case "enzymes":
                        // Comma lists drop empty entries: "A,,B" gives two enzymes, and an empty
                        // value gives an empty array.
                        Enzymes = value.Length > 0 ? value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
                        break;
                    case "enzyme mode":
                        // Stored unchecked; an invalid mode throws only when EnzymeModeEnum is
                        // read.
                        EnzymeMode = value;
                        break;
                    case "independent enzymes":
                        // bool.Parse accepts "true" or "false" in any casing, which covers the
                        // "True"/"False" that Write produces. Any other text throws
                        // FormatException.
                        IndependentEnzymes = bool.Parse(value);
                        break;
                    case "variation mode":
                        VariationModeString = value;
                        break;
                    case "variable modifications":
                        VariableModifications = value.Length > 0 ? value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
                        break;
                    case "multi modifications":
                        MultiModifications = value.Length > 0 ? value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
                        break;
                    case "has additional variable modifications":
                        HasAdditionalVariableModifications = bool.Parse(value);
                        break;
                    case "additional variable modifications":
                        // Groups are split on tabs, then names on commas; see SplitAddMods.
                        AdditionalVariableModifications = SplitAddMods(value);
                        break;
                    case "additional variable modification proteins":
                        AdditionalVariableModificationProteins = SplitAddMods(value);
                        break;
                    case "max number of modifications":
                        MaxNmods = Parser.Int(value);
                        break;
                    case "max peptide length no enzyme":
                        MaxPepLenNoEnzyme = Parser.Int(value);
                        break;
                    case "min peptide length no enzyme":
                        MinPepLenNoEnzyme = Parser.Int(value);
                        break;
                    case "fixed modifications":
                        FixedModifications = value.Length > 0 ? value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
                        break;
                    case "label modifications":
                        // Groups are split on ';' and names on ','; empty groups are kept in
                        // place.
                        LabelModifications = LabelModsFromString(value);
                        break;
                    case "peptide mass tolerance":
                        PeptideMassTol = Parser.Double(value);
                        break;
                    case "max peptide mass":
                        MaxPeptideMass = Parser.Double(value);
                        break;
                    case "max charge":
                        MaxCharge = Parser.Int(value);
                        break;
                    case "max combinations":
                        MaxCombinations = Parser.Int(value);
                        break;
                    case "peptide mass tolerance unit":
                        PeptideMassTolUnit = value;
                        // The unit is checked ignoring case but stored exactly as written.
                        if (!PeptideMassTolUnit.ToLower().Equals("ppm") && !PeptideMassTolUnit.ToLower().Equals("da"))
                        {
                            throw new Exception("Invalid peptide mass tolerance unit: " + PeptideMassTolUnit);
                        }
                        break;
                    case "fragment mass tolerance":
                        FragmentIonTol = Parser.Double(value);
                        break;
                    case "top peaks":
                        Topx = Parser.Int(value);
                        break;
                    case "top peaks window":
                        TopxWindow = Parser.Double(value);
                        break;
                    case "fragment mass tolerance unit":
                        FragmentIonTolUnit = value;
                        if (!FragmentIonTolUnit.ToLower().Equals("ppm") && !FragmentIonTolUnit.ToLower().Equals("da"))
                        {
                            throw new Exception("Invalid fragment mass tolerance unit: " + FragmentIonTolUnit);
                        }
                        break;
                    case "max missed cleavages":
                        MaxMissedCleavages = Parser.Int(value);
                        break;
                    case "decoy mode":
                        // Stored unchecked; DecoyModeEnum throws later if the text is not a known
                        // mode.
                        DecoyMode = value;
                        break;
                    case "include water":
                        IncludeWater = bool.Parse(value);
                        break;
                    case "include ammonia":
                        IncludeAmmonia = bool.Parse(value);
                        break;
                    case "dependent losses":
                        DependentLosses = bool.Parse(value);
                        break;
                    case "include contaminants":
                        IncludeContaminants = bool.Parse(value);
                        break;
                    case "special aas":
                        SpecialAas = value;
                        break;
                    case "higher charges":
                        HigherCharges = bool.Parse(value);
                        break;
                    case "fragmentation type":
                        FragType = value;
                        break;
                    case "mass analyzer":
                        MassAnalyzer = value;
                        break;
                    case "number of candidates":
                        NumberOfCandidates = Parser.Int(value);
                        break;
                    case "disable md5":
                        DisableMd5 = bool.Parse(value);
                        break;
                    case "connected":
                        Connected = bool.Parse(value);
                        break;
                    case "connected score0":
                        ConnectedScore0 = Parser.Double(value);
                        break;
                    case "connected score1":
                        ConnectedScore1 = Parser.Double(value);
                        break;
                    case "connected score2":
                        ConnectedScore2 = Parser.Double(value);
                        break;
                    case "internal fragments":
                        InternalFragments = bool.Parse(value);
                        break;
                    case "internal fragment weight":
                        InternalFragmentWeight = Parser.Double(value);
                        break;
                    case "internal fragment aas":
                        InternalFragmentAas = value;
                        break;
                    case "cache size":
                        CacheSize = Parser.Int(value);
                        break;
                    case "cache bin inds":
                        CacheBinInds = bool.Parse(value);
                        break;
                    case "etd include b":
                        EtdIncludeB = bool.Parse(value);
                        break;
                    case "crosslink":
                        Crosslink = value;
                        break;
                    case "import intensity predictions":
                        // Parsed as a quoted CSV list. An empty value gives zero entries rather
                        // than one empty name.
                        IntensityPredictionsFile = value.Length == 0 ? new string[0] : StringUtils.SplitQuotedCsv(value);
                        break;
                    case "intenspred":
                        IntensPred = bool.Parse(value);
                        break;
                    case "intenspredmodelretrain":
                        IntensPredModelReTrain = bool.Parse(value);
                        break;
                    case "fasta file path":
                        // Per-file columns are parsed as quoted CSV and matched to files by
                        // position. An empty value gives zero entries.
                        fastaFilePath = value.Length == 0 ? new string[0] : StringUtils.SplitQuotedCsv(value);
                        break;
                    case "identifier parse rule":
                        identifierParseRule = value.Length == 0 ? new string[0] : StringUtils.SplitQuotedCsv(value);
                        break;
                    case "description parse rule":
                        descriptionParseRule = value.Length == 0 ? new string[0] : StringUtils.SplitQuotedCsv(value);
                        break;
                    case "taxonomy parse rule":
                        taxonomyParseRule = value.Length == 0 ? new string[0] : StringUtils.SplitQuotedCsv(value);
                        break;
                    case "taxonomy id":
                        taxonomyId = value.Length == 0 ? new string[0] : StringUtils.SplitQuotedCsv(value);
                        break;
                    case "variation parse rule":
                        variationParseRule = value.Length == 0 ? new string[0] : StringUtils.SplitQuotedCsv(value);
                        break;
                    case "modification parse rule":
                        modificationParseRule = value.Length == 0 ? new string[0] : StringUtils.SplitQuotedCsv(value);
                        break;
                    case "fasta file path pg":
                        fastaFilePathPg = value.Length == 0 ? new string[0] : StringUtils.SplitQuotedCsv(value);
                        break;
                    case "identifier parse rule pg":
                        identifierParseRulePg = value.Length == 0 ? new string[0] : StringUtils.SplitQuotedCsv(value);
                        break;
                    case "description parse rule pg":
                        descriptionParseRulePg = value.Length == 0 ? new string[0] : StringUtils.SplitQuotedCsv(value);
                        break;
                    case "taxonomy parse rule pg":
                        taxonomyParseRulePg = value.Length == 0 ? new string[0] : StringUtils.SplitQuotedCsv(value);
                        break;
                    case "taxonomy id pg":
                        taxonomyIdPg = value.Length == 0 ? new string[0] : StringUtils.SplitQuotedCsv(value);
                        break;
                    case "variation parse rule pg":
                        variationParseRulePg = value.Length == 0 ? new string[0] : StringUtils.SplitQuotedCsv(value);
                        break;
                    case "modification parse rule pg":
                        modificationParseRulePg = value.Length == 0 ? new string[0] : StringUtils.SplitQuotedCsv(value);
                        break;
                    // This key is accepted and ignored, so it is not reported as unknown.
                    case "empirical correction":
                        break;
                    default:
                        // Unknown keys are printed to the console and skipped instead of failing
                        // the read.
                        Console.WriteLine("Unknown key: " + name);
                        break;
                }
                // Runs after every line inside the loop, so the final lists are built from the
                // columns as they stand after the last line. Each rebuild requires every non-null
                // column to have at least as many entries as the path list at that moment;
                // otherwise CreateFastaFiles indexes past the end of the shorter column.
                FastaFiles = CreateFastaFiles(fastaFilePath, identifierParseRule, descriptionParseRule, taxonomyParseRule, taxonomyId, variationParseRule, modificationParseRule);
                FastaFilesPg = CreateFastaFiles(fastaFilePathPg, identifierParseRulePg, descriptionParseRulePg, taxonomyParseRulePg, taxonomyIdPg, variationParseRulePg, modificationParseRulePg);
            }
        }


        /// <summary>
        /// Zips the seven parallel arrays into one FastaFileInfo per path. A null column gives ""
        /// for every file. A non-null column must be at least as long as the path array, and any
        /// extra entries are ignored. Example: paths ["a","b"], identifier rules ["r1","r2"] and a
        /// null taxonomy column give two entries whose taxonomy rule is "".
        /// </summary>
        internal static FastaFileInfo[] CreateFastaFiles(string[] fastaFilePath1, string[] identifierParseRule1, string[] descriptionParseRule1, string[] taxonomyParseRule1, string[] taxonomyId1, string[] variationParseRule1, string[] modificationParseRule1)
        {
            // With no paths there are no files, whatever the other columns hold.
            if (fastaFilePath1 == null || fastaFilePath1.Length == 0)
            {
                return new FastaFileInfo[0];
            }
            var n = fastaFilePath1.Length;
            var fastaFiles = new FastaFileInfo[n];
            for (var i = 0; i < n; i++)
            {
                fastaFiles[i] = new FastaFileInfo(fastaFilePath1[i], identifierParseRule1 != null ? identifierParseRule1[i] : "", descriptionParseRule1 != null ? descriptionParseRule1[i] : "",
                    taxonomyParseRule1 != null ? taxonomyParseRule1[i] : "", taxonomyId1 != null ? taxonomyId1[i] : "", variationParseRule1 != null ? variationParseRule1[i] : "", modificationParseRule1 != null ? modificationParseRule1[i] : "");
            }
            return fastaFiles;
        }


        /// <summary>
        /// Uses the same comma splitting as the list keys in the reader: empty entries are dropped,
        /// and an empty value gives an empty array.
        /// </summary>
        private static string[] Split(string value)
        {
            return value.Length > 0 ? value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
        }


        /// <summary>
        /// Splits on tabs into groups, then splits each group on commas. Empty groups are dropped,
        /// so "A,B\t\tC" gives [["A","B"],["C"]], and the group count can be lower than the number
        /// of tabs plus one. An empty value gives an empty array.
        /// </summary>
        private static string[][] SplitAddMods(string value)
        {
            if (value.Length > 0)
            {
                var tmp = value.Split(new[] { '\t' }, StringSplitOptions.RemoveEmptyEntries);
                var result = new string[tmp.Length][];
                for (var i = 0; i < result.Length; i++)
                {
                    result[i] = Split(tmp[i]);
                }
                return result;
            }
            return new string[0][];
        }


        /// <summary>
        /// Unlike SplitAddMods, this keeps empty groups, so "A,B;;C" gives [["A","B"],[],["C"]] and
        /// group positions are preserved. Names within a group are split on ',' without dropping
        /// empties, so "A,,B" gives three names, the middle one "".
        /// </summary>
        private static string[][] LabelModsFromString(string value)
        {
            value = value.Trim();
            if (value.Length == 0)
            {
                return new string[0][];
            }
            var s = value.Split(';');
            var mods = new string[s.Length][];
            for (var i = 0; i < mods.Length; i++)
            {
                mods[i] = s[i].Length > 0 ? s[i].Split(',') : new string[0];
            }
            return mods;
        }


        /// <summary>
        /// Copies fragment matching settings from the spectrum settings and scoring settings from
        /// the fragmentation type, overwriting any values read earlier. Apart from reading text,
        /// this is the only way to set TopxWindow. MassAnalyzer is not touched.
        /// </summary>
        public void SetFromFragmentationType(FragmentSpectrumSettings ftd, FragmentationTypeSettings fts)
        {
            FragmentIonTol = ftd.MatchTolerance;
            // Uses the same unit strings the text reader accepts.
            FragmentIonTolUnit = ftd.MatchToleranceInPpm ? "ppm" : "Da";
            HigherCharges = ftd.HigherCharges;
            IncludeWater = ftd.IncludeWater;
            IncludeAmmonia = ftd.IncludeAmmonia;
            DependentLosses = ftd.DependentLosses;
            Topx = ftd.Topx;
            TopxWindow = ftd.TopxInterval;
            FragType = fts.Name;
            Connected = fts.Connected;
            ConnectedScore0 = fts.ConnectedScore0;
            ConnectedScore1 = fts.ConnectedScore1;
            ConnectedScore2 = fts.ConnectedScore2;
            InternalFragments = fts.InternalFragments;
            InternalFragmentWeight = fts.InternalFragmentWeight;
            InternalFragmentAas = fts.InternalFragmentAas;
        }




        /// <summary>
        /// Writes the parameter file.
        /// </summary>
        public void Write(string parameterFile)
        {
            // File.CreateText replaces any existing file. One line is written per property, with
            // keys that match the reader's cases after lower-casing; the "Unit" spellings below
            // still match for that reason.
            var writer = File.CreateText(parameterFile);
            // Enzymes are joined with ',' and read back through the same comma split.
            writer.WriteLine("enzymes=" + StringUtils.Concat(",", Enzymes));
            writer.WriteLine("enzyme mode=" + EnzymeMode);
            // String concatenation of a bool gives "True" or "False", which bool.Parse reads back.
            writer.WriteLine("independent enzymes=" + IndependentEnzymes);
            writer.WriteLine("variation mode=" + VariationModeString);
            writer.WriteLine("variable modifications=" + StringUtils.Concat(",", VariableModifications));
            writer.WriteLine("multi modifications=" + StringUtils.Concat(",", MultiModifications));
            writer.WriteLine("fixed modifications=" + StringUtils.Concat(",", FixedModifications));
            // Label groups are joined with ';' and names with ',', the form LabelModsFromString
            // parses.
            writer.WriteLine("label modifications=" + StringUtils.Concat(";", ",", LabelModifications));
            writer.WriteLine("has additional variable modifications=" + HasAdditionalVariableModifications);
            // Groups are joined with a tab and names with ',', matching SplitAddMods. An empty
            // group written here will not survive a read, because empty groups are dropped there.
            writer.WriteLine("additional variable modifications=" + StringUtils.Concat("\t", ",", AdditionalVariableModifications));
            writer.WriteLine("additional variable modification proteins=" + StringUtils.Concat("\t", ",", AdditionalVariableModificationProteins));
            writer.WriteLine("peptide mass tolerance=" + Parser.ToString(PeptideMassTol));
            writer.WriteLine("max peptide mass=" + Parser.ToString(MaxPeptideMass));
            writer.WriteLine("max combinations=" + Parser.ToString(MaxCombinations));
            writer.WriteLine("max charge=" + Parser.ToString(MaxCharge));
            writer.WriteLine("peptide mass tolerance Unit=" + PeptideMassTolUnit);
            writer.WriteLine("fragment mass tolerance=" + Parser.ToString(FragmentIonTol));
            writer.WriteLine("fragment mass tolerance Unit=" + FragmentIonTolUnit);
            writer.WriteLine("top peaks=" + Parser.ToString(Topx));
            writer.WriteLine("top peaks window=" + Parser.ToString(TopxWindow));
            writer.WriteLine("max missed cleavages=" + Parser.ToString(MaxMissedCleavages));
            // Each FASTA list is split back into per-file columns, and each column is written as
            // quoted CSV under the keys the reader collects. CreateFastaFiles can therefore
            // rebuild the same files by position.
            writer.WriteLine("fasta file path=" + StringUtils.JoinQuotedCsv(FastaFileInfo.GetFastaFilePath(FastaFiles)));
            writer.WriteLine("identifier parse rule=" + StringUtils.JoinQuotedCsv(FastaFileInfo.GetIdentifierParseRule(FastaFiles)));
            writer.WriteLine("description parse rule=" + StringUtils.JoinQuotedCsv(FastaFileInfo.GetDescriptionParseRule(FastaFiles)));
            writer.WriteLine("taxonomy parse rule=" + StringUtils.JoinQuotedCsv(FastaFileInfo.GetTaxonomyParseRule(FastaFiles)));
            writer.WriteLine("taxonomy id=" + StringUtils.JoinQuotedCsv(FastaFileInfo.GetTaxonomyId(FastaFiles)));
            writer.WriteLine("variation parse rule=" + StringUtils.JoinQuotedCsv(FastaFileInfo.GetVariationParseRule(FastaFiles)));
            writer.WriteLine("modification parse rule=" + StringUtils.JoinQuotedCsv(FastaFileInfo.GetModificationParseRule(FastaFiles)));
            writer.WriteLine("fasta file path pg=" + StringUtils.JoinQuotedCsv(FastaFileInfo.GetFastaFilePath(FastaFilesPg)));
            writer.WriteLine("identifier parse rule pg=" + StringUtils.JoinQuotedCsv(FastaFileInfo.GetIdentifierParseRule(FastaFilesPg)));
            writer.WriteLine("description parse rule pg=" + StringUtils.JoinQuotedCsv(FastaFileInfo.GetDescriptionParseRule(FastaFilesPg)));
            writer.WriteLine("taxonomy parse rule pg=" + StringUtils.JoinQuotedCsv(FastaFileInfo.GetTaxonomyParseRule(FastaFilesPg)));
            writer.WriteLine("taxonomy id pg=" + StringUtils.JoinQuotedCsv(FastaFileInfo.GetTaxonomyId(FastaFilesPg)));
            writer.WriteLine("variation parse rule pg=" + StringUtils.JoinQuotedCsv(FastaFileInfo.GetVariationParseRule(FastaFilesPg)));
            writer.WriteLine("modification parse rule pg=" + StringUtils.JoinQuotedCsv(FastaFileInfo.GetModificationParseRule(FastaFilesPg)));
            writer.WriteLine("decoy mode=" + DecoyMode);
            writer.WriteLine("include contaminants=" + IncludeContaminants);
            writer.WriteLine("include water=" + IncludeWater);
            writer.WriteLine("include ammonia=" + IncludeAmmonia);
            writer.WriteLine("dependent losses=" + DependentLosses);
            writer.WriteLine("special aas=" + SpecialAas);
            writer.WriteLine("higher charges=" + HigherCharges);
            writer.WriteLine("fragmentation type=" + FragType);
            writer.WriteLine("mass analyzer=" + MassAnalyzer);
            writer.WriteLine("max number of modifications=" + Parser.ToString(MaxNmods));
            writer.WriteLine("min peptide length no enzyme=" + Parser.ToString(MinPepLenNoEnzyme));
            writer.WriteLine("max peptide length no enzyme=" + Parser.ToString(MaxPepLenNoEnzyme));
            writer.WriteLine("number of candidates=" + Parser.ToString(NumberOfCandidates));
            writer.WriteLine("disable md5=" + DisableMd5);
            writer.WriteLine("connected=" + Connected);
            writer.WriteLine("connected score0=" + Parser.ToString(ConnectedScore0));
            writer.WriteLine("connected score1=" + Parser.ToString(ConnectedScore1));
            writer.WriteLine("connected score2=" + Parser.ToString(ConnectedScore2));
            writer.WriteLine("internal fragments=" + Parser.ToString(InternalFragments));
            writer.WriteLine("internal fragment weight=" + Parser.ToString(InternalFragmentWeight));
            writer.WriteLine("internal fragment aas=" + Parser.ToString(InternalFragmentAas));
            writer.WriteLine("cache size=" + Parser.ToString(CacheSize));
            writer.WriteLine("cache bin inds=" + CacheBinInds);
            writer.WriteLine("etd include b=" + EtdIncludeB);
            writer.WriteLine("crosslink=" + Crosslink);
            writer.WriteLine("import intensity predictions=" + StringUtils.JoinQuotedCsv(IntensityPredictionsFile));
            writer.WriteLine("intenspred=" + IntensPred);
            writer.WriteLine("intenspredmodelretrain=" + IntensPredModelReTrain);
            writer.Close();
            writer.Dispose();
        }


        /// <summary>
        /// Reassigns this object's list. Because Clone copies FixedModifications, the change does
        /// not reach a clone made earlier.
        /// </summary>
        public void AddFixedModification(string s)
        {
            FixedModifications = ArrayUtils.Concat(FixedModifications, s);
        }


        /// <summary>
        /// Makes a shallow copy, except that the fixed, variable and multi modification lists are
        /// copied so the clone can change them independently; those three must be non-null. Label
        /// and additional modifications, enzymes, both FASTA lists and the intensity prediction
        /// files remain shared between the copies.
        /// </summary>
        public object Clone()
        {
            var result = (AndromedaParams)MemberwiseClone();
            result.FixedModifications = (string[])FixedModifications.Clone();
            result.VariableModifications = (string[])VariableModifications.Clone();
            result.MultiModifications = (string[])MultiModifications.Clone();
            return result;
        }


        /// <summary>
        /// For "Da", the tolerance is multiplied by charge: 0.5 Da at charge 3 gives 1.5. For ppm,
        /// it scales with the mass and ignores charge: 4.5 ppm at m = 2000 gives 4.5 × 2000 / 1e6 =
        /// 0.009. Any unit other than "da", ignoring case, falls through to the ppm branch.
        /// </summary>
        public double GetPeptideDeltaM(double m, int charge)
        {
            if (PeptideMassTolUnit.ToLower().Equals("da"))
            {
                return PeptideMassTol * charge;
            }
            return PeptideMassTol * m / 1e6;
        }


        /// <summary>
        /// Reading converts through StringToDecoyMode, which throws for unknown text. Setting
        /// stores the string that DecoyModeToString produces.
        /// </summary>
        public DecoyMode DecoyModeEnum { get { return StringToDecoyMode(DecoyMode); } set { DecoyMode = DecoyModeToString(value); } }


        /// <summary>
        /// Matching ignores case. "reverse" maps to revert and "random" to randomize, which is the
        /// inverse of DecoyModeToString. Any other text throws.
        /// </summary>
        public static DecoyMode StringToDecoyMode(string s)
        {
            switch (s.ToLower())
            {
                case "none":
                    return BaseLibS.Ms.Decoy.DecoyMode.none;
                case "reverse":
                    return BaseLibS.Ms.Decoy.DecoyMode.revert;
                case "random":
                    return BaseLibS.Ms.Decoy.DecoyMode.randomize;
                case "reward":
                    return BaseLibS.Ms.Decoy.DecoyMode.reward;
                default:
                    throw new Exception("Never get here.");
            }
        }


        /// <summary>
        /// Inverse of StringToDecoyMode. These strings are what Write stores and the reader
        /// accepts.
        /// </summary>
        public static string DecoyModeToString(DecoyMode decoyMode)
        {
            switch (decoyMode)
            {
                case BaseLibS.Ms.Decoy.DecoyMode.none:
                    return "none";
                case BaseLibS.Ms.Decoy.DecoyMode.revert:
                    return "reverse";
                case BaseLibS.Ms.Decoy.DecoyMode.randomize:
                    return "random";
                case BaseLibS.Ms.Decoy.DecoyMode.reward:
                    return "reward";
                default:
                    throw new Exception("Never get here.");
            }
        }


        /// <summary>
        /// Returns the stored array itself, not a copy, so changes to the returned array change
        /// this object.
        /// </summary>
        public string[][] GetLabelModifications()
        {
            var result = LabelModifications;
            return result;
        }


        /// <summary>
        /// Converts on each access. It throws if EnzymeMode holds text not produced by
        /// EnzymeModeToString, because the match is case-sensitive.
        /// </summary>
        public EnzymeMode EnzymeModeEnum { get { return StringToEnzymeMode(EnzymeMode); } }


        /// <summary>
        /// Never throws for unknown text, since StringToVariationMode returns none instead.
        /// </summary>
        public VariationMode VariationModeEnum { get { return StringToVariationMode(VariationModeString); } }


        public static string DecoyModeStringFromStrategy(DecoyStrategy decoyStrategy)
        {
            // A null strategy counts as no decoys and gives "none".
            return DecoyModeToString(decoyStrategy == null ? BaseLibS.Ms.Decoy.DecoyMode.none : decoyStrategy.DecoyMode);
        }


        /// <summary>
        /// FASTA is written as "file", the string that StringToVariationMode maps back to FASTA.
        /// Any other enum value throws.
        /// </summary>
        public static string VariationModeStringFromEnum(VariationMode mutationMode)
        {
            switch (mutationMode)
            {
                case VariationMode.none:
                    return "none";
                case VariationMode.codons:
                    return "codons";
                case VariationMode.FASTA:
                    return "file";
                default:
                    throw new Exception("Never get here.");
            }
        }


        /// <summary>
        /// Matching is case-sensitive. Unknown text and null both reach the default branch and give
        /// none rather than throwing, unlike the enzyme and decoy parsers.
        /// </summary>
        public static VariationMode StringToVariationMode(string str)
        {
            switch (str)
            {
                case "none":
                    return VariationMode.none;
                case "codons":
                    return VariationMode.codons;
                case "file":
                    return VariationMode.FASTA;
                default:
                    return VariationMode.none;
            }
        }
    }
}
