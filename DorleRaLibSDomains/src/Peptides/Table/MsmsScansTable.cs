/*
 * Builds a table with one row per MS/MS spectrum of a raw file, giving its scan metadata,
 * precursor details, identification, and optional de novo, dependent-peptide and reporter-ion
 * values. CreateColumns declares the columns, and FillTable later writes cells under those same
 * string names. Each optional column group is therefore added and filled under matching
 * conditions: fractions, experiments, reporter multiplicity, de novo sequencing, dependent
 * peptides, and gene or protein names. FillTable opens the run's positive layer and reads many
 * arrays that share one scan index. It then walks that index once, adding a row per scan, and
 * disposes the run at the end. MsmsScansTable itself is a virtual table that fetches finished rows
 * from a session on demand.
 */
using BaseLibS.Table;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Data.PlistData;
using DorleRaLibS.Domains.Peptides.Denovo;
using DorleRaLibS.Domains.Peptides.Dependent;
using MsLib.Data.Protein;
using MsLib.Search;
using MsLib.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Ms;
using BaseLibS.Ms.Data.Protein;
using BaseLibS.Num;
using BaseLibS.Util;
using MsLib.Analyzer;
using MsLib.Data.Evidence;
using MsLib.Data.Psm;
using MsLib.Fragment;
using MsLib;

namespace DorleRaLibS.Domains.Peptides.Table
{
    /// <summary>
    /// Virtual table whose row count is fixed when it is built. Rows are not stored here; each one
    /// is asked for from the session when it is needed.
    /// </summary>
    public class MsmsScansTable : VirtualDataTable
    {
        /// <summary>
        /// Source of both the row count and the row contents. It is set once in the constructor.
        /// </summary>
        private readonly IMsmsScansTableData serverSession;

        /// <summary>
        /// The row count is read once from the session here. Rows added to the session later do not
        /// change the table's length.
        /// </summary>
        public MsmsScansTable(string name, IMsmsScansTableData serverSession) :
            base(name, "", serverSession.GetMsmsScansTableCount())
        {
            this.serverSession = serverSession;
        }

        /// <summary>
        /// The row index is passed to the session unchanged. The returned array must follow the
        /// column order that CreateColumns produces.
        /// </summary>
        public override object[] GetRowData(long row)
        {
            return serverSession.GetMsmsScansTableRow(row);
        }

        /// <summary>
        /// The order of AddColumn calls sets the column order. Each column name is a key that
        /// FillTable writes to, so renaming a column here means renaming it there too. Optional
        /// groups are added under conditions that FillTable checks again when it writes the cells.
        /// </summary>
        public static void CreateColumns(ITable table, ICombinedDataProvider serverSession, DorleRaParams mqpar)
        {
            // These two provider flags only control the dependent-peptide name columns further
            // down. FillTable tests the same flags, but reads them from CombinedData.
            bool hasGeneNames = serverSession.HasGeneNames;
            bool hasProteinNames = serverSession.HasProteinNames;

            table.AddColumn("Raw file", 120, ColumnType.Text, "Name of the RAW file the spectral MS/MS data was extracted from.");
            table.AddColumn("Scan number", 70, ColumnType.Integer, "RAW file derived scan number for the MS/MS spectrum.");
            table.AddColumn("Retention time", 70, ColumnType.Double, "Time point along the elution profile at which the MS/MS data was recorded.");
            table.AddColumn("Ion injection time", 70, ColumnType.Double, "The ion inject time for the MS/MS scan. This can be used to determine if this time equals to the maximum ion inject time, general indicative of a lower quality spectrum.");
            table.AddColumn("Total ion current", 70, ColumnType.Double, "The total ion current of the MS/MS scan. For Thermo data this value is calculated by summing all the intensity values found in the mass spectral data, which is different from the Xcalibur reported TIC (Xcalibur TIC is about 25% of the value reported here).");
            table.AddColumn("Collision energy", 70, ColumnType.Double, "The collision energy used for the fragmentation that resulted in this MS/MS scan.");
            table.AddColumn("Summations", 70, ColumnType.Double, "For time of flight instruments only.");
            table.AddColumn("Base peak intensity", 70, ColumnType.Double, "The intensity of the most intense ion in the spectrum.");
            table.AddColumn("Elapsed time", 70, ColumnType.Double, "The time the MS/MS scan took to complete.");
            table.AddColumn("Identified", 50, ColumnType.Text, "When marked with '+' this particular MS/MS scan was identified as a peptide; when marked with ‘-‘ no identification was made.");
            table.AddColumn("Matched", 50, ColumnType.Text, "When marked with '+' this particular MS/MS scan was retrieved by matching between runs.");
            table.AddColumn("Reverse", 50, ColumnType.Text, "When marked with '+' this particular MS/MS scan was assigned to a decoy sequence.");
            table.AddColumn("MS/MS IDs", 50, ColumnType.Integer, "Unique identifier linking this identification to the MS/MS scans.");
            table.AddColumn("Sequence", 200, ColumnType.Unknown, "The identified AA sequence of the peptide.");
            table.AddColumn("Length", 80, ColumnType.Integer, "The length of the sequence stored in the column “Sequence”.");
            table.AddColumn("Filtered peaks", 200, ColumnType.Integer, "Number of peaks after the 'top X per 100 Da' filtering.");
            table.AddColumn("m/z", 80, ColumnType.Double, "Recalibrated m/z of the precursor ion.");
            table.AddColumn("Mass", 80, ColumnType.Double, "Charge corrected mass of the precursor ion.");
            table.AddColumn("Charge", 80, ColumnType.Integer, "Charge state of the precursor ion.");
            table.AddColumn("Type", 80, ColumnType.Text, "The type of precursor ion as identified by DorleRa. ISO – isotopic cluster.\nPEAK – single peak.\nMULTI – labeling cluster.");
            table.AddColumn("Fragmentation", 80, ColumnType.Text, "The type of fragmentation used to create the MS/MS spectrum. CID – Collision Induced Dissociation.\nHCD – High energy Collision induced Dissociation.\nETD – Electron Transfer Dissociation.");
            table.AddColumn("Mass analyzer", 70, ColumnType.Text, "The mass analyzer used to record the MS/MS spectrum. ITMS – Ion trap.\nFTMS – Fourier transform ICR or orbitrap cell.\nTOF – Time of flight.");
            table.AddColumn("Parent intensity fraction", 70, ColumnType.Double, "The percentage the parent ion intensity makes up of the total intensity in the selection window.");
            table.AddColumn("Fraction of total spectrum", 70, ColumnType.Double, "The percentage the parent ion intensity makes up of the total intensity of the whole MS spectrum.");
            table.AddColumn("Base peak fraction", 70, ColumnType.Double, "The percentage the parent ion intensity in comparison to the highest peak in he MS spectrum.");
            table.AddColumn("Precursor full scan number", 70, ColumnType.Integer, "The full scan number where the precursor ion was selected for fragmentation.");
            table.AddColumn("Precursor intensity", 70, ColumnType.Double, "The intensity of the precursor ion at the scan number it was selected.");
            table.AddColumn("Precursor apex fraction", 70, ColumnType.Double, "The fraction the intensity of the precursor ion makes up of the peak (apex) intensity.");
            table.AddColumn("Precursor apex offset", 70, ColumnType.Integer, "How many full scans the precursor ion is offset from the peak (apex) position.");
            table.AddColumn("Precursor apex offset time", 70, ColumnType.Double, "How much time the precursor ion is offset from the peak (apex) position.");
            table.AddColumn("Scan event number", 80, ColumnType.Integer, "This number indicates which MS/MS scan this one is in the consecutive order of the MS/MS scans that are acquired after an MS scan.");
            table.AddColumn("Modifications", 120, ColumnType.Unknown, "Post-translational modifications contained within the sequence. When no modifications exist, this is set to ‘unmodified’.\n\nNote: This column only set when this MS/MS spectrum has been identified.");
            table.AddColumn("Modified sequence", 200, ColumnType.Unknown, "Sequence representation of the peptide including location(s) of modified AAs.\n\nNote: This column only set when this MS/MS spectrum has been identified.");
            table.AddColumn("Proteins", 120, ColumnType.Unknown, "Identifiers of proteins this peptide is associated with.\n\nNote: This column only set when this MS/MS spectrum has been identified.");
            table.AddColumn("Score", 80, ColumnType.Double, "The score of the identification (higher is better).");
            table.AddColumn("PEP", 80, ColumnType.Double, "The posterior error probability of the identification (smaller is better).");

            // FillTable writes this column only when it has replaced its Int16.MaxValue
            // placeholder, which happens only when HasFractions is true.
            if (mqpar.HasFractions)
            {
                table.AddColumn("Fraction", 60, ColumnType.Integer, "The identifier of the fraction the sample was taken from.");
            }

            // The array has zero or one name. FillTable builds the same array, so both methods
            // loop over an identical list of experiment columns.
            string[] hasExp = mqpar.HasExperiments ? new[] { "Experiment" } : new string[0];

            foreach (string h in hasExp)
            {
                table.AddColumn(h, 35, ColumnType.Unknown);
            }

            // Reporter columns sit between the experiment column and the de novo group. They are
            // skipped when the reporter multiplicity is negative.
            AddReporterColumns(mqpar, table);

            // Thirteen de novo columns, covering the best and second-best candidates plus their
            // score difference. FillTable also fills them only when deNovoSequencing is set.
            if (mqpar.deNovoSequencing)
            {
                table.AddColumn("DN Sequence", 50, ColumnType.Unknown);
                table.AddColumn("DN Score", 50, ColumnType.Double);
                table.AddColumn("DN Normalized Score", 50, ColumnType.Double);
                table.AddColumn("DN nterm mass", 50, ColumnType.Double);
                table.AddColumn("DN cterm mass", 50, ColumnType.Double);
                table.AddColumn("DN missing mass", 50, ColumnType.Double);
                table.AddColumn("DN Sequence2", 50, ColumnType.Unknown);
                table.AddColumn("DN Score2", 50, ColumnType.Double);
                table.AddColumn("DN Normalized Score2", 50, ColumnType.Double);
                table.AddColumn("DN nterm mass2", 50, ColumnType.Double);
                table.AddColumn("DN cterm mass2", 50, ColumnType.Double);
                table.AddColumn("DN missing mass2", 50, ColumnType.Double);
                table.AddColumn("DN Score diff", 50, ColumnType.Double);
            }

            // Dependent-peptide columns. In FillTable a scan gets values here only if it is found
            // in the multiplet or isotope dependent-peptide index; otherwise the cells stay empty.
            if (mqpar.dependentPeptides)
            {
                table.AddColumn("DP mass difference", 70, ColumnType.Double, "This dependent peptide's mass difference to the associated identified peptide.");
                table.AddColumn("DP time difference", 70, ColumnType.Double, "This dependent peptide's time difference to the associated identified peptide.");
                table.AddColumn("DP score", 70, ColumnType.Double, "The andromeda identification score.");
                table.AddColumn("DP PEP", 70, ColumnType.Double, "Posterior Error Probability of the identification. This value essentially operates as a p-value, where smaller is more significant.");
                table.AddColumn("DP positional probability", 70, ColumnType.Double);
                table.AddColumn("DP base sequence", 70, ColumnType.Unknown);
                table.AddColumn("DP probabilities", 70, ColumnType.Unknown);
                table.AddColumn("DP AA", 70, ColumnType.Unknown);
                table.AddColumn("DP base raw file", 70, ColumnType.Unknown);
                table.AddColumn("DP base scan number", 70, ColumnType.Integer);
                table.AddColumn("DP mod scan number", 70, ColumnType.Integer);
                table.AddColumn("DP decoy", 70, ColumnType.Unknown);
                table.AddColumn("DP proteins", 100, ColumnType.Unknown);
                table.AddColumn("DP cluster index", 70, ColumnType.Integer);
                table.AddColumn("DP cluster mass", 70, ColumnType.Double);
                table.AddColumn("DP cluster mass SD", 70, ColumnType.Double);
                table.AddColumn("DP cluster size total", 70, ColumnType.Integer);
                table.AddColumn("DP cluster size forward", 70, ColumnType.Integer);
                table.AddColumn("DP cluster size reverse", 70, ColumnType.Integer);
                table.AddColumn("DP modification", 70, ColumnType.Unknown, "Post-translational modifications contained within the sequence. When no modifications exist, this is set to 'unmodified'.");
                table.AddColumn("DP peptide length difference", 70, ColumnType.Integer);

                // These are added only when the provider reports gene or protein names. FillTable
                // must see the same flags, or it would write to columns that do not exist.
                if (hasGeneNames) table.AddColumn("DP gene names", 80, ColumnType.Unknown, "Names of proteins the identified peptide is associated with.");
                if (hasProteinNames) table.AddColumn("DP protein names", 80, ColumnType.Unknown, "Descriptions of the proteins the identified peptide is associated with.");
            }

            // These diagnostic and index columns are always added, whatever the parameters.
            table.AddColumn("Intens Comp Factor", 80, ColumnType.Unknown, "Taken from the Thermo RAW file.");
            table.AddColumn("CTCD Comp", 80, ColumnType.Unknown, "Taken from the Thermo RAW file.");
            table.AddColumn("RawOvFtT", 80, ColumnType.Unknown, "For Thermo Fisher only. TIC estimation done with the orbitrap cell.");
            table.AddColumn("AGC Fill", 80, ColumnType.Unknown, "Taken from the Thermo RAW file.");
            table.AddColumn("Scan index", 70, ColumnType.Integer, "Consecutive index of the MS/MS spectrum.");
            table.AddColumn("MS scan index", 70, ColumnType.Integer, "Consecutive index of the MS spectrum prior to this MS/MS spectrum.");
            table.AddColumn("MS scan number", 70, ColumnType.Integer, "Scan number of the MS spectrum prior to this MS/MS spectrum.");
        }

        /// <summary>
        /// The multiplicity comes from the group parameters fetched with a null argument. A
        /// negative value means the run has no reporter channels, so no reporter columns are
        /// created. FillReporters applies the same test.
        /// </summary>
        private static void AddReporterColumns(DorleRaParams mqpar, ITable table)
        {
            int reporterMult = mqpar.GetGroupParams(null).ReporterMultiplicity;
            if (reporterMult < 0) return;
            AddReporterColumns(reporterMult, table);
        }

        /// <summary>
        /// For multiplicity 3 this adds "Reporter intensity corrected 1..3", then "Reporter
        /// intensity 1..3", then PIF and fraction: eight columns in all. With multiplicity 0 only
        /// the PIF and fraction columns appear.
        /// </summary>
        private static void AddReporterColumns(int mult, ITable table)
        {
            for (int i = 0; i < mult; i++)
            {
                table.AddColumn("Reporter intensity corrected " + (i + 1), 70, ColumnType.Double);
            }

            for (int i = 0; i < mult; i++)
            {
                table.AddColumn("Reporter intensity " + (i + 1), 70, ColumnType.Double);
            }

            table.AddColumn("Reporter PIF", 70, ColumnType.Double);
            table.AddColumn("Reporter fraction", 70, ColumnType.Double);
        }
        /// <summary>
        /// Adds one row per MS/MS scan of rawFile. rawFileIndex selects that file's fraction,
        /// experiment and group parameters in mqpar. combinedData supplies the matched-evidence
        /// IDs, the MS/MS hit IDs and the gene/protein flags, while proteinSet resolves protein
        /// identifiers. The Run opened here is disposed only after the last row has been added.
        /// </summary>
        public static void FillTable(IDataTable table, string rawFile, int rawFileIndex, CombinedData combinedData, ProteinSet proteinSet, DorleRaParams mqpar)
        {
            var rawFileData = new Run(rawFile);

            var layer = rawFileData.GetPosLayer();
            bool hasGeneNames = combinedData.HasGeneNames;
            bool hasProteinNames = combinedData.HasProteinNames;

            var plist = layer.PeakListLayer;
            var rawFilelayer = layer.RawFileLayer;
            var dn = layer.DenovoIdentifications;
            // The de novo results are read before the loop, because their Result array is indexed
            // by scan index inside it.
            dn.Read();
            // The reporter quantification file sits next to the layer's base path. If it cannot be
            // read, the result is set to null, and FillReporterRatios then leaves every reporter
            // cell empty.
            var repQuantName = layer.BasePath + Suffix.repQuant;
            var reporterQuantResult = new ReporterQuantResult(repQuantName);
            if (!reporterQuantResult.Read())
            {
                reporterQuantResult = null;
            }

            // The arrays read below are all indexed by the same MS/MS scan index. Position i in
            // each refers to the scan whose number is scanNumbers[i].
            int[] scanNumbers = rawFilelayer.Ms2ScanNumbers;
            var ms1ScanNumbers = rawFilelayer.Ms1ScanNumbers;
            var msmsData = layer.MsmsData;
            double[] ms1Rt = rawFilelayer.Ms1Rt;
            double[] times = rawFilelayer.Ms2Rt;
            var injectionTimes = rawFilelayer.Ms2IonInjectionTimes;
            var energies = rawFilelayer.Ms2Energies;
            var summations = rawFilelayer.Ms2Summations;
            var basepeakIntensities = rawFilelayer.Ms2BasepeakIntensities;
            int[] ms2FragType = rawFilelayer.Ms2FragTypes;
            int[] ms2MassAnalyzers = rawFilelayer.Ms2MassAnalyzers;
            var ms2ScanEventNumber = rawFilelayer.Ms2ScanEventNumbers;
            var ms2ElapsedTimes = rawFilelayer.Ms2ElapsedTimes;
            var ms2TICs = rawFilelayer.Ms2Tic;

            // These three fractions start as null. If any of them fails to load in the try block,
            // the exception is swallowed, the arrays already read are kept, and any array still
            // null is written as 0 in every row.
            double[] intensityFractionWindow = null,
                intensityFractionTotal = null,
                relativeIntensityFractionTotal = null;

            try
            {
                intensityFractionWindow = plist.IntensityFractionWindow;
                intensityFractionTotal = plist.IntensityFractionTotal;
                relativeIntensityFractionTotal = plist.BasePeakFraction;
            }
            catch (Exception)
            {
            }

            double[] precursorIntensities = plist.PrecursorIntensity;
            var precursorFullScanNumbers = plist.PrecursorFullScanNumber;
            var precursorApexFractions = plist.PrecursorApexFraction;
            var precursorApexOffsets = plist.PrecursorApexOffset;
            var precursorApexOffsetTimes = plist.PrecursorApexOffsetTime;
            string file = layer.RawFileName;
            // The loop length is taken from the MS/MS retention times, and the loop stops early if
            // scanNumbers is shorter.
            int rtCount = times.Length;

            // Int16.MaxValue is a placeholder meaning "no fraction". A real fraction value
            // replaces it only when the parameters define fractions.
            short fraction = Int16.MaxValue;

            if (mqpar.HasFractions)
            {
                fraction = mqpar.Fractions[rawFileIndex];
            }

            // Holds at most one entry, keyed "Experiment", whose value is the experiment of this
            // raw file. It is the same for every row this call adds.
            string[] hasExp = mqpar.HasExperiments ? new[] { "Experiment" } : new string[0];
            var experiments = new Dictionary<string, string>();

            foreach (string exp in hasExp)
            {
                experiments[exp] = mqpar.Experiments[rawFileIndex];
            }

            var multiDpi = layer.MultiDpi;
            var isoDpi = layer.IsoDpi;

            var gp = mqpar.GetGroupParamsForFile(rawFileIndex);

            // Matched IDs are gathered only for reporter-quant runs. Otherwise the array is empty,
            // the BinarySearch below never succeeds, and every "Matched" cell is "".
            int[] matchedMsmsIdsInds = gp.lcmsRunType.IsReporterQuant ? GetMatchedMsmsInds(plist, combinedData) : new int[] { };

            for (int scanIndex = 0; scanIndex < rtCount; scanIndex++)
            {
                // Stops the loop when the retention-time array is longer than the scan-number
                // array, so the index never passes the end of scanNumbers.
                if (scanIndex >= scanNumbers.Length) break;

                int scanNumber = scanNumbers[scanIndex];

                var row = table.NewRow();

                row["Raw file"] = file;
                row["Scan number"] = scanNumber;
                row["Scan index"] = scanIndex;

                // The MS1 index is found by passing this scan's retention time to FloorIndex over
                // the MS1 times, and it is written even if it is out of range. The MS scan number
                // is written only for an index inside ms1ScanNumbers, so a result of -1 leaves
                // that cell empty.
                if (times.Length != 0)
                {
                    double time = times[scanIndex];
                    int ms1Ind = ArrayUtils.FloorIndex(ms1Rt, time);
                    row["Retention time"] = NumUtils.RoundSignificantDigits(time, 5);
                    row["MS scan index"] = ms1Ind;
                    if (ms1Ind >= 0 && ms1Ind < ms1ScanNumbers.Length)
                    {
                        row["MS scan number"] = ms1ScanNumbers[ms1Ind];
                    }
                }

                // Injection time, base peak, TIC and elapsed time may be empty or shorter than the
                // scan list. A scan beyond an array's length gets no value in that column.
                if (injectionTimes.Length != 0 && scanIndex < injectionTimes.Length)
                {
                    row["Ion injection time"] = NumUtils.RoundSignificantDigits(injectionTimes[scanIndex], 5);
                }

                if (basepeakIntensities.Length != 0 && scanIndex < basepeakIntensities.Length)
                {
                    row["Base peak intensity"] = NumUtils.RoundSignificantDigits(basepeakIntensities[scanIndex], 5);
                }

                if (ms2TICs.Length != 0 && scanIndex < ms2TICs.Length)
                {
                    row["Total ion current"] = NumUtils.RoundSignificantDigits(ms2TICs[scanIndex], 5);
                }

                if (ms2ElapsedTimes.Length != 0 && scanIndex < ms2ElapsedTimes.Length)
                {
                    row["Elapsed time"] = NumUtils.RoundSignificantDigits(ms2ElapsedTimes[scanIndex], 5);
                }

                byte charge;
                double mz;
                byte type;
                // Fills charge, m/z and precursor type for this scan, using the configured MS/MS
                // precursor shift.
                layer.GetPrecursorInfo(out charge, out mz, out type, scanNumbers[scanIndex], mqpar.ms2PrecursorShift);
                int totalCount = msmsData.GetSpectrumPeakCountFromScanNumber(scanNumbers[scanIndex]);
                row["Filtered peaks"] = totalCount;
                row["m/z"] = mz;
                // Gives the neutral mass from m/z and charge: subtract the proton mass p, then
                // multiply by the charge. For example, m/z 500.5 at charge 2 gives (500.5 − p)·2.
                // A charge of 0 gives NaN instead of a mass of zero.
                double mass = charge <= 0 ? double.NaN : (mz - Molecule.massProton) * charge;
                row["Mass"] = mass;
                row["Charge"] = charge;

                string typeStr;
                // Precursor type codes map as 0 = MULTI, 1 = ISO and 2 = PEAK. Any other code
                // throws out of FillTable, so no further rows are added and the run is not
                // disposed.
                switch (type)
                {
                    case 0:
                        typeStr = "MULTI";
                        break;
                    case 1:
                        typeStr = "ISO";
                        break;
                    case 2:
                        typeStr = "PEAK";
                        break;
                    default:
                        throw new Exception("Never get here.");
                }
                row["Type"] = typeStr;

                // The fragmentation and mass-analyzer codes index the static lists of all types.
                // Collision energy and summations are read with no length check, so these arrays
                // must cover every scan index.
                row["Fragmentation"] = FragmentationType.AllTypes[ms2FragType[scanIndex]].Name;
                row["Mass analyzer"] = MsmsMassAnalyzer.AllMassAnalyzers[ms2MassAnalyzers[scanIndex]].Name;
                row["Collision energy"] = energies[scanIndex];
                row["Summations"] = summations[scanIndex];

                // Defaults for a scan without a peptide match. If GetPsmInfo throws, the exception
                // is swallowed, IsIdentified is never called, and the row is marked as not
                // identified.
                string sequence = "";
                string modSequence = "";
                string modification = "";
                double score = 0;
                double pep = double.NaN;
                string[] proteins = new string[0];
                bool isMatchedMsms = false;
                bool isReverse = false;
                try
                {
                    layer.GetPsmInfo(scanNumber, out sequence, out modSequence, out modification, out score, out pep, proteinSet, out proteins, out isReverse);
                    isMatchedMsms = layer.IsIdentified(scanNumber);
                }
                catch (Exception)
                {
                }
                // "Identified" comes from IsIdentified, not from whether a sequence was found. The
                // two can disagree, because the sequence branch below tests the sequence alone.
                row["Identified"] = isMatchedMsms ? "+" : "-";
                // A scan index counts as matched when it appears in the sorted ID array built by
                // GetMatchedMsmsInds.
                row["Matched"] = (Array.BinarySearch(matchedMsmsIdsInds, scanIndex) >= 0) ? "+" : "";
                row["Parent intensity fraction"] = intensityFractionWindow != null ? intensityFractionWindow[scanIndex] : 0;
                row["Fraction of total spectrum"] = intensityFractionTotal != null ? intensityFractionTotal[scanIndex] : 0;
                row["Base peak fraction"] = relativeIntensityFractionTotal != null ? relativeIntensityFractionTotal[scanIndex] : 0;

                // Only the precursor intensity array is checked for null. The other four precursor
                // arrays are assumed to be present whenever it is.
                if (precursorIntensities != null)
                {
                    row["Precursor full scan number"] = precursorFullScanNumbers[scanIndex];
                    row["Precursor intensity"] = precursorIntensities[scanIndex];
                    row["Precursor apex fraction"] = precursorApexFractions[scanIndex];
                    row["Precursor apex offset"] = precursorApexOffsets[scanIndex];
                    row["Precursor apex offset time"] = precursorApexOffsetTimes[scanIndex];
                }

                row["Scan event number"] = ms2ScanEventNumber[scanIndex];

                // A non-empty sequence fills the identification columns. "MS/MS IDs" falls back to
                // -1 when combinedData has no hit for this file and scan.
                if (!string.IsNullOrEmpty(sequence))
                {
                    var hit = combinedData.GetMsmsHit(mqpar, layer.RawFileName, scanNumber);
                    row["MS/MS IDs"] = hit?.Id ?? -1;
                    row["Sequence"] = sequence;
                    row["Length"] = sequence.Length;
                    row["Score"] = score;
                    row["PEP"] = pep;
                    row["Modified sequence"] = modSequence;
                    row["Modifications"] = modification;
                    row["Proteins"] = StringUtils.Concat(";", proteins);
                    row["Reverse"] = isReverse ? "+" : "";
                }
                else
                {
                    // For a scan with no sequence, the text columns get a single space, the scores
                    // get NaN, Length gets 0 and the ID gets -1.
                    row["MS/MS IDs"] = -1;
                    row["Sequence"] = " ";
                    row["Length"] = 0;
                    row["Score"] = double.NaN;
                    row["PEP"] = double.NaN;
                    row["Modified sequence"] = " ";
                    row["Modifications"] = " ";
                    row["Proteins"] = " ";
                    row["Reverse"] = "";
                }

                // Missing mass is the sum of the N- and C-terminal masses. Score diff is the best
                // score minus the second-best score; for example, scores 40 and 25 give 15.
                if (mqpar.deNovoSequencing && dn != null)
                {
                    row["DN Sequence"] = dn.Result[scanIndex].Sequence;
                    row["DN Score"] = NumUtils.RoundSignificantDigits(dn.Result[scanIndex].Score, 5);
                    row["DN Normalized Score"] = NumUtils.RoundSignificantDigits(dn.Result[scanIndex].NormalizedScore, 5);
                    row["DN nterm mass"] = dn.Result[scanIndex].NtermMass;
                    row["DN cterm mass"] = dn.Result[scanIndex].CtermMass;
                    row["DN missing mass"] = dn.Result[scanIndex].NtermMass + dn.Result[scanIndex].CtermMass;
                    row["DN Sequence2"] = dn.Result[scanIndex].Sequence2;
                    row["DN Score2"] = NumUtils.RoundSignificantDigits(dn.Result[scanIndex].Score2, 5);
                    row["DN Normalized Score2"] = NumUtils.RoundSignificantDigits(dn.Result[scanIndex].NormalizedScore2, 5);
                    row["DN nterm mass2"] = dn.Result[scanIndex].NtermMass2;
                    row["DN cterm mass2"] = dn.Result[scanIndex].CtermMass2;
                    row["DN missing mass2"] = dn.Result[scanIndex].NtermMass2 + dn.Result[scanIndex].CtermMass2;
                    row["DN Score diff"] = dn.Result[scanIndex].Score - dn.Result[scanIndex].Score2;
                }

                // The multiplet dependent-peptide index is searched first. The isotope index is
                // consulted only when the scan is not found there, so at most one of the two fills
                // the DP cells.
                if (mqpar.dependentPeptides && multiDpi != null)
                {
                    int dpInd = multiDpi.GetRowByScanNumber(scanNumber);
                    if (dpInd >= 0)
                    {
                        row["DP mass difference"] = NumUtils.RoundSignificantDigits(multiDpi.GetMassDifference(dpInd), 8);
                        row["DP time difference"] = NumUtils.RoundSignificantDigits(multiDpi.GetTimeDifference(dpInd), 4);
                        row["DP score"] = NumUtils.RoundSignificantDigits(multiDpi.GetScore(dpInd), 5);
                        row["DP PEP"] = NumUtils.RoundSignificantDigits(multiDpi.GetPep(dpInd), 5);
                        string baseSequence = multiDpi.GetBaseSequence(dpInd);
                        double[] profile = multiDpi.GetProfile(dpInd);
                        row["DP base sequence"] = baseSequence;
                        int position = multiDpi.GetPosition(dpInd);
                        int[] positions = multiDpi.GetPositions(dpInd);
                        // Builds the set of possible modification sites from the positions. Each
                        // position adds its residue letter, plus "nterm" if it is 0 and "cterm" if
                        // it is the last index. For "PEPTIDEK" with positions {0, 7} the set holds
                        // nterm, P, cterm and K, and a HashSet keeps a letter that occurs at
                        // several positions only once.
                        var hs = new HashSet<string>();
                        foreach (int p in positions)
                        {
                            if (p == 0)
                            {
                                hs.Add("nterm");
                            }
                            if (p == baseSequence.Length - 1)
                            {
                                hs.Add("cterm");
                            }
                            hs.Add(baseSequence[p] + "");
                        }
                        row["DP AA"] = StringUtils.Concat(";", hs.ToArray());
                        // The profile is indexed by residue position, and the reported probability
                        // is the value at the chosen modification position.
                        row["DP positional probability"] = NumUtils.RoundSignificantDigits(profile[position], 7);
                        row["DP probabilities"] = AllPeptidesTable.GetProbabilityString(baseSequence, profile);
                        // The base file index points into mqpar.FilePaths, and only the file name
                        // part is shown.
                        row["DP base raw file"] = Path.GetFileName(mqpar.FilePaths[multiDpi.GetBaseFileIndex(dpInd)]);
                        row["DP base scan number"] = multiDpi.GetBaseScanNumber(dpInd);
                        row["DP mod scan number"] = multiDpi.GetModScanNumber(dpInd);
                        row["DP proteins"] = StringUtils.Concat(";", multiDpi.GetProteinIds(dpInd, proteinSet));
                        if (hasGeneNames) row["DP gene names"] = StringUtils.Concat(";", multiDpi.GetGeneNames(dpInd, proteinSet));
                        if (hasProteinNames) row["DP protein names"] = StringUtils.Concat(";", multiDpi.GetProteinNames(dpInd, proteinSet));
                        // The decoy cell is set only for decoys; forward hits leave it empty, not
                        // "-".
                        if (multiDpi.GetDecoy(dpInd))
                        {
                            row["DP decoy"] = "+";
                        }
                        // The cluster index is passed to IntToStringLeadingZeroes with a width of
                        // 6, so the cell receives a string rather than an integer.
                        row["DP cluster index"] = StringUtils.IntToStringLeadingZeroes(multiDpi.GetClusterIndex(dpInd), 6);
                        DorleRaUtils.SetDouble(row, "DP cluster mass", multiDpi.GetClusterMass(dpInd), 9);
                        DorleRaUtils.SetDouble(row, "DP cluster mass SD", multiDpi.GetClusterMassError(dpInd), 8);
                        // The total cluster size is the forward size plus the reverse size; for
                        // example, 12 forward and 3 reverse gives 15.
                        row["DP cluster size total"] = multiDpi.GetForwardClusterSize(dpInd) + multiDpi.GetReverseClusterSize(dpInd);
                        row["DP cluster size forward"] = multiDpi.GetForwardClusterSize(dpInd);
                        row["DP cluster size reverse"] = multiDpi.GetReverseClusterSize(dpInd);
                        row["DP modification"] = multiDpi.GetModName(dpInd);
                        row["DP peptide length difference"] = multiDpi.GetPepLengthDifference(dpInd);
                    }
                    else
                    {
                        // This fallback repeats the multiplet block field by field, using the
                        // isotope dependent-peptide index. Any change to one block needs the same
                        // change in the other.
                        dpInd = isoDpi.GetRowByScanNumber(scanNumber);
                        if (dpInd >= 0)
                        {
                            row["DP mass difference"] = NumUtils.RoundSignificantDigits(isoDpi.GetMassDifference(dpInd), 8);
                            row["DP time difference"] = NumUtils.RoundSignificantDigits(isoDpi.GetTimeDifference(dpInd), 4);
                            row["DP score"] = NumUtils.RoundSignificantDigits(isoDpi.GetScore(dpInd), 5);
                            row["DP PEP"] = NumUtils.RoundSignificantDigits(isoDpi.GetPep(dpInd), 5);
                            string baseSequence = isoDpi.GetBaseSequence(dpInd);
                            double[] profile = isoDpi.GetProfile(dpInd);
                            row["DP base sequence"] = baseSequence;
                            int position = isoDpi.GetPosition(dpInd);
                            int[] positions = isoDpi.GetPositions(dpInd);
                            var hs = new HashSet<string>();
                            foreach (int p in positions)
                            {
                                if (p == 0)
                                {
                                    hs.Add("nterm");
                                }
                                if (p == baseSequence.Length - 1)
                                {
                                    hs.Add("cterm");
                                }
                                hs.Add(baseSequence[p] + "");
                            }
                            row["DP AA"] = StringUtils.Concat(";", hs.ToArray());
                            row["DP positional probability"] = NumUtils.RoundSignificantDigits(profile[position], 7);
                            row["DP probabilities"] = AllPeptidesTable.GetProbabilityString(baseSequence, profile);
                            row["DP base raw file"] = Path.GetFileName(mqpar.FilePaths[isoDpi.GetBaseFileIndex(dpInd)]);
                            row["DP base scan number"] = isoDpi.GetBaseScanNumber(dpInd);
                            row["DP mod scan number"] = isoDpi.GetModScanNumber(dpInd);
                            row["DP proteins"] = StringUtils.Concat(";", isoDpi.GetProteinIds(dpInd, proteinSet));
                            if (hasGeneNames) row["DP gene names"] = StringUtils.Concat(";", isoDpi.GetGeneNames(dpInd, proteinSet));
                            if (hasProteinNames) row["DP protein names"] = StringUtils.Concat(";", isoDpi.GetProteinNames(dpInd, proteinSet));
                            if (isoDpi.GetDecoy(dpInd))
                            {
                                row["DP decoy"] = "+";
                            }
                            row["DP cluster index"] = StringUtils.IntToStringLeadingZeroes(isoDpi.GetClusterIndex(dpInd), 6);
                            DorleRaUtils.SetDouble(row, "DP cluster mass", isoDpi.GetClusterMass(dpInd), 9);
                            DorleRaUtils.SetDouble(row, "DP cluster mass SD", isoDpi.GetClusterMassError(dpInd), 8);
                            row["DP cluster size total"] = isoDpi.GetForwardClusterSize(dpInd) + isoDpi.GetReverseClusterSize(dpInd);
                            row["DP cluster size forward"] = isoDpi.GetForwardClusterSize(dpInd);
                            row["DP cluster size reverse"] = isoDpi.GetReverseClusterSize(dpInd);
                            row["DP modification"] = isoDpi.GetModName(dpInd);
                            row["DP peptide length difference"] = isoDpi.GetPepLengthDifference(dpInd);
                        }
                    }
                }

                // Reporter cells are filled only when the reporter columns were created, because
                // the same multiplicity test gates both.
                FillReporters(reporterQuantResult, mqpar, row, scanIndex);

                double intensityCompensationFactor, ctcdCompensation, rawOverFtT, agc;
                // Reads the per-scan diagnostic values from the raw file layer. They are written
                // for every scan without any range check.
                rawFilelayer.GetMs2DiagnosticData(scanIndex, out intensityCompensationFactor, out ctcdCompensation, out rawOverFtT, out agc);
                row["Intens Comp Factor"] = intensityCompensationFactor;
                row["CTCD Comp"] = ctcdCompensation;
                row["RawOvFtT"] = rawOverFtT;
                row["AGC Fill"] = agc;

                // Skipped while the Int16.MaxValue placeholder remains, which matches the Fraction
                // column existing only when fractions are defined.
                if (fraction != Int16.MaxValue)
                {
                    row["Fraction"] = fraction;
                }

                // Writes the same experiment name into every row of this file, at most once per
                // row.
                foreach (string exp in hasExp)
                {
                    row[exp] = experiments[exp];
                }

                table.AddRow(row);
            }
            // Disposes the run only after all rows are added. Any earlier exit through a thrown
            // exception skips this step.
            rawFileData.DeepDispose();
        }

        /// <summary>
        /// Collects the MS/MS IDs of every MultipletMatchMsmsEvidence found among the peak list's
        /// evidence indices. Other evidence types add nothing. FillTable compares these IDs with
        /// scan indices.
        /// </summary>
        private static int[] GetMatchedMsmsInds(GenericPeakListLayerData pl, IProteinQuantData cd)
        {
            var inds = new List<int>();

            foreach (int msmsIndex in pl.EvidenceIndices)
            {
                var te = cd.GetEvidenceAt(msmsIndex);
                if (te is MultipletMatchMsmsEvidence)
                {
                    var mq = (MultipletMatchMsmsEvidence)te;
                    foreach (int id in mq.msmsIds)
                    {
                        inds.Add(id);
                    }
                }
            }

            // Sorting is needed because FillTable looks up each scan index with
            // Array.BinarySearch. Duplicate IDs are kept, which does not affect whether the search
            // finds a match.
            inds.Sort();

            return inds.ToArray();
        }

        /// <summary>
        /// Uses the same multiplicity test as AddReporterColumns. When it is negative, the reporter
        /// columns were never created and nothing is written.
        /// </summary>
        private static void FillReporters(ReporterQuantResult reporterQuantResult, DorleRaParams mqpar, DataRow2 row, int scanIndex)
        {
            int reporterMult = mqpar.GetGroupParams(null).ReporterMultiplicity;
            if (reporterMult < 0) return;
            FillReporterRatios(reporterQuantResult, row, scanIndex);
        }
        
        /// <summary>
        /// Writes nothing when the quantification file could not be read or when the scan has no
        /// corrected intensities. The loop length comes from the corrected array, and the
        /// uncorrected array is read at the same indices, so it must be at least as long.
        /// </summary>
        private static void FillReporterRatios(ReporterQuantResult reporterQuantResult, DataRow2 row, int scanIndex)
        {
            if (reporterQuantResult == null) return;
            double[] intensities = reporterQuantResult.GetIntensitiesFromScanIndex(scanIndex);
            double[] intensitiesNotCorrected = reporterQuantResult.GetIntensitiesNotCorrectedFromScanIndex(scanIndex);
            if (intensities == null) return;
            for (int i = 0; i < intensities.Length; i++)
            {
                DorleRaUtils.SetDouble(row, "Reporter intensity corrected " + (i + 1), intensities[i], 5);
                DorleRaUtils.SetDouble(row, "Reporter intensity " + (i + 1), intensitiesNotCorrected[i], 5);
            }
        }
    }
}
