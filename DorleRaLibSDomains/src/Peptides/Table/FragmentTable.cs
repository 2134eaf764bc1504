/*
 * Exposes fragment-ion rows as a virtual table whose rows are fetched one at a time from an
 * IFragmentTableData session. CreateColumns declares the column schema, and the static Fill builds
 * the same rows eagerly from CombinedData. Fill looks each value up by column name, so any name it
 * writes must match one added by CreateColumns. This includes the per-modification "site IDs"
 * columns. Fill reads each fragment through GetFragmentAt together with its evidence,
 * modified-sequence hit and peptide, and derives m/z and error columns from the fragment's
 * theoretical, calibrated and uncalibrated masses.
 */
using System;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Table;
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Basic;
using MsLib.Data.Evidence;
using MsLib.Data.Evidence.Dia;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Psm;
using MsLib.Data.Protein;
using DorleRaLibS.Domains.Peptides.Data;

namespace DorleRaLibS.Domains.Peptides.Table
{
    public class FragmentTable : VirtualDataTable
    {
        private readonly IFragmentTableData serverSession;

        /// <summary>
        /// The table is named "Fragments" with an empty description, and its row count is read from
        /// the session once, when the table is built.
        /// </summary>
        public FragmentTable(IFragmentTableData serverSession) : base("Fragments", "", serverSession.GetFragmentTableCount()) {
            this.serverSession = serverSession;
        }

        /// <summary>
        /// Rows come straight from the session, so their value order must match the column order
        /// set by CreateColumns.
        /// </summary>
        public override object[] GetRowData(long row) {
            return serverSession.GetFragmentTableRow(row);
        }

        /// <summary>
        /// Adds the fixed columns in display order, then one "&lt;mod&gt; site IDs" column for each
        /// internal modification reported by the data provider. The column for each modification is
        /// named by appending " site IDs" to the modification's string.
        /// </summary>
        public static void CreateColumns(ITable table, ICombinedDataProvider serverSession, DorleRaParams mqpar)
        {
            var modifications = serverSession.GetInternalModifications();

            table.AddColumn("Raw file", 120, ColumnType.Categorical, @"The name of the RAW file the mass spectral data was read from.");
            table.AddColumn("Charge", 70, ColumnType.INT32, "The charge-state of the fragment ion.");
            table.AddColumn("Rank", 70, ColumnType.INT32, "The intensity rank of the fragment ion.");
            table.AddColumn("Intensity", 70, ColumnType.DOUBLE, "The signal intensity of the fragment ion.");
            table.AddColumn("Annotation", 70, ColumnType.String, "The annotation of the fragment ion.");
            table.AddColumn("Sequence", 200, ColumnType.String, "The identified AA sequence of the peptide.");
            table.AddColumn("Length", 45, ColumnType.INT32, "The length of the sequence stored in the column 'Sequence'.");
            table.AddColumn("Modifications", 120, ColumnType.String, @"Post-translational modifications contained within the sequence. When no modifications exist, this is set to 'unmodified'.");
            table.AddColumn("m/z", 70, ColumnType.DOUBLE, @"The recalibrated mass-over-charge value of the fragment ion.");
            table.AddColumn("Mass", 70, ColumnType.DOUBLE, @"The predicted monoisotopic mass of the identified peptide sequence.");
            table.AddColumn("Retention time", 70, ColumnType.DOUBLE, @"The uncalibrated retention time in minutes in the elution profile of the precursor ion.");
            table.AddColumn("Uncalibrated - Calibrated m/z [ppm]", 70, ColumnType.DOUBLE, @"The difference between the uncalibrated and recalibrated mass-over-charge value of the precursor ion measured in parts-per-million. This gives an indication of the mass drift in the original data, which was automatically corrected by DorleRa.");
            table.AddColumn("Uncalibrated - Calibrated m/z [Da]", 70, ColumnType.DOUBLE, @"The difference between the uncalibrated and recalibrated mass-over-charge value of the precursor ion measured in parts-per-million. This gives an indication of the mass drift in the original data, which was automatically corrected by DorleRa.");
            table.AddColumn("Mass error [ppm]", 70, ColumnType.DOUBLE, @"Mass error of the recalibrated mass-over-charge value of the precursor ion in comparison to the predicted monoisotopic mass of the identified peptide sequence in parts per million.");
            table.AddColumn("Mass error [Da]", 70, ColumnType.DOUBLE, @"Mass error of the recalibrated mass-over-charge value of the precursor ion in comparison to the predicted monoisotopic mass of the identified peptide sequence in milli-Dalton.");
            table.AddColumn("Uncalibrated mass error [ppm]", 70, ColumnType.DOUBLE, "Mass error of the uncalibrated mass-over-charge value of the precursor ion in comparison to the predicted monoisotopic mass of the identified peptide sequence.\n\nNote: This column can contain missing values (denoted as NaN).");
            table.AddColumn("Uncalibrated mass error [Da]", 70, ColumnType.DOUBLE, "Mass error of the uncalibrated mass-over-charge value of the precursor ion in comparison to the predicted monoisotopic mass of the identified peptide sequence.\n\nNote: This column can contain missing values (denoted as NaN).");
            table.AddColumn("Library index", 70, ColumnType.INT32, @"Zero-based index of the library that this evidence has been identified from.");
            table.AddColumn("Sample rt - library rt", 70, ColumnType.DOUBLE, @"");
            table.AddColumn("id", 45, ColumnType.INT32, @"A unique (consecutive) identifier for each row in the msms table, which is used to cross-link the information in this file with the information stored in the other files.");
            table.AddColumn("Protein group IDs", 100, ColumnType.String, @"The identifier of the protein-group this redundant peptide sequence is associated with, which can be used to look up the extended protein information in the file 'proteinGroups.txt'.
As a single peptide can be linked to multiple proteins (e.g. in the case of razor-proteins), multiple id’s can be stored here separated by a semicolon.
As a protein can be identified by multiple peptides, the same id can be found in different rows.");
            table.AddColumn("Peptide ID", 45, ColumnType.INT32, @"The identifier of the non-redundant peptide sequence.");
            table.AddColumn("Mod. peptide ID", 45, ColumnType.INT32, @"Identifier of the associated modification summary stored in the file 'modificationSpecificPeptides.txt'.");
            table.AddColumn("Evidence ID", 45, ColumnType.INT32, @"Identifier of the associated evidence stored in the file 'evidence.txt'.");
            // These names must cover every modification Fill later writes for any raw file, since
            // Fill builds the same names from each file's parameter group.
            foreach (var mod in modifications) {
                table.AddColumn(mod + " site IDs", 45, ColumnType.String, "Identifier of the associated entry stored in the file '" + mod + @"Sites.txt'.");
            }
        }

        /// <summary>
        /// Clears the table and adds one row per fragment, in index order.
        /// </summary>
        public static void Fill(IDataTable table, CombinedData combinedData, DorleRaParams mqpar) {
            table.Clear();

            // The row id is this loop index, so ids run 0, 1, 2, … in the same order as the
            // fragments in combinedData.
            for (int j = 0; j < combinedData.FragmentCount; j++)
            {
                var row = table.NewRow();


                var fragmentHit = combinedData.GetFragmentAt(j, out AbstractEvidence evidence, out var modSeqHit, out var pep);
                // Fragments are expected to come from library-based DIA evidence; any other
                // evidence type makes this cast throw an InvalidCastException.
                var diaEvidence = (ILibraryDiaEvidence)evidence;

                var proteinGroupIds = pep.ProteinGroupIds;

                // Modifications come from the parameter group of this fragment's raw file, not
                // from the global list used for the columns. The ids from ToModificationIds are
                // indexed in parallel with them in the loop below.
                var modifications = mqpar.GetGroupParamsForFile(evidence.RawFileIndex).GetInternalModifications();
                var modificationIds = Tables.ToModificationIds(modifications);

                row["id"] = j;
                row["Protein group IDs"] = StringUtils.Concat(";", proteinGroupIds);
                row["Peptide ID"] = pep.Id;
                row["Mod. peptide ID"] = evidence.ModifiedPeptideId;
                for (int i = 0; i < modifications.Length; i++)
                {
                    row[modifications[i] + " site IDs"] = StringUtils.Concat(";", ModificationSpecificPeptideTable.GetSiteIds(modSeqHit, i, modificationIds[i], combinedData));
                }

                row["Evidence ID"] = fragmentHit.EvidenceId;
                row["Raw file"] = mqpar.GetFileNameWithoutExtension(evidence.RawFileIndex);
                int charge = fragmentHit.Charge;
                row["Charge"] = charge;
                row["Annotation"] = fragmentHit.Annotation;
                row["Intensity"] = fragmentHit.Intensity;
                row["Rank"] = fragmentHit.Rank;

                // The fragment mass is treated as a neutral mass, and m/z is mass/charge plus one
                // proton. Example: mass 1000 at charge 2 gives 500 + 1.00728 ≈ 501.00728. m/z and
                // mass are rounded to 9 significant digits, and error values to 6.
                var massOverCharge = fragmentHit.Mass;
                var massOverCharge2 = massOverCharge / charge + Molecule.massProton;
                row["m/z"] = NumUtils.RoundSignificantDigits(massOverCharge2, 9);
                row["Mass"] = NumUtils.RoundSignificantDigits(massOverCharge, 9);
                var uncalibMassOverCharge = fragmentHit.UncalibratedMass;
                var uncalibMassOverCharge2 = uncalibMassOverCharge / charge + Molecule.massProton;
                var calibMassOverCharge = fragmentHit.CalibratedMass;
                var calibMassOverCharge2 = calibMassOverCharge / charge + Molecule.massProton;

                // Each mass error takes the calibrated m/z minus the theoretical m/z, then
                // subtracts the proton mass divided by the charge. The ppm form divides that by
                // the theoretical m/z and scales it by 1e6.
                row["Mass error [ppm]"] = NumUtils.RoundSignificantDigits((calibMassOverCharge2 - massOverCharge2 - Molecule.massProton / charge) / massOverCharge2 * 1e6, 6);
                row["Mass error [Da]"] = NumUtils.RoundSignificantDigits(calibMassOverCharge2 - massOverCharge2 - Molecule.massProton / charge, 6);
                // The proton terms cancel here, leaving (uncalibrated − calibrated mass)/charge.
                // Example: 1000.004 and 1000.002 at charge 2 give 0.001 Da, which is ≈ 1.996 ppm
                // relative to m/z 501.007.
                row["Uncalibrated - Calibrated m/z [ppm]"] = NumUtils.RoundSignificantDigits((uncalibMassOverCharge2 - calibMassOverCharge2) / massOverCharge2 * 1e6, 6);
                row["Uncalibrated - Calibrated m/z [Da]"] = NumUtils.RoundSignificantDigits((uncalibMassOverCharge2 - calibMassOverCharge2), 6);

                // Built the same way as the calibrated error above, but from the uncalibrated
                // mass.
                row["Uncalibrated mass error [ppm]"] = NumUtils.RoundSignificantDigits((uncalibMassOverCharge2 - massOverCharge2 - Molecule.massProton / charge) / massOverCharge2 * 1e6, 6);
                row["Uncalibrated mass error [Da]"] = NumUtils.RoundSignificantDigits(uncalibMassOverCharge2 - massOverCharge2 - Molecule.massProton / charge, 6);

                row["Retention time"] = NumUtils.RoundSignificantDigits(evidence.RetentionTime, 6);
                row["Library index"] = diaEvidence.LibraryIndex;
                // Unlike the other numeric columns, this difference is written without rounding.
                row["Sample rt - library rt"] = evidence.RetentionTime - diaEvidence.LibraryRt;
                string seq = pep.Sequence;
                row["Sequence"] = seq;
                row["Length"] = seq.Length;
                row["Modifications"] = modSeqHit.Counts.ToStringSemicolon();
                table.AddRow(row);
            }
        }
    }
}
