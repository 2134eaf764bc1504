/*
 * Builds a table of the unidentified peptides held in CombinedData, one row per peptide, and also
 * offers a virtual table view that pulls the same kind of rows from a server session.
 * CreateColumns sets up the columns: seven fixed columns, then a ratio block, a reporter block and
 * an intensity block. Each block comes first without an experiment suffix and then once per
 * experiment when the parameters define experiments. FillTable walks the peptides and writes
 * values into those columns by name, in the same ratio, reporter and intensity order. Both halves
 * branch on the same GroupParams multiplicities, so the columns and the values written line up
 * only when both calls use the same DorleRaParams.
 */
using System;
using System.Linq;
using DorleRaLibS.Base;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Table;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Util;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using BaseLibS.Ms.Data.Protein;


namespace DorleRaLibS.Domains.Peptides.Table{
    /// <summary>
    /// Virtual table whose row count is fixed when it is built and whose rows are requested from
    /// the server one index at a time. The static members build and fill a concrete table
    /// separately.
    /// </summary>
    public class MatchedFeatureTable : VirtualDataTable{
        /// <summary>
        /// Session used for the row count at construction and for every later row fetch.
        /// </summary>
        private readonly IServerSessionProxy serverSession;

        /// <summary>
        /// The row count is read from the server once, here. It is passed to the base as the third
        /// argument, after the name "MatchedFeatures" and an empty second string.
        /// </summary>
        public MatchedFeatureTable(IServerSessionProxy serverSession) : base("MatchedFeatures", "", serverSession.GetShotgunMatchedFeaturesTableCount())
        {
            this.serverSession = serverSession;
        }

        /// <summary>
        /// Each call forwards the row index to the server and returns its array unchanged. Nothing
        /// is cached in this class, so asking for the same row again repeats the fetch.
        /// </summary>
        public override object[] GetRowData(long row)
        {
            return serverSession.GetShotgunMatchedFeaturesTableRow(row);
        }

        ////////////////////////////////////////////////////
        // columns
        public static void CreateColumns(ITable table, CombinedData combinedData, DorleRaParams mqpar)
        {
            // Column order follows the calls below: the seven fixed columns, then ratios,
            // reporters and intensities. Within each block the unsuffixed columns come before the
            // per-experiment copies, which follow the order of AllExperimentValues.
            table.Description = "The matched features table contains information on peptide features that have been combined"
               + "by 'matching between runs' among the processed raw-files.";

            // These seven columns exist for every multiplicity. FillTable writes all of them for
            // each row except Sequence, which it writes only when peptide info is attached.
            table.AddColumn("m/z", 70, ColumnType.Double);
            table.AddColumn("Mass", 70, ColumnType.Double);
            table.AddColumn("Charge", 70, ColumnType.Int);
            table.AddColumn("Calibrated retention time", 70, ColumnType.Double);
            // Raw files and Multiplet ids are string columns because FillTable stores the index
            // lists as semicolon-joined text.
            table.AddColumn("Raw files", 70, ColumnType.String);
            table.AddColumn("Multiplet ids", 70, ColumnType.String);
            table.AddColumn("Sequence", 70, ColumnType.Sequence);
            // A null experiment selects the group parameters for the unsuffixed columns. The loop
            // then adds a suffixed copy per experiment. For example, with experiments "A" and "B"
            // at multiplicity 2, the table gets Ratio H/L, Ratio H/L A and Ratio H/L B, each with
            // its normalized, count and iso-count companions.
            AddRatioColumns(mqpar, table, null);
            if (mqpar.HasExperiments)
            {
                var allExp = mqpar.AllExperimentValues;
                foreach (var exp in allExp)
                {
                    AddRatioColumns(mqpar, table, exp);
                }
            }

            // Reporter columns follow the same global-then-per-experiment pattern, but they are
            // driven by ReporterMultiplicity rather than Multiplicity.
            AddReporterColumns(mqpar, table, null);
            if (mqpar.HasExperiments)
            {
                var allExp = mqpar.AllExperimentValues;
                foreach (var exp in allExp)
                {
                    AddReporterColumns(mqpar, table, exp);
                }
            }

            // Intensity columns come last. Unlike ratios, they are also added for multiplicity 1.
            AddIntensityColumns(mqpar, table, null);
            if (mqpar.HasExperiments)
            {
                var allExp = mqpar.AllExperimentValues;
                foreach (var exp in allExp)
                {
                    AddIntensityColumns(mqpar, table, exp);
                }
            }
        }

        /// <summary>
        /// Ratio columns are added only for multiplicity 2 (H/L) and 3 (M/L, H/L, H/M). Any other
        /// value, including 1, adds no ratio columns for this experiment. The multiplicity is
        /// looked up per experiment, so experiments with different multiplicities get different
        /// ratio columns.
        /// </summary>
        private static void AddRatioColumns(DorleRaParams mqpar, ITable table, string exp)
        {
            var mult = mqpar.GetGroupParams(exp).Multiplicity;
            switch (mult)
            {
                case 2:
                    // Null selects the overload that adds names without a suffix. A non-null
                    // experiment name is appended after a space.
                    if (exp == null)
                    {
                        AddDoubletRatioColumns(table);
                    }
                    else
                    {
                        AddDoubletRatioColumns(table, exp);
                    }

                    break;
                case 3:
                    if (exp == null)
                    {
                        AddTripletRatioColumns(table);
                    }
                    else
                    {
                        AddTripletRatioColumns(table, exp);
                    }

                    break;
            }
        }

        /// <summary>
        /// A negative ReporterMultiplicity skips reporter columns entirely. Zero passes this check,
        /// but the loops below then add nothing.
        /// </summary>
        private static void AddReporterColumns(DorleRaParams mqpar, ITable table, string exp)
        {
            var mult = mqpar.GetGroupParams(exp).ReporterMultiplicity;
            if (mult < 0)
            {
                return;
            }

            if (exp == null)
            {
                AddReporterColumns(mult, table);
            }
            else
            {
                AddReporterColumns(mult, table, exp);
            }
        }

        /// <summary>
        /// Adds three columns per channel, numbered from 1. For mult 2 the order is corrected 1,
        /// intensity 1, count 1, corrected 2, intensity 2, count 2. The column numbered i+1 is
        /// later filled from array index i.
        /// </summary>
        private static void AddReporterColumns(int mult, ITable table)
        {
            for (int i = 0; i < mult; i++)
            {
                table.AddColumn("Reporter intensity corrected " + (i + 1), 70, ColumnType.Double);
                table.AddColumn("Reporter intensity " + (i + 1), 70, ColumnType.Double);
                table.AddColumn("Reporter intensity count " + (i + 1), 70, ColumnType.Int);
            }
        }

        /// <summary>
        /// Same layout with the experiment appended after the channel number, e.g. "Reporter
        /// intensity count 3 A" for the third channel of experiment A.
        /// </summary>
        private static void AddReporterColumns(int mult, ITable table, string exp)
        {
            for (int i = 0; i < mult; i++)
            {
                table.AddColumn("Reporter intensity corrected " + (i + 1) + " " + exp, 70, ColumnType.Double);
                table.AddColumn("Reporter intensity " + (i + 1) + " " + exp, 70, ColumnType.Double);
                table.AddColumn("Reporter intensity count " + (i + 1) + " " + exp, 70, ColumnType.Int);
            }
        }

        /// <summary>
        /// Intensity columns cover multiplicities 1 to 3: one total Intensity column, plus L and H
        /// for doublets or L, M and H for triplets. Any other multiplicity adds no intensity
        /// columns.
        /// </summary>
        private static void AddIntensityColumns(DorleRaParams mqpar, ITable table, string exp)
        {
            var mult = mqpar.GetGroupParams(exp).Multiplicity;
            switch (mult)
            {
                case 1:
                    if (exp == null)
                    {
                        AddSingletIntensityColumns(table);
                    }
                    else
                    {
                        AddSingletIntensityColumns(table, exp);
                    }

                    break;
                case 2:
                    if (exp == null)
                    {
                        AddDoubletIntensityColumns(table);
                    }
                    else
                    {
                        AddDoubletIntensityColumns(table, exp);
                    }

                    break;
                case 3:
                    if (exp == null)
                    {
                        AddTripletIntensityColumns(table);
                    }
                    else
                    {
                        AddTripletIntensityColumns(table, exp);
                    }

                    break;
            }
        }

        /// <summary>
        /// Four suffixed columns; the experiment overload of FillTripletIntensities writes exactly
        /// these names.
        /// </summary>
        private static void AddTripletIntensityColumns(ITable table, string exp)
        {
            table.AddColumn(
                "Intensity " + exp, 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn(
                "Intensity L " + exp, 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
            table.AddColumn(
                "Intensity M " + exp, 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the medium label partner.");
            table.AddColumn(
                "Intensity H " + exp, 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
        }

        /// <summary>
        /// Unsuffixed triplet set, filled from all files by the two-argument
        /// FillTripletIntensities.
        /// </summary>
        private static void AddTripletIntensityColumns(ITable table)
        {
            table.AddColumn(
                "Intensity", 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn(
                "Intensity L", 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
            table.AddColumn(
                "Intensity M", 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the medium label partner.");
            table.AddColumn(
                "Intensity H", 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
        }

        /// <summary>
        /// Suffixed doublet set: total, L and H, with no M column.
        /// </summary>
        private static void AddDoubletIntensityColumns(ITable table, string exp)
        {
            table.AddColumn(
                "Intensity " + exp, 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn(
                "Intensity L " + exp, 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
            table.AddColumn(
                "Intensity H " + exp, 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
        }

        private static void AddDoubletIntensityColumns(ITable table)
        {
            table.AddColumn(
                "Intensity", 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn(
                "Intensity L", 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
            table.AddColumn(
                "Intensity H", 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
        }

        /// <summary>
        /// A singlet experiment gets only the total column, suffixed with the experiment name.
        /// </summary>
        private static void AddSingletIntensityColumns(ITable table, string exp)
        {
            table.AddColumn(
                "Intensity " + exp, 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
        }

        private static void AddSingletIntensityColumns(ITable table)
        {
            table.AddColumn(
                "Intensity", 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
        }

        /// <summary>
        /// Twelve columns, four for each label pair M/L, H/L and H/M: ratio, normalized ratio,
        /// count and iso-count. Counts use width 50 and values width 70. FillTripletRatios fills
        /// the three pairs from label indices 1/0, 2/0 and 2/1.
        /// </summary>
        private static void AddTripletRatioColumns(ITable table, string exp)
        {
            table.AddColumn("Ratio M/L " + exp, 70, ColumnType.Double,
                "The ratio between two medium and light label partners.");
            table.AddColumn(
                "Ratio M/L normalized " + exp, 70, ColumnType.Double,
                "The ratio between two medium and light label partners.");
            table.AddColumn(
                "Ratio M/L count " + exp, 50, ColumnType.Int,
                "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn(
                "Ratio M/L iso-count " + exp, 50, ColumnType.Int,
                "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn(
                "Ratio H/L " + exp, 70,
                ColumnType.Double, "The ratio between two heavy and light label partners.");
            table.AddColumn(
                "Ratio H/L normalized " + exp, 70, ColumnType.Double,
                "Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
            table.AddColumn(
                "Ratio H/L count " + exp, 50, ColumnType.Int,
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            table.AddColumn(
                "Ratio H/L iso-count " + exp, 50, ColumnType.Int,
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            table.AddColumn(
                "Ratio H/M " + exp, 70, ColumnType.Double,
                "The ratio between two heavy and medium label partners.");
            table.AddColumn(
                "Ratio H/M normalized " + exp, 70, ColumnType.Double,
                "Normalized ratio between two heavy and medium label partners. The median of ratio sub-populations was shifted to 1.");
            table.AddColumn(
                "Ratio H/M count " + exp, 50, ColumnType.Int,
                "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn(
                "Ratio H/M iso-count " + exp, 50, ColumnType.Int,
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
        }

        /// <summary>
        /// The doublet variant has only H/L. FillDoubletRatios computes it from label indices 1 and
        /// 0, because the second label of a doublet is written to the H columns.
        /// </summary>
        private static void AddDoubletRatioColumns(ITable table, string exp)
        {
            table.AddColumn(
                "Ratio H/L " + exp, 70, ColumnType.Double,
                "The ratio between two heavy and light label partners.");
            table.AddColumn(
                "Ratio H/L normalized " + exp, 70, ColumnType.Double,
                "Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
            table.AddColumn(
                "Ratio H/L count " + exp, 50, ColumnType.Int,
                "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn(
                "Ratio H/L iso-count " + exp, 50, ColumnType.Int,
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
        }

        /// <summary>
        /// Same twelve names as the suffixed triplet set, without the trailing experiment.
        /// </summary>
        private static void AddTripletRatioColumns(ITable table)
        {
            table.AddColumn(
                "Ratio M/L", 70, ColumnType.Double,
                "The ratio between two medium and light label partners.");
            table.AddColumn(
                "Ratio M/L normalized", 70, ColumnType.Double,
                "Normalized ratio between two heavy and light label partners. The median of ratio sub-populations was shifted to 1.");
            table.AddColumn(
                "Ratio M/L count", 50, ColumnType.Int,
                "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn(
                "Ratio M/L iso-count", 50, ColumnType.Int,
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            table.AddColumn(
                "Ratio H/L", 70, ColumnType.Double,
                "The ratio between two heavy and light label partners.");
            table.AddColumn(
                "Ratio H/L normalized", 70, ColumnType.Double,
                "Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
            table.AddColumn(
                "Ratio H/L count", 50, ColumnType.Int,
                "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn(
                "Ratio H/L iso-count", 50, ColumnType.Int,
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            table.AddColumn(
                "Ratio H/M", 70, ColumnType.Double,
                "The ratio between two heavy and medium label partners.");
            table.AddColumn(
                "Ratio H/M normalized", 70, ColumnType.Double,
                "Normalized ratio between two heavy and medium label partners. The median of ratio sub-populations was shifted to 1.");
            table.AddColumn(
                "Ratio H/M count", 50, ColumnType.Int,
                "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn(
                "Ratio H/M iso-count", 50, ColumnType.Int,
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
        }

        /// <summary>
        /// Unsuffixed doublet ratio set, filled by the three-argument FillDoubletRatios.
        /// </summary>
        private static void AddDoubletRatioColumns(ITable table)
        {
            table.AddColumn(
                "Ratio H/L", 70, ColumnType.Double,
                "The ratio between two heavy and light label partners.");
            table.AddColumn(
                "Ratio H/L normalized", 70, ColumnType.Double,
                "Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
            table.AddColumn(
                "Ratio H/L count", 50, ColumnType.Int,
                "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn(
                "Ratio H/L iso-count", 50, ColumnType.Int,
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
        }

        ////////////////////////////////////////////////////
        // fill table
        public static void FillTable(IDataTable table, CombinedData combinedData, ProteinSet proteinSet, DorleRaParams mqpar)
        {
            // Rows follow the index order of CombinedData's unidentified peptides. When
            // UnidentifiedPeptideCount is zero, the loop adds no rows.
            for (int k = 0; k < combinedData.UnidentifiedPeptideCount; k++)
            {
                // The row comes from the table's own schema and is added only after every column
                // below has been written.
                DataRow2 row = table.NewRow();
                var upep = combinedData.GetUnidentifiedPeptideAt(k);
                // Indices are joined with semicolons, so file indices 0, 2 and 5 become "0;2;5".
                row["Raw files"] = String.Join(";", upep.FileIndices);
                row["Multiplet ids"] = String.Join(";", upep.MultipletIndices);

                double mass = upep.Mass;
                // m/z is derived from the neutral mass: divide by the charge, then add one proton
                // mass. For mass 1000.0 and charge 2 this gives 500.0 plus Molecule.massProton,
                // about 501.007.
                double mz = upep.Mass / upep.Charge + Molecule.massProton;
                
                // Both values are rounded to 9 significant digits before storage, so
                // 1234.567891234 would be stored as 1234.56789.
                row["m/z"] = NumUtils.RoundSignificantDigits(mz, 9);
                row["Mass"] = NumUtils.RoundSignificantDigits(mass, 9);

                // Retention time goes through SetDouble with 5 as its last argument, as do all
                // ratio, reporter and intensity doubles below. m/z and Mass are instead rounded
                // directly above.
                DorleRaUtils.SetDouble(row, "Calibrated retention time", upep.CalibratedRetentionTime, 5);
                
                row["Charge"] = upep.Charge;

                // Without peptide info the Sequence cell is left unset.
                if (upep.peptideInfo != null)
                {
                    row["Sequence"] = upep.peptideInfo.Sequence;
                }

                // All quantification values are written into the same row before it is added.
                FillRowWithQuantification(upep, row, mqpar);
                table.AddRow(row);
            }
        }

        /// <summary>
        /// Mirrors CreateColumns block by block: ratios, reporters, then intensities, each first
        /// with a null experiment and then once per experiment. Each Fill method branches on the
        /// same parameter that decided which columns exist, so it writes only names that
        /// CreateColumns added for the same DorleRaParams.
        /// </summary>
        private static void FillRowWithQuantification(UnidentifiedPeptide upep, DataRow2 row, DorleRaParams mqpar)
        {
            FillRatios(upep, row, mqpar);
            if (mqpar.HasExperiments)
            {
                var allExp = mqpar.AllExperimentValues;
                foreach (var exp in allExp)
                {
                    FillRatios(upep, row, mqpar, exp);
                }
            }

            FillReporters(upep, mqpar, row);
            if (mqpar.HasExperiments)
            {
                var allExp = mqpar.AllExperimentValues;
                foreach (var exp in allExp)
                {
                    FillReporters(upep, mqpar, row, exp);
                }
            }

            FillIntensities(upep, row, mqpar);
            if (mqpar.HasExperiments)
            {
                var allExp = mqpar.AllExperimentValues;
                foreach (var exp in allExp)
                {
                    FillIntensities(upep, row, mqpar, exp);
                }
            }
        }

        /// <summary>
        /// Same negative-multiplicity guard as AddReporterColumns, so no reporter values are
        /// computed when no reporter columns exist.
        /// </summary>
        private static void FillReporters(UnidentifiedPeptide upep,
            DorleRaParams mqpar, DataRow2 row, string exp = null)
        {
            var mult = mqpar.GetGroupParams(exp).ReporterMultiplicity;
            if (mult < 0) return;
            
            // gp supplies the group's reporter settings that are passed on to
            // GetReporterIntensities.
            GroupParams gp = mqpar.GetGroupParams(exp);
                        
            if (exp == null)
            {
                FillReporterRatios(mult, upep, mqpar, gp, row);
            }
            else
            {
                FillReporterRatios(mult, upep, mqpar, gp, row, exp);
            }
        }

        /// <summary>
        /// GetReporterIntensities returns three arrays through out parameters, which are read here
        /// at indices 0 to mult-1. The settings passed in come from the reference channels, a
        /// DorleRaConstants flag and this group's parameters. The complementary-reporter setting is
        /// reduced to whether its type is anything other than None.
        /// </summary>
        private static void FillReporterRatios(int mult, UnidentifiedPeptide upep, DorleRaParams mqpar, GroupParams gp, DataRow2 row)
        {
            double[] intensitiesCorrected, intensities;
            int[] intensityCounts;
            upep.GetReporterIntensities(mult, out intensitiesCorrected, out intensities, out intensityCounts,
                mqpar.ReferenceChannels, DorleRaConstants.useFillTimesForRatioNormalization, gp.filterPif, gp.reporterPif,
                gp.reporterFraction, gp.reporterBasePeakRatio, gp.complementaryReporterType != ComplementaryReporterType.None,
                gp.reporterNormalization, gp.isobaricWeightExponent);
            // Array index i fills the column numbered i+1, matching the names created by
            // AddReporterColumns.
            for (int i = 0; i < mult; i++)
            {
                DorleRaUtils.SetDouble(row, "Reporter intensity corrected " + (i + 1), intensitiesCorrected[i], 5);
                DorleRaUtils.SetDouble(row, "Reporter intensity " + (i + 1), intensities[i], 5);
                row["Reporter intensity count " + (i + 1)] = intensityCounts[i];
            }
        }
                
        /// <summary>
        /// Differs from the unsuffixed overload only in two ways: it passes this experiment's file
        /// indices into GetReporterIntensities, and it writes the suffixed column names.
        /// </summary>
        private static void FillReporterRatios(int mult, UnidentifiedPeptide upep, DorleRaParams mqpar, GroupParams gp,
            DataRow2 row, string exp)
        {
            var indices = mqpar.GetFileIndices(exp);
            double[] intensitiesCorrected, intensities;
            int[] intensityCounts;
            upep.GetReporterIntensities(mult, indices, out intensitiesCorrected, out intensities, out intensityCounts,
                mqpar.ReferenceChannels, DorleRaConstants.useFillTimesForRatioNormalization, gp.filterPif, gp.reporterPif,
                gp.reporterFraction, gp.reporterBasePeakRatio, gp.complementaryReporterType != ComplementaryReporterType.None,
                gp.reporterNormalization, gp.isobaricWeightExponent);
            for (int i = 0; i < mult; i++)
            {
                DorleRaUtils.SetDouble(row, "Reporter intensity corrected " + (i + 1) + " " + exp,
                    intensitiesCorrected[i], 5);
                DorleRaUtils.SetDouble(row, "Reporter intensity " + (i + 1) + " " + exp, intensities[i], 5);
                row["Reporter intensity count " + (i + 1) + " " + exp] = intensityCounts[i];
            }
        }

        /// <summary>
        /// The dispatch on Multiplicity mirrors AddIntensityColumns. The default null lets the
        /// global call leave out the experiment.
        /// </summary>
        private static void FillIntensities(UnidentifiedPeptide upep, DataRow2 row, DorleRaParams mqpar,
            string exp = null)
        {
            var mult = mqpar.GetGroupParams(exp).Multiplicity;
            switch (mult)
            {
                case 1:
                    if (exp == null)
                    {
                        FillSingletIntensities(upep, row);
                    }
                    else
                    {
                        FillSingletIntensities(upep, row, mqpar, exp);
                    }

                    break;
                case 2:
                    if (exp == null)
                    {
                        FillDoubletIntensities(upep, row);
                    }
                    else
                    {
                        FillDoubletIntensities(upep, row, mqpar, exp);
                    }

                    break;
                case 3:
                    if (exp == null)
                    {
                        FillTripletIntensities(upep, row);
                    }
                    else
                    {
                        FillTripletIntensities(upep, row, mqpar, exp);
                    }

                    break;
            }
        }

        /// <summary>
        /// Mirrors AddRatioColumns: nothing is written unless the multiplicity is 2 or 3.
        /// </summary>
        private static void FillRatios(UnidentifiedPeptide upep, DataRow2 row, DorleRaParams mqpar,
            string exp = null)
        {
            var mult = mqpar.GetGroupParams(exp).Multiplicity;
            switch (mult)
            {
                case 2:
                    if (exp == null)
                    {
                        FillDoubletRatios(upep, row, mqpar);
                    }
                    else
                    {
                        FillDoubletRatios(upep, row, mqpar, exp);
                    }

                    break;
                case 3:
                    if (exp == null)
                    {
                        FillTripletRatios(upep, row, mqpar);
                    }
                    else
                    {
                        FillTripletRatios(upep, row, mqpar, exp);
                    }

                    break;
            }
        }

        /// <summary>
        /// Every value is limited to the files that GetFileIndices returns for this experiment.
        /// Labels 0, 1 and 2 give L, M and H, and the call without a label gives the total.
        /// </summary>
        private static void FillTripletIntensities(UnidentifiedPeptide upep, DataRow2 row, DorleRaParams mqpar,
            string exp)
        {
            DorleRaUtils.SetDouble(row, "Intensity " + exp, upep.GetIntensity(mqpar.GetFileIndices(exp)), 5);
            DorleRaUtils.SetDouble(row, "Intensity L " + exp, upep.GetIntensity(mqpar.GetFileIndices(exp), 0), 5);
            DorleRaUtils.SetDouble(row, "Intensity M " + exp, upep.GetIntensity(mqpar.GetFileIndices(exp), 1), 5);
            DorleRaUtils.SetDouble(row, "Intensity H " + exp, upep.GetIntensity(mqpar.GetFileIndices(exp), 2), 5);
        }

        /// <summary>
        /// In a doublet, label 0 fills L and label 1 fills H.
        /// </summary>
        private static void FillDoubletIntensities(UnidentifiedPeptide upep, DataRow2 row, DorleRaParams mqpar,
            string exp)
        {
            DorleRaUtils.SetDouble(row, "Intensity " + exp, upep.GetIntensity(mqpar.GetFileIndices(exp)), 5);
            DorleRaUtils.SetDouble(row, "Intensity L " + exp, upep.GetIntensity(mqpar.GetFileIndices(exp), 0), 5);
            DorleRaUtils.SetDouble(row, "Intensity H " + exp, upep.GetIntensity(mqpar.GetFileIndices(exp), 1), 5);
        }

        /// <summary>
        /// The singlet writes its only column from label 0, not from the label-free total that the
        /// doublet and triplet cases use.
        /// </summary>
        private static void FillSingletIntensities(UnidentifiedPeptide upep, DataRow2 row, DorleRaParams mqpar,
            string exp)
        {
            DorleRaUtils.SetDouble(row, "Intensity " + exp, upep.GetIntensity(mqpar.GetFileIndices(exp), 0), 5);
        }

        /// <summary>
        /// Same label-to-column mapping, taken over all files. The total is written last, but each
        /// column is set exactly once, so the order does not change the result.
        /// </summary>
        private static void FillTripletIntensities(UnidentifiedPeptide upep, DataRow2 row)
        {
            DorleRaUtils.SetDouble(row, "Intensity L", upep.GetIntensity(0), 5);
            DorleRaUtils.SetDouble(row, "Intensity M", upep.GetIntensity(1), 5);
            DorleRaUtils.SetDouble(row, "Intensity H", upep.GetIntensity(2), 5);
            DorleRaUtils.SetDouble(row, "Intensity", upep.GetIntensity(), 5);
        }

        private static void FillDoubletIntensities(UnidentifiedPeptide upep, DataRow2 row)
        {
            DorleRaUtils.SetDouble(row, "Intensity", upep.GetIntensity(), 5);
            DorleRaUtils.SetDouble(row, "Intensity L", upep.GetIntensity(0), 5);
            DorleRaUtils.SetDouble(row, "Intensity H", upep.GetIntensity(1), 5);
        }

        /// <summary>
        /// Over all files, the singlet Intensity column takes label 0.
        /// </summary>
        private static void FillSingletIntensities(UnidentifiedPeptide upep, DataRow2 row)
        {
            DorleRaUtils.SetDouble(row, "Intensity", upep.GetIntensity(0), 5);
        }

        /// <summary>
        /// GetRatio is called three times, with label pairs (1,0), (2,0) and (2,1), and the results
        /// are written to the M/L, H/L and H/M columns. ratio2, ratioCount1 and ratioCount2 are
        /// reused as out targets, so each set must be written to the row before the next call
        /// overwrites it.
        /// </summary>
        private static void FillTripletRatios(UnidentifiedPeptide upep, DataRow2 row, DorleRaParams mqpar,
            string exp)
        {
            double ratio1, ratio2;
            int ratioCount1, ratioCount2;
            double corrFactor;
            RatioEstimation r;
            // The first out value goes to the plain ratio column, the second to the normalized
            // column, and the two counts to count and iso-count.
            upep.GetRatio(out ratio1, out ratio2, out ratioCount1, out ratioCount2, out corrFactor,
                mqpar.GetFileIndices(exp), 1, 0, out r, mqpar.advancedRatios, mqpar.pvalThres);
            DorleRaUtils.SetDouble(row, "Ratio M/L " + exp, ratio1, 5);
            DorleRaUtils.SetDouble(row, "Ratio M/L normalized " + exp, ratio2, 5);
            row["Ratio M/L count " + exp] = ratioCount1;
            row["Ratio M/L iso-count " + exp] = ratioCount2;

            // ratio1H is a separate variable, but ratio2 and both counts are overwritten here,
            // after the M/L values have been stored.
            double ratio1H;
            upep.GetRatio(out ratio1H, out ratio2, out ratioCount1, out ratioCount2, out corrFactor,
                mqpar.GetFileIndices(exp), 2,
                0, out r, mqpar.advancedRatios, mqpar.pvalThres);
            DorleRaUtils.SetDouble(row, "Ratio H/L " + exp, ratio1H, 5);
            DorleRaUtils.SetDouble(row, "Ratio H/L normalized " + exp, ratio2, 5);
            row["Ratio H/L count " + exp] = ratioCount1;
            row["Ratio H/L iso-count " + exp] = ratioCount2;
            

            double ratio2H;
            upep.GetRatio(out ratio2H, out ratio2, out ratioCount1, out ratioCount2, out corrFactor,
                mqpar.GetFileIndices(exp), 2,
                1, out r, mqpar.advancedRatios, mqpar.pvalThres);
            DorleRaUtils.SetDouble(row, "Ratio H/M " + exp, ratio2H, 5);
            DorleRaUtils.SetDouble(row, "Ratio H/M normalized " + exp, ratio2, 5);
            row["Ratio H/M count " + exp] = ratioCount1;
            row["Ratio H/M iso-count " + exp] = ratioCount2;
        }

        /// <summary>
        /// A doublet has a single pair, (1, 0), written to the H/L columns and limited to this
        /// experiment's files.
        /// </summary>
        private static void FillDoubletRatios(UnidentifiedPeptide upep, DataRow2 row, DorleRaParams mqpar,
            string exp)
        {
            double ratio1, ratio2;
            int ratioCount1, ratioCount2;
            double corrFactor;
            RatioEstimation r;
            upep.GetRatio(out ratio1, out ratio2, out ratioCount1, out ratioCount2, out corrFactor,
                mqpar.GetFileIndices(exp), 1, 0, out r, mqpar.advancedRatios, mqpar.pvalThres);
            DorleRaUtils.SetDouble(row, "Ratio H/L " + exp, ratio1, 5);
            DorleRaUtils.SetDouble(row, "Ratio H/L normalized " + exp, ratio2, 5);
            row["Ratio H/L count " + exp] = ratioCount1;
            row["Ratio H/L iso-count " + exp] = ratioCount2;
        }

        /// <summary>
        /// Unsuffixed triplet ratios: GetRatio is called without file indices, so no experiment's
        /// file subset is applied. The same three label pairs and the same overwrite order apply.
        /// </summary>
        private static void FillTripletRatios(UnidentifiedPeptide upep, DataRow2 row, DorleRaParams mqpar)
        {
            double ratio1, ratio2;
            int ratioCount1, ratioCount2;
            double corrFactor;
            RatioEstimation r;
            upep.GetRatio(out ratio1, out ratio2, out ratioCount1, out ratioCount2, out corrFactor, 1, 0, out r,
                mqpar.advancedRatios, mqpar.pvalThres);
            DorleRaUtils.SetDouble(row, "Ratio M/L", ratio1, 5);
            DorleRaUtils.SetDouble(row, "Ratio M/L normalized", ratio2, 5);
            row["Ratio M/L count"] = ratioCount1;
            row["Ratio M/L iso-count"] = ratioCount2;

            double ratio1H;
            upep.GetRatio(out ratio1H, out ratio2, out ratioCount1, out ratioCount2, out corrFactor, 2, 0, out r,
                mqpar.advancedRatios, mqpar.pvalThres);
            DorleRaUtils.SetDouble(row, "Ratio H/L", ratio1H, 5);
            DorleRaUtils.SetDouble(row, "Ratio H/L normalized", ratio2, 5);
            row["Ratio H/L count"] = ratioCount1;
            row["Ratio H/L iso-count"] = ratioCount2;

            double ratio2H;
            upep.GetRatio(out ratio2H, out ratio2, out ratioCount1, out ratioCount2, out corrFactor, 2, 1, out r,
                mqpar.advancedRatios, mqpar.pvalThres);
            DorleRaUtils.SetDouble(row, "Ratio H/M", ratio2H, 5);
            DorleRaUtils.SetDouble(row, "Ratio H/M normalized", ratio2, 5);
            row["Ratio H/M count"] = ratioCount1;
            row["Ratio H/M iso-count"] = ratioCount2;
        }

        /// <summary>
        /// Unsuffixed doublet ratio from label pair (1, 0), written to the plain H/L columns.
        /// </summary>
        private static void FillDoubletRatios(UnidentifiedPeptide upep, DataRow2 row, DorleRaParams mqpar)
        {
            double ratio1H, ratio2;
            int ratioCount1, ratioCount2;
            double corrFactor;
            RatioEstimation r;
            upep.GetRatio(out ratio1H, out ratio2, out ratioCount1, out ratioCount2, out corrFactor, 1, 0, out r,
                mqpar.advancedRatios, mqpar.pvalThres);
            DorleRaUtils.SetDouble(row, "Ratio H/L", ratio1H, 5);
            DorleRaUtils.SetDouble(row, "Ratio H/L normalized", ratio2, 5);
            row["Ratio H/L count"] = ratioCount1;
            row["Ratio H/L iso-count"] = ratioCount2;
        }
    }
}
