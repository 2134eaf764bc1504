/*
 * Builds the accumulated PASEF MS/MS scans table in two ways. As a virtual table, its row count
 * and row contents come from a server session proxy. Through static helpers, it declares the
 * columns and fills a writer table from one TIMS raw file. CreateColumns must run before
 * FillTable, because FillTable writes cells by the column names declared there, under the same
 * fraction, experiment and reporter conditions. FillTable reads isotope clusters, PSM info,
 * reporter quantification and the PASEF MS/MS info from analysis.tdf. It then writes one row per
 * cluster that has an MS/MS scan number, in ascending scan order, and disposes the run at the end.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Data.PlistData;
using DorleRaLibS.Domains.Peptides.Denovo;
using DorleRaLibS.Domains.Peptides.Features;
using MsLib.Data.Protein;
using MsLib.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Ms;
using BaseLibS.Ms.Data.Protein;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Table;
using BaseLibS.Util;
using MsLib.Data.Psm;
using PluginRawBrukerTdf;

namespace DorleRaLibS.Domains.Peptides.Table
{
    public class AccumulatedPasefMsmsScansTable : VirtualDataTable
    {
        private readonly IServerSessionProxy serverSession;
        /// <summary>
        /// The row count is asked of the session once, here, and passed to the base class; it is
        /// not refreshed when rows are fetched later.
        /// </summary>
        public AccumulatedPasefMsmsScansTable(string name, IServerSessionProxy serverSession) : base(name, "", serverSession.GetShotgunAccumulatedPasefMsmsScansTableCount())
        {
            this.serverSession = serverSession;
        }
        public override object[] GetRowData(long row)
        {
            // Each row is fetched from the session on every call; nothing is cached in this class.
            return serverSession.GetShotgunAccumulatedPasefMsmsScansTableRow(row);
        }
        public static void CreateColumns(DataTableWriterSerializer table, DorleRaParams mqpar)
        {
            // The order of these calls is the column order of the output, and the names must match
            // the keys FillTable writes.
            table.AddColumn("Raw file", 120, ColumnType.String, "Name of the RAW file the spectral MS/MS data was extracted from.");
            table.AddColumn("Scan number", 70, ColumnType.Int, "RAW file derived scan number for the MS/MS spectrum.");
            table.AddColumn("Summed total ion current", 70, ColumnType.Double, "The summed total ion current of the accumulated MS/MS scans.");
            table.AddColumn("Average collision energy", 70, ColumnType.Double, "The average collision energy used for the fragmentation that resulted in accumulated MS/MS scans.");
            table.AddColumn("Identified", 50, ColumnType.String, "When marked with '+' this particular MS/MS scan was identified as a peptide; when marked with ‘-‘ no identification was made.");
            table.AddColumn("Reverse", 50, ColumnType.String, "When marked with '+' this particular MS/MS scan was assigned to a decoy sequence.");
            table.AddColumn("MS/MS IDs", 50, ColumnType.Int, "Unique identifier linking this identification to the MS/MS scans.");
            table.AddColumn("Sequence", 200, ColumnType.Object, "The identified AA sequence of the peptide.");
            table.AddColumn("Length", 80, ColumnType.Int, "The length of the sequence stored in the column “Sequence”.");
            table.AddColumn("m/z", 80, ColumnType.Double, "Recalibrated m/z of the precursor ion.");
            table.AddColumn("Mass", 80, ColumnType.Double, "Charge corrected mass of the precursor ion.");
            table.AddColumn("Charge", 80, ColumnType.Int, "Charge state of the precursor ion.");
            table.AddColumn("PASEF precursor IDs", 80, ColumnType.Object, "TODO");
            table.AddColumn("Precursor retention time", 80, ColumnType.Double, "TODO");
            table.AddColumn("Precursor retention length", 80, ColumnType.Double, "TODO");
            table.AddColumn("Precursor ion mobility", 80, ColumnType.Double, "TODO");
            table.AddColumn("Precursor ion mobility width", 80, ColumnType.Double, "TODO");
            table.AddColumn("Precursor intensity", 70, ColumnType.Double, "The intensity of the precursor ion at the scan number it was selected.");
            table.AddColumn("Modifications", 120, ColumnType.Object, "Post-translational modifications contained within the sequence. When no modifications exist, this is set to ‘unmodified’.\n\nNote: This column only set when this MS/MS spectrum has been identified.");
            table.AddColumn("Modified sequence", 200, ColumnType.Object, "Sequence representation of the peptide including location(s) of modified AAs.\n\nNote: This column only set when this MS/MS spectrum has been identified.");
            table.AddColumn("Proteins", 120, ColumnType.Object, "Identifiers of proteins this peptide is associated with.\n\nNote: This column only set when this MS/MS spectrum has been identified.");
            table.AddColumn("Score", 80, ColumnType.Double, "The score of the identification (higher is better).");
            table.AddColumn("PEP", 80, ColumnType.Double, "The posterior error probability of the identification (smaller is better).");

            if (mqpar.HasFractions)
            {
                // FillTable only writes this column when the file's fraction differs from the
                // short.MaxValue sentinel, which can only happen when fractions are configured.
                table.AddColumn("Fraction", 60, ColumnType.Int, "The identifier of the fraction the sample was taken from.");
            }
            // This gives either no experiment column or exactly one column named "Experiment", so
            // the loop below runs zero or one times.
            var experiments = mqpar.HasExperiments ? new[] { "Experiment" } : new string[0];
            foreach (var experiment in experiments)
            {
                table.AddColumn(experiment, 35, ColumnType.Object);
            }
            // Reporter columns sit between the experiment column and the final "Scan index"
            // column.
            AddReporterColumns(mqpar, table);
            table.AddColumn("Scan index", 70, ColumnType.Int, "Consecutive index of the MS/MS spectrum.");
        }
        private static void AddReporterColumns(DorleRaParams mqpar, ITable table)
        {
            // The multiplicity comes from the group parameters obtained with null, the same call
            // FillReporters uses, so columns and values are gated alike. A negative value adds no
            // reporter columns; zero still adds the PIF and fraction columns.
            var mult = mqpar.GetGroupParams(null).ReporterMultiplicity;
            if (mult < 0)
            {
                return;
            }
            AddReporterColumns(mult, table);
        }
        private static void AddReporterColumns(int mult, ITable table)
        {
            // All corrected columns come first, then the uncorrected ones: for a multiplicity of 2
            // the order is corrected 1, corrected 2, intensity 1, intensity 2, then PIF and
            // fraction.
            for (var i = 0; i < mult; i++)
            {
                table.AddColumn("Reporter intensity corrected " + (i + 1), 70, ColumnType.Double);
            }
            for (var i = 0; i < mult; i++)
            {
                table.AddColumn("Reporter intensity " + (i + 1), 70, ColumnType.Double);
            }
            table.AddColumn("Reporter PIF", 70, ColumnType.Double);
            table.AddColumn("Reporter fraction", 70, ColumnType.Double);
        }
        public static void FillTable(DataTableWriterSerializer table, string rawFilePath, int rawFileIndex, ProteinSet proteinSet, DorleRaParams mqpar, CombinedData combinedData)
        {
            var run = new TimsRun(rawFilePath);
            var runLayer = run.GetPosLayer();
            var pt = runLayer.PeakListLayer;
            var ms = runLayer.RawFileLayer;
            var den = runLayer.DenovoIdentifications;
            den.Read();
            // If Read returns false, the result is set to null, and FillReporterRatios then leaves
            // every reporter cell of every row unset.
            var reporterQuantResult = new ReporterQuantResult(runLayer.BasePath + Suffix.repQuant);
            if (!reporterQuantResult.Read())
            {
                reporterQuantResult = null;
            }
            var rawFileName = runLayer.RawFileName;
            // short.MaxValue marks "no fraction" and keeps the Fraction cell empty at the end of
            // each row.
            short fraction = short.MaxValue;
            if (mqpar.HasFractions)
            {
                fraction = mqpar.Fractions[rawFileIndex];
            }
            // This mirrors CreateColumns; expDict maps the single column name to this file's
            // experiment, which is the same for every row.
            var experiments = mqpar.HasExperiments ? new[] { "Experiment" } : new string[0];
            var expDict = new Dictionary<string, string>();
            foreach (var experiment in experiments)
            {
                expDict[experiment] = mqpar.Experiments[rawFileIndex];
            }
            var gparamsRef = mqpar.GetGroupParamsForFile(rawFileIndex);
            // Isotope clusters must be read here before pt.IsotopeClusters is enumerated below.
            runLayer.PeakListLayer.ReadIsotopeClusters();
            var timsAnalysisTdf = Path.Combine(run.RawFile.Path, "analysis.tdf");
            var timsRawFileData = BrukerTdfRawFile.ReadFromSql(timsAnalysisTdf);
            // Keys are positions in the pasefFrameMsMsInfos list, so each value returned by
            // GetMsmsMatchesForIsotopeCluster is looked up as a position; a value with no entry
            // makes the indexer throw KeyNotFoundException.
            var pasefFrameMsmsInfoDict = timsRawFileData.pasefFrameMsMsInfos.Select((info, i) => (info, i)).ToDictionary(t => t.i, t => t.info);
            // sort isotope cluster index according to their scan index
            var sortedIcIndices = pt.IsotopeClusters.Select((ic, index) => (ic, index)).Where(t => t.ic.MsmsScanNumber >= 0).OrderBy(t => t.ic.MsmsScanNumber).ToArray();
            foreach (var tuple in sortedIcIndices)
            {
                // The cluster's original index is carried in the tuple because sorting loses its
                // position, and GetMsmsMatchesForIsotopeCluster needs it.
                var (ic, icIndex) = tuple;
                var scanNumber = ic.MsmsScanNumber;
                if (scanNumber < 0)
                {
                    continue;
                }
                var row = table.NewRow();
                row["Raw file"] = rawFileName;
                row["Scan number"] = scanNumber;
                // In this table the scan index is simply the scan number.
                row["Scan index"] = scanNumber;
                var charge = ic.Charge;
                var mass = ic.Mass;
                // Precursor m/z is the neutral mass per charge plus one proton mass, e.g. mass
                // 1000 at charge 2 gives 500 + 1.00728, about 501.007.
                var mz = mass / charge + Molecule.massProton;
                row["m/z"] = mz;
                row["Mass"] = mass;
                row["Charge"] = charge;
                var tic = runLayer.MsmsData.GetSpectrumTicFromScanNumber(scanNumber);
                // The summed TIC is stored rounded to 5 significant digits.
                row["Summed total ion current"] = NumUtils.RoundSignificantDigits(tic, 5);
                // The average is taken over the PASEF MS/MS matches of the cluster's members and
                // is NaN when there are none.
                var meanCollisionEnergy = GetMeanCollisionEnergy(ic, pt, ms);
                row["Average collision energy"] = meanCollisionEnergy;

                // These defaults hold for scans without a PSM, or when the lookup below throws
                // before assigning them.
                var sequence = "";
                var modSequence = "";
                var modString = "";
                var qscore = 0d;
                var pep = double.NaN;
                var proteins = new string[0];
                var isSilac = false;
                var isSilacDecoy = false;
                // Any exception from the PSM lookup is swallowed, so the row is still written and
                // treated as unidentified unless IsIdentified already returned.
                try
                {
                    runLayer.GetPsmInfo(scanNumber, out sequence, out modSequence, out modString, out qscore, out pep, proteinSet, out proteins, out isSilacDecoy);
                    // The "Identified" flag comes from IsIdentified, independently of whether a
                    // sequence was returned.
                    isSilac = runLayer.IsIdentified(scanNumber);
                }
                catch (Exception)
                {
                }
                

                var pasefPrecursors = pt.GetMsmsMatchesForIsotopeCluster(icIndex);
                // The projection is lazy; it is evaluated when the HashSet is built below.
                var ptPasefPrecursors = pasefPrecursors.Select(n => pasefFrameMsmsInfoDict[n].Precursor);
                row["Identified"] = isSilac ? "+" : "-";
                row["Precursor intensity"] = ic.Intensity;
                // The HashSet drops repeated precursor IDs before they are joined with semicolons;
                // its enumeration order is not sorted.
                row["PASEF precursor IDs"] = StringUtils.Concat(";", new HashSet<int>(ptPasefPrecursors));
                row["Precursor ion mobility"] = ic.K0InvMean;
                row["Precursor ion mobility width"] = ic.K0InvMax - ic.K0InvMin;
                row["Precursor retention time"] = ic.RetentionTime;
                row["Precursor retention length"] = ic.RetentionTimeLength;

                // Rows with a sequence get the full identification. The others get single spaces
                // in the text columns, -1 as the MS/MS ID, length 0 and NaN score and PEP.
                if (!string.IsNullOrEmpty(sequence))
                {
                    var mh = combinedData.GetMsmsHit(mqpar, runLayer.RawFileName, scanNumber);
                    // When no MS/MS hit is found for this file and scan, -1 is stored instead of
                    // an ID.
                    row["MS/MS IDs"] = mh?.Id ?? -1;
                    row["Sequence"] = sequence;
                    row["Length"] = sequence.Length;
                    row["Score"] = qscore;
                    row["PEP"] = pep;
                    row["Modified sequence"] = modSequence;
                    row["Modifications"] = modString;
                    row["Proteins"] = StringUtils.Concat(";", proteins);
                    // Decoy hits are marked "+", and target hits are left empty.
                    row["Reverse"] = isSilacDecoy ? "+" : "";
                }
                else
                {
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

                // The scan number is passed as the scan index for the reporter lookup.
                FillReporters(reporterQuantResult, mqpar, row, scanNumber);
                if (fraction != short.MaxValue)
                {
                    row["Fraction"] = fraction;
                }
                foreach (var experiment in experiments)
                {
                    row[experiment] = expDict[experiment];
                }
                table.AddRow(row);
            }
            // The run is disposed only after every row has been added.
            run.DeepDispose();
        }
        /// <summary>
        /// Averages collision energy over every PASEF MS/MS match of every member of the cluster;
        /// matches with 20 and 30 give 25.
        /// </summary>
        private static double GetMeanCollisionEnergy(IsotopeClusterTims ic, PeakListLayerDataTims peakList, RawFileLayer rawFile)
        {
            // lazy load
            if (peakList.MsmsMatches == null)
            {
                // The matches are read once and kept on the shared peak list, so later clusters
                // reuse them.
                peakList.ReadMsmsMatches();
            }
            double totalCollisionEnergy = 0;
            int count = 0;
            foreach (var member in ic.Members)
            {
                var npasefFrameMsmsInfos = peakList.MsmsMatches[member];
                // Members with no match entry are skipped and do not add to the count.
                if (npasefFrameMsmsInfos == null)
                {
                    continue;
                }
                foreach (var msmsMatch in npasefFrameMsmsInfos)
                {
                    var pasefFrameMsmsInfo = rawFile.GetPasefMsmsInfo(msmsMatch);
                    totalCollisionEnergy += pasefFrameMsmsInfo.CollisionEnergy;
                    count++;
                }
                
            }
            if(count == 0)
            {
                // With no matches at all, NaN is returned rather than dividing by zero.
                return double.NaN;
            }
            return totalCollisionEnergy / count;
        }
        private static void FillReporters(ReporterQuantResult reporterQuantResult, DorleRaParams mqpar, DataRow2 row, int scanIndex)
        {
            // This is the same multiplicity check as in AddReporterColumns, so values are written
            // only when the reporter columns exist.
            var mult = mqpar.GetGroupParams(null).ReporterMultiplicity;
            if (mult < 0)
            {
                return;
            }
            FillReporterRatios(reporterQuantResult, row, scanIndex);
        }
        private static void FillReporterRatios(ReporterQuantResult reporterQuantResult, DataRow2 row, int scanIndex)
        {
            // A null result means the quantification file could not be read, so the reporter cells
            // stay empty.
            if (reporterQuantResult == null)
            {
                return;
            }
            // Only the corrected array is checked for null, and its length drives the loop; the
            // uncorrected array is read at the same positions.
            var ratios = reporterQuantResult.GetIntensitiesFromScanIndex(scanIndex);
            var ratios2 = reporterQuantResult.GetIntensitiesNotCorrectedFromScanIndex(scanIndex);
            if (ratios == null)
            {
                return;
            }
            for (var i = 0; i < ratios.Length; i++)
            {
                // Cell names are built 1-based to match AddReporterColumns, so position 0 fills
                // "Reporter intensity corrected 1".
                DorleRaUtils.SetDouble(row, "Reporter intensity corrected " + (i + 1), ratios[i], 5);
                DorleRaUtils.SetDouble(row, "Reporter intensity " + (i + 1), ratios2[i], 5);
            }
        }
    }
}
