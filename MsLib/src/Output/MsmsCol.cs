/*
 * Holds the header strings for the MS/MS table as constants, so code that writes or reads the
 * table shares one spelling. Each field is a compile-time const, so other assemblies copy its
 * value in when they are built and must be rebuilt if a header text changes. Many names and texts
 * repeat in MsmsScansCol, but the two classes are separate and have to be edited together wherever
 * they should match.
 */
namespace MsLib.Output
{
    public static class MsmsCol
    {
        /// <summary>
        /// Raw file, scan number and scan index identify the spectrum; the same three texts appear
        /// in MsmsScansCol.
        /// </summary>
        public const string rawFile = "Raw file";
        public const string scanNumber = "Scan number";
        public const string scanIdx = "Scan index";
        public const string sequence = "Sequence";
        public const string length = "Length";
        public const string missedCleav = "Missed cleavages";
        public const string mods = "Modifications";
        public const string modSequence = "Modified sequence";
        public const string proteins = "Proteins";
        public const string geneNames = "Gene Names";
        public const string proteinNames = "Protein Names";
        public const string charge = "Charge";
        public const string fragmentation = "Fragmentation";
        public const string massAnalyzer = "Mass analyzer";
        public const string type = "Type";
        public const string scanEventNumber = "Scan event number";
        public const string isotopeIdx = "Isotope index";
        public const string mz = "m/z";
        public const string mass = "Mass";
        /// <summary>
        /// Gives the mass error in both ppm and Da, plus a separate simple ppm error column.
        /// </summary>
        public const string massErrPpm = "Mass error [ppm]";
        public const string massErrDa = "Mass error [Da]";
        public const string simpleMassErrPpm = "Simple mass error [ppm]";
        public const string retentionTime = "Retention time";
        public const string pep = "PEP";
        public const string score = "Score";
        public const string deltaScore = "Delta score";
        public const string scoreDiff = "Score diff";
        public const string localizationProb = "Localization prob";
        public const string combinatorics = "Combinatorics";
        public const string pif = "PIF";
        public const string fractTotalSpect = "Fraction of total spectrum";
        public const string basePeakFract = "Base peak fraction";
        public const string precurFullScanNumber = "Precursor full scan number";
        /// <summary>
        /// The text uses a capital I, while MsmsScansCol.precurInt uses lowercase, so the two
        /// tables' headers for this column are not identical strings.
        /// </summary>
        public const string precurInt = "Precursor Intensity";
        public const string precurApexFract = "Precursor apex fraction";
        public const string precurApexOffset = "Precursor apex offset";
        public const string precurApexOffsetTime = "Precursor apex offset time";
        /// <summary>
        /// Headers for per-peak columns: matches, intensities, mass deviations in Da and ppm, and
        /// masses.
        /// </summary>
        public const string matches = "Matches";
        public const string intensities = "Intensities";
        public const string massDeviationsDa = "Mass deviations [Da]";
        public const string massDeviationsPpm = "Mass deviations [ppm]";
        public const string masses = "Masses";
        public const string numberOfMatches = "Number of matches";
        public const string intensityCoverage = "Intensity coverage";
        public const string peakCoverage = "Peak coverage";
        public const string neutralLossLevel = "Neutral loss level";
        public const string etdIdentType = "ETD identification type";
        public const string reverse = "Reverse";
        public const string allScores = "All scores";
        public const string allSequences = "All sequences";
        public const string allModSequences = "All modified sequences";
        /// <summary>
        /// id plus the four ID headers link each row to protein groups, peptides, modified peptides
        /// and evidence.
        /// </summary>
        public const string id = "id";
        public const string proteinGroupIds = "Protein group IDs";
        public const string peptideId = "Peptide ID";
        public const string modPeptideId = "Mod. peptide ID";
        public const string evidenceId = "Evidence ID";
        public const string probabilities = "Probabilities";
        public const string scoreDiffs = "Score diffs";
        public const string labelingState = "Labeling state";
        public const string siteIds = "site IDs";
        public const string diagnosticPeak = "Diagnostic peak";
        /// <summary>
        /// The Reporter PIF and Reporter fraction texts equal those in MsmsScansCol.
        /// </summary>
        public const string reporterPif = "Reporter PIF";
        public const string reporterFraction = "Reporter fraction";
    }
}
