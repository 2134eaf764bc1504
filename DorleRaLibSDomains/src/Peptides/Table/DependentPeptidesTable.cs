/*
 * Builds and fills the dependent peptides output table, where each row merges every non-decoy
 * dependent peptide hit from all raw files that shares a base sequence, cluster index and
 * modification name. CreateColumns must run before Fill, because Fill and its helpers write cells
 * by the exact column names it adds, including per-run names such as "Base intensity raw file: 0"
 * or per-experiment names. Fill reads each raw file's positional layer and groups hits in a
 * dictionary, first for multiplets and then for isotope clusters, and turns each group into one
 * row. Intensities and heavy/medium/light ratios are aggregated per raw file when no experiments
 * are defined and per experiment otherwise, optionally merged with matched unidentified features
 * from the combined data.
 */
using System;
using System.Globalization;
using BaseLibS.Table;
using BaseLibS.Ms.Data.Protein;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Data.PlistData;
using DorleRaLibS.Domains.Peptides.Dependent;
using BaseLibS.Num;
using DorleRaLibS.Data;
using MsLib.Data.Peptide;
using DorleRaLibS.Domains.Peptides.Features;
using System.Linq;
using System.Collections.Generic;

namespace DorleRaLibS.Domains.Peptides.Table
{
    /// <summary>
    /// Has no fields; every method is static, and all it needs arrives as parameters or is created
    /// locally.
    /// </summary>
    public class DependentPeptidesTable
    {
        /// <summary>
        /// Adds the fixed columns first, then the optional groups, then the per-run or
        /// per-experiment multiplicity columns. The conditions tested here mirror the ones tested
        /// during filling, and filling writes cells by these exact strings. Any renamed column or
        /// changed condition therefore has to be changed in FilldependentPeptideRows and its
        /// helpers as well.
        /// </summary>
        public static void CreateColumns(ITable table, CombinedData data, DorleRaParams mqpar)
        {
            //Header: Modified peptide
            table.AddColumn("Base peptide sequence", 60, ColumnType.String, "Base peptide sequence.\n" +
                "Entries for the dependent peptides table get aggregated if they have the same base peptide sequence, modification and cluster index!");
            //Header: Modification
            table.AddColumn("Modification", 60, ColumnType.String, "Modification.\nEntries for the dependent peptides table get aggregated if they have the same base peptide sequence, modification and cluster index!");
            //header: Cluster index
            table.AddColumn("Cluster index", 60, ColumnType.Integer, "Cluster index\nEntries for the dependent peptides table get aggregated if they have the same base peptide sequence, modification and cluster index!");
            //Header: Cluster mass
            table.AddColumn("Cluster mass", 60, ColumnType.Double, "Cluster mass");
            //Header: Cluster mass SD
            table.AddColumn("Cluster mass SD", 70, ColumnType.Double, "Cluster Mass SD");
            //Header: Cluster size total
            table.AddColumn("Cluster size total", 70, ColumnType.Integer, "Cluster Size Total");
            //Header: Cluster size forward
            table.AddColumn("Cluster size forward", 70, ColumnType.Integer, "Cluster Size Forward");
            //Header: Cluster size reverse
            table.AddColumn("Cluster size reverse", 70, ColumnType.Integer, "Cluster Size Reverse");
            //Header: Base peptide raw file
            table.AddColumn("Base peptide raw file", 60, ColumnType.String, "This column contains the names of raw files that contained the original unmodified base peptide spectrum which were used to search for additional dependent peptides.");
            //Header: Matches in Raw files
            table.AddColumn("Matches in Raw files", 60, ColumnType.String, "This column represents all the raw files where the dependent Peptide could be found.");
            //Header: Type
            table.AddColumn("Type", 120, ColumnType.Label, "The type of detection for the dependent peptide. Multi – A labeling multiplet was detected.\nIso – An isotope pattern was detected.");
            //Header: Localization probability
            table.AddColumn("Localization probability", 60, ColumnType.String,"Base peptide sequence combined with the localization probability of possible canidates for the modification");
            //Header: Max Probability
            table.AddColumn("Max Probability", 60, ColumnType.String, "The column contains the highest probability form an aminoacid canidate.");
            //Header: Posterior error probability
            table.AddColumn("Posterior error probability", 60, ColumnType.Double, "Posterior error probability");
            //Header: Aminoacid localizations
            table.AddColumn("Aminoacid localizations", 60, ColumnType.String, "This contains all the possible amino acid candidates for the modification as well as information if they could be n or c - Terminal.");
            //Header: feature IDs
            table.AddColumn("Feature Ids", 60, ColumnType.String, "The Feature Id can be used with the according raw file to trace a dependent peptide entry back in other tables. E.g: AllPeptides or MatchedFeatures - tables.");
            //Header: Found by
            table.AddColumn("Found by", 60, ColumnType.String, "Information about how Identification and Quantification was acquired. Regular dependent peptide search: base raw file and matched raw file are equal. Dependent base peptide aggregation search: an other raw file was utilized to identify then the one the dep. peptide is in. Match unidentified features: an unidentified feature was detected by match unidentified features but not dependent peptide search.(dependent peptides are unidentified features)");
            //Header: Amount found by regular search
            table.AddColumn("Amount found by regular search", 60, ColumnType.Integer, "Information about how often specific Identification and Quantification was acquired.");
            //Header: Amount found by base peptide aggregation
            table.AddColumn("Amount found by base peptide aggregation", 60, ColumnType.Integer, "Information about how often specific Identification and Quantification was acquired.");
            //Header: Amount found by match unidentified features
            table.AddColumn("Amount found by match unidentified features", 60, ColumnType.Integer, "Information about how often specific Identification and Quantification was acquired.");
            //Header: AllPeptides Ids
            table.AddColumn("AllPeptides Ids", 60, ColumnType.Integer, "This represents the index in the AllPeptides table  of a dependent peptide entry. It's an easier way of finding the dependent peptide entry within the table than with the FeatureId!");
            // These three columns are written only by GetnFillMatchedFeaturesIds, which Fill calls
            // under the same flag.
            if (mqpar.matchUnidentifiedFeatures)
            {
                //Header: Incomplete matched unidentified features indices
                table.AddColumn("Incomplete matched unidentified features indices", 60, ColumnType.Integer, "MatchedUnidentifedFeatures.txt indices of a feature which has not been completly identified by the dependent peptide search. " +
                    "It's an easier way of finding the dependent peptide entry within the table than with the FeatureId and run (by combining featureId and run)! " +
                    "Matched features intensity information can only be utilized if there are experiments specified!");
                //Header: Raw indices of matched unidentified features
                table.AddColumn("Raw indicies of matched unidentified features", 60, ColumnType.Integer, "This column contains the run indices of the extra identified features.");
                //Header: Complete matched unidentified features indices
                table.AddColumn("Complete matched unidentified features indices", 60, ColumnType.Integer, "MatchedUnidentifedFeatures.txt indices of a feature which has been completly identified by the dependent peptide search.");
            }
            //Header: Score
            table.AddColumn("Score", 60, ColumnType.String);
            //Header: Mass difference
            table.AddColumn("Mass difference", 60, ColumnType.Double, "Mass Difference");
            //Header: Time difference
            table.AddColumn("Time difference", 60, ColumnType.Double, "Time Difference");
            //Header: Peptide length difference
            table.AddColumn("Peptide Length Difference", 70, ColumnType.Integer, "Peptide Length Difference");
            //Header: Protein IDs
            table.AddColumn("Protein IDs", 60, ColumnType.String);
            // "Gene names" and "Protein names" are written later only when the combined data
            // reports the same flags.
            if (data.HasGeneNames)
            {
                //Header: Gene names
                table.AddColumn("Gene names", 80, ColumnType.String, "Gene Names");
            }
            if (data.HasProteinNames)
            {
                //Header: Protein names
                table.AddColumn("Protein names", 80, ColumnType.String, "Protein Names");
            }
            //Header: Modification intensities
            table.AddColumn("Modification intensities", 60, ColumnType.Integer);
            //Header: Modification scan numbers
            table.AddColumn("Modification scan numbers", 60, ColumnType.Integer, "The modification scan numbers can be used to search a dependent peptide entry in msmsScans table.");
            // Without experiments, the suffix of each multiplicity column is a raw file index from
            // 0 to FileCount-1. With experiments, it is the experiment name, so every row gets one
            // group of columns per run or per experiment.
            if (!mqpar.HasExperiments)
            {
                CreateMultiplicityColumnsRuns(data, table, mqpar);
            }
            else
            {
                CreateMultiplicityColumnsExp(data, table, mqpar);
            }
        }

        /// <summary>
        /// Adds one column per experiment name by appending the name to the header. For example,
        /// header "Base intensity Exp: " and experiment "A" give "Base intensity Exp: A". The
        /// column order follows the order of the given experiment names.
        /// </summary>
        private static void CreateMultiplicityColumnsExp(string[] exps, string header, ITable table, ColumnType type, 
            DorleRaParams mqpar, string def)
        {
            foreach (var c in exps)
            {
                table.AddColumn(header + c, 60, type, def);
            }

        }

        /// <summary>
        /// Each block loops over all experiments before the next header starts, so the table holds
        /// every "Base intensity" column first, then every "Modification intensity" column, and so
        /// on. Ratio columns depend on each experiment's own multiplicity: 2 or 3 gives the H/L
        /// pair, and only 3 adds the M/L and H/M pairs. An experiment with multiplicity 1 gets only
        /// the intensity and mod/base ratio columns.
        /// </summary>
        private static void CreateMultiplicityColumnsExp(CombinedData data, ITable table, DorleRaParams mqpar)
        {
            //Header: Base intensity Exp:
            var expvalues = mqpar.AllExperimentValues;
            CreateMultiplicityColumnsExp(expvalues, "Base intensity Exp: ", table, ColumnType.Integer, mqpar,
        "This column contains the base intensity for the experiment. If there are multiple dependent peptides found in this raw file than their intensities will get aggregated.");
            //Header: Modification intensity Exp:
            CreateMultiplicityColumnsExp(expvalues, "Modification intensity Exp: ", table, ColumnType.Integer, mqpar,
                "This column contains the modification intensity for the experiment. If there are multiple dependent peptides found in this raw file than their intensities will get aggregated.");
            //Header: Ratio mod/base intensity Exp:
            CreateMultiplicityColumnsExp(expvalues, "Ratio mod/base intensity Exp: ", table, ColumnType.Integer, mqpar,
                "This column contains the ratio between modification and base intensity for the specific experiment.");
            foreach (var exp in expvalues)
            {
                // Doublets and triplets add the same H/L column here; any other multiplicity adds
                // none.
                switch (mqpar.GetGroupParams(exp).Multiplicity)
                {
                    case 2:
                        //Header: Base Ratio H/L Exp:
                        table.AddColumn("Base Ratio H/L Exp: " + exp, 60, ColumnType.Integer, "Dependent peptide search: Base Ratio H/L");
                        break;
                    case 3:
                        //Header: Base Ratio H/L Exp:
                        table.AddColumn("Base Ratio H/L Exp: " + exp, 60, ColumnType.Integer, "Dependent peptide search: Base Ratio H/L");
                        break;
                }

            }
            foreach (var exp in expvalues)
            {
                switch (mqpar.GetGroupParams(exp).Multiplicity)
                {
                    case 2:
                        //Header: Base Ratio H/L normalized Exp:
                        table.AddColumn("Base Ratio H/L normalized Exp: " + exp, 60, ColumnType.Integer, "Base Ratio of heavy to light isotopes normalized");
                        break;
                    case 3:
                        //Header: Base Ratio H/L normalized Exp:
                        table.AddColumn("Base Ratio H/L normalized Exp: " + exp, 60, ColumnType.Integer, "Base Ratio of heavy to light isotopes normalized");
                        break;
                }

            }
            // Only triplet experiments get the medium-label columns, which matches case 3 of
            // FillMultiplicityRows when the suffix is "Exp: ".
            foreach (var exp in expvalues)
            {
                if (mqpar.GetGroupParams(exp).Multiplicity != 3)
                {
                    continue;
                }
                //Header: Base Ratio M/L Exp:
                table.AddColumn("Base Ratio M/L Exp: " + exp, 60, ColumnType.Integer, "Dependent peptide search: Base Ratio M/L");
            }
            foreach (var exp in expvalues)
            {
                if (mqpar.GetGroupParams(exp).Multiplicity != 3)
                {
                    continue;
                }
                //Header: Base Ratio M/L normalized Exp:
                table.AddColumn("Base Ratio M/L normalized Exp: " + exp, 60, ColumnType.Integer, "Dependent peptide search: Base Ratio M/L");
            }
            foreach (var exp in expvalues)
            {
                if (mqpar.GetGroupParams(exp).Multiplicity != 3)
                {
                    continue;
                }
                //Header: Base Ratio H/M Exp:
                table.AddColumn("Base Ratio H/M Exp: " + exp, 60, ColumnType.Integer, "Dependent peptide search: Base Ratio M/L");
            }
            foreach (var exp in expvalues)
            {
                if (mqpar.GetGroupParams(exp).Multiplicity != 3)
                {
                    continue;
                }
                //Header: Base Ratio H/M normalized Exp:
                table.AddColumn("Base Ratio H/M normalized Exp: " + exp, 60, ColumnType.Integer, "Dependent peptide search: Base Ratio M/L");
            }
        }

        /// <summary>
        /// Adds one column per raw file by suffixing the header with the file index. For example,
        /// "Base intensity raw file: " and index 2 give "Base intensity raw file: 2".
        /// FilldependentPeptideRows rebuilds these names from the file index stored with each hit.
        /// </summary>
        private static void CreateMultiplicityColumnsRuns(string header, ITable table, ColumnType type, DorleRaParams mqpar, string def)
        {
            for (int i = 0; i < mqpar.FileCount; i++)
            {
                table.AddColumn(header + i, 60, type, def);
            }
        }

        /// <summary>
        /// Unlike the experiment variant, the ratio columns here depend on the largest multiplicity
        /// over all data, so every raw file gets the same set. MaxMultiplicity 2 adds H/L and
        /// normalized H/L, and 3 adds the M/L, H/L and H/M pairs. Any other value adds only the
        /// three intensity-related column groups.
        /// </summary>
        private static void CreateMultiplicityColumnsRuns(CombinedData data, ITable table, DorleRaParams mqpar)
        {
            //Header: Base intensity raw file
            CreateMultiplicityColumnsRuns("Base intensity raw file: ", table, ColumnType.Integer, mqpar,
            "This column contains the base intensity for the raw file. If there are multiple dependent peptides found in this raw file than their intensities will get aggregated.");
            //Header: Modification intensity raw file
            CreateMultiplicityColumnsRuns("Modification intensity raw file: ", table, ColumnType.Integer, mqpar,
                "This column contains the modification intensity for the raw file. If there are multiple dependent peptides found in this raw file than their intensities will get aggregated.");
            //Header: Ratio mod/base intensity raw file
            CreateMultiplicityColumnsRuns("Ratio mod/base intensity raw file: ", table, ColumnType.Integer, mqpar,
                "This column contains the ratio between modification and base intensity for the specifc raw file.");
            switch (data.MaxMultiplicity)
            {
                case 2:
                    //Header: Base Ratio H/L raw file
                    CreateMultiplicityColumnsRuns("Base Ratio H/L raw file: ", table, ColumnType.Integer, mqpar, "Dependent peptide search: Base Ratio H/L");
                    //Header: Base Ratio H/L normalized raw file
                    CreateMultiplicityColumnsRuns("Base Ratio H/L normalized raw file: ", table, ColumnType.Integer, mqpar, "Base Ratio of heavy to light isotopes normalized");
                    break;
                // For triplets, the pairs are added in the order M/L, H/L, H/M, each followed by
                // its normalized column, which is also the order of list slots 0 to 5 read by
                // FillMultiplicityRows.
                case 3:
                    //Header: Base Ratio M/L raw file
                    CreateMultiplicityColumnsRuns("Base Ratio M/L raw file: ", table, ColumnType.Integer, mqpar, "Dependent peptide search: Base Ratio M/L");
                    //Header: Base Ratio M/L normalized raw file
                    CreateMultiplicityColumnsRuns("Base Ratio M/L normalized raw file: ", table, ColumnType.Integer, mqpar, "Dependent peptide search: Base Ratio medium to light normalized");
                    //Header: Base Ratio H/L raw file
                    CreateMultiplicityColumnsRuns("Base Ratio H/L raw file: ", table, ColumnType.Integer, mqpar, "Dependent peptide search: Base Ratio H/L");
                    //Header: Base Ratio H/L normalized raw file
                    CreateMultiplicityColumnsRuns("Base Ratio H/L normalized raw file: ", table, ColumnType.Integer, mqpar, "Dependent peptide search: Base Ratio heavy to light normalized");
                    //Header: Base Ratio H/M raw file
                    CreateMultiplicityColumnsRuns("Base Ratio H/M raw file: ", table, ColumnType.Integer, mqpar, "Dependent peptide search: Base Ratio H/M");
                    //Header: Base Ratio H/M normalized raw file
                    CreateMultiplicityColumnsRuns("Base Ratio H/M normalized raw file: ", table, ColumnType.Integer, mqpar, "Dependent peptide search: Base Ratio heavy to medium isotopes normalized");
                    break;
            }
        }

        /// <summary>
        /// Fills the table in two passes over all raw files: multiplet hits labelled "Multi" first,
        /// then isotope-cluster hits labelled "Iso". Each pass builds its own grouping dictionary,
        /// so a key present in both passes yields two rows that differ in "Type". The peptide
        /// lookup and the matched-feature lookup are built once here and shared by both passes.
        /// </summary>
        public static void Fill(IDataTable table, DorleRaParams mqpar, CombinedData combineddata, ProteinSet proteinSet)
        {
            //Dictionary with all Unidentfied peptides which are in more than one raw file, indexed by unique filepath+isoindex
            //where peptide index, file indices and filepath + isoindex is handled as a value
            var matchedIds = new Dictionary<string, (int, int[], string[])>();
            //Contains peptideSequence and peptideindex of all identified peptides
            //if data did not come from a dependent peptide search
            var pepdb = CreatePeptidesDb(combineddata);
            // Without this flag the lookup stays empty and the matched-feature columns are never
            // written.
            if (mqpar.matchUnidentifiedFeatures)
            {
                //Unique filepath + isoindex is the key where peptide index and file indices are the values
                matchedIds = CreateMatchedUnidentifiedFeatureIdDb(combineddata);
            }
            //Fill rows
            FilldependentPeptideRows("Multi", true, table, mqpar, combineddata, proteinSet, matchedIds, pepdb);
            FilldependentPeptideRows("Iso", false, table, mqpar, combineddata, proteinSet, matchedIds, pepdb);
        }

        /// <summary>
        /// This function fills all the rows for the dependentPeptides.txt table.
        /// The function trys to combine all identifications from several raw files into one entry.
        /// This gets realised by creating a dictionary with:
        /// key: tuple(base sequence, clusterindex, modification) value: list(mqpar file index, isotope cluster index, all other things)
        /// where all dependentpeptide entries for the same modification and cluster index 
        /// are inside this list and therefore can make aggregated statements.
        /// </summary>
        /// <param name="table"></param>
        /// <param name="mqpar"></param>
        /// <param name="combineddata"></param>
        /// <param name="proteinSet"></param>
        /// <param name="matchedFeatureIDs"></param>
        private static void FilldependentPeptideRows(string type, bool multi, IDataTable table, DorleRaParams mqpar, 
            CombinedData combineddata, ProteinSet proteinSet, Dictionary<string, 
                (int, int[], string[])> matchedFeatureIDs, Dictionary<string, int> pepDb
            )
        {
            // Groups hits across raw files by (base sequence, cluster index, modification name).
            // Each entry holds: file index, cluster index i, localization profile, best
            // probability, PEP, score and cluster mass. It then nests: cluster mass SD, amino-acid
            // localizations, protein IDs, summed intensity, ModIntensity, the id shown as
            // "AllPeptides Ids" and the base file index. Deeper still: forward size, base scan,
            // mod scan, reverse size, length difference, protein names and gene names. The
            // innermost tuple holds mass difference, time difference and the two arrays from
            // GetIntensities. Later code reads fields by ItemN position, so the order must not
            // change.
            var dpciDict = new Dictionary<(string, int, string), List<(int, int, double[], double, double, double,
                double, (double, string[], string[], double, double, int, int, (int, int, int, int, int, string[], string[], 
                (double, double, double[], double[]))))>>();
            // Stays 0 in this method, so the id later written to "AllPeptides Ids" equals the
            // cluster index i.
            int unidtime = 0;
            // One set of aggregation lists is reused for every row of this pass and is cleared
            // before each run or experiment is aggregated.
            List<List<double>> basicAggregation = InitLists();
            //Iterate through all raw files and find all dependentpeptides which are not decoy and fill up the dictionary with information.
            //If equal modification and cluster index then add information to list
            for (int fileidx = 0; fileidx < mqpar.FileCount; fileidx++)
            {
                // A new Run is opened for each file. The loop index, not the path, is what later
                // identifies the run in feature ids, "Matches in Raw files" and the per-run column
                // names.
                string path = mqpar.FilePaths[fileidx];
                var datalayer = new Run(path).GetPosLayer();
                //Get PeakListLayer
                var pl = datalayer.PeakListLayer;
                var reQuant = datalayer.ReQuantResult;
                
                // Multiplet hits and isotope-cluster hits live in separate dependent peptide
                // tables and index different clusters. The table and the loop bound are therefore
                // swapped together for the "Iso" pass.
                var dpi = datalayer.MultiDpi;
                int isoClusterCount = pl.MultipletCount;
                bool useNorm = mqpar.useNormRatiosForOccupancy;
                //Code duplication because multi and non multi peptides match to different isotope clusters
                if (!multi)
                {
                    dpi = datalayer.IsoDpi;
                    isoClusterCount = pl.IsotopeClusterCount;
                }
                // In the "Multi" pass i is a multiplet index, and in the "Iso" pass it is an
                // isotope cluster index. Either way it becomes the feature id of the hit.
                for (int i = 0; i < isoClusterCount; i++)
                {
                    //if part of a multiplet or a singlet with no tandem mass spectra then: nothing
                    if (!multi)
                    {
                        var iso = pl.GetIsotopeCluster(i);
                        // In the "Iso" pass, clusters that belong to a multiplet (MultipletIndex
                        // of 0 or more) are skipped, leaving them to the "Multi" pass.
                        if (iso.MultipletIndex >= 0 || pl.GetMsmsIdsForIsotopeCluster(i).Count < 0)
                        {
                            continue;
                        }
                    }
                    
                    //Get row index belonging to Isocluster
                    var row = dpi.GetRowBySilIsoIndex(i);
                    //If row index < 0 no row matches or isdecoy 
                    if (row < 0 || dpi.GetDecoy(row))
                    {
                        continue;
                    }
                    //get name of base peptide
                    var basepep = dpi.GetBaseSequence(row);
                    //get cluster index
                    int clusterIndex = dpi.GetClusterIndex(row);
                    //Get mod name
                    string mod = dpi.GetModName(row);
                    //Fill key
                    var basepeptpk = (basepep, clusterIndex, mod);
                    //Check if key exists
                    if (!dpciDict.TryGetValue(basepeptpk, out var basepepentry))
                    {
                        // The first hit for a key creates its list, and later hits for the same
                        // key from any file are appended. Entries are therefore ordered by file
                        // index and, within a file, by cluster index.
                        basepepentry = new List<(int, int, double[], double, double, double, double, 
                            (double, string[], string[], double, double, int, int, (int, int, int, int, int,
                            string[], string[],(double, double, double[], double[]))))>();
                        dpciDict[basepeptpk] = basepepentry;
                    }
                    
                    //get modification position
                    int bestMatchIdx = dpi.GetPosition(row);
                    //get all possible modification positions
                    int[] poshits = dpi.GetPositions(row);
                    //Score of one identification
                    double tmpscore = dpi.GetScore(row);
                    //get profile
                    var profile = dpi.GetProfile(row);
                    //round best Probality
                    double bestProb = NumUtils.RoundSignificantDigits(profile[bestMatchIdx], 7);
                    //round pEP
                    double tmppEP = NumUtils.RoundSignificantDigits(dpi.GetPep(row), 5);
                    //Get cluster mass
                    double tmpclustmass = NumUtils.RoundSignificantDigits(dpi.GetClusterMass(row), 4);
                    //Get cluster massSD
                    double tmpclustmassSD = NumUtils.RoundSignificantDigits(dpi.GetClusterMassError(row), 4);
                    //Get base file index
                    int tmpbasefileindex = dpi.GetBaseFileIndex(row);
                    //Protein Ids
                    var tmpproteinIdsofDependent = dpi.GetProteinIds(row, proteinSet);
                    //Experimental Id of the current dependent Peptide
                    int expId = unidtime + i;
                    //Change aminoacid numbers to aminoacids
                    var aafrommod = AllPeptidesTable.GetAaofModifications(poshits, basepep);
                    //Get forwardsize
                    int forwardcluster = dpi.GetForwardClusterSize(row);
                    //Get reversesize
                    int reverseCluster = dpi.GetReverseClusterSize(row);
                    //Get peptide lenght difference
                    int pepLengthDif = dpi.GetPepLengthDifference(row);
                    //Get Protein Names
                    var proteinNames = dpi.GetProteinNames(row, proteinSet);
                    //Get gene Names
                    var geneNames = dpi.GetGeneNames(row, proteinSet);
                    //Get mass difference
                    var massDifference = NumUtils.RoundSignificantDigits(dpi.GetMassDifference(row), 7);
                    //Get time diference
                    var timeDifference = NumUtils.RoundSignificantDigits(dpi.GetTimeDifference(row), 4);
                    //Get basescannumer
                    int basescannumber = dpi.GetBaseScanNumber(row);
                    //Get modscannumber
                    int modscannumber = dpi.GetModScanNumber(row);
                    // The group parameters come from the hit's base file, which can differ from
                    // the file being read. They supply the reQuantify flag passed on to
                    // GetIntensities.
                    GroupParams group = mqpar.GetGroupParamsForFile(dpi.GetBaseFileIndex(row));
                    double BaseIntensity = 0;
                    double ModIntensity = 0;
                    // Returns per-channel intensities. The two out arrays are stored with the
                    // entry, and FillLists later reads them into the ratio and normalized-ratio
                    // lists.
                    var intens = AllPeptidesTable.GetIntensities(modscannumber, pl, group, group.reQuantify, reQuant, datalayer, out var baseint, out var modint);
                    //Original intensities depending on multiplicity
                    double[] intensTmp1 = baseint;
                    double[] intensTmp2 = modint;

                    // Sums the first one, two or three channels for multiplicity 1, 2 or 3. For
                    // example, intens {100, 50, 25} with multiplicity 2 gives 150. Any other
                    // multiplicity leaves the value at 0. This sum is the entry's fourth inner
                    // value, later shown under "Modification intensities" and summed as
                    // modification intensity.
                    switch (combineddata.MaxMultiplicity)
                    {
                        case 1:
                            BaseIntensity = intens[0];
                            break;
                        case 2:
                            BaseIntensity = intens[0] + intens[1];
                            break;
                        case 3:
                            BaseIntensity = intens[0] + intens[1] + intens[2];
                            break;
                    }
                    //add information to list
                    basepepentry.Add((fileidx, i, profile, bestProb, tmppEP, tmpscore, tmpclustmass, (tmpclustmassSD,
                        aafrommod, tmpproteinIdsofDependent, BaseIntensity, ModIntensity, expId, tmpbasefileindex,
                        (forwardcluster, basescannumber, modscannumber, reverseCluster,
                        pepLengthDif, proteinNames, geneNames, (massDifference, timeDifference, intensTmp1,
                        intensTmp2)))));
                    
                } 
                 //go to next cluster
               
                
            }
            //fill rows from dictionary
            foreach ((string basepep, int clusterindex, string modname, List<(int, int, double[], double, double,
                double, double, (double, string[], string[], double, double, int, int, (int, int, int, int, int, string[],
                string[], (double, double, double[], double[]))))> basepepentry) in dpciDict.Select(kv => (kv.Key.Item1, kv.Key.Item2, kv.Key.Item3, kv.Value)))
            {
                // Builds one row per key. Cluster mass, its SD and the cluster sizes come only
                // from the first entry, which is the hit with the lowest file index and, within
                // that file, the lowest cluster index. Values that vary per hit are joined with
                // ";" in entry order.
                var newRow = table.NewRow();
                //Select all Modlocprobs
                var bestProb = GetBestProfile(
                 basepepentry.Select(tuple => tuple.Item3), basepepentry.Select(tuple => tuple.Item4),
                 basepepentry.Select(tuple => tuple.Item6), basepepentry.Select(tuple => tuple.Item5),
                 out var bestScore, out var bestPep, out var bestProp
                 );
                // Feature ids are the cluster indices i. Read position by position together with
                // "Matches in Raw files", they identify each hit: ids "5;7" with files "0;2" mean
                // cluster 5 of file 0 and cluster 7 of file 2.
                var tmpFeatureIds = basepepentry.Select(tuple => tuple.Item2.ToString());
                // Seeds the unions below with the first entry's sets. The loop later unions every
                // entry, including the first one again, and Union drops duplicates.
                IEnumerable<string> aaLocalizations = basepepentry[0].Item8.Item2;
                IEnumerable<int> fileswhereFound = basepepentry.Select(tuple => tuple.Item1);
                IEnumerable<string> proteinIds = basepepentry[0].Item8.Item3;
                IEnumerable<string> tmpProtNames = basepepentry[0].Item8.Item8.Item6;
                IEnumerable<string> tmpGeneNames = basepepentry[0].Item8.Item8.Item7;
                //Low info section where information is collected to print out later
                newRow["Base peptide sequence"] = basepep;
                newRow["Cluster index"] = clusterindex;
                newRow["Cluster mass"] = basepepentry[0].Item7;
                newRow["Cluster mass SD"] = basepepentry[0].Item8.Item1;
                // The total is forward plus reverse cluster size of the first entry, so 12 forward
                // and 3 reverse give 15.
                newRow["Cluster size total"] = basepepentry[0].Item8.Item8.Item1 + basepepentry[0].Item8.Item8.Item4;
                newRow["Cluster size forward"] = basepepentry[0].Item8.Item8.Item1;
                newRow["Cluster size reverse"] = basepepentry[0].Item8.Item8.Item4;
                newRow["Type"] = type;
                newRow["Modification"] = modname;
                //low info section end
                //Fill with information which are the same or non repetetive of all found identifications
                newRow["Localization probability"] = AllPeptidesTable.GetProbabilityString(basepep, bestProb);
                // "Max Probability", "Posterior error probability" and "Score" all come from the
                // same entry: the one GetBestProfile picks for having the highest rounded
                // best-match probability.
                newRow["Max Probability"] = bestProp;
                newRow["Posterior error probability"] = bestPep;
                //Get all base filepaths aggregated together
                newRow["Base peptide raw file"] = string.Join(";", basepepentry.Select(tuple => tuple.Item8.Item7.ToString()));
                newRow["Feature Ids"] = string.Join(";", tmpFeatureIds);
                newRow["Score"] = bestScore;
                // Invariant culture keeps the number text independent of the machine's locale.
                newRow["Mass difference"] = string.Join(";", basepepentry.Select(tuple => tuple.Item8.Item8.Item8.Item1.ToString(CultureInfo.InvariantCulture)));
                newRow["Time difference"] = string.Join(";", basepepentry.Select(tuple => tuple.Item8.Item8.Item8.Item2.ToString(CultureInfo.InvariantCulture)));
                newRow["Peptide Length Difference"] = string.Join(";", basepepentry.Select(tuple => tuple.Item8.Item8.Item5.ToString()));
                // Uses the fourth inner value, which is the channel intensity sum computed in the
                // file loop.
                newRow["Modification intensities"] = string.Join(";", basepepentry.Select(tuple => tuple.Item8.Item4.ToString(CultureInfo.InvariantCulture)));
                newRow["Modification scan numbers"] = string.Join(";", basepepentry.Select(tuple => tuple.Item8.Item8.Item3.ToString()));
                // Holds each entry's stored id, which equals its cluster index in this method.
                newRow["AllPeptides Ids"] = string.Join(";", basepepentry.Select(tuple => tuple.Item8.Item6.ToString()));
                newRow["Matches in Raw files"] = string.Join(";", fileswhereFound);
                // Both counts start at 0, so the cells hold a value even when FindAggregated finds
                // no entry of that kind.
                newRow["Amount found by regular search"] = 0;
                newRow["Amount found by base peptide aggregation"] = 0;
                List<string> found = new List<string>();
                
                // found collects the "Found by" labels. FindAggregated may add the two search
                // labels, and GetnFillMatchedFeaturesIds may add a third.
                FindAggregated(newRow, found, fileswhereFound, basepepentry.Select(t => t.Item8.Item7));
                //Info if dependent peptide was found by dependent Peptide search or the match unidentifed features utilization
                string[] splitfeatIds = new string[basepepentry.Count()];
                int feat = 0;
                foreach (var (item1, item2, _, _, _, _, _, _) in basepepentry)
                {
                    splitfeatIds[feat] = item1.ToString() + ";" + item2.ToString();
                    feat++;
                }
                // Without match-unidentified-features these lists stay empty, which sends the
                // experiment branch below down its plain path.
                var incompleteMatchedIndices = new List<int>();
                var completeMatchedIndices = new List<int>();
                var depSingleIDs = new List<string>();
                if (mqpar.matchUnidentifiedFeatures)
                {
                    //Last section of low info section fill with information collected in GetnFillMatchedFeaturesIds
                    incompleteMatchedIndices = GetnFillMatchedFeaturesIds(found, newRow, splitfeatIds, matchedFeatureIDs, 
                        out depSingleIDs);
                }
                // A single space is written instead of an empty string when no label was
                // collected.
                if (found.Any())
                {
                    newRow["Found by"] = string.Join(";", found);
                }
                else
                {
                    newRow["Found by"] = " ";
                }
                //Get information to find modification and base etc. peak in peaklists
                var pep = combineddata.GetPeptideAt(pepDb[basepep]);
                double basepeakint = 0;
                double modiint = 0;
                // Without experiments, the base intensity is the peptide's overall intensity,
                // computed once and reused for every run column of this row.
                if (!mqpar.HasExperiments)
                {
                    basepeakint = GetPepInfo(null, pep, mqpar, combineddata);
                }

                //Fill rows of multiplicity
                foreach (var item8 in basepepentry)
                {
                    //if no experiments then fill with file information 
                    if (!mqpar.HasExperiments)
                    {
                        // Entries arrive grouped by file, since the outer loop visited files in
                        // order. An empty value in the "Modification intensity raw file: n" cell
                        // is taken to mark the first entry of file n in this row, which resets the
                        // lists and the running sum. Later entries of the same file add to both,
                        // and every call overwrites that file's cells with the running totals. For
                        // example, entries from files 0, 0 and 2 with intensities 10, 20 and 5 end
                        // with 30 for file 0 and 5 for file 2.
                        if (string.IsNullOrEmpty(newRow["Modification intensity raw file: " + item8.Item1.ToString()].ToString()))
                        {
                            ClearList(basicAggregation);
                            modiint = item8.Item8.Item4;
                            FillLists(combineddata.MaxMultiplicity, item8, basicAggregation);
                        }
                        else
                        {
                            modiint += item8.Item8.Item4;
                            FillLists(combineddata.MaxMultiplicity, item8, basicAggregation);
                        }

                        FillMultiplicityRows(newRow, combineddata, item8.Item1.ToString(), "raw file: ", basepeakint, modiint,
                            basicAggregation, mqpar);
                    }


                    // Union is lazy, so each pass wraps the sequence once more. The string.Join
                    // calls below enumerate it, deduplicated in first-seen order.
                    aaLocalizations = aaLocalizations.Union(item8.Item8.Item2);

                    proteinIds = proteinIds.Union(item8.Item8.Item3);

                    tmpProtNames = tmpProtNames.Union(item8.Item8.Item8.Item6);

                    tmpGeneNames = tmpGeneNames.Union(item8.Item8.Item8.Item7);
                }

                newRow["Protein IDs"] = string.Join(";", proteinIds);
                newRow["Aminoacid localizations"] = string.Join(";", aaLocalizations);
                if (combineddata.HasGeneNames)
                {
                    //Gene names
                    newRow["Gene names"] = string.Join(";", tmpGeneNames);
                }

                if (combineddata.HasProteinNames)
                {
                    //Protein names
                    newRow["Protein names"] = string.Join(";", tmpProtNames);
                }

                //Experimental information
                if (mqpar.HasExperiments)
                {
                    // For each experiment, the base intensity is limited to that experiment's
                    // files, and the modification sum and ratio lists start again from zero.
                    var allExps = mqpar.AllExperimentValues;
                    foreach (string exp in allExps)
                    {
                        basepeakint = GetPepInfo(exp, pep, mqpar, combineddata);
                        modiint = 0;
                        ClearList(basicAggregation);
                        var expFiles = mqpar.GetFileIndices(exp);
                        // When incomplete matched features exist, their intensities and ratios
                        // over this experiment's files seed the aggregation first. Dependent
                        // entries whose "file;cluster" id stands for such a feature are then
                        // skipped. The remaining entries count only if their file belongs to the
                        // experiment.
                        if (incompleteMatchedIndices.Any())
                        {
                            //Fill rows with information of multiplicity         
                            FillMatchedLists(incompleteMatchedIndices, exp, combineddata, mqpar, basicAggregation, out modiint);
                            foreach (var item8 in basepepentry)
                            {
                                //Check if dependent peptide was found within the identified Features
                                if (depSingleIDs.Contains(item8.Item1 + ";" + item8.Item2))
                                {
                                    continue;
                                }
                                else if (expFiles.Contains(item8.Item1))
                                {
                                    modiint += item8.Item8.Item4;
                                    FillLists(combineddata.MaxMultiplicity, item8, basicAggregation);
                                }
                            }
                        }
                        else
                        {
                            // Here only entries from the experiment's files count. An experiment
                            // with no such entries gets a modification intensity of 0 and ratio
                            // cells of 0.
                            foreach (var item8 in basepepentry)
                            {
                                if (expFiles.Contains(item8.Item1))
                                {
                                    modiint += item8.Item8.Item4;
                                    FillLists(combineddata.MaxMultiplicity, item8, basicAggregation);
                                }
                            }
                        }

                        FillMultiplicityRows(newRow, combineddata, exp, "Exp: ", basepeakint, modiint, basicAggregation, mqpar);
                    }
                }

                table.AddRow(newRow);
               
            }
            
        }

        /// <summary>
        /// Pairs the i-th run with the i-th base run. Equal values mean the hit was found in its
        /// own base file, which counts as a regular search; different values mean another file's
        /// base peptide was used. For example, runs {0,1,1} and base runs {0,0,1} give 2 regular
        /// and 1 aggregated. A count of 0 adds no label and leaves the cell at the 0 set by the
        /// caller.
        /// </summary>
        private static void FindAggregated(DataRow2 row, List<string> hits, IEnumerable<int> runs, IEnumerable<int> baserun)
        {
            int aggregatedCuttentries = 0;
            int regularSearchEntries = 0;
            //count number of entries which are not aggregated
            //because the basefile index == filepath fileindex
            for (int i = 0; i < runs.Count(); i++)
            {
                if (runs.ElementAt(i) == baserun.ElementAt(i))
                {
                    regularSearchEntries++;
                }
                else aggregatedCuttentries++;
            }
            //If entries which are found by dep peptide search
            if (regularSearchEntries != 0)
            {
                hits.Add("Regular search");
                row["Amount found by regular search"] = regularSearchEntries;
            }
            //If entries which are found by basepeptideaggregation search
            if (aggregatedCuttentries != 0)
            {
                hits.Add("Base peptide aggregation");
                row["Amount found by base peptide aggregation"] = aggregatedCuttentries;
            }
        }

        /// <summary>
        /// Writes one run's or one experiment's group of cells, with names built as prefix + ext +
        /// runorexp, e.g. "Base intensity " + "raw file: " + "3". Multiplicity comes from the whole
        /// data for runs and from the experiment's group parameters when ext is "Exp: ". Each ratio
        /// cell is the mean of its list, or 0 when the list is empty. A base intensity of 0 makes
        /// the double division give Infinity or NaN rather than throw.
        /// </summary>
        private static void FillMultiplicityRows(DataRow2 row, CombinedData data, string runorexp, string ext,
            double baseIntens, double modIntens, List<List<double>> datalist, DorleRaParams mqpar)
        {
            
            int multiplicity = data.MaxMultiplicity;
            if (ext == "Exp: ")
            {
                multiplicity = mqpar.GetGroupParams(runorexp).Multiplicity;
            }
            //Fill in regarding to multiplicity
            switch (multiplicity)
            {
                case 1:
                    row["Base intensity " + ext + runorexp] = baseIntens;
                    row["Modification intensity " + ext + runorexp] = modIntens;
                    row["Ratio mod/base intensity " + ext + runorexp] = modIntens / baseIntens;
                    break;
                case 2:
                    row["Base intensity " + ext + runorexp] = baseIntens;
                    row["Modification intensity " + ext + runorexp] = modIntens;
                    row["Ratio mod/base intensity " + ext + runorexp] = modIntens / baseIntens;
                    row["Base Ratio H/L " + ext + runorexp] = datalist[0].Count > 0 ? datalist[0].Average() : 0;
                    row["Base Ratio H/L normalized " + ext + runorexp] = datalist[1].Count > 0 ? datalist[1].Average() : 0;
                    break;
                case 3:
                    row["Base intensity " + ext + runorexp] = baseIntens;
                    row["Modification intensity " + ext + runorexp] = modIntens;
                    row["Ratio mod/base intensity " + ext + runorexp] = modIntens / baseIntens;
                    // For triplets, lists 0 to 5 feed M/L, H/L and H/M, each followed by its
                    // normalized value. For doublets, only lists 0 and 1 are read, as H/L and
                    // normalized H/L.
                    row["Base Ratio M/L " + ext + runorexp] = datalist[0].Count > 0 ? datalist[0].Average() : 0;
                    row["Base Ratio M/L normalized " + ext + runorexp] = datalist[1].Count > 0 ? datalist[1].Average() : 0;
                    row["Base Ratio H/L " + ext + runorexp] = datalist[2].Count > 0 ? datalist[2].Average() : 0;
                    row["Base Ratio H/L normalized " + ext + runorexp] = datalist[3].Count > 0 ? datalist[3].Average() : 0;
                    row["Base Ratio H/M " + ext + runorexp] = datalist[4].Count > 0 ? datalist[4].Average() : 0;
                    row["Base Ratio H/M normalized " + ext + runorexp] = datalist[5].Count > 0 ? datalist[5].Average() : 0;
                    break;
            }
        }

        //Fill list with information regularding to multiplicity 
        private static void FillLists(int multiplicity, (int fileidx, int v2, double[] item3, double item4, double item5, double item7, double item8,
        (double blank1, string[] blankstring1, string[] blankstring2, double blankdouble1, double blankdouble2, int blankint, int blankint2, 
        (int blankint3, int blankint4, int blankint5, int blankint6, int blankint7, string[] blankstring3, string[] blankstring4, 
        (double, double, double[], double[]) baseintens))) multiplet, List<List<double>> ratios)
        {
            // Appends one entry's values to the ratio lists. For multiplicity 2, element 0 of the
            // first and second stored arrays goes to lists 0 and 1. For 3, elements 0, 1 and 2 of
            // both arrays go to the list pairs (0,1), (2,3) and (4,5). Other multiplicities add
            // nothing. The arrays need at least one or three elements respectively, or indexing
            // throws IndexOutOfRangeException.
            switch (multiplicity)
            {
                case 2:
                    ratios[0].Add(multiplet.Item8.Item8.baseintens.Item3[0]);
                    ratios[1].Add(multiplet.Item8.Item8.baseintens.Item4[0]);
                    break;
                case 3:
                    ratios[0].Add(multiplet.Item8.Item8.baseintens.Item3[0]);
                    ratios[1].Add(multiplet.Item8.Item8.baseintens.Item4[0]);
                    ratios[2].Add(multiplet.Item8.Item8.baseintens.Item3[1]);
                    ratios[3].Add(multiplet.Item8.Item8.baseintens.Item4[1]);
                    ratios[4].Add(multiplet.Item8.Item8.baseintens.Item3[2]);
                    ratios[5].Add(multiplet.Item8.Item8.baseintens.Item4[2]);
                    break;
            }
            
        }

        /// <summary>
        /// Returns nine empty lists, which covers the indices 0 to 5 addressed by the fill helpers.
        /// </summary>
        private static List<List<double>> InitLists()
        {
            List<List<double>> basicAgregation = new List<List<double>>();
            //Create 9 lists for the ratio aggregation
            for (int i = 0; i < 9; i++)
            {
                List<double> rowInfo = new List<double>();
                basicAgregation.Add(rowInfo);
            }

            return basicAgregation;
        }

        /// <summary>
        /// Empties each list in place, so the same instance can be reused across runs, experiments
        /// and rows.
        /// </summary>
        private static void ClearList(List<List<double>> datalist)
        {
            foreach (var list in datalist)
            {
                list.Clear();
            }
        }
        //Gets the corresponding Profile to the highest probality out of all identifers
        private static double[] GetBestProfile(IEnumerable<double[]> profile, IEnumerable<double> probs, IEnumerable<double> score, IEnumerable<double> pep, out double bestScore, out double bestPep, out double bestProb)
        {
            // All four sequences must be non-empty and aligned by position; ElementAt(0) throws
            // otherwise. The first entry is the default. With more than one entry, the one whose
            // probability equals the maximum wins, and the first one wins ties because IndexOf
            // returns the first match. For example, probabilities {0.8, 0.95, 0.95} select index 1
            // with its profile, score and PEP.
            double[] bestmatchProfile = profile.ElementAt(0);

            bestScore = score.ElementAt(0);
            bestPep = pep.ElementAt(0);
            //Get highest probality from all identfers
            bestProb = probs.Max();
            if (profile.Count() > 1)
            {
                //Get index of that probability
                int index = probs.ToList().IndexOf(bestProb);
                //Get modified profile which belongs to that probality
                bestmatchProfile = profile.ElementAt(index);
                //Get score belonging to that profile
                bestScore = score.ElementAt(index);
                //Get PEP belonging to that profile
                bestPep = pep.ElementAt(index);
            }
            return bestmatchProfile;
        }
        //Creata a database with Base sequence and pepIndex
        private static Dictionary<string, int> CreatePeptidesDb(CombinedData data)
        {
            // Maps each combined peptide sequence to its index. If a sequence occurs twice, the
            // later index wins because the indexer overwrites.
            var peptideDb = new Dictionary<string, int>();
            var peps = Enumerable.Range(0, data.PeptideCount).ToArray();
            foreach (var t in peps)
            {
                string s = data.GetPeptideSequenceAt(t);
                peptideDb[s] = t;
            }
            return peptideDb;
        }

        //create boolean op if unidentifiedfeatureids are equal all identify all unidentified features completly dependentpeptide
        //if they are not identify these with unidentified peptide 
        private static List<int> GetnFillMatchedFeaturesIds(List<string> hits, DataRow2 row, string[] Ids, 
            Dictionary<string, (int, int[], string[])> matchedFeatureIds, out List<string> depsingleIds
            )
        {
            // Ids holds the row's "file;cluster" strings. Each id that is a key of
            // matchedFeatureIds and not yet used marks that unidentified peptide's whole group as
            // used. If every id of the group appears in the row, the peptide index counts as
            // complete. Otherwise it counts as incomplete: the current id goes to depsingleIds,
            // and the group's ids missing from the row are counted and their file indices
            // collected. For example, row {"0;5","1;7"} with group {"0;5","1;7","2;3"} gives count
            // 1 and file index 2, and "1;7" is then skipped as used.
            List<string> usedIndices = new List<string>();
            List<int> uIds = new List<int>();
            List<int> matchedIds = new List<int>();
            List<int> aggregatedFileIdx = new List<int>();
            depsingleIds = new List<string>();
            // These cells default to a single space when no matching group is found.
            string unmatched = " ";
            string matched = " ";
            string idsofmatched = " ";
            int foundunidentifed = 0;
            foreach (string id in Ids)
            {
                if (usedIndices.Contains(id))
                {
                    continue;
                }
                //if feature bus has been matched (if it was a base peptide of a dependent peptide search)
                if (matchedFeatureIds.ContainsKey(id))
                {
                    int bus = matchedFeatureIds[id].Item1;
                    var missingIds = matchedFeatureIds[id].Item3.Except(Ids);
                    if(!missingIds.Any())
                    {
                        matchedIds.Add(bus);
                        usedIndices.AddRange(matchedFeatureIds[id].Item3);
                        continue;
                    }
                   
                    uIds.Add(bus);
                    depsingleIds.Add(id);
                    usedIndices.AddRange(matchedFeatureIds[id].Item3);
                    foundunidentifed = foundunidentifed + missingIds.Count();
                    foreach (var mId in missingIds)
                    {
                        int pos = Array.IndexOf(matchedFeatureIds[id].Item3, mId);
                        aggregatedFileIdx.Add(matchedFeatureIds[id].Item2[pos]);
                    }
                }
            }

            // Only incomplete matches add the "Match unidentified features" label. The returned
            // list of their peptide indices drives FillMatchedLists in the experiment branch.
            if (uIds.Any())
            {
                hits.Add("Match unidentified features");
                unmatched = string.Join(";", uIds);
                idsofmatched = string.Join(";", aggregatedFileIdx);
            }
            if (matchedIds.Any())
            {
                matched = string.Join(";", matchedIds);
            }

            row["Incomplete matched unidentified features indices"] = unmatched;
            row["Raw indicies of matched unidentified features"] = idsofmatched;
            row["Complete matched unidentified features indices"] = matched;
            // Sums, over all incomplete groups, the group ids that this row itself lacks.
            row["Amount found by match unidentified features"] = foundunidentifed;
            return uIds;
        }

        //Create a UniquePsmId of the filepathindex multipletindex in unidentifiedpeptide + the other file path indices 
        //of the multiplets return dictionary with uid as key and (unidentified pepindex, file indices, uids of all multiplets) as value
        private static Dictionary<string, (int, int[], string[])> CreateMatchedUnidentifiedFeatureIdDb(CombinedData data)
        {
            // Keys are "file;multiplet" for each file an unidentified peptide was seen in. Every
            // key of one peptide points to the same value: the peptide index, its file index array
            // and all its keys. Peptides seen in exactly one file are skipped. If two peptides
            // produce the same key, the later one overwrites the earlier.
            var matchedUnidentifiedIds = new Dictionary<string, (int, int[], string[])>();
            for (int i = 0; i < data.UnidentifiedPeptideCount; i++)
            {
                var unidentified = data.GetUnidentifiedPeptideAt(i);
                //Check if peptide has more than 1 Id
                if (unidentified.FileIndices.Length == 1)
                {
                    continue;
                }
                // Builds the keys position by position, so FileIndices {0,2} and MultipletIndices
                // {5,3} give "0;5" and "2;3".
                var tmpIds = new string[unidentified.FileIndices.Length];
                for (int j = 0; j < unidentified.FileIndices.Length; j++)
                {
                    tmpIds[j] = string.Join(";", new string[] { unidentified.FileIndices[j].ToString(), unidentified.MultipletIndices[j].ToString() });
                }
                //fill multi dictionary with every individual filepath+multipletIndex
                foreach (var uid in tmpIds)
                {
                    matchedUnidentifiedIds[uid] = (i, unidentified.FileIndices, tmpIds);
                }
            }

            return matchedUnidentifiedIds;
        }

        /// <summary>
        /// For each incomplete peptide index, adds its intensity over the experiment's files to
        /// modIntens. Depending on data.MaxMultiplicity, it also appends the peptide's ratios to
        /// the same lists FillLists uses. Ratios are added only if every one is nonzero, so a
        /// single zero drops all of that peptide's ratios while its intensity still counts.
        /// </summary>
        private static void FillMatchedLists(List<int> indices, string exp, CombinedData data, DorleRaParams mqpar, List<List<double>> ratios, out double modIntens)
        {
            modIntens = 0;
            foreach (int i in indices)
            {
                var premultiplet = data.GetUnidentifiedPeptideAt(i);
                modIntens = modIntens + premultiplet.GetIntensity(mqpar.GetFileIndices(exp));
                switch (data.MaxMultiplicity)
                {
                    case 2:
                        //GetMatchedInfoDoublet
                        GetMatchedInfoDoublet(exp, premultiplet, data, mqpar, out var rat, out var normRat);
                        //Check if special case happends
                        if (rat != 0 & normRat != 0)
                        {
                            ratios[0].Add(rat);
                            ratios[1].Add(normRat);
                        }
                        break;
                    case 3:
                        //Get Matched Info Triplet
                        GetMatchedInfoTriplet(exp, premultiplet, data, mqpar, out var rat1, out var normRat1,
                            out var rat2, out var normRat2, out var rat21, out var normRat21);
                        //If special case
                        if (rat1 != 0 & normRat1 != 0 & rat2 != 0 & normRat2 != 0 & rat21 != 0 & normRat21 != 0)
                        {
                            ratios[0].Add(rat1);
                            ratios[1].Add(normRat1);
                            ratios[2].Add(rat2);
                            ratios[3].Add(normRat2);
                            ratios[4].Add(rat21);
                            ratios[5].Add(normRat21);
                        }
                        break;
                }
            }
        }

       

        /// <summary>
        /// Requests one ratio with the channel arguments 1 and 0, the pair stored in the H/L lists.
        /// The other outputs are discarded.
        /// </summary>
        private static void GetMatchedInfoDoublet(string exp, UnidentifiedPeptide upep, CombinedData data, DorleRaParams mqpar, 
            out double rat, out double normRat)
        {
            upep.GetRatio(out double ratio, out double normratio, out _, out _, out _, 
                mqpar.GetFileIndices(exp), 1, 0, out _, mqpar.advancedRatios, mqpar.pvalThres);
            rat = ratio;
            normRat = normratio;

        }

        /// <summary>
        /// Three GetRatio calls with the channel pairs (1,0), (2,0) and (2,1) fill the triplet
        /// slots in the order FillMultiplicityRows reads them: M/L, H/L and H/M, each with its
        /// normalized ratio.
        /// </summary>
        private static void GetMatchedInfoTriplet(string exp, UnidentifiedPeptide upep, CombinedData data,
            DorleRaParams mqpar, out double rat1, out double normRat1, out double rat2, out double normRat2,
            out double rat21, out double normRat21)
        {
            upep.GetRatio(out double ratio, out double normratio, out _, out _, out _,
                mqpar.GetFileIndices(exp), 1, 0, out _, mqpar.advancedRatios, mqpar.pvalThres);
            upep.GetRatio(out double ratio2, out double normratio2, out _, out _, out _,
                mqpar.GetFileIndices(exp), 2, 0, out _, mqpar.advancedRatios, mqpar.pvalThres);
            upep.GetRatio(out double ratio21, out double normratio21, out _, out _, out _,
                mqpar.GetFileIndices(exp), 2, 1, out _, mqpar.advancedRatios, mqpar.pvalThres);
            rat1 = ratio;
            normRat1 = normratio;
            rat2 = ratio2;
            normRat2 = normratio2;
            rat21 = ratio21;
            normRat21 = normratio21;
        }

        /// <summary>
        /// With an experiment name, the peptide intensity is limited to that experiment's file
        /// indices. With null, the overload without file indices is used for the run-wise columns.
        /// Both calls pass restrictProteinQuantification.
        /// </summary>
        private static double GetPepInfo(string exp, IdentifiedPeptide pep, DorleRaParams mqpar, CombinedData data)
        {
            double retint = 0;
            if(exp != null)
            {
                retint = PeptideTable.GetIntensity(pep, data, mqpar.GetFileIndices(exp), mqpar.restrictProteinQuantification);
            }
            else
            {
                retint = PeptideTable.GetIntensity(pep, data, mqpar.restrictProteinQuantification);
            }
            return retint;
        }
    }

    
}
