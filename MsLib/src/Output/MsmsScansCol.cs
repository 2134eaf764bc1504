/*
 * Holds the header strings for the MS/MS scans table as constants, grouped by blank lines: general
 * scan fields, identification fields, MS-scan and reporter fields, two sets of DN fields, DP
 * fields and PASEF fields. Being const, their values are copied into referencing code at build
 * time, so a changed text needs those callers rebuilt. Several fields share names and texts with
 * MsmsCol; precurInt shares the name but differs in case.
 */
namespace MsLib.Output
{
    public static class MsmsScansCol
    {
        /// <summary>
        /// The first group holds per-scan acquisition values and identification flags such as
        /// Identified, Reverse and Matched.
        /// </summary>
        public const string rawFile = "Raw file";
        public const string scanNumber = "Scan number";
        public const string retentionTime = "Retention time";
        public const string ionInjTime = "Ion injection time";
        public const string totalIonCurr = "Total ion current";
        public const string collEnergy = "Collision energy";
        public const string summations = "Summations";
        public const string basePeakInt = "Base peak intensity";
        public const string elapsedTime = "Elapsed time";
        public const string identified = "Identified";
        public const string reverse = "Reverse";
        public const string matched = "Matched";
        public const string msmsIds = "MS/MS IDs";

        /// <summary>
        /// Sequence through scan index mostly repeat MsmsCol texts, but precurInt here reads
        /// 'Precursor intensity' against 'Precursor Intensity' there.
        /// </summary>
        public const string sequence = "Sequence";
        public const string length = "Length";
        public const string filteredPeaks = "Filtered peaks";
        public const string mz = "m/z";
        public const string mass = "Mass";
        public const string charge = "Charge";
        public const string type = "Type";
        public const string frag = "Fragmentation";
        public const string massAnalyzer = "Mass analyzer";
        public const string parentIntFract = "Parent intensity fraction";
        public const string fractTotalSpect = "Fraction of total spectrum";
        public const string basePeakFract = "Base peak fraction";
        public const string precurFullScanNumber = "Precursor full scan number";
        public const string precurInt = "Precursor intensity";
        public const string precurApexFract = "Precursor apex fraction";
        public const string precurApexOffset = "Precursor apex offset";
        public const string precurApexOffsetTime = "Precursor apex offset time";
        public const string scanEventNumber = "Scan event number";
        public const string mods = "Modifications";
        public const string modSequence = "Modified sequence";
        public const string proteins = "Proteins";
        public const string score = "Score";
        public const string pep = "PEP";
        /// <summary>
        /// These four texts keep their short forms, such as 'RawOvFtT', so header comparisons must
        /// match them exactly.
        /// </summary>
        public const string intensCompFactor = "Intens Comp Factor";
        public const string ctcdComp = "CTCD Comp";
        public const string rawOvFtT = "RawOvFtT";
        public const string agcFill = "AGC Fill";
        public const string scanIdx = "Scan index";

        /// <summary>
        /// MS-scan, fraction and reporter intensity headers; the corrected field keeps the name
        /// repIntensCorreted.
        /// </summary>
        public const string msScanIdx = "MS scan index";
        public const string msScanNumber = "MS scan number";
        public const string fraction = "Fraction";
        public const string repIntens = "Reporter intensity";
        public const string repIntensCorreted = "Reporter intensity corrected";

        public const string reporterPif = "Reporter PIF";
        public const string reporterFraction = "Reporter fraction";

        /// <summary>
        /// DN headers come in two sets: fields ending in 2 repeat the first set's text with 2
        /// appended, and 'DN Score diff' follows both sets.
        /// </summary>
        public const string dnSequence = "DN Sequence";
        public const string dnScore = "DN Score";
        public const string dnNormScore = "DN Normalized Score";
        public const string dnNtermMass = "DN nterm mass";
        public const string dnCtermMass = "DN cterm mass";
        public const string dnMissingMass = "DN missing mass";
        public const string dnSequence2 = "DN Sequence2";
        public const string dnScore2 = "DN Score2";
        public const string dnNormScore2 = "DN Normalized Score2";
        public const string dnNtermMass2 = "DN nterm mass2";
        public const string dnCtermMass2 = "DN cterm mass2";
        public const string dnMissingMass2 = "DN missing mass2";
        public const string dnScoreDiff = "DN Score diff";

        /// <summary>
        /// DP headers all start with 'DP '; field names shorten the text, so dpPosProb is 'DP
        /// positional probability'.
        /// </summary>
        public const string dpMassDiff = "DP mass difference";
        public const string dpTimeDiff = "DP time difference";
        public const string dpScore = "DP score";
        public const string dpPep = "DP PEP";
        public const string dpPosProb = "DP positional probability";
        public const string dpBaseSequence = "DP base sequence";
        public const string dpProbabilities = "DP probabilities";
        public const string dpAA = "DP AA";
        public const string dpBaseRawFile = "DP base raw file";
        public const string dpBaseScanNumber = "DP base scan number";
        public const string dpModScanNumber = "DP mod scan number";
        public const string dpDecoy = "DP decoy";
        public const string dpProteins = "DP proteins";
        /// <summary>
        /// Cluster headers give the index, mass, mass SD, and sizes split into total, forward and
        /// reverse.
        /// </summary>
        public const string dpClusterIdx = "DP cluster index";
        public const string dpClusterMass = "DP cluster mass";
        public const string dpClusterMassSd = "DP cluster mass SD";
        public const string dpClusterSizeTotal = "DP cluster size total";
        public const string dpClusterSizeForward = "DP cluster size forward";
        public const string dpClusterSizeReverse = "DP cluster size reverse";
        public const string dpMod = "DP modification";
        public const string dpPeptideLengthDiff = "DP peptide length difference";
        public const string dpGeneNames = "DP gene names";
        public const string dpProteinNames = "DP protein names";

        /// <summary>
        /// Field names carry a pasef prefix that the texts lack, except 'PASEF precursor IDs';
        /// pasefMeanCollisionEnergy reads 'Average collision energy'.
        /// </summary>
        public const string pasefMeanCollisionEnergy = "Average collision energy";
        public const string pasefSummedTic = "Summed total ion current";
        /// <summary>
        /// 'Precursor retention time' is a separate header from the general 'Retention time' above.
        /// </summary>
        public const string pasefPrecursorRetentionTime = "Precursor retention time";
        public const string pasefPrecursorIDs = "PASEF precursor IDs";
        public const string pasefPrecursorRetentionLength = "Precursor retention length";
        public const string pasefPrecursorIonMobility = "Precursor ion mobility";
        public const string pasefPrecursorIonMobilityWidth = "Precursor ion mobility width";
    }
}
