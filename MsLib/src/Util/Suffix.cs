/*
 * Holds, as public static strings, the file-name pieces used to build the names of the program's
 * files, plus helpers that pick a suffix from a QueryType or extend a parameter string. The fields
 * fall into four kinds: extensions starting with a dot, bare fragments for joining into longer
 * names, underscore-led endings and complete file names ending in .txt or .ser. Iden, IdenAll,
 * IdenCross and Dep share one pattern, mapping three QueryType values to suffixes that differ only
 * in their prefix. The fields are plain static fields rather than constants or readonly, so an
 * assignment anywhere changes the name every caller sees.
 */
namespace MsLib.Util
{
    /// <summary>
    /// Contains the names for all files to keep track of formatting in all files
    /// </summary>
    public class Suffix
    {
        /// <summary>
        /// Extensions in this group begin with a dot and can be appended directly to a base name.
        /// Many come in pairs that differ only by a neucode part, such as peaks and peaksNeucode or
        /// peaksInt and peaksIntNeucode.
        /// </summary>
        public static string peaks = ".peaks";
        public static string peaksNeucode = ".peaksneucode";
        public static string peaksI = ".peaksi";
        public static string peaksNeucodeI = ".peaksneucodei";
        public static string peaksT2 = ".peaks_t2";
        public static string peaksSimT2 = ".peakssim_t2";
        public static string peaksMinT = ".peaks_mint";
        public static string peaksMinTind = ".peaks_mintInd";
        public static string peaksMinM = ".peaks_minm";
        public static string peaksMaxM = ".peaks_maxm";
        public static string peaksMinTNeucode = ".peaks_mintneucode";
        public static string peaksMinTindNeucode = ".peaks_mintindneucode";
        public static string peaksMinMNeucode = ".peaks_minmneucode";
        public static string peaksMaxMNeucode = ".peaks_maxmneucode";
        public static string peaksMaxT = ".peaks_maxt";
        public static string peaksMaxTind = ".peaks_maxtInd";
        public static string peaksMaxTNeucode = ".peaks_maxtneucode";
        public static string peaksMaxTindNeucode = ".peaks_maxtindneucode";
        public static string peaksCmz = ".peaks_cmz";
        public static string peaksCmzNeucode = ".peaks_cmzneucode";
        public static string peaksInt = ".peaks_int";
        public static string peaksIntNeucode = ".peaks_intneucode";
        public static string peaksFilePos = ".peaks_filepos";
        public static string peaksFilePosNeucode = ".peaks_fileposneucode";
        public static string neucodeClusters = ".neuClust";
        public static string neucodePeakToCluster = ".neuPeakToClust";
        public static string peaksIcl = ".peaks_icl";
        public static string requant = ".requant";
        public static string tags = ".tags";
        public static string mDiff = ".mdiff";
        public static string apl = ".apl";
        public static string apar = ".apar";
        public static string aplBin = ".aplbin";
        public static string aplInd = ".aplind";
        public static string aplBin3 = ".aplbin3";
        public static string aplInd3 = ".aplind3";
        /// <summary>
        /// These fragments carry no leading dot or underscore, so they are pieces to be placed
        /// inside a longer name rather than complete extensions.
        /// </summary>
        public static string ms3 = "ms3";
        public static string I = "i";
        public static string t1 = "_t1";
        public static string t2 = "_t2";
        public static string sim = "sim";
        public static string neucode = "neucode";
        public static string mbrFdr = "mbrfdr";
        public static string errNorm = ".errnorm";
        public static string cPairs = ".cpairs";
        public static string intCor = ".intcor";
        public static string quart = ".quart";
        public static string msmsMat = ".msmsmat";
        public static string msmsMatSil = ".msmsmatsil";
        public static string msmsMatSim = ".msmsmatsim";
        /// <summary>
        /// dotVer and ver hold the same text with and without the leading dot, so either form can
        /// be joined as needed.
        /// </summary>
        public static string dotVer = ".ver";
        public static string ver = "ver";
        public static string cal = ".cal";
        public static string calTims = ".calTims";
        public static string compred = ".compred";
        public static string If = ".if";
        public static string ifm = ".ifm";
        public static string pd = ".pd";
        public static string rMsms = ".rmsms";
        public static string frfp = ".frfp";
        public static string mt = ".mt";
        public static string peakProp = ".peakProp";

        public static string scanInfoS = "_scaninfos";
        public static string scanInfoI = "_scaninfoi";
        public static string scanInfoP = "_scaninfop";
        public static string scanInfoSSim = "_scaninfossim";
        public static string scanInfoISim = "_scaninfoisim";
        public static string scanInfoPSim = "_scaninfopsim";
        public static string scanNum = "_scannum";
        public static string evidenceInd = "_evInd";
        public static string mzRtInfo = "_mzrtinfo";
        public static string mzImsInfo = "_mzimsinfo";
        public static string ionCounts = ".ioncounts";
        public static string count = "_count";
        public static string countDia = "_countdia";
        public static string countNeucode = "_countneucode";
        public static string sil = ".sil";
        public static string silSim = ".silsim";
        public static string iso = ".iso";
        public static string diaCount = ".diaCount";
        public static string isoSim = ".isosim";
        /// <summary>
        /// Some values chain two extensions, such as .iso.apar and .sil0.apl. isoUnderscore ends in
        /// an underscore so that a further part can follow it.
        /// </summary>
        public static string isoApar = ".iso.apar";
        public static string isoUnderscore = ".iso_";
        public static string sil0Apl = ".sil0.apl";
        public static string isoApl = ".iso.apl";
        public static string peakApl = ".peak.apl";
        public static string peak = ".peak";
        public static string tmp1 = "_tmp1";
        public static string compl = ".compl";
        public static string res = ".res";
        /// <summary>
        /// underscore and dot are single separator characters for joining the other parts.
        /// </summary>
        public static string underscore = "_";
        public static string dot = ".";
        
        /// <summary>
        /// These are full file names rather than suffixes. Several .ser names sit beside a .txt of
        /// the same stem, such as proteinGroups.txt and proteinGroups.ser.
        /// </summary>
        public static string runningTimes = "runningTimes.txt";
        public static string recal = "recal.txt";
        public static string proteinGroupsTxt = "proteinGroups.txt";
        public static string proteinGroupsSer = "proteinGroups.ser";
        public static string sites = "Sites.txt";
        public static string summary = "summary.txt";
        public static string parameters = "parameters.txt";
        public static string peptidesTxt = "peptides.txt";
        public static string modSpecificPeptides = "modificationSpecificPeptides.txt";
        public static string evidence = "evidence.txt";
        public static string msmsTxt = "msms.txt";
        public static string msmsScansTxt = "msmsScans.txt";
        public static string msmsSer = "msms.ser";
        public static string isotopicClustersTxt = "isotopicClusters.txt";
        public static string isotopicClustersSer = "isotopicClusters.ser";
        public static string isotopicClustersPos = "isotopicClustersPos";
        public static string matchedFeatures = "matchedFeatures.txt";
        public static string proteinSummary = "proteinSummary.txt";
        
        /// <summary>
        /// Names without a leading separator, some holding dotted parts such as peptides.short and
        /// peptides.ind_tmp. match has dots on both sides, so it goes between two other parts.
        /// </summary>
        public static string tmpPeptideFiles = "tmpPeptideFiles";
        public static string peptides = "peptides";
        public static string peptidesShort = "peptides.short";
        public static string peptidesInd = "peptides.ind";
        public static string peptidesStat = "peptides.stat";
        public static string peptidesIndTmp = "peptides.ind_tmp";
        public static string tmpClusters = "_tmpclusters";
        public static string shapes = "shapes";
        public static string index = "index";
        public static string analysisBaf = "analysis.baf";
        public static string match = ".match.";
        public static string tmpMassLists = "tmpMassLists";
        public static string matchesFilePos = "matchesFilePos";
        public static string repQuant = ".repQuant";
        public static string neuQuant = ".neuQuant";
        public static string isoCalc = ".isoCalc";
        public static string aplFiles = "aplfiles";
        public static string idenSp = ".idensp";
        public static string idenSpCross = ".idenspCross";
        public static string idenDiaPrec = ".idenDiaPrec";
        public static string idenDiaNoPrec = ".idenDiaNoPrec";
        public static string libMatch = ".libMatch";

        /// <summary>
        /// Returns the suffix for the given query type, or null for any QueryType value other than
        /// the three listed, so a caller building a path from the result must handle null.
        /// </summary>
        public static string Iden(QueryType type)
        {
            string suffix = null;
            switch (type)
            {
                case QueryType.Multiplet: suffix = ".iden_sil"; break;
                case QueryType.Isotope: suffix = ".iden_iso"; break;
                case QueryType.Peak: suffix = ".iden_peak"; break;
            }
            return suffix;
        }

        /// <summary>
        /// Same three-way mapping as Iden with an idenAll prefix; unmatched types give null.
        /// </summary>
        public static string IdenAll(QueryType type)
        {
            string suffix = null;
            switch (type)
            {
                case QueryType.Multiplet: suffix = ".idenAll_sil"; break;
                case QueryType.Isotope: suffix = ".idenAll_iso"; break;
                case QueryType.Peak: suffix = ".idenAll_peak"; break;
            }
            return suffix;
        }

        /// <summary>
        /// Same three-way mapping as Iden with an idenCross prefix; unmatched types give null.
        /// </summary>
        public static string IdenCross(QueryType type)
        {
            string suffix = null;
            switch (type)
            {
                case QueryType.Multiplet: suffix = ".idenCross_sil"; break;
                case QueryType.Isotope: suffix = ".idenCross_iso"; break;
                case QueryType.Peak: suffix = ".idenCross_peak"; break;
            }
            return suffix;
        }

        /// <summary>
        /// Same three-way mapping with a dep prefix; Multiplet, for example, returns .dep_sil.
        /// </summary>
        public static string Dep(QueryType type)
        {
            string suffix = null;
            switch (type)
            {
                case QueryType.Multiplet: suffix = ".dep_sil"; break;
                case QueryType.Isotope: suffix = ".dep_iso"; break;
                case QueryType.Peak: suffix = ".dep_peak"; break;
            }
            return suffix;
        }

        /// <summary>
        /// An empty parameter string gives allSpectra with no leading dot, while "abc" gives
        /// "abc.allSpectra". A null string throws on the Length access.
        /// </summary>
        public static string AppendAllSpectra(string parameterString)
        {
            if (parameterString.Length == 0) return "allSpectra";
            return parameterString + ".allSpectra";
        }
    }
}
