/*
 * Holds fixed numeric limits and switches as const fields, plus static bool flags that any code
 * can reassign at run time, some of which follow the build type.
 */
using Utils;

namespace DorleRaLibS.Base
{
    public static class DorleRaConstants
    {
        /// <summary>
        /// Const values are compiled into the code that uses them, so changing one here also
        /// requires rebuilding its callers.
        /// </summary>
        public const int numDiaJobs = 13;
        public const int halfWidthCentroidMs = 2;
        public const int pointsForCentroidMsms = 3;
        public const int minCharge = 1; // needed only for linear model calculation of intensities below first isotope of a given charge
        public const int nMassMatches = 2000000;
        public const int nPeptideSplitU = 100000;
        public const bool hasEasiTag = true;
        public const double dipLimit = 0.015;
        /// <summary>
        /// Unlike the const fields above, these are mutable static fields shared across the whole
        /// process.
        /// </summary>
        public static bool newMbr = true;
        public static bool explicitGcCalls = false;
        public static bool advancedImsSplitting = false;
        public static bool hasProteinTableDepPep = false;
        public static bool useFillTimesForRatioNormalization = true;

        /// <summary>
        /// Each is true only when BuildType.publicVersion is false, evaluated once when this class
        /// is initialized.
        /// </summary>
        public static bool writeIonMobilityProfiles = !BuildType.publicVersion;
        public static bool writeIonMobilityDip = !BuildType.publicVersion;
        public static bool writeDiaLibraryTable = !BuildType.publicVersion;
        public static bool advancedIonMobilityCalc = !BuildType.publicVersion;
        /// <summary>
        /// These switches start from fixed values, independent of the build type.
        /// </summary>
        public static bool hasNewOpenFileDialog = false;
        public static bool hasLfq20 = false;
        public static bool hasLibraryDia = true;
        public static bool hasNoLibraryDia = false;
        public static bool hasLibraryBoxcarDia = false;
        public static bool hasNoLibraryBoxcarDia = false;

        public static bool hasFaims = false;

        public static bool hasTimsSecondPeptide = false;
    }
}
