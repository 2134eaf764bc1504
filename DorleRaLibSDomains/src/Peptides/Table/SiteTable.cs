/*
 * Builds the per-site table of one modification in two phases that must agree. CreateColumns
 * declares every column by name, using conditions read from the parameter object. Fill walks the
 * sites of modification index ind, resolves each site's best evidences, MS/MS hits, peptides and
 * protein groups, and writes one row per kept site by column name. Per row it calls FillRatios,
 * FillReporters, FillIntensities and FillLfqOccupancies, where a null experiment means the
 * unsuffixed block. Ratio blocks turn peptide and protein ratios into occupancies through
 * CalcOccupancyDoublets and AvOcc, while a SiteTable instance only relays row count and rows from
 * a session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Ms.Data.Protein;
using BaseLibS.Param;
using BaseLibS.Table;
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using MsLib.Data.Evidence;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Data.Psm;
using MsLib.Data.Sites;
using MsLib.Search;


namespace DorleRaLibS.Domains.Peptides.Table
{
	/// <summary>
	/// A virtual table that stores no rows itself. Its size is fixed at construction from the
	/// session's count for imod, and every row is fetched again from the session on request. The
	/// static members below do not use an instance; they build and fill a separate concrete table.
	/// </summary>
	public class SiteTable:VirtualDataTable
	{
		/// <summary>
		/// Kept for the lifetime of the table and asked for every row. The row count was read from
		/// it once in the constructor, so a session whose site count changes afterwards no longer
		/// agrees with the table's size.
		/// </summary>
		readonly ISiteTableData serverSession;
        /// <summary>
        /// Index of the modification, passed with every row request together with modName. The base
        /// constructor already used the same index to size the table, so rows and count refer to
        /// one modification.
        /// </summary>
        readonly int imod;
        /// <summary>
        /// Passed to the session with each row request. The base table name is built from this
        /// value plus " Sites".
        /// </summary>
        readonly string modName;
		/// <summary>
		/// The table is named after the modification. The row count comes from the session for
		/// modification index imod.
		/// </summary>
		public SiteTable(ISiteTableData serverSession, string modName, int imod):base(modName+" Sites", "", serverSession.GetSiteTableCount(imod))
		{
			this.serverSession = serverSession;
            this.imod = imod;
            this.modName = modName;
		}

		/// <summary>
		/// Rows are produced on demand from the session, not held in this table.
		/// </summary>
		public override object[] GetRowData(long rowModel)
		{
			// rowModel is handed over unchanged, so any range check on it is left to the session.
			return serverSession.GetSiteTableRow(rowModel, modName, imod);
		}

        /// <summary>
        /// The order of columns here sets the output order. Every name later written in Fill must
        /// match a name added here under the same conditions, such as experiments,
        /// match-between-runs, multiplicity, reporters and LFQ occupancy.
        /// </summary>
        public static void CreateColumns(ITable table, MsLib.Data.Protein.ICombinedDataProvider serverSession, string mod, DorleRaParams mqpar, 
            bool hasLfqOccupancy)
		{
            // Both flags come from the provider given here, while Fill reads the same two flags
            // from the CombinedData it receives. The optional name columns and the writes into
            // them line up only when both objects report the same values.
            bool hasProteinNames = serverSession.HasProteinNames;
            bool hasGeneNames = serverSession.HasGeneNames;
			table.AddColumn("Proteins", 180, ColumnType.ObjectArray, "Identifiers of proteins this site is associated with.");
			table.AddColumn("Positions within proteins", 180, ColumnType.ObjectArray, "For each protein identifier in the 'Proteins' column you find here the position of the site in the respective protein sequence. The index of the first amino acid in the sequence is 1.");
			table.AddColumn("Leading proteins", 180, ColumnType.ObjectArray);
			table.AddColumn("Protein", 180, ColumnType.ObjectArray, "Identifier of the protein this peptide is associated with.");
            if(hasProteinNames)
	            table.AddColumn("Protein names", 80, ColumnType.ObjectArray, "Names of proteins this peptide is associated with.");
			if (hasGeneNames)
				table.AddColumn("Gene names", 80, ColumnType.ObjectArray, "Names of genes this peptide is associated with.");
			table.AddColumn("Fasta headers", 150, ColumnType.ObjectArray, "Descriptions of proteins this peptide is associated with.");
			// The overall localization probability and score difference of the site. Fill rounds
			// both to 6 significant digits before storing them.
			table.AddColumn("Localization prob", 80, ColumnType.Double);
            table.AddColumn("Score diff", 80, ColumnType.Double);
            table.AddColumn("PEP", 70, ColumnType.Double, "The posterior error probability (PEP) of the best identified modified peptide containing this site.");
            table.AddColumn("Score", 70, ColumnType.Double, "The Andromeda score of the best identified modified peptide containing this site.");
            table.AddColumn("Delta score", 70, ColumnType.Double, "The Andromeda delta score of the best identified modified peptide containing this site.");
            table.AddColumn("Score for localization", 70, ColumnType.Double, "The Andromeda score of the MS/MS spectrum used for calculating the localization score for this site.");
            // Four columns per experiment, in the order AllExperimentValues returns. Fill writes
            // them in the same loop, but skips an experiment entirely when its score difference is
            // NaN, so these cells can stay empty for single experiments.
            if(mqpar.HasExperiments)
            {
                string[] els = mqpar.AllExperimentValues;
                foreach(string el in els)
                {
                    table.AddColumn("Localization prob " + el, 80, ColumnType.Double);
                    table.AddColumn("Score diff " + el, 80, ColumnType.Double);
                    table.AddColumn("PEP " + el, 70, ColumnType.Double);
                    table.AddColumn("Score " + el, 70, ColumnType.Double);
                }
            }
            // Flag column that Fill sets to "+" only when the best-localization MS/MS hit exists
            // and reports a diagnostic peak for the modification and amino acid. The next column's
            // name contains mod, so the same string must be passed to Fill.
            table.AddColumn("Diagnostic peak", 80, ColumnType.Flag);
            table.AddColumn("Number of " + mod, 70, ColumnType.Flag, "Different numbers of " + mod + " on peptides that this site is involved in.");
			table.AddColumn("Amino acid", 80, ColumnType.Flag);
			table.AddColumn("Sequence window", 80, ColumnType.ObjectArray);
            table.AddColumn("Modification window", 80, ColumnType.ObjectArray);
            table.AddColumn("Peptide window coverage", 80, ColumnType.ObjectArray);
            // Both names start with mod. Fill writes them only when the best-localization evidence
            // has a best-score MS/MS hit.
            table.AddColumn(mod + " Probabilities", 200, ColumnType.ObjectArray);
            table.AddColumn(mod + " Score diffs", 200, ColumnType.ObjectArray);
            table.AddColumn("Position in peptide", 200, ColumnType.ObjectArray);
            // Fill takes charge and mass error from the best-localization evidence, not from the
            // best-score or best-PEP evidence.
            table.AddColumn("Charge", 70, ColumnType.Int, "Charge state of the precursor ion.");
            table.AddColumn("Mass error [ppm]", 70, ColumnType.Double, "Mass error of the recalibrated mass-over-charge value of the precursor ion in comparison to the predicted monoisotopic mass of the identified peptide sequence.");
            // Needs both match-between-runs and experiments. Fill checks the same two conditions
            // before writing one identification type string per experiment.
            if (mqpar.matchBetweenRuns && mqpar.HasExperiments)
            {
                string[] els = mqpar.AllExperimentValues;
                foreach(string el in els)
                {
                    table.AddColumn("Identification type " + el, 55, ColumnType.ObjectArray, "Indicates whether this experiment was identified by MS/MS or only by matching between runs.");
                }
            }

            // The unsuffixed ratio block (null experiment) comes first, then one block per
            // experiment. AddRatioColumns adds nothing for multiplicities other than 2 and 3, so a
            // singlet setup has no ratio columns at all.
            AddRatioColumns(mqpar, table, null);
            if(mqpar.HasExperiments)
            {
                string[] els = mqpar.AllExperimentValues;
                foreach(string el in els)
                {
                    AddRatioColumns(mqpar, table, el);
                }
            }
            // The unsuffixed reporter columns come in three groups: corrected, uncorrected, count.
            // Per experiment the grouping is by kind across experiments. For example, experiments
            // A and B with one channel and one modification column give "Reporter intensity
            // corrected 1 A___1", "Reporter intensity corrected 1 B___1", then "Reporter intensity
            // 1 A___1", "Reporter intensity 1 B___1", then the two count columns.
            AddReporterColumns(mqpar, table);
            if(mqpar.HasExperiments)
            {
                string[] els = mqpar.AllExperimentValues;
                foreach(string el in els)
                {
                    AddReporterColumns(mqpar, table, el);
                }
                foreach (string el in els)
                {
                    AddReporterColumnsNotCorrected(mqpar, table, el);
                }
                foreach (string el in els)
                {
                    AddReporterColumnsCount(mqpar, table, el);
                }
            }
            // Doublet and triplet intensity columns are added here, unsuffixed first, then per
            // experiment. Singlet columns come only from the two calls that follow, after all
            // doublet and triplet columns, so they end up in a separate part of the column order.
            AddIntensityColumns1(mqpar, table, null);
            if(mqpar.HasExperiments)
            {
                string[] els = mqpar.AllExperimentValues;
                foreach(string el in els)
                {
                    AddIntensityColumns1(mqpar, table, el);
                }
            }
            AddIntensityColumnsSinglet(mqpar, table);
            if(mqpar.HasExperiments)
            {
                string[] exps = mqpar.AllExperimentValues;
                AddIntensityColumnsSingletExp(mqpar, table, exps);
            }

            // Fill writes these only when the label-free result array is also non-null. Without
            // it, the columns exist but stay empty.
            if (hasLfqOccupancy && mqpar.HasExperiments)
            {
                string[] exps = mqpar.AllExperimentValues;
                foreach (string el in exps)
                {
                    AddLfqOccupancyColumns(table, el);
                }
            }

            // Both flags are set to "+" by Fill from the site's peptides. Otherwise they are left
            // unset.
            table.AddColumn("Reverse", 50, ColumnType.Flag, "When marked with '+', this particular peptide was found to be part of a protein derived from the reversed part of the protein sequence database. These should be removed for further data analysis.");
            table.AddColumn("Potential contaminant", 50, ColumnType.Flag, "When marked with '+', this particular peptide was found to be part of a commonly occurring contaminant. These should be removed for further data analysis.");
			// Fill writes the loop index of the site here.
			table.AddColumn("id", 45, ColumnType.Int, "A unique (consecutive) identifier for each row in the site table, which is used to cross-link the information in this file with the information stored in the other files.");
            table.AddColumn("Protein group IDs", 45, ColumnType.ObjectArray, "The identifier of the protein-group this peptide sequence is associated with, which can be used to look up the extended protein information in the file 'proteinGroups.txt'.\nAs a single peptide can be linked to multiple proteins (e.g. in the case of razor-proteins), multiple id’s can be stored here separated by a semicolon.\nAs a protein can be identified by multiple peptides, the same id can be found in different rows.");
            // "Positions" lists every position within proteins, shifted to 1-based. "Position"
            // holds the single razor-protein position and is left empty when the site has none.
            table.AddColumn("Positions", 80, ColumnType.ObjectArray, "The positions of the modifications in the protein amino acid sequence.");
            table.AddColumn("Position", 80, ColumnType.Int, "The position of the modification in the protein amino acid sequence.");
			table.AddColumn("Peptide IDs", 45, ColumnType.ObjectArray, "Identifier(s) of the associated peptide sequence(s) summary, which can be found in the file 'peptides.txt'.");
			table.AddColumn("Mod. peptide IDs", 45, ColumnType.ObjectArray, "Identifier(s) of the associated peptide sequence(s) summary, which can be found in the file 'modificationSpecificPeptides.txt'.");
            table.AddColumn("Evidence IDs", 45, ColumnType.ObjectArray, "Identifier(s) for analyzed peptide evidence associated with the protein group referenced against the evidence table.");
		    table.AddColumn("MS/MS IDs", 45, ColumnType.ObjectArray, "The identifiers of the MS/MS scans identifying this peptide, referenced against the msms table.");

		    // Each "Best …" group holds an evidence id, MS/MS id, raw file and scan number. Fill
		    // always writes the evidence id, but writes the MS/MS id and scan number only when the
		    // matching MS/MS hit exists.
		    table.AddColumn("Best localization evidence ID", 45, ColumnType.Int);
		    table.AddColumn("Best localization MS/MS ID", 45, ColumnType.Int);
		    table.AddColumn("Best localization raw file", 120, ColumnType.Flag);
            table.AddColumn("Best localization scan number", 80, ColumnType.Int);
		    table.AddColumn("Best score evidence ID", 45, ColumnType.Int);
		    table.AddColumn("Best score MS/MS ID", 45, ColumnType.Int);
		    table.AddColumn("Best score raw file", 120, ColumnType.Flag);
		    table.AddColumn("Best score scan number", 80, ColumnType.Int);
		    table.AddColumn("Best PEP evidence ID", 45, ColumnType.Int);
		    table.AddColumn("Best PEP MS/MS ID", 45, ColumnType.Int);
		    table.AddColumn("Best PEP raw file", 120, ColumnType.Flag);
		    table.AddColumn("Best PEP scan number", 80, ColumnType.Int);
		}
		/// <summary>
		/// Multiplicity 1 gets its columns from the separate singlet methods, so it adds nothing
		/// here.
		/// </summary>
		static void AddIntensityColumns1(DorleRaParams mqpar, ITable table, string exp)
		{
			// The null experiment selects the group parameters of the unsuffixed block, as
			// everywhere in this file. Any multiplicity other than 1, 2 or 3 falls through the
			// switch and adds no columns.
			int multiplicity = mqpar.GetGroupParams(exp).Multiplicity;
			switch(multiplicity)
			{
				case 1:
					break;
				case 2:
					if(exp == null)
						AddDoubletIntensityColumns(table);
					else
						AddDoubletIntensityColumns(table, exp);
					break;
				case 3:
					if(exp == null)
						AddTripletIntensityColumns(table);
					else
						AddTripletIntensityColumns(table, exp);
					break;
			}
		}

		static void AddIntensityColumnsSinglet(DorleRaParams mqpar, ITable table)
		{
			// Only the unsuffixed group is checked. Per-experiment singlet columns are decided one
			// experiment at a time in AddIntensityColumnsSingletExp.
			int multiplicity = mqpar.GetGroupParams(null).Multiplicity;
			switch(multiplicity)
			{
				case 1:
					AddSingletIntensityColumns(table, mqpar.nModColumns);
					break;
			}
		}
		/// <summary>
		/// Singlet columns are grouped by kind across experiments: all intensities first, then all
		/// mod/base ratios, then all per-modification intensities.
		/// </summary>
		static void AddIntensityColumnsSingletExp(DorleRaParams mqpar, ITable table, IEnumerable<string> exps)
		{
			// Example with singlet experiments A and B and nModColumns 2: "Intensity A",
			// "Intensity B", "Ratio mod/base A", "Ratio mod/base B", then "Intensity A___1",
			// "Intensity A___2", "Intensity B___1", "Intensity B___2". An experiment with another
			// multiplicity is skipped in all three passes.
			foreach(var exp in exps)
			{
				if(mqpar.GetGroupParams(exp).Multiplicity == 1)
					AddSingletIntensityColumns1(table, exp);
			}
			foreach(var exp in exps)
			{
				if(mqpar.GetGroupParams(exp).Multiplicity == 1)
					AddSingletIntensityColumns3(table, exp);
			}
			foreach(var exp in exps)
			{
				if(mqpar.GetGroupParams(exp).Multiplicity == 1)
					AddSingletIntensityColumns2(table, exp, mqpar.nModColumns);
			}
		}

		static void AddReporterColumns(DorleRaParams mqpar, ITable table)
		{
			// A negative reporter multiplicity means no reporter columns. A multiplicity of 0 also
			// adds nothing, because the loops in the overload do not run.
			var mult = mqpar.GetGroupParams(null).ReporterMultiplicity;
			if (mult < 0)
				return;
			AddReporterColumns(mult, table, mqpar.nModColumns);
		}

		static void AddReporterColumns(DorleRaParams mqpar, ITable table, string exp)
		{
			var mult = mqpar.GetGroupParams(exp).ReporterMultiplicity;
			if (mult < 0)
				return;
			// The channel is the outer loop and the modification column the inner one. With
			// multiplicity 2, nModColumns 2 and experiment A, the order is "1 A___1", "1 A___2",
			// "2 A___1", "2 A___2". Fill writes by name, so this order affects only the output
			// layout.
			for (var j = 0; j < mult; j++)
			{
				for (var k = 1; k <= mqpar.nModColumns; k++)
				{
					table.AddColumn("Reporter intensity corrected " + (j+1) + " " + exp + "___" + k, 70, ColumnType.Double);
				}
			}
		}

		static void AddReporterColumnsNotCorrected(DorleRaParams mqpar, ITable table, string exp)
		{
			// Same loops and naming as the corrected columns, without the word "corrected".
			// FillReporterIntensities fills these from the uncorrected output array.
			var mult = mqpar.GetGroupParams(exp).ReporterMultiplicity;
			if (mult < 0)
				return;
			for (var j = 0; j < mult; j++)
			{
				for (var k = 1; k <= mqpar.nModColumns; k++)
				{
					table.AddColumn("Reporter intensity " + (j+1) + " " + exp + "___" + k, 70, ColumnType.Double);
				}
			}
		}

		static void AddReporterColumnsCount(DorleRaParams mqpar, ITable table, string exp)
		{
			// Integer columns. Fill stores the raw counts here without calling SetDouble.
			var mult = mqpar.GetGroupParams(exp).ReporterMultiplicity;
			if (mult < 0)
				return;
			for (var j = 0; j < mult; j++)
			{
				for (var k = 1; k <= mqpar.nModColumns; k++)
				{
					table.AddColumn("Reporter intensity count " + (j+1) + " " + exp + "___" + k, 70, ColumnType.Int);
				}
			}
		}
		/// <summary>
		/// Unsuffixed reporter columns. The names have no experiment and no space before "___", for
		/// example "Reporter intensity corrected 2___1" for channel index 1 and modification column
		/// 1.
		/// </summary>
		static void AddReporterColumns(int mult, ITable table, int nModColumns)
		{
			for(var i = 0; i < mult; i++)
			{
				for(var j = 1; j <= nModColumns; j++)
				{
					table.AddColumn("Reporter intensity corrected "+(i+1)+"___"+j, 70, ColumnType.Double);
				}
			}
			for(var i = 0; i < mult; i++)
			{
				for(var j = 1; j <= nModColumns; j++)
				{
					table.AddColumn("Reporter intensity "+(i+1)+"___"+j, 70, ColumnType.Double);
				}
			}			
			for(var i = 0; i < mult; i++)
			{
				for(var j = 1; j <= nModColumns; j++)
				{
					table.AddColumn("Reporter intensity count "+(i+1)+"___" + j, 70, ColumnType.Int);
				}
			}			
		}

		/// <summary>
		/// Must stay in step with FillRatios: columns exist only for multiplicity 2 or 3, and
		/// writing a row key without its column would fail or be lost.
		/// </summary>
		static void AddRatioColumns(DorleRaParams mqpar, ITable table, string exp)
		{
			// Multiplicity 1, and anything other than 2 or 3, adds no ratio columns.
			int multiplicity = mqpar.GetGroupParams(exp).Multiplicity;
			switch(multiplicity)
			{
				case 2:
					if(exp == null)
						AddDoubletRatioColumns(table, mqpar);
					else
						AddDoubletRatioColumns(table, exp, mqpar);
					break;
				case 3:
					if(exp == null)
						AddTripletRatioColumns(table, mqpar);
					else
						AddTripletRatioColumns(table, exp, mqpar);
					break;
			}

		}

		/// <summary>
		/// Fill writes "Intensity exp" as the sum of the L, M and H intensities. Each "Ratio
		/// mod/base" column holds that label's site intensity divided by the unmodified intensity
		/// of the same label.
		/// </summary>
		static void AddTripletIntensityColumns(ITable table, string exp)
		{
			table.AddColumn("Intensity "+exp, 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
			table.AddColumn("Intensity L "+exp, 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
			table.AddColumn("Intensity M "+exp, 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the medium label partner.");
			table.AddColumn("Intensity H "+exp, 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
			table.AddColumn("Ratio mod/base L "+exp, 70, ColumnType.Double);
			table.AddColumn("Ratio mod/base M "+exp, 70, ColumnType.Double);
			table.AddColumn("Ratio mod/base H "+exp, 70, ColumnType.Double);
		}

		/// <summary>
		/// Doublet counterpart with only L and H. Fill writes the total as L plus H.
		/// </summary>
		static void AddDoubletIntensityColumns(ITable table, string exp)
		{
			table.AddColumn("Intensity "+exp, 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
			table.AddColumn("Intensity L "+exp, 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
			table.AddColumn("Intensity H "+exp, 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
			table.AddColumn("Ratio mod/base L "+exp, 70, ColumnType.Double);
			table.AddColumn("Ratio mod/base H "+exp, 70, ColumnType.Double);
		}

		/// <summary>
		/// For singlets, Fill writes the sum over all modification columns into this column.
		/// </summary>
		static void AddSingletIntensityColumns1(ITable table, string exp)
		{
			table.AddColumn("Intensity "+exp, 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
		}

		/// <summary>
		/// Fill writes the summed intensity divided by the unmodified intensity, or NaN when the
		/// unmodified intensity is 0.
		/// </summary>
		static void AddSingletIntensityColumns3(ITable table, string exp)
		{
			table.AddColumn("Ratio mod/base " + exp, 70, ColumnType.Double);
		}
		/// <summary>
		/// One column per modification column, numbered from 1. Fill writes intensity[j-1] into
		/// column j.
		/// </summary>
		static void AddSingletIntensityColumns2(ITable table, string exp, int nModColumns)
		{
			for (var j = 1; j <= nModColumns; j++)
			{
				table.AddColumn("Intensity " + exp  +"___"+j, 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
			}
		}

		/// <summary>
		/// Three columns per experiment. FillLfqOccupancies writes all three or none, depending on
		/// whether the label-free result holds occupancies for the site.
		/// </summary>
		static void AddLfqOccupancyColumns(ITable table, string exp)
		{
			table.AddColumn("Occupancy " + exp, 70, ColumnType.Double);
			// There is no space before the experiment name in this column name. The fill code uses
			// the same spelling.
			table.AddColumn("Occupancy ratio" + exp, 70, ColumnType.Double);
            table.AddColumn("Occupancy error scale " + exp, 70, ColumnType.Double);
		}

		/// <summary>
		/// Unsuffixed triplet intensity columns. They are filled by the overload of
		/// FillTripletIntensities that reads all files.
		/// </summary>
		static void AddTripletIntensityColumns(ITable table)
		{
			table.AddColumn("Intensity", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
			table.AddColumn("Intensity L", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
			table.AddColumn("Intensity M", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the medium label partner.");
			table.AddColumn("Intensity H", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
			table.AddColumn("Ratio mod/base L", 70, ColumnType.Double);
			table.AddColumn("Ratio mod/base M", 70, ColumnType.Double);
			table.AddColumn("Ratio mod/base H", 70, ColumnType.Double);
		}

		/// <summary>
		/// Unsuffixed doublet intensity columns, filled from all files.
		/// </summary>
		static void AddDoubletIntensityColumns(ITable table)
		{
			table.AddColumn("Intensity", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
			table.AddColumn("Intensity L", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
			table.AddColumn("Intensity H", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
			table.AddColumn("Ratio mod/base L", 70, ColumnType.Double);
			table.AddColumn("Ratio mod/base H", 70, ColumnType.Double);
		}

		/// <summary>
		/// Unlike the per-experiment singlet columns, the unsuffixed total, the per-column
		/// intensities and the ratio are added together here, in that order.
		/// </summary>
		static void AddSingletIntensityColumns(ITable table, int nModColumns)
		{
			table.AddColumn("Intensity", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
			for (var j = 1; j <= nModColumns; j++)
			{
				table.AddColumn("Intensity___" + j, 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
			}
			table.AddColumn("Ratio mod/base", 70, ColumnType.Double);
		}

		/// <summary>
		/// Three label pairs in the order M/L, H/L, H/M. Each pair has a ratio, per-column ratios,
		/// a normalized ratio with per-column values, an unmodified-peptide ratio, a localized
		/// flag, variability, counts and an optional type. The three occupancy columns come after
		/// all pairs.
		/// </summary>
		static void AddTripletRatioColumns(ITable table, string exp, DorleRaParams mqpar)
		{
			table.AddColumn("Ratio M/L "+exp, 70, ColumnType.Double, "The ratio between two medium and light label partners.");
			for (int i = 1; i <= mqpar.nModColumns; i++)
			{
				table.AddColumn("Ratio M/L "+exp+"___" + i, 70, ColumnType.Double, "The ratio between two medium and light label partners.");
			}
			table.AddColumn("Ratio M/L normalized "+exp, 70, ColumnType.Double, "Normalized ratio between two heavy and light label partners. The median of ratio sub-populations was shifted to 1.");
			for (int i = 1; i <= mqpar.nModColumns; i++)
			{
				table.AddColumn("Ratio M/L normalized "+exp+"___" + i, 70, ColumnType.Double, "Normalized ratio between two heavy and light label partners. The median of ratio sub-populations was shifted to 1.");
			}
			// Fill writes the second output of GetUnmodPeptideRatio here, whatever the flag u is.
			// The localized flag is "+" or empty.
			table.AddColumn("Ratio M/L unmod. pep. "+exp, 70, ColumnType.Double);
			table.AddColumn("Ratio M/L localized "+exp, 70, ColumnType.Flag);
			table.AddColumn("Ratio M/L variability [%] "+exp, 70, ColumnType.Double, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
            table.AddColumn("Ratio M/L count " + exp, 50, ColumnType.Int, "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio M/L iso-count " + exp, 50, ColumnType.Int, "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            // The type column exists only with advancedRatios. The fill code checks the same flag
            // before writing it.
            if (mqpar.advancedRatios)
                table.AddColumn("Ratio M/L type " + exp, 70, ColumnType.ObjectArray);
            table.AddColumn("Ratio H/L "+exp, 70, ColumnType.Double, "The ratio between two heavy and light label partners.");
			for (int i = 1; i <= mqpar.nModColumns; i++)
			{
				table.AddColumn("Ratio H/L "+exp+"___" + i, 70, ColumnType.Double, "The ratio between two heavy and light label partners.");
			}
			table.AddColumn("Ratio H/L normalized "+exp, 70, ColumnType.Double, "Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
			for (int i = 1; i <= mqpar.nModColumns; i++)
			{
				table.AddColumn("Ratio H/L normalized "+exp+"___" + i, 70, ColumnType.Double, "Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
			}
			table.AddColumn("Ratio H/L unmod. pep. "+exp, 70, ColumnType.Double);
			table.AddColumn("Ratio H/L localized "+exp, 70, ColumnType.Flag);
			table.AddColumn("Ratio H/L variability [%] "+exp, 70, ColumnType.Double, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
            table.AddColumn("Ratio H/L count " + exp, 50, ColumnType.Int, "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/L iso-count " + exp, 50, ColumnType.Int, "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (mqpar.advancedRatios)
                table.AddColumn("Ratio H/L type " + exp, 70, ColumnType.ObjectArray);
            table.AddColumn("Ratio H/M " + exp, 70, ColumnType.Double, "The ratio between two heavy and medium label partners.");
			for (int i = 1; i <= mqpar.nModColumns; i++)
			{
				table.AddColumn("Ratio H/M "+exp+"___" + i, 70, ColumnType.Double, "The ratio between two heavy and medium label partners.");
			}
			table.AddColumn("Ratio H/M normalized "+exp, 70, ColumnType.Double, "Normalized ratio between two heavy and medium label partners. The median of ratio sub-populations was shifted to 1.");
			for (int i = 1; i <= mqpar.nModColumns; i++)
			{
				table.AddColumn("Ratio H/M normalized "+exp+"___" + i, 70, ColumnType.Double, "Normalized ratio between two heavy and medium label partners. The median of ratio sub-populations was shifted to 1.");
			}
			table.AddColumn("Ratio H/M unmod. pep. "+exp, 70, ColumnType.Double);
			table.AddColumn("Ratio H/M localized "+exp, 70, ColumnType.Flag);
			table.AddColumn("Ratio H/M variability [%] "+exp, 70, ColumnType.Double, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
            table.AddColumn("Ratio H/M count " + exp, 50, ColumnType.Int, "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/M iso-count " + exp, 50, ColumnType.Int, "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (mqpar.advancedRatios)
                table.AddColumn("Ratio H/M type " + exp, 70, ColumnType.ObjectArray);
            // Unlike the pair columns, these three are written on every triplet fill. Each is an
            // AvOcc of the two pairs that contain the label.
            table.AddColumn("Occupancy L " + exp, 70, ColumnType.Double);
			table.AddColumn("Occupancy M " + exp, 70, ColumnType.Double);
			table.AddColumn("Occupancy H " + exp, 70, ColumnType.Double);
		}

		/// <summary>
		/// Doublet per-experiment block with the single H/L pair. Here Fill writes the two
		/// occupancy columns only when a ratio was chosen.
		/// </summary>
		static void AddDoubletRatioColumns(ITable table, string exp, DorleRaParams mqpar)
		{
			table.AddColumn("Ratio H/L "+exp, 70, ColumnType.Double, "The ratio between two heavy and light label partners.");
			for (int i = 1; i <= mqpar.nModColumns; i++)
			{
				table.AddColumn("Ratio H/L "+exp+"___" + i, 70, ColumnType.Double, "The ratio between two heavy and light label partners.");
			}
			table.AddColumn("Ratio H/L normalized "+exp, 70, ColumnType.Double, "Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
			for (int i = 1; i <= mqpar.nModColumns; i++)
			{
				table.AddColumn("Ratio H/L normalized "+exp+"___" + i, 70, ColumnType.Double, "Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
			}
			table.AddColumn("Ratio H/L unmod. pep. "+exp, 70, ColumnType.Double);
			table.AddColumn("Ratio H/L localized "+exp, 70, ColumnType.Flag);
			table.AddColumn("Ratio H/L variability [%] "+exp, 70, ColumnType.Double);
            table.AddColumn("Ratio H/L count " + exp, 50, ColumnType.Int, "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/L iso-count " + exp, 50, ColumnType.Int, "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (mqpar.advancedRatios)
                table.AddColumn("Ratio H/L type " + exp, 70, ColumnType.ObjectArray);
            table.AddColumn("Occupancy L "+exp, 70, ColumnType.Double);
			table.AddColumn("Occupancy H "+exp, 70, ColumnType.Double);
		}

		/// <summary>
		/// Unsuffixed triplet block with pairs M/L, H/L, H/M, filled by the overload of
		/// FillTripletRatios that takes no file indices.
		/// </summary>
		static void AddTripletRatioColumns(ITable table, DorleRaParams mqpar)
		{
			table.AddColumn("Ratio M/L", 70, ColumnType.Double, "The ratio between two medium and light label partners.");
			for (int i = 1; i <= mqpar.nModColumns; i++)
			{
				table.AddColumn("Ratio M/L___" + i, 70, ColumnType.Double, "The ratio between two medium and light label partners.");
			}
			table.AddColumn("Ratio M/L normalized", 70, ColumnType.Double, "Normalized ratio between two heavy and light label partners. The median of ratio sub-populations was shifted to 1.");
			for (int i = 1; i <= mqpar.nModColumns; i++)
			{
				table.AddColumn("Ratio M/L normalized___" + i, 70, ColumnType.Double, "Normalized ratio between two heavy and light label partners. The median of ratio sub-populations was shifted to 1.");
			}
			table.AddColumn("Ratio M/L unmod. pep.", 70, ColumnType.Double);
			table.AddColumn("Ratio M/L localized", 70, ColumnType.Flag);
			table.AddColumn("Ratio M/L variability [%]", 70, ColumnType.Double, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
            table.AddColumn("Ratio M/L count", 50, ColumnType.Int, "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio M/L iso-count", 50, ColumnType.Int, "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (mqpar.advancedRatios)
                table.AddColumn("Ratio M/L type", 70, ColumnType.ObjectArray);
            table.AddColumn("Ratio H/L", 70, ColumnType.Double, "The ratio between two heavy and light label partners.");
			for (int i = 1; i <= mqpar.nModColumns; i++)
			{
				table.AddColumn("Ratio H/L___" + i, 70, ColumnType.Double, "The ratio between two heavy and light label partners.");
			}
			table.AddColumn("Ratio H/L normalized", 70, ColumnType.Double, "Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
			for (int i = 1; i <= mqpar.nModColumns; i++)
			{
				table.AddColumn("Ratio H/L normalized___" + i, 70, ColumnType.Double, "Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
			}
			table.AddColumn("Ratio H/L unmod. pep.", 70, ColumnType.Double);
			table.AddColumn("Ratio H/L localized", 70, ColumnType.Flag);
			table.AddColumn("Ratio H/L variability [%]", 70, ColumnType.Double, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
            // In the unsuffixed triplet, the H/L type column comes before the count columns.
            // Elsewhere it comes after them, so column order differs between the overall and
            // per-experiment blocks.
            if (mqpar.advancedRatios)
                table.AddColumn("Ratio H/L type", 70, ColumnType.ObjectArray);
            table.AddColumn("Ratio H/L count", 50, ColumnType.Int, "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/L iso-count", 50, ColumnType.Int, "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            table.AddColumn("Ratio H/M", 70, ColumnType.Double, "The ratio between two heavy and medium label partners.");
			for (int i = 1; i <= mqpar.nModColumns; i++)
			{
				table.AddColumn("Ratio H/M___" + i, 70, ColumnType.Double, "The ratio between two heavy and medium label partners.");
			}
			table.AddColumn("Ratio H/M normalized", 70, ColumnType.Double, "Normalized ratio between two heavy and medium label partners. The median of ratio sub-populations was shifted to 1.");
			for (int i = 1; i <= mqpar.nModColumns; i++)
			{
				table.AddColumn("Ratio H/M normalized___" + i, 70, ColumnType.Double, "Normalized ratio between two heavy and medium label partners. The median of ratio sub-populations was shifted to 1.");
			}
			table.AddColumn("Ratio H/M unmod. pep.", 70, ColumnType.Double);
			table.AddColumn("Ratio H/M localized", 70, ColumnType.Flag);
			table.AddColumn("Ratio H/M variability [%]", 70, ColumnType.Double, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
            table.AddColumn("Ratio H/M count", 50, ColumnType.Int, "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/M iso-count", 50, ColumnType.Int, "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (mqpar.advancedRatios)
                table.AddColumn("Ratio H/M type", 70, ColumnType.ObjectArray);
            table.AddColumn("Occupancy L", 70, ColumnType.Double);
			table.AddColumn("Occupancy M", 70, ColumnType.Double);
			table.AddColumn("Occupancy H", 70, ColumnType.Double);
		}

		/// <summary>
		/// Unsuffixed doublet block. FillDoubletRatios writes its occupancies only when a ratio was
		/// chosen.
		/// </summary>
		static void AddDoubletRatioColumns(ITable table, DorleRaParams mqpar)
		{
			table.AddColumn("Ratio H/L", 70, ColumnType.Double, "The ratio between two heavy and light label partners.");
			for (int i = 1; i <= mqpar.nModColumns; i++)
			{
				table.AddColumn("Ratio H/L___" + i, 70, ColumnType.Double, "The ratio between two heavy and light label partners.");
			}
			table.AddColumn("Ratio H/L normalized", 70, ColumnType.Double, "Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
			for (int i = 1; i <= mqpar.nModColumns; i++)
			{
				table.AddColumn("Ratio H/L normalized___" + i, 70, ColumnType.Double, "Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
			}
			table.AddColumn("Ratio H/L unmod. pep.", 70, ColumnType.Double);
			table.AddColumn("Ratio H/L localized", 70, ColumnType.Flag);
			table.AddColumn("Ratio H/L variability [%]", 70, ColumnType.Double, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
            table.AddColumn("Ratio H/L count", 50, ColumnType.Int, "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/L iso-count", 50, ColumnType.Int, "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (mqpar.advancedRatios)
                table.AddColumn("Ratio H/L type", 70, ColumnType.ObjectArray);
            table.AddColumn("Occupancy L", 70, ColumnType.Double);
			table.AddColumn("Occupancy H", 70, ColumnType.Double);
		}

		/// <summary>
		/// mod serves both as the key into Tables.Modifications and as part of column names, so it
		/// must be the same string given to CreateColumns. ind is the modification index used for
		/// the site count, site access and label-free occupancies. Rows are added in site order.
		/// </summary>
		public static void Fill(IDataTable table, CombinedData cdata, string mod, int ind, ProteinSet proteinSet, DorleRaParams mqpar, bool hasLfqOccupancy)
		{
            bool hasProteinNames = cdata.HasProteinNames;
            bool hasGeneNames = cdata.HasGeneNames;
			// Only mod1.Index is used below, for the diagnostic peak test and the probability and
			// score-difference sequences.
			Modification mod1 = Tables.Modifications[mod];
            // Passed as u to every ratio fill. It selects which ratio outputs feed the occupancy
            // model.
            bool useNormRatios = mqpar.useNormRatiosForOccupancy;
            // May be null. The occupancy block below checks for that before looping over it.
            LabelFreeQuantResult[] lfq = cdata.LabelFreeResult;
			// Row i carries the site index as its "id", so ids skip the sites that are dropped
			// below. The same i is used to look up label-free occupancies.
			for(int i = 0; i < cdata.GetSiteCount(ind); i++)
			{
                Site site = cdata.GetSiteAt(i, ind);
                // Sites without a best-localization evidence are left out. Later code dereferences
                // bestLocEvi without a null check and relies on this guard.
                if (site.BestLocEvidenceIndex < 0)
					continue;
				// Both maps are rebuilt for each site and passed to nearly every later call, which
				// resolves peptide and protein group ids through them.
				Dictionary<int, IdentifiedPeptide> peptideMap = MaxLfq.GetPeptideMap(site, cdata);
				Dictionary<int, ProteinGroup> proteinMap = GetProteinGroupMap(site, cdata);
                // Only bestLocEvi is protected by the guard above. The other three evidences may
                // be null, and every later use of them goes through ?. or a null test.
                AbstractEvidence bestLocEvi = cdata.GetEvidenceAt(site.BestLocEvidenceIndex, peptideMap);
                AbstractEvidence bestScoEvi = cdata.GetEvidenceAt(site.BestScoreEvidenceIndex, peptideMap);
                AbstractEvidence bestDSEvi = cdata.GetEvidenceAt(site.BestDeltaScoreEvidenceIndex, peptideMap);
                AbstractEvidence bestPepEvi = cdata.GetEvidenceAt(site.BestPepEvidenceIndex, peptideMap);
                // modPep and pep are null only when bestLocEvi is null, which the guard above
                // excludes. pep is looked up through peptideMap and throws if the peptide id is
                // absent.
                ModificationSpecificPeptide modPep = bestLocEvi != null ? cdata.GetModifiedPeptideAt(bestLocEvi.ModifiedPeptideId, peptideMap) : null;
                IdentifiedPeptide pep = modPep != null ? peptideMap[modPep.PeptideId] : null;
                // A null hit skips the columns that depend on it, such as the MS/MS ids, scan
                // numbers, PEP and probability sequences.
                MsmsHit msmsBestLoc = bestLocEvi?.GetBestScoreMsmsHit();
                MsmsHit msmsBestSco = bestScoEvi?.GetBestScoreMsmsHit();
                MsmsHit msmsBestPep = bestPepEvi?.GetBestScoreMsmsHit();
                // Cells are set by column name. Any column not assigned for this site is left as
                // the new row had it.
                DataRow2 row = table.NewRow();
                row["id"] = i;
                row["Localization prob"] = NumUtils.RoundSignificantDigits(site.BestLocProb, 6);
                row["Score diff"] = NumUtils.RoundSignificantDigits(site.BestLocScoreDiff, 6);
                if (mqpar.HasExperiments)
                {
                    string[] exps = mqpar.AllExperimentValues;
                    foreach(string exp in exps)
                    {
                        // A NaN score difference marks an experiment with no localization data for
                        // this site. All per-experiment localization and score columns are then
                        // left unset.
                        double diff = site.GetBestScoreDiff(exp);
                        if (double.IsNaN(diff))
                            continue;
                        // The best-score and best-PEP evidences of this experiment may be null. A
                        // null best-score evidence is passed as NaN, and a missing PEP hit leaves
                        // "PEP exp" unset.
                        AbstractEvidence evi2 = cdata.GetEvidenceAt(site.GetBestScoreEvidenceIndex(exp), peptideMap);
                        AbstractEvidence evi3 = cdata.GetEvidenceAt(site.GetBestPepEvidenceIndex(exp), peptideMap);
                        MsmsHit msmsBestPep2 = evi3?.GetBestScoreMsmsHit();
                        // The per-experiment localization probability, rounded like the overall
                        // one to 6 significant digits.
                        double a1 = site.GetBestP(exp);
                        row["Localization prob " + exp] = NumUtils.RoundSignificantDigits(a1, 6);
                        row["Score diff " + exp] = NumUtils.RoundSignificantDigits(diff, 6);
                        if (msmsBestPep2 != null)
                        {
                            row["PEP " + exp] = NumUtils.RoundSignificantDigits(msmsBestPep2.Pep, 6);
                        }
                        // A missing evidence is passed as NaN. SetDouble is given the value and a
                        // digit count of 5 for every numeric column here.
                        DorleRaUtils.SetDouble(row, "Score " + exp, evi2 != null ? evi2.GetScore() : Double.NaN, 5);
                    }
                }
                // The overall PEP is taken from the best-score MS/MS hit of the best-PEP evidence.
                if (msmsBestPep != null)
                {
					row["PEP"] = NumUtils.RoundSignificantDigits(msmsBestPep.Pep, 6);
				}
				DorleRaUtils.SetDouble(row,"Score", bestScoEvi != null ? bestScoEvi.GetScore() : Double.NaN, 5);
				// Delta score comes from its own evidence, which is chosen independently of the
				// best-score evidence.
				DorleRaUtils.SetDouble(row, "Delta score", bestDSEvi?.GetDeltaScore() ?? Double.NaN, 5);
				// No null check here. The guard on BestLocEvidenceIndex at the top of the loop is
				// what keeps this call from failing.
				DorleRaUtils.SetDouble(row, "Score for localization", bestLocEvi.GetScore(), 5);
				// The counts are joined with ';', one entry per value returned by GetModCounts.
				row["Number of "+mod] = StringUtils.Concat(";", site.GetModCounts(mod, peptideMap));
				row["Amino acid"] = site.Aa;
                if (msmsBestLoc != null)
                {
                    // Tested only when the hit exists. A missing hit and a negative test both
                    // leave the flag empty.
                    if(msmsBestLoc.HasDiagnosticPeak(mod1.Index, site.Aa))
					    row["Diagnostic peak"] = "+";
				}

				// Sequence windows are de-duplicated with UniqueValues before joining. The
				// modification window is formatted position by position, and peptideTrace gives
				// the coverage string.
				string[] sequenceWindow = site.GetSequenceWindows(proteinSet, proteinMap);
                ushort[][] modWindow = site.GetModificationWindow(proteinSet, proteinMap, peptideMap, out var peptideTrace);
                row["Sequence window"] = StringUtils.Concat(";", ArrayUtils.UniqueValues(sequenceWindow));
                row["Modification window"] = GetModificationWindowString(modWindow);
                row["Peptide window coverage"] = GetPeptideWindowCoverageString(peptideTrace);
                // The ids are joined with ';' in the order ProtGroupIds holds them, which is also
                // the key order used to build proteinMap.
                row["Protein group IDs"] = StringUtils.Concat(";", site.ProtGroupIds);
				// Positions are stored 0-based and printed 1-based. For example, stored positions
				// {9, 41} become "10;42".
				row["Positions"] = StringUtils.Concat(";", Add(site.PosWithinProt, 1));
                // A negative value means no razor-protein position. The column is then left empty.
                int iind = site.PosWithinRazorProt(peptideMap, proteinMap);
                if (iind >= 0)
                    row["Position"] = iind + 1;
                // The peptide, modified-peptide, evidence and MS/MS id lists are each joined with
                // ';' in the order the site returns them.
                row["Peptide IDs"] = StringUtils.Concat(";", site.PepIds);
				row["Mod. peptide IDs"] = StringUtils.Concat(";", site.GetModPepIds(peptideMap));
                row["Evidence IDs"] = StringUtils.Concat(";", site.GetEvidenceIds(peptideMap));
                row["MS/MS IDs"] = StringUtils.Concat(";", site.GetMsmsIds(peptideMap));
                // Written even when no MS/MS hit exists. Then only the MS/MS id and the
                // probability and score-difference columns stay empty.
                row["Best localization evidence ID"] = site.BestLocEvidenceIndex;
                if (msmsBestLoc != null)
                {
                    row["Best localization MS/MS ID"] = msmsBestLoc.Id;
                    row[mod + " Probabilities"] = TableUtilsP.GetProbabilitySequence(pep?.Sequence, msmsBestLoc, mod1.Index);
                    row[mod + " Score diffs"] = TableUtilsP.GetScoreDiffSequence(pep?.Sequence, msmsBestLoc, mod1.Index);
                }
                row["Best score evidence ID"] = site.BestScoreEvidenceIndex;
                if (msmsBestSco != null)
                    row["Best score MS/MS ID"] = msmsBestSco.Id;
                row["Best PEP evidence ID"] = site.BestPepEvidenceIndex;
                if (msmsBestPep != null)
                    row["Best PEP MS/MS ID"] = msmsBestPep.Id;
                // Computed once and reused for protein names, gene names and descriptions, so the
                // three columns list proteins in the same order.
                ProteinAnnotation[] protAnnos = site.GetProteinAnnotations(proteinSet, peptideMap, proteinMap);
                // positions comes back parallel to the protein ids, so "Positions within proteins"
                // lines up entry by entry with "Proteins" after the +1 shift.
                row["Proteins"] = StringUtils.Concat(";", site.GetProteinIds(proteinSet, peptideMap, proteinMap, out int[] positions));
                row["Positions within proteins"] = StringUtils.Concat(";", Add(positions, 1));
                row["Leading proteins"] = StringUtils.Concat(";", site.GetLeadingProteinIds(proteinMap));
                // A null razor protein id leaves "Protein" empty rather than writing null.
                var prid = site.GetRazorProteinId(peptideMap, proteinMap);
                if(prid != null)
                    row["Protein"] = prid;
                if (hasProteinNames)
	                row["Protein names"] = StringUtils.Concat(";", site.GetProteinNames(protAnnos));
	            if (hasGeneNames)
		            row["Gene names"] = StringUtils.Concat(";", site.GetGeneNames(protAnnos));
				string header = StringUtils.Concat(";", site.GetProteinDescriptions(protAnnos));
				// Concatenated descriptions are cut to 256 characters before quotes are removed,
				// so the final text can be shorter than 256.
				if(header.Length > 256)
					header = header.Substring(0, 256);
				header = header.Replace("\"", "");
				// Tabs are replaced because they would split the field in tab-separated output.
				header = header.Replace("\t", ";");
				row["Fasta headers"] = header;
				// The raw file name comes from the evidence's raw file index through the parameter
				// object, without extension.
				row["Best localization raw file"] = mqpar.GetFileNameWithoutExtension(bestLocEvi.RawFileIndex);
				if(msmsBestLoc != null)
					row["Best localization scan number"] = msmsBestLoc.ScanNumber;
                row["Best score raw file"] = bestScoEvi != null ? mqpar.GetFileNameWithoutExtension(bestScoEvi.RawFileIndex) : "";
                if (msmsBestSco != null)
					row["Best score scan number"] = msmsBestSco.ScanNumber;
				// Unlike the best-score column, a missing evidence writes null here, not an empty
				// string.
				row["Best PEP raw file"] = bestPepEvi != null ? mqpar.GetFileNameWithoutExtension(bestPepEvi.RawFileIndex) : null;
				if (msmsBestPep != null)
					row["Best PEP scan number"] = msmsBestPep.ScanNumber;
				
				// Charge and mass error both come from the best-localization evidence. The mass
				// error is rounded to 5 significant digits.
				int charge = bestLocEvi.Charge;
				// Adds 1 to the 0-based position within the best-localized peptide.
				// GetPeptideSequencePositionInBestLocalized throws if that peptide is not among
				// the site's peptides.
				row["Position in peptide"] = GetPeptideSequencePositionInBestLocalized(site, cdata, peptideMap) + 1;
				row["Charge"] = charge;
				row["Mass error [ppm]"] = NumUtils.RoundSignificantDigits(bestLocEvi.GetMassErrorPpm(), 5);
				// One identification type string per experiment, built from the files of that
				// experiment.
				if (mqpar.matchBetweenRuns && mqpar.HasExperiments)
				{
					string[] exps = mqpar.AllExperimentValues;
					foreach (string exp in exps)
						row["Identification type " + exp] = GetIdentificationType(site, exp, mqpar, peptideMap);
				}

				// Unsuffixed ratios first, then each experiment. The names differ, so no call
				// overwrites another's cells.
				FillRatios(site, cdata, mqpar, row, useNormRatios, null, peptideMap, proteinMap);
				if(mqpar.HasExperiments)
				{
					string[] exps = mqpar.AllExperimentValues;
					foreach(string exp in exps)
						FillRatios(site, cdata, mqpar, row, useNormRatios, exp, peptideMap, proteinMap);
				}
				// The reporter fills use the same null-then-experiments pattern and return early
				// when the reporter multiplicity is negative.
				FillReporters(site, mqpar, row, null, peptideMap);
				if(mqpar.HasExperiments)
				{
					string[] exps = mqpar.AllExperimentValues;
					foreach(string exp in exps)
						FillReporters(site, mqpar, row, exp, peptideMap);
				}

				// The unsuffixed fill passes null site properties. The singlet overload it reaches
				// for a null experiment does not take them.
				FillIntensities(site, row, mqpar, null, peptideMap, null);

				if(mqpar.HasExperiments)
				{
					string[] exps = mqpar.AllExperimentValues;
					// Per-column site properties are computed once per site and shared by every
					// experiment. They are computed only when advanced site intensities are on;
					// otherwise null is passed.
					SiteProperties[] seqBest = mqpar.advancedSiteIntensities ? GetSiteProperties(mqpar, site, peptideMap) : null;
					foreach(string exp in exps)
						FillIntensities(site, row, mqpar, exp, peptideMap, seqBest);
				}
                // Occupancies come from every label-free result. A later result writes over the
                // columns of any experiment name it shares with an earlier one.
                if (hasLfqOccupancy && mqpar.HasExperiments && lfq != null)
                {
                    foreach (LabelFreeQuantResult el in lfq)
                    {
                        string[] exps = el.GetExperiments();
                        for (var k = 0; k < exps.Length; k++)
                        {
                            // The arguments map to the parameters (row, exps, lf, isite, iexp,
                            // imod): i is the site index, k the experiment position within this
                            // result, and ind the modification index.
                            FillLfqOccupancies(row, exps, el, i, k, ind);
                        }
                    }
                }
                // Both tests work through peptideMap and only ever write "+".
                if(site.IsReverse(peptideMap))
					row["Reverse"] = "+";
				if(site.IsContaminant(peptideMap))
					row["Potential contaminant"] = "+";
				// The row is added only after every fill step, so each kept site yields exactly
				// one row.
				table.AddRow(row);
			}
		}

		/// <summary>
		/// Maps each protein group id of the site to its group. Duplicate ids in ProtGroupIds would
		/// make Dictionary.Add throw.
		/// </summary>
		public static Dictionary<int, ProteinGroup> GetProteinGroupMap(Site site, CombinedData combinedData)
		{
			Dictionary<int, ProteinGroup> res = new Dictionary<int, ProteinGroup>();
			foreach(var pgid in site.ProtGroupIds)
			{
				// Each group is stored under its id as returned. A duplicate id throws before any
				// group is returned.
				var pg = combinedData.GetProteinGroupAt(pgid);
				res.Add(pgid, pg);
			}
			return res;
		}

        /// <summary>
        /// Finds the best-localized evidence's peptide among the site's peptide ids and returns the
        /// site's 0-based position in it. PosWithinPep must be parallel to PepIds. Throws when the
        /// id is absent.
        /// </summary>
        public static int GetPeptideSequencePositionInBestLocalized(Site site, CombinedData combinedData,
            Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            // Follows evidence, then modified peptide, then peptide to get the peptide id that
            // must be found in site.PepIds.
            int gpos = combinedData.GetModifiedPeptideAt(
                combinedData.GetEvidenceAt(site.BestLocEvidenceIndex, peptideMap).ModifiedPeptideId, peptideMap).PeptideId;
            int ind = -1;
            // Linear search that stops at the first match, so with duplicate ids the earliest
            // position is used.
            for(int i = 0; i < site.PepIds.Count; i++)
            {
                if (site.PepIds[i] == gpos)
                {
                    ind = i;
                    break;
                }
            }
            if (ind == -1)
                throw new Exception("Peptide id not found.");
            return site.PosWithinPep[ind];
        }

        /// <summary>
        /// First gathers the most frequent candidates per modification column, then keeps one per
        /// column.
        /// </summary>
        static SiteProperties[] GetSiteProperties(DorleRaParams mqpar, Site site, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            var sps = GetSitePropertiesArrays(mqpar, site, peptideMap);
            return FilterSiteProperties(sps);
        }

        /// <summary>
        /// Reduces each modification column's candidate list to one entry.
        /// </summary>
        static SiteProperties[] FilterSiteProperties(SiteProperties[][] x)
        {
            var res = new SiteProperties[x.Length];
            for (int i = 0; i < res.Length; i++)
                res[i] = FilterSiteProperties(x[i]);
            return res;
        }

        static SiteProperties FilterSiteProperties(SiteProperties[] x)
        {
            // Takes the first candidate. The array is never empty here, because
            // GetBestSiteProperties returns a one-element fallback when it has no candidates.
            return x[0];
        }

        /// <summary>
        /// Builds one candidate set per modification column and experiment, then keeps, for each
        /// column, the properties present in the most experiments.
        /// </summary>
        static SiteProperties[][] GetSitePropertiesArrays(DorleRaParams mqpar, Site site, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            var exps = mqpar.AllExperimentValues;
            // Layout is sps[modification column][experiment], each cell a set of candidate
            // properties.
            var sps = new HashSet<SiteProperties>[mqpar.nModColumns][];
            for (int i = 0; i < mqpar.nModColumns; i++)
                sps[i] = new HashSet<SiteProperties>[exps.Length];
            for (int k = 0; k < exps.Length; k++)
            {
                var exp = exps[k];
                HashSet<int> indices = mqpar.GetFileIndices(exp);
                // sp must hold at least nModColumns candidate lists. Each list becomes a set, so
                // duplicates within one experiment count once.
                var sp = site.GetSitePropertiesMultiple(indices, peptideMap, mqpar.nModColumns);
                for (int i = 0; i < mqpar.nModColumns; i++)
                    sps[i][k] = new HashSet<SiteProperties>(sp[i]);
            }
            var res = new SiteProperties[mqpar.nModColumns][];
            for (int i = 0; i < mqpar.nModColumns; i++)
                res[i] = GetBestSiteProperties(sps[i]);
            return res;
        }

        /// <summary>
        /// Returns every properties value that occurs in the largest number of experiment sets, so
        /// ties keep several. For example, counts {2,3,3} keep the last two. With no candidates at
        /// all, a fixed placeholder is returned.
        /// </summary>
        static SiteProperties[] GetBestSiteProperties(HashSet<SiteProperties>[] sp)
        {
            // The union of all experiments gives the distinct candidates. Each one is then scored
            // by how many experiment sets contain it.
            var s2 = new HashSet<SiteProperties>();
            foreach (var ssp in sp)
                s2.UnionWith(ssp);
            var sv = s2.ToArray();
            var counts = new int[sv.Length];
            for (int i = 0; i < counts.Length; i++)
                counts[i] = Count(sv[i], sp);
            // MaxInds gives the positions of the largest count. With no candidates it is empty,
            // and the placeholder is returned instead.
            int[] maxinds = ArrayUtils.MaxInds(counts);
            return maxinds.Length == 0
                ? new[] { new SiteProperties("QWCXCEXRX", 100, new PeptideModificationCounts()) }
                : ArrayUtils.SubArray(sv, maxinds);
        }

        /// <summary>
        /// Counts how many experiment sets contain x. Matching relies on the hash equality of
        /// SiteProperties.
        /// </summary>
        static int Count(SiteProperties x, IEnumerable<HashSet<SiteProperties>> sp)
        {
            // Each set adds at most one, so the result lies between 0 and the number of
            // experiments.
            int n = 0;
            foreach (var s in sp)
            {
                if (s.Contains(x))
                    ++n;
            }
            return n;
        }

        /// <summary>
        /// Returns a new array with n added to each element. The input is not changed.
        /// </summary>
        public static int[] Add(IList<int> x, int n)
        {
            // Works for any n, including negative values, and an empty list gives an empty array.
            int[] res = new int[x.Count];
            for(int i = 0; i < x.Count; i++)
            {
                res[i] = x[i] + n;
            }
            return res;
        }

        /// <summary>
        /// Nothing is written when the result holds no occupancy for this site. iexp indexes the
        /// arrays returned by GetOcc and GetOccErr, which must follow the order of the result's own
        /// experiments.
        /// </summary>
        static void FillLfqOccupancies(DataRow2 row, IList<string> exps, LabelFreeQuantResult lf, int isite, int iexp, int imod)
        {
            // A null result for this modification and site writes nothing and leaves all three
            // columns empty.
            var oc = lf.GetOcc(imod, isite);
            if (oc == null)
                return;
            DorleRaUtils.SetDouble(row, "Occupancy " + exps[iexp], oc[iexp], 5);
            // The odds are derived from the same occupancy value, so a NaN occupancy gives a NaN
            // ratio as well.
            DorleRaUtils.SetDouble(row, "Occupancy ratio" + exps[iexp], CalcOccRatio(oc[iexp]), 5);
            // GetOccErr is indexed without its own null check, so it must return an array whenever
            // GetOcc did.
            DorleRaUtils.SetDouble(row, "Occupancy error scale " + exps[iexp], lf.GetOccErr(imod, isite)[iexp], 5);
        }

        /// <summary>
        /// Converts occupancy o to odds o/(1-o). For example, 0.8 gives 4. o = 1 gives infinity,
        /// and o = 0 gives 0.
        /// </summary>
        static double CalcOccRatio(double o)
        {
            // Written as 1/(1/o - 1), which equals o/(1-o). For example, 0.5 gives 1/(2-1) = 1.
            // Values above 1 give negative odds, for example 2 gives 1/(0.5-1) = -2.
            return 1.0 / (1.0 / o - 1);
        }

        /// <summary>
        /// One character per window position: 'P' where a peptide covers it, 'X' otherwise.
        /// </summary>
        static string GetPeptideWindowCoverageString(IList<bool> peptideTrace)
        {
            // The string has exactly one character per trace entry, so its length equals the
            // window length.
            char[] res = new char[peptideTrace.Count];
            for(int i = 0; i < res.Length; i++)
            {
                res[i] = peptideTrace[i] ? 'P' : 'X';
            }
            return new string(res);
        }

        static string GetModificationWindowString(IList<ushort[]> modWindow)
        {
            // Each position becomes one string, and the positions are joined with ';', the same
            // separator used within a position. Lists {}, {a}, {} print "X", the name of a, then
            // "X", joined by ';'.
            var wa = new string[modWindow.Count];
            for (int i = 0; i < wa.Length; i++)
                wa[i] = GetModificationWindowString(modWindow[i]);
            return StringUtils.Concat(";", wa);
        }

        /// <summary>
        /// An empty position prints "X". Otherwise it prints the modification names at that
        /// position, joined by ';'.
        /// </summary>
        static string GetModificationWindowString(IList<ushort> modWindow)
        {
            if (modWindow.Count == 0)
                return "X";
            var wa = new string[modWindow.Count];
            for (int i = 0; i < wa.Length; i++)
                wa[i] = Tables.ModificationList[modWindow[i]].Name;
            return StringUtils.Concat(";", wa);
        }

        static string GetIdentificationType(Site site, string exp, DorleRaParams mqpar, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            // The site's identification type over the experiment's files is turned into text by
            // ProteinGroupTable.
            HashSet<int> indices = mqpar.GetFileIndices(exp);
            IdentificationType type = site.GetIdentificationType(indices, peptideMap);
            return ProteinGroupTable.GetIdentificationTypeString(type);
        }

		static void FillIntensities(Site site, DataRow2 row, DorleRaParams mqpar, string exp, Dictionary<int, IdentifiedPeptide> peptideMap, SiteProperties[] siteProp)
		{
			// Same dispatch as the column code: multiplicities outside 1 to 3 write nothing.
			int multiplicity = mqpar.GetGroupParams(exp).Multiplicity;
			switch(multiplicity)
			{
				case 1:
                    // The unsuffixed singlet fill ignores siteProp and reads all files.
                    if (exp == null)
						FillSingletIntensities(site, row, peptideMap, mqpar.nModColumns);
					else
                        FillSingletIntensities(site, row, mqpar, exp, peptideMap, siteProp);
					break;
				case 2:
					if(exp == null)
						FillDoubletIntensities(site, row, peptideMap);
					else
						FillDoubletIntensities(site, row, mqpar, exp, peptideMap);
					break;
				case 3:
					if(exp == null)
						FillTripletIntensities(site, row, peptideMap);
					else
						FillTripletIntensities(site, row, mqpar, exp, peptideMap);
					break;
			}
		}

		static void FillTripletIntensities(Site site, DataRow2 row, IFileIndexProvider mqpar, string exp, Dictionary<int, IdentifiedPeptide> peptideMap)
		{
			// Label indices 0, 1, 2 are L, M and H. All six reads use the same experiment file
			// index set.
			double intensityL = site.GetIntensity(mqpar.GetFileIndices(exp), 0, peptideMap);
			double intensityM = site.GetIntensity(mqpar.GetFileIndices(exp), 1, peptideMap);
			double intensityH = site.GetIntensity(mqpar.GetFileIndices(exp), 2, peptideMap);
			double unmodIntensityL = site.GetIntensityUnmod(mqpar.GetFileIndices(exp), 0, peptideMap);
			double unmodIntensityM = site.GetIntensityUnmod(mqpar.GetFileIndices(exp), 1, peptideMap);
			double unmodIntensityH = site.GetIntensityUnmod(mqpar.GetFileIndices(exp), 2, peptideMap);

			// A zero unmodified intensity gives NaN instead of a division by zero. If both
			// intensities are 0, the ratio would otherwise be NaN anyway.
			double rmodL = (unmodIntensityL == 0) ? Double.NaN : intensityL/unmodIntensityL;
			double rmodM = (unmodIntensityM == 0) ? Double.NaN : intensityM/unmodIntensityM;
			double rmodH = (unmodIntensityH == 0) ? Double.NaN : intensityH/unmodIntensityH;
			// Example: L 100, M 50, H 0 with unmodified L 200, M 0, H 10 gives Intensity 150,
			// mod/base L 0.5, M NaN and H 0.
			DorleRaUtils.SetDouble(row, "Intensity "+exp, intensityL + intensityM + intensityH, 5);
			DorleRaUtils.SetDouble(row, "Intensity L "+exp, intensityL, 5);
			DorleRaUtils.SetDouble(row, "Intensity M "+exp, intensityM, 5);
			DorleRaUtils.SetDouble(row, "Intensity H "+exp, intensityH, 5);
			DorleRaUtils.SetDouble(row, "Ratio mod/base L "+exp, rmodL, 5);
			DorleRaUtils.SetDouble(row, "Ratio mod/base M "+exp, rmodM, 5);
			DorleRaUtils.SetDouble(row, "Ratio mod/base H "+exp, rmodH, 5);
		}

		static void FillDoubletIntensities(Site site, DataRow2 row, IFileIndexProvider mqpar, string exp, Dictionary<int, IdentifiedPeptide> peptideMap)
		{
			double intensityL = site.GetIntensity(mqpar.GetFileIndices(exp), 0, peptideMap);
			double intensityH = site.GetIntensity(mqpar.GetFileIndices(exp), 1, peptideMap);
			double unmodIntensityL = site.GetIntensityUnmod(mqpar.GetFileIndices(exp), 0, peptideMap);
			double unmodIntensityH = site.GetIntensityUnmod(mqpar.GetFileIndices(exp), 1, peptideMap);

			// Example: L 40, H 60 with unmodified L 80, H 0 gives Intensity 100, mod/base L 0.5
			// and H NaN.
			double rmodL = (unmodIntensityL == 0) ? Double.NaN : intensityL/unmodIntensityL;
			double rmodH = (unmodIntensityH == 0) ? Double.NaN : intensityH/unmodIntensityH;
			DorleRaUtils.SetDouble(row, "Intensity "+exp, intensityL + intensityH, 5);
			DorleRaUtils.SetDouble(row, "Intensity L "+exp, intensityL, 5);
			DorleRaUtils.SetDouble(row, "Intensity H "+exp, intensityH, 5);
			DorleRaUtils.SetDouble(row, "Ratio mod/base L "+exp, rmodL, 5);
			DorleRaUtils.SetDouble(row, "Ratio mod/base H "+exp, rmodH, 5);
		}
        static void FillSingletIntensities(Site site, DataRow2 row, DorleRaParams mqpar, string exp, Dictionary<int, IdentifiedPeptide> peptideMap, SiteProperties[] siteProp)
        {
            var inds = mqpar.GetFileIndices(exp);
            // siteProp is null unless advanced site intensities are on. The call returns one
            // intensity per modification column.
            double[] intensity = site.GetIntensityMultiple(inds, 0, peptideMap, siteProp, mqpar.nModColumns);
            double unmodIntensity = site.GetIntensityUnmod(inds, 0, peptideMap);
            // The mod/base ratio uses the sum over all modification columns. intensity must have
            // at least nModColumns entries for the loop below.
            double rmod = (unmodIntensity == 0) ? Double.NaN : intensity.Sum()/unmodIntensity;
            // Example: intensities {30, 10} with unmodified 80 give "Intensity exp" 40, "___1" 30,
            // "___2" 10 and mod/base 0.5.
            DorleRaUtils.SetDouble(row, "Intensity " + exp, intensity.Sum(), 5);
            for (int i = 1; i <= mqpar.nModColumns; i++)
                DorleRaUtils.SetDouble(row, "Intensity " + exp + "___" + i, intensity[i - 1], 5);
            DorleRaUtils.SetDouble(row, "Ratio mod/base " + exp, rmod, 5);
        }
		static void FillTripletIntensities(Site site, DataRow2 row, Dictionary<int, IdentifiedPeptide> peptideMap)
		{
			// These overloads take no file indices and so cover all files.
			double intensityL = site.GetIntensity(0, peptideMap);
			double intensityM = site.GetIntensity(1, peptideMap);
			double intensityH = site.GetIntensity(2, peptideMap);
			double unmodIntensityL = site.GetIntensityUnmod(0, peptideMap);
			double unmodIntensityM = site.GetIntensityUnmod(1, peptideMap);
			double unmodIntensityH = site.GetIntensityUnmod(2, peptideMap);

			double rmodL = (unmodIntensityL == 0) ? Double.NaN : intensityL/unmodIntensityL;
			double rmodM = (unmodIntensityM == 0) ? Double.NaN : intensityM/unmodIntensityM;
			double rmodH = (unmodIntensityH == 0) ? Double.NaN : intensityH/unmodIntensityH;
			DorleRaUtils.SetDouble(row, "Intensity", intensityL + intensityM + intensityH, 5);
			DorleRaUtils.SetDouble(row, "Intensity L", intensityL, 5);
			DorleRaUtils.SetDouble(row, "Intensity M", intensityM, 5);
			DorleRaUtils.SetDouble(row, "Intensity H", intensityH, 5);
			DorleRaUtils.SetDouble(row, "Ratio mod/base L", rmodL, 5);
			DorleRaUtils.SetDouble(row, "Ratio mod/base M", rmodM, 5);
			DorleRaUtils.SetDouble(row, "Ratio mod/base H", rmodH, 5);
		}

		static void FillDoubletIntensities(Site site, DataRow2 row, Dictionary<int, IdentifiedPeptide> peptideMap)
		{
			double intensityL = site.GetIntensity(0, peptideMap);
			double intensityH = site.GetIntensity(1, peptideMap);
			double unmodIntensityL = site.GetIntensityUnmod(0, peptideMap);
			double unmodIntensityH = site.GetIntensityUnmod(1, peptideMap);

			double rmodL = (unmodIntensityL == 0) ? Double.NaN : intensityL/unmodIntensityL;
			double rmodH = (unmodIntensityH == 0) ? Double.NaN : intensityH/unmodIntensityH;
			DorleRaUtils.SetDouble(row, "Intensity", intensityL + intensityH, 5);
			DorleRaUtils.SetDouble(row, "Intensity L", intensityL, 5);
			DorleRaUtils.SetDouble(row, "Intensity H", intensityH, 5);
			DorleRaUtils.SetDouble(row, "Ratio mod/base L", rmodL, 5);
			DorleRaUtils.SetDouble(row, "Ratio mod/base H", rmodH, 5);
		}

		static void FillSingletIntensities(Site site, DataRow2 row, Dictionary<int, IdentifiedPeptide> peptideMap, int nModColumns)
		{
			double[] intensity = site.GetIntensityMultiple(0, peptideMap, nModColumns);
			double unmodIntensity = site.GetIntensityUnmod(0, peptideMap);
			// Same rule as the per-experiment singlet: the summed intensity over all modification
			// columns is divided by the unmodified intensity.
			double rmod = (unmodIntensity == 0) ? Double.NaN : intensity.Sum()/unmodIntensity;
			DorleRaUtils.SetDouble(row, "Intensity", intensity.Sum(), 5);
			for(int i = 1; i <= nModColumns; i++)
				DorleRaUtils.SetDouble(row, "Intensity___"+i, intensity[i-1], 5);
			DorleRaUtils.SetDouble(row, "Ratio mod/base", rmod, 5);
		}

		static void FillReporters(Site site, DorleRaParams mqpar, DataRow2 row, string exp, IDictionary<int, IdentifiedPeptide> peptideMap)
		{
			// A negative reporter multiplicity means no reporter columns, matching
			// AddReporterColumns.
			var mult = mqpar.GetGroupParams(exp).ReporterMultiplicity;
			if (mult < 0)
				return;
			// The group parameters are fetched again for the same experiment. They supply the
			// reporter settings passed to the intensity call.
			var gp = mqpar.GetGroupParams(exp);
			if (exp == null)
			{
				// The two overloads take their arguments in different orders: here mqpar comes
				// last, while the per-experiment overload takes it third with the experiment name.
				FillReporterIntensities(mult, site, gp, row, peptideMap, mqpar.nModColumns, mqpar);
			}
			else
			{
				FillReporterIntensities(mult, site, mqpar, gp, row, exp, peptideMap, mqpar.nModColumns);
			}
		}

		static void FillReporterIntensities(int mult, Site site, GroupParams gp, DataRow2 row, IDictionary<int, IdentifiedPeptide> peptideMap, int nModColumns, DorleRaParams mqpar)
		{
			// The complementary-reporter flag is true for any type other than None. The three
			// outputs must each hold nModColumns rows of at least mult entries for the loops
			// below.
			site.GetReporterIntensitiesMultiple(mult, out double[][] intensities, out double[][] intensitiesNotCorrected, out int[][] count, gp.filterPif, gp.reporterPif, gp.reporterFraction, gp.reporterBasePeakRatio, peptideMap, gp.complementaryReporterType != MsLib.Util.ComplementaryReporterType.None, gp.reporterNormalization, mqpar.ReferenceChannels, gp.isobaricWeightExponent, DorleRaConstants.useFillTimesForRatioNormalization);
			for (int i = 0; i < mult; i++)
			{
				for (int j = 1; j <= nModColumns; j++)
				{
					// Results are indexed [modification column][channel]. Column names use 1-based
					// channel and modification numbers, for example channel 0 and column 1 give
					// "Reporter intensity 1___1".
					DorleRaUtils.SetDouble(row, "Reporter intensity corrected " + (i+1) + "___" + j, intensities[j-1][i], 5);
					DorleRaUtils.SetDouble(row, "Reporter intensity " + (i+1) + "___" + j, intensitiesNotCorrected[j-1][i], 5);
					// Counts are stored as plain integers, without SetDouble.
					row["Reporter intensity count " + (i+1) + "___" + j] = count[j-1][i];
				}
			}
		}
		/// <summary>
		/// Same as the overall version, but only files of the experiment are used, and the names
		/// carry the experiment between the channel number and the suffix.
		/// </summary>
		static void FillReporterIntensities(int mult, Site site, DorleRaParams mqpar, GroupParams gp, DataRow2 row, string exp, IDictionary<int, IdentifiedPeptide> peptideMap, int nModColumns)
		{
			// Restricts the reporter computation to the files of the experiment.
			HashSet<int> indices = mqpar.GetFileIndices(exp);
			site.GetReporterIntensitiesMultiple(mult, indices, out double[][] intensities, out double[][] intensitiesNotCorrected, out int[][] count, gp.filterPif, gp.reporterPif, gp.reporterFraction, gp.reporterBasePeakRatio, peptideMap, gp.complementaryReporterType != MsLib.Util.ComplementaryReporterType.None, gp.reporterNormalization, mqpar.ReferenceChannels, gp.isobaricWeightExponent, DorleRaConstants.useFillTimesForRatioNormalization);
			for (int i = 0; i < mult; i++)
			{
				for (int j = 1; j <= nModColumns; j++)
				{
					// Per-experiment names put a space and the experiment between the channel
					// number and "___".
					DorleRaUtils.SetDouble(row, "Reporter intensity corrected " + (i+1) + " " + exp + "___" + j, intensities[j-1][i], 5);
					DorleRaUtils.SetDouble(row, "Reporter intensity " + (i+1) + " " + exp + "___" + j, intensitiesNotCorrected[j-1][i], 5);
					row["Reporter intensity count " + (i+1)  + " " + exp + "___" + j] = count[j-1][i];
				}
			}
		}

		/// <summary>
		/// Only multiplicities 2 and 3 have ratio columns. Any other multiplicity writes nothing,
		/// matching AddRatioColumns.
		/// </summary>
		static void FillRatios(Site site, IProteinQuantData cdata, DorleRaParams mqpar, DataRow2 row, bool u, string exp, Dictionary<int, IdentifiedPeptide> peptideMap, Dictionary<int, ProteinGroup> proteinMap)
		{
			// Null selects the unsuffixed ratio methods, which read all files. A name selects the
			// overloads that take file index sets.
			int multiplicity = mqpar.GetGroupParams(exp).Multiplicity;
			switch(multiplicity)
			{
				case 2:
					if(exp == null)
						FillDoubletRatios(site, cdata, mqpar, row, u, peptideMap, proteinMap);
					else
						FillDoubletRatios(site, cdata, mqpar, row, u, exp, peptideMap, proteinMap);
					break;
				case 3:
					if(exp == null)
						FillTripletRatios(site, cdata, mqpar, row, u, peptideMap, proteinMap);
					else
						FillTripletRatios(site, cdata, mqpar, row, u, exp, peptideMap, proteinMap);
					break;
			}
		}

		static void FillTripletRatios(Site site, IProteinQuantData combinedData, DorleRaParams mqpar, DataRow2 row, bool u, string exp, Dictionary<int, IdentifiedPeptide> peptideMap, Dictionary<int, ProteinGroup> proteinMap)
		{
			// These stay NaN for any pair whose chosen index is -1. AvOcc then falls back to the
			// other estimate or to NaN.
			double occH1 = Double.NaN, occL1 = Double.NaN, occH2 = Double.NaN, occL2 = Double.NaN, occH3 = Double.NaN, occL3 = Double.NaN;
            // The two integer arguments select the label pair by index: (1,0) is M/L here, while
            // (2,0) and (2,1) below are H/L and H/M. The same pair must be passed to all four
            // ratio calls so that the occupancy inputs match.
            site.GetRatioMultiple(out double[] ratiosHL, out double[] ratiosHLNorm, out int[] counts, out int[] isocounts, out double[] variability, mqpar.GetFileIndices(exp), out bool[] localized, out var chosen, mqpar.nModColumns, 1, 0, mqpar.advancedRatios, mqpar.pvalThres, peptideMap, out RatioEstimation type);
            // Protein-level ratios use the experiment's file indices without PTM files, while the
            // site and unmodified-peptide ratios use GetFileIndices.
            site.GetProteinRatios(combinedData, out var oldProRatiosHL, out var proRatiosHL, mqpar.GetFileIndicesNoPtm(exp), 1, 0, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres, proteinMap, peptideMap, true);
            // The two protein ratio calls return their outputs in opposite order: GetProteinRatios
            // gives (old, new) and GetProteinRatio gives (new, old). Only GetProteinRatio's
            // outputs reach the occupancy model.
            site.GetProteinRatio(combinedData, out var proRatioHL, out var oldProRatioHL, mqpar.GetFileIndicesNoPtm(exp), 1, 0, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres, peptideMap, proteinMap, true);
            // The outputs are (first, old). The "unmod. pep." column always receives the old
            // value, whatever u is.
            site.GetUnmodPeptideRatio(mqpar.GetFileIndices(exp), out var proRatioPepHL, out var oldProRatioPepHL, 1, 0, peptideMap, mqpar.advancedRatios, mqpar.pvalThres);
            // chosen is -1 when no ratio was selected. The whole pair block is then skipped, and
            // its columns stay unset rather than being written as NaN.
            if (chosen != -1)
            {
                // The useNormRatiosForOccupancy flag switches the site ratio to the normalized
                // one. It also takes the second ("old") output of the unmodified-peptide and
                // protein ratio calls instead of the first.
                CalcOccupancyDoublets(u ? ratiosHLNorm[chosen] : ratiosHL[chosen], u ? oldProRatioPepHL : proRatioPepHL, u ? oldProRatioHL : proRatioHL, out occH1, out occL1);
                // The unsuffixed ratio column repeats the entry at the chosen index. The suffixed
                // columns list all nModColumns entries with a 1-based suffix, so the ratio arrays
                // must hold at least nModColumns values.
                DorleRaUtils.SetDouble(row, "Ratio M/L "+exp, ratiosHL[chosen], 5);
                for(int i = 1; i <= mqpar.nModColumns; i++)
                    DorleRaUtils.SetDouble(row, "Ratio M/L "+exp+"___"+i, ratiosHL[i-1], 5);
                DorleRaUtils.SetDouble(row, "Ratio M/L normalized "+exp, ratiosHLNorm[chosen], 5);
                for (int i = 1; i <= mqpar.nModColumns; i++)
                    DorleRaUtils.SetDouble(row, "Ratio M/L normalized "+exp+"___" + i, ratiosHLNorm[i - 1], 5);
                // Variability, counts, iso-counts and the localized flag are all read at the
                // chosen modification column.
                DorleRaUtils.SetDouble(row, "Ratio M/L variability [%] "+exp, variability[chosen], 5);
                row["Ratio M/L count "+exp] = counts[chosen];
                row["Ratio M/L iso-count " + exp] = isocounts[chosen];
                if (localized[chosen])
					row["Ratio M/L localized "+exp] = "+";
				DorleRaUtils.SetDouble(row, "Ratio M/L unmod. pep. "+exp, oldProRatioPepHL, 5);
                if (mqpar.advancedRatios)
                    row["Ratio M/L type " + exp] = ProteinGroupTable.RatioEstimationToString(type);
            }

            // The out variables from the M/L block are reused. Every value read below is
            // overwritten by these calls before it is used.
            site.GetRatioMultiple(out ratiosHL, out ratiosHLNorm, out counts, out isocounts, out variability, mqpar.GetFileIndices(exp), out localized, out chosen, mqpar.nModColumns, 2, 0, mqpar.advancedRatios, mqpar.pvalThres, peptideMap, out type);
            site.GetProteinRatios(combinedData, out oldProRatiosHL, out proRatiosHL, mqpar.GetFileIndicesNoPtm(exp), 2, 0, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres, proteinMap, peptideMap, true);
            site.GetProteinRatio(combinedData, out proRatioHL, out oldProRatioHL, mqpar.GetFileIndicesNoPtm(exp), 2, 0, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres, peptideMap, proteinMap, true);
            site.GetUnmodPeptideRatio(mqpar.GetFileIndices(exp), out proRatioPepHL, out oldProRatioPepHL, 2, 0, peptideMap, mqpar.advancedRatios, mqpar.pvalThres);
            if (chosen != -1)
            {
                CalcOccupancyDoublets(u ? ratiosHLNorm[chosen] : ratiosHL[chosen], u ? oldProRatioPepHL : proRatioPepHL, u ? oldProRatioHL : proRatioHL, out occH2, out occL2);
                DorleRaUtils.SetDouble(row, "Ratio H/L " + exp, ratiosHL[chosen], 5);
                for (int i = 1; i <= mqpar.nModColumns; i++)
                    DorleRaUtils.SetDouble(row, "Ratio H/L " + exp + "___" + i, ratiosHL[i - 1], 5);
                DorleRaUtils.SetDouble(row, "Ratio H/L normalized " + exp, ratiosHLNorm[chosen], 5);
                for (int i = 1; i <= mqpar.nModColumns; i++)
                    DorleRaUtils.SetDouble(row, "Ratio H/L normalized " + exp + "___" + i, ratiosHLNorm[i - 1], 5);
                DorleRaUtils.SetDouble(row, "Ratio H/L variability [%] " + exp, variability[chosen], 5);
                row["Ratio H/L count " + exp] = counts[chosen];
                row["Ratio H/L iso-count " + exp] = isocounts[chosen];
                if (localized[chosen])
						row["Ratio H/L localized "+exp] = "+";
				DorleRaUtils.SetDouble(row, "Ratio H/L unmod. pep. "+exp, oldProRatioPepHL, 5);
                if (mqpar.advancedRatios)
                    row["Ratio H/L type " + exp] = ProteinGroupTable.RatioEstimationToString(type);
            }

            // Label pair (2,1) is H/M. Its occupancies go to occH3 and occL3.
            site.GetRatioMultiple(out ratiosHL, out ratiosHLNorm, out counts, out isocounts, out variability, mqpar.GetFileIndices(exp), out localized, out chosen, mqpar.nModColumns, 2, 1, mqpar.advancedRatios, mqpar.pvalThres, peptideMap, out type);
            site.GetProteinRatios(combinedData, out oldProRatiosHL, out proRatiosHL, mqpar.GetFileIndicesNoPtm(exp), 2, 1, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres, proteinMap, peptideMap, true);
            site.GetProteinRatio(combinedData, out proRatioHL, out oldProRatioHL, mqpar.GetFileIndicesNoPtm(exp), 2, 1, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres, peptideMap, proteinMap, true);
            site.GetUnmodPeptideRatio(mqpar.GetFileIndices(exp), out proRatioPepHL, out oldProRatioPepHL, 2, 1, peptideMap, mqpar.advancedRatios, mqpar.pvalThres);
            if (chosen != -1)
            {
                CalcOccupancyDoublets(u ? ratiosHLNorm[chosen] : ratiosHL[chosen], u ? oldProRatioPepHL : proRatioPepHL, u ? oldProRatioHL : proRatioHL, out occH3, out occL3);
                DorleRaUtils.SetDouble(row, "Ratio H/M " + exp, ratiosHL[chosen], 5);
                for (int i = 1; i <= mqpar.nModColumns; i++)
                    DorleRaUtils.SetDouble(row, "Ratio H/M " + exp + "___" + i, ratiosHL[i - 1], 5);
                DorleRaUtils.SetDouble(row, "Ratio H/M normalized " + exp, ratiosHLNorm[chosen], 5);
                for (int i = 1; i <= mqpar.nModColumns; i++)
                    DorleRaUtils.SetDouble(row, "Ratio H/M normalized " + exp + "___" + i, ratiosHLNorm[i - 1], 5);
                DorleRaUtils.SetDouble(row, "Ratio H/M variability [%] " + exp, variability[chosen], 5);
                row["Ratio H/M count " + exp] = counts[chosen];
                row["Ratio H/M iso-count " + exp] = isocounts[chosen];
                if (localized[chosen])
						row["Ratio H/M localized "+exp] = "+";
				DorleRaUtils.SetDouble(row, "Ratio H/M unmod. pep. "+exp, oldProRatioPepHL, 5);
                if (mqpar.advancedRatios)
                    row["Ratio H/M type " + exp] = ProteinGroupTable.RatioEstimationToString(type);
            }
			// In the triplet fill, the three label pairs are M/L (occ*1), H/L (occ*2) and H/M
			// (occ*3). Each label therefore appears in two pairs. M is the heavy side of M/L and
			// the light side of H/M, which is why occH1 is paired with occL3.
			DorleRaUtils.SetDouble(row, "Occupancy L "+exp, AvOcc(occL1, occL2), 5);
			DorleRaUtils.SetDouble(row, "Occupancy M "+exp, AvOcc(occH1, occL3), 5);
			DorleRaUtils.SetDouble(row, "Occupancy H "+exp, AvOcc(occH2, occH3), 5);
		}

		/// <summary>
		/// Doublet per-experiment fill with the single pair (1,0). It writes its occupancies only
		/// when a ratio was chosen.
		/// </summary>
		static void FillDoubletRatios(Site site, IProteinQuantData combinedData, DorleRaParams mqpar, DataRow2 row, bool u, string exp, Dictionary<int, IdentifiedPeptide> peptideMap, Dictionary<int, ProteinGroup> proteinMap)
        {
            site.GetRatioMultiple(out double[] ratiosHL, out double[] ratiosHLNorm, out int[] counts, out int[] isocounts, out double[] variability, mqpar.GetFileIndices(exp), out bool[] localized, out var chosen, mqpar.nModColumns, 1, 0, mqpar.advancedRatios, mqpar.pvalThres, peptideMap, out RatioEstimation type);
            site.GetProteinRatios(combinedData, out var oldProRatiosHL, out var proRatiosHL, mqpar.GetFileIndicesNoPtm(exp), 1, 0, mqpar.quantMode, mqpar.useCounterparts, 
                mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres, proteinMap, peptideMap, true);
            site.GetProteinRatio(combinedData, out var proRatioHL, out var oldProRatioHL, mqpar.GetFileIndicesNoPtm(exp), 1, 0, 
                mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres, peptideMap, proteinMap, true);
            site.GetUnmodPeptideRatio(mqpar.GetFileIndices(exp), out var proRatioPepHL, out var oldProRatioPepHl, 1, 0, 
                peptideMap, mqpar.advancedRatios, mqpar.pvalThres);
            if (chosen != -1)
            {
                // With u true, the occupancy model takes the normalized site ratio, the old
                // unmodified-peptide ratio and the old protein ratio. Otherwise it takes the plain
                // site ratio and the first outputs.
                CalcOccupancyDoublets(u ? ratiosHLNorm[chosen] : ratiosHL[chosen], u ? oldProRatioPepHl : proRatioPepHL, u ? oldProRatioHL : proRatioHL, out double occH, out double occL);
                DorleRaUtils.SetDouble(row, "Ratio H/L "+exp, ratiosHL[chosen], 5);
                for(int i = 1; i <= mqpar.nModColumns; i++)
                    DorleRaUtils.SetDouble(row, "Ratio H/L "+exp+"___"+i, ratiosHL[i-1], 5);
                DorleRaUtils.SetDouble(row, "Ratio H/L normalized "+exp, ratiosHLNorm[chosen], 5);
                for (int i = 1; i <= mqpar.nModColumns; i++)
                    DorleRaUtils.SetDouble(row, "Ratio H/L normalized "+exp+"___" + i, ratiosHLNorm[i - 1], 5);
                // The result of this concatenation is discarded, so no column receives the
                // site-to-protein ratio strings.
                StringUtils.Concat(";", Divide(ratiosHLNorm[chosen], proRatiosHL));
                DorleRaUtils.SetDouble(row, "Ratio H/L variability [%] "+exp, variability[chosen], 5);
                row["Ratio H/L count "+exp] = counts[chosen];
                row["Ratio H/L iso-count " + exp] = isocounts[chosen];
                if (localized[chosen])
					row["Ratio H/L localized "+exp] = "+";
				DorleRaUtils.SetDouble(row, "Ratio H/L unmod. pep. "+exp, oldProRatioPepHl, 5);
                // The occupancies are written directly, without AvOcc, since a doublet has only
                // one pair.
                DorleRaUtils.SetDouble(row, "Occupancy L "+exp, occL, 5);
                DorleRaUtils.SetDouble(row, "Occupancy H "+exp, occH, 5);
                if (mqpar.advancedRatios)
                    row["Ratio H/L type " + exp] = ProteinGroupTable.RatioEstimationToString(type);
            }
		}

		/// <summary>
		/// Unsuffixed triplet fill. The ratio calls take no file indices and the protein calls omit
		/// the trailing true argument.
		/// </summary>
		static void FillTripletRatios(Site site, IProteinQuantData combinedData, DorleRaParams mqpar, DataRow2 row, bool u, Dictionary<int, IdentifiedPeptide> peptideMap, Dictionary<int, ProteinGroup> proteinMap)
		{
			// These stay NaN for any pair whose chosen index is -1, so AvOcc uses only the pairs
			// that were quantified.
			double occH1 = Double.NaN, occL1 = Double.NaN, occH2 = Double.NaN, occL2 = Double.NaN, occH3 = Double.NaN, occL3 = Double.NaN;
            // Pair (1,0), the M/L block, fills occH1 and occL1.
            site.GetRatioMultiple(out double[] ratiosHL, out double[] ratiosHLNorm, out int[] counts, out int[] isocounts, out double[] variability, out bool[] localized, out var chosen, mqpar.nModColumns, 1, 0, mqpar.advancedRatios, mqpar.pvalThres, peptideMap, out RatioEstimation type);
            site.GetProteinRatios(combinedData, out var oldProRatiosHL, out var proRatiosHL, 1, 0, mqpar.quantMode, mqpar.useCounterparts, 
                mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres, proteinMap, peptideMap);
            site.GetProteinRatio(combinedData, out var proRatioHL, out var oldProRatioHL, 1, 0, 
                mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres, peptideMap, proteinMap);
            site.GetUnmodPeptideRatio(out var proRatioPepHL, out var oldProRatioPepHL, 1, 0, 
                peptideMap, mqpar.advancedRatios, mqpar.pvalThres);
            if (chosen != -1)
            {
                CalcOccupancyDoublets(u ? ratiosHLNorm[chosen] : ratiosHL[chosen], u ? oldProRatioPepHL : proRatioPepHL, u ? oldProRatioHL : proRatioHL, out occH1, out occL1);
                DorleRaUtils.SetDouble(row, "Ratio M/L", ratiosHL[chosen], 5);
                for(int i = 1; i <= mqpar.nModColumns; i++)
                    DorleRaUtils.SetDouble(row, "Ratio M/L___"+i, ratiosHL[i-1], 5);
                DorleRaUtils.SetDouble(row, "Ratio M/L normalized", ratiosHLNorm[chosen], 5);
                for (int i = 1; i <= mqpar.nModColumns; i++)
                    DorleRaUtils.SetDouble(row, "Ratio M/L normalized___" + i, ratiosHLNorm[i - 1], 5);
                DorleRaUtils.SetDouble(row, "Ratio M/L variability [%]", variability[chosen], 5);
                row["Ratio M/L count"] = counts[chosen];
                row["Ratio M/L iso-count"] = isocounts[chosen];
                if (localized[chosen])
					row["Ratio M/L localized"] = "+";
				DorleRaUtils.SetDouble(row, "Ratio M/L unmod. pep.", oldProRatioPepHL, 5);
                if (mqpar.advancedRatios)
                    row["Ratio M/L type"] = ProteinGroupTable.RatioEstimationToString(type);
            }

            // Pair (2,0), the H/L block.
            site.GetRatioMultiple(out ratiosHL, out ratiosHLNorm, out counts, out isocounts, out variability, out localized, out chosen, mqpar.nModColumns, 2, 0, mqpar.advancedRatios, mqpar.pvalThres, peptideMap, out type);
            site.GetProteinRatios(combinedData, out oldProRatiosHL, out proRatiosHL, 2, 0, mqpar.quantMode, mqpar.useCounterparts, 
                mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres, proteinMap, peptideMap);
            site.GetProteinRatio(combinedData, out proRatioHL, out oldProRatioHL, 2, 0, 
                mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres, peptideMap, proteinMap);
            site.GetUnmodPeptideRatio(out proRatioPepHL, out oldProRatioPepHL, 2, 0, 
                peptideMap, mqpar.advancedRatios, mqpar.pvalThres);
            if(chosen != -1)
            {
                CalcOccupancyDoublets(u ? ratiosHLNorm[chosen] : ratiosHL[chosen], u ? oldProRatioPepHL : proRatioPepHL, u ? oldProRatioHL : proRatioHL, out occH2, out occL2);
                DorleRaUtils.SetDouble(row, "Ratio H/L", ratiosHL[chosen], 5);
                for(int i = 1; i <= mqpar.nModColumns; i++)
                    DorleRaUtils.SetDouble(row, "Ratio H/L___"+i, ratiosHL[i-1], 5);
                DorleRaUtils.SetDouble(row, "Ratio H/L normalized", ratiosHLNorm[chosen], 5);
                for (int i = 1; i <= mqpar.nModColumns; i++)
                    DorleRaUtils.SetDouble(row, "Ratio H/L normalized___" + i, ratiosHLNorm[i - 1], 5);
                DorleRaUtils.SetDouble(row, "Ratio H/L variability [%]", variability[chosen], 5);
                row["Ratio H/L count"] = counts[chosen];
                row["Ratio H/L iso-count"] = isocounts[chosen];
                if (localized[chosen])
					row["Ratio H/L localized"] = "+";
				DorleRaUtils.SetDouble(row, "Ratio H/L unmod. pep.", oldProRatioPepHL, 5);
                if (mqpar.advancedRatios)
                    row["Ratio H/L type"] = ProteinGroupTable.RatioEstimationToString(type);
            }

            // Pair (2,1), the H/M block.
            site.GetRatioMultiple(out ratiosHL, out ratiosHLNorm, out counts, out isocounts, out variability, out localized, out chosen, mqpar.nModColumns, 2, 1, mqpar.advancedRatios, mqpar.pvalThres, peptideMap, out type);
            site.GetProteinRatios(combinedData, out oldProRatiosHL, out proRatiosHL, 2, 1, mqpar.quantMode, mqpar.useCounterparts, 
                mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres, proteinMap, peptideMap);
            site.GetProteinRatio(combinedData, out proRatioHL, out oldProRatioHL, 2, 1, 
                mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres, peptideMap, proteinMap);
            site.GetUnmodPeptideRatio(out proRatioPepHL, out oldProRatioPepHL, 2, 1, 
                peptideMap, mqpar.advancedRatios, mqpar.pvalThres);
            if (chosen != -1)
            {
                CalcOccupancyDoublets(u ? ratiosHLNorm[chosen] : ratiosHL[chosen], u ? oldProRatioPepHL : proRatioPepHL, u ? oldProRatioHL : proRatioHL, out occH3, out occL3);
                DorleRaUtils.SetDouble(row, "Ratio H/M", ratiosHL[chosen], 5);
                for(int i = 1; i <= mqpar.nModColumns; i++)
                    DorleRaUtils.SetDouble(row, "Ratio H/M___"+i, ratiosHL[i-1], 5);
                DorleRaUtils.SetDouble(row, "Ratio H/M normalized", ratiosHLNorm[chosen], 5);
                for (int i = 1; i <= mqpar.nModColumns; i++)
                    DorleRaUtils.SetDouble(row, "Ratio H/M normalized___" + i, ratiosHLNorm[i - 1], 5);
                DorleRaUtils.SetDouble(row, "Ratio H/M variability [%]", variability[chosen], 5);
                row["Ratio H/M count"] = counts[chosen];
                row["Ratio H/M iso-count"] = isocounts[chosen];
                if (localized[chosen])
					row["Ratio H/M localized"] = "+";
				DorleRaUtils.SetDouble(row, "Ratio H/M unmod. pep.", oldProRatioPepHL, 5);
                if (mqpar.advancedRatios)
                    row["Ratio H/M type"] = ProteinGroupTable.RatioEstimationToString(type);
            }
			// Same label-to-pair mapping as the per-experiment triplet: L from M/L and H/L, M from
			// the heavy side of M/L and the light side of H/M, H from the heavy sides of H/L and
			// H/M.
			DorleRaUtils.SetDouble(row, "Occupancy L", AvOcc(occL1, occL2), 5);
			DorleRaUtils.SetDouble(row, "Occupancy M", AvOcc(occH1, occL3), 5);
			DorleRaUtils.SetDouble(row, "Occupancy H", AvOcc(occH2, occH3), 5);
		}

		/// <summary>
		/// Unsuffixed doublet fill over all files with pair (1,0).
		/// </summary>
		static void FillDoubletRatios(Site site, IProteinQuantData combinedData, DorleRaParams mqpar, DataRow2 row, bool u, Dictionary<int, IdentifiedPeptide> peptideMap, Dictionary<int, ProteinGroup> proteinMap)
		{
			site.GetRatioMultiple(out double[] ratiosHL, out double[] ratiosHLNorm, out int[] counts, out int[] isocounts, out double[] variability, out bool[] localized, out var chosen, mqpar.nModColumns, 1, 0, mqpar.advancedRatios, mqpar.pvalThres, peptideMap, out RatioEstimation type);
			site.GetProteinRatios(combinedData, out var oldProRatiosHL, out var proRatiosHL, 1, 0, mqpar.quantMode, mqpar.useCounterparts, 
                mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres, proteinMap, peptideMap);
			site.GetProteinRatio(combinedData, out var proRatioHL, out var oldProRatioHL, 1, 0, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres, peptideMap, proteinMap);
			site.GetUnmodPeptideRatio(out var proRatioPepHL, out var oldProRatioPepHl, 1, 0, peptideMap, mqpar.advancedRatios, mqpar.pvalThres);
			if(chosen != -1)
            {
                // As in the other fill methods, the flag u selects the normalized site ratio and
                // the second outputs of the peptide and protein ratio calls together.
                CalcOccupancyDoublets(u ? ratiosHLNorm[chosen] : ratiosHL[chosen], u ? oldProRatioPepHl : proRatioPepHL, u ? oldProRatioHL : proRatioHL, out double occH, out double occL);
				DorleRaUtils.SetDouble(row, "Ratio H/L", ratiosHL[chosen], 5);
				for(int i = 1; i <= mqpar.nModColumns; i++)
					DorleRaUtils.SetDouble(row, "Ratio H/L___"+i, ratiosHL[i-1], 5);
				DorleRaUtils.SetDouble(row, "Ratio H/L normalized", ratiosHLNorm[chosen], 5);
				for (int i = 1; i <= mqpar.nModColumns; i++)
					DorleRaUtils.SetDouble(row, "Ratio H/L normalized___" + i, ratiosHLNorm[i - 1], 5);
                DorleRaUtils.SetDouble(row, "Ratio H/L variability [%]", variability[chosen], 5);
				row["Ratio H/L count"] = counts[chosen];
				row["Ratio H/L iso-count"] = isocounts[chosen];
				if(localized[chosen])
					row["Ratio H/L localized"] = "+";
				// The occupancy columns are written only inside the chosen block, so the doublet
				// occupancies stay empty when no ratio was chosen.
				DorleRaUtils.SetDouble(row,"Occupancy L", occL, 5);
				DorleRaUtils.SetDouble(row,"Occupancy H", occH, 5);
				DorleRaUtils.SetDouble(row, "Ratio H/L unmod. pep.", oldProRatioPepHl, 5);
				if (mqpar.advancedRatios)
					row["Ratio H/L type"] = ProteinGroupTable.RatioEstimationToString(type);
			}
		}

        /// <summary>
        /// Combines two occupancy estimates of the same label into their geometric mean, sqrt(p*q).
        /// If only one estimate is finite and non-negative, that one is returned. If neither is,
        /// the result is NaN. Example: p 0.25 and q 0.64 give 0.4; p 0.25 and q NaN give 0.25. A
        /// zero on either side makes the mean 0 because Log(0) is negative infinity.
        /// </summary>
        internal static double AvOcc(double p, double q)
        {
            // The ternaries check p first. If p is valid and q valid, it returns the geometric
            // mean. If only p is valid, it returns p. Otherwise it returns q if valid, else NaN. A
            // negative value counts as invalid, so p -0.1 and q 0.3 give 0.3.
            return p >= 0 && !double.IsNaN(p) && !double.IsInfinity(p) ? q >= 0 && !double.IsNaN(q) && !double.IsInfinity(q) ? Math.Exp(0.5 * (Math.Log(p) + Math.Log(q))) : p : q >= 0 && !double.IsNaN(q) && !double.IsInfinity(q) ? q : double.NaN;
        }

		/// <summary>
		/// Solves the doublet occupancy model from three ratios of the same label pair: the
		/// modified peptide, the unmodified peptide and the protein. occL and occH start as odds
		/// (occupied over unoccupied) and are turned into fractions at the end. Example:
		/// modPepRatio 4, unmodPepRatio 0.5, proteinRatio 1 gives occL odds (1-0.5)/(4-1) = 0.1667
		/// and occH odds 0.1667*4/0.5 = 1.333, so occL = 0.1429 and occH = 0.5714.
		/// </summary>
		public static void CalcOccupancyDoublets(double modPepRatio, double unmodPepRatio, double proteinRatio,
			out double occH, out double occL)
		{
			// A zero denominator (modPepRatio equal to proteinRatio) gives an infinite odds or
			// NaN. It is not trapped here.
			occL = (proteinRatio - unmodPepRatio)/(modPepRatio - proteinRatio);
			// Turns the light odds into heavy odds by the modified-to-unmodified ratio. An
			// unmodifed ratio of 0 makes this infinite or NaN.
			occH = occL*modPepRatio/unmodPepRatio;
			// Negative odds arise when the protein ratio lies outside the interval spanned by the
			// two peptide ratios. They are clamped to zero occupancy.
			occH = Math.Max(occH, 0);
			// Example of clamping: modPep 4, unmod 2, protein 0.5 give occL (0.5-2)/(4-0.5) =
			// -0.43 and occH -0.86. Both become 0, so both occupancies are 0.
			occL = Math.Max(occL, 0);
			// Converts odds o to the fraction o/(o+1), which lies in [0,1) for finite o. An
			// infinite odds becomes NaN here. A NaN input stays NaN, because Math.Max passes NaN
			// through.
			occH = occH/(occH + 1);
			occL = occL/(occL + 1);
		}

		/// <summary>
		/// Divides a site ratio by each protein ratio and formats it to 5 significant digits. A NaN
		/// quotient becomes an empty string.
		/// </summary>
		static string[] Divide(double ratio, IList<double> prot)
		{
			// Example: ratio 2 with protein ratios {4, NaN} gives "0.5" and "". A zero protein
			// ratio gives an infinite quotient, which is formatted by Parser.ToString.
			string[] res = new string[prot.Count];
			for(int i = 0; i < res.Length; i++)
			{
				double x = ratio/prot[i];
				res[i] = Double.IsNaN(x) ? "" : Parser.ToString(NumUtils.RoundSignificantDigits(x, 5));
			}
			return res;
		}
	}
}
