/*
 * Builds and fills the MS/MS table, which has one row per MS/MS hit. CreateColumns declares the
 * columns from the combined-data flags and the parameters. Fill clears an IDataTable and writes
 * every hit's values by column name, so each name built in both methods must match exactly or the
 * value lands in no declared column. The MsmsTable instance itself is a virtual table that asks an
 * IMsmsTableData session for each row by index. Private helpers pair modifications with diagnostic
 * amino acids, precompute label mass lookups, convert deviations to ppm, and add or fill reporter
 * columns only when the reporter multiplicity is not negative.
 */
using BaseLibS.Data;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Table;
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using MsLib.Annot;
using MsLib.Data;
using MsLib.Data.Evidence;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Data.Psm;
using MsLib.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorleRaLibS.Domains.Peptides.Table {
    /// <summary>
    /// Virtual view of the MS/MS table: rows are not stored here but fetched from the session on
    /// demand.
    /// </summary>
    public class MsmsTable : VirtualDataTable {
        /// <summary>
        /// Source of both the row count and each row's values.
        /// </summary>
        readonly IMsmsTableData serverSession;

        /// <summary>
        /// The row count is read from the session once, here, and passed to the base together with
        /// the title "MS/MS" and an empty second argument.
        /// </summary>
        public MsmsTable(IMsmsTableData serverSession)
            : base("MS/MS", "", serverSession.GetMsmsTableCount()) {
            this.serverSession = serverSession;
        }

        /// <summary>
        /// The row index is passed on unchanged, so row numbering is whatever the session uses for
        /// GetMsmsTableRow.
        /// </summary>
        public override object[] GetRowData(long row) {
            return serverSession.GetMsmsTableRow(row);
        }

        /// <summary>
        /// Columns appear in the order of the AddColumn calls below; several groups depend on the
        /// data (enzyme count, modifications, gene and protein names, multiplicity, reporter
        /// multiplicity), so the column set differs between data sets.
        /// </summary>
        public static void CreateColumns(ITable table, ICombinedDataProvider serverSession, DorleRaParams mqpar) {
            // create columns
            var hasProteinNames = serverSession.HasProteinNames;
            var hasGeneNames = serverSession.HasGeneNames;
            var internalModifications = serverSession.GetInternalModifications();
            // Indices of every variable modification across the combined data, used for the count
            // columns, the internal-modification columns and the diagnostic-peak columns.
            var types = Tables.FromStringsToInds(serverSession.AllVarMods);
            char[] diagAas;
            // diagTypes and diagAas come back as parallel arrays: entry i is one modification
            // together with one amino acid that has a diagnostic peak.
            var diagTypes = GetDiagTypes(types, out diagAas);

            // Internal modifications are taken from the same variable-modification indices, so
            // each gets its own Probabilities and Score diffs columns.
            var internalModInds = MolUtil.GetInternalModifications(types);

            table.AddColumn(
                "Raw file",
                120,
                ColumnType.String,
                "The name of the RAW file the mass spectral data was read from."
                );
            table.AddColumn(
                "Scan number",
                80,
                ColumnType.Int,
                "The RAW-file derived scan number of the MS/MS spectrum."
                );
            table.AddColumn(
                "Scan index",
                80,
                ColumnType.Int,
                "The consecutive index of the MS/MS spectrum."
                );
            table.AddColumn(
                "Sequence",
                200,
                ColumnType.Text,
                "The identified AA sequence of the peptide."
                );
            table.AddColumn(
                "Length",
                80,
                ColumnType.Int,
                "The length of the sequence stored in the column \"Sequence\"."
                );
            // With more than one enzyme each gets its own column, named from the entries of
            // enz.Array joined by ';' inside parentheses; for entries A and B the column is
            // "Missed cleavages (A;B)", the same name Fill builds.
            if (serverSession.AllEnzymes.Length > 1) {
                foreach (var enz in serverSession.AllEnzymes) {
                    var enzs = StringUtils.Concat(";", enz.Array);
                    table.AddColumn(
                        "Missed cleavages (" + enzs + ")",
                        45,
                        ColumnType.Int,
                        "Number of missed enzymatic cleavages."
                        );
                }
            } else {
                // With one enzyme, or none, a single unsuffixed column is created; Fill leaves it
                // empty when there is no enzyme.
                table.AddColumn(
                    "Missed cleavages",
                    45,
                    ColumnType.Int,
                    "Number of missed enzymatic cleavages."
                    );
            }
            table.AddColumn(
                "Modifications",
                120,
                ColumnType.Text,
                "Post-translational modifications contained within the identified peptide sequence."
                );
            table.AddColumn(
                "Modified sequence",
                200,
                ColumnType.Text,
                "Sequence representation including the post-translational modifications (abbreviation of " +
                    "the modification in brackets before the modified AA). The sequence is always surrounded " +
                    "by underscore characters ('_')."
                );
            // Two separate loops put all Probabilities columns before all Score diffs columns, one
            // of each per internal modification name.
            foreach (var name in internalModInds.Select(t => Tables.ModificationList[t].Name)) {
                table.AddColumn(
                    name + " Probabilities",
                    200,
                    ColumnType.Text,
                    "Sequence representation of the peptide including PTM positioning probabilities ([0..1], where 1 is best match) for '" + name + "'."
                    );
            }
            foreach (var name in internalModInds.Select(t => Tables.ModificationList[t].Name)) {
                table.AddColumn(
                    name + " Score diffs",
                    200,
                    ColumnType.Text
                    );
            }
            // One count column per variable modification, named by the modification name alone;
            // Fill writes the per-peptide count of that modification into it.
            foreach (var type in types) {
                table.AddColumn(
                    Tables.ModificationList[type].Name,
                    45,
                    ColumnType.Int
                    );
            }
            table.AddColumn(
                "Proteins",
                100,
                ColumnType.Text,
                "The identifiers of the proteins the identified peptide is associated with."
                );
            // Gene and protein name columns exist only when the combined data carries them; Fill
            // checks the same flags before writing.
            if (hasGeneNames) {
                table.AddColumn(
                    "Gene Names",
                    80,
                    ColumnType.Text,
                    "Names of genes the identified peptide is associated with."
                    );
            }
            if (hasProteinNames) {
                table.AddColumn(
                    "Protein Names",
                    80,
                    ColumnType.Text,
                    "Descriptions of the proteins the identified peptide is associated with."
                    );
            }
            table.AddColumn(
                "Charge",
                70,
                ColumnType.Int,
                "The charge state of the precursor ion."
                );
            table.AddColumn(
                "Fragmentation",
                70,
                ColumnType.String,
                "The type of fragmentation used to create the MS/MS spectrum. CID – Collision Induced Dissociation.\n" +
                    "HCD – High energy Collision induced Dissociation.\n" +
                    "ETD – Electron Transfer Dissociation."
                );
            table.AddColumn(
                "Mass analyzer",
                70,
                ColumnType.String,
                "The mass analyzer used to record the MS/MS spectrum. ITMS – Ion trap.\n" +
                    "FTMS – Fourier transform ICR or orbitrap cell.\n" +
                    "TOF – Time of flight."
                );
            table.AddColumn(
                "Type",
                80,
                ColumnType.String,
                "The type of precursor ion as identified by DorleRa. ISO – isotopic cluster.\n" +
                    "PEAK – single peak.\n" +
                    "MULTI – labeling cluster."
                );
            table.AddColumn(
                "Scan event number",
                80,
                ColumnType.Int
                );
            table.AddColumn(
                "Isotope index",
                70,
                ColumnType.Int
                );
            table.AddColumn(
                "m/z",
                70,
                ColumnType.Real,
                "The mass-over-charge of the precursor ion."
                );
            table.AddColumn(
                "Mass",
                70,
                ColumnType.Real,
                "The charge corrected mass of the precursor ion."
                );
            table.AddColumn(
                "Mass error [ppm]",
                70,
                ColumnType.Real,
                "Mass error of the recalibrated mass-over-charge value of the precursor ion in comparison " +
                    "to the predicted monoisotopic mass of the identified peptide sequence expressed in parts per million."
                );
            table.AddColumn(
                "Mass error [Da]",
                70,
                ColumnType.Real,
                "Mass error of the recalibrated mass-over-charge value of the precursor ion in comparison " +
                    "to the predicted monoisotopic mass of the identified peptide sequence expressed in atomic mass units."
                );
            table.AddColumn(
                "Simple mass error [ppm]",
                70,
                ColumnType.Real
                );
            table.AddColumn(
                "Retention time",
                70,
                ColumnType.Real,
                "The uncalibrated retention time in minutes where the MS/MS spectrum has been acquired."
                );
            table.AddColumn(
                "PEP",
                70,
                ColumnType.Real,
                "Posterior Error Probability of the identification. This value essentially operates as a p-value, where smaller is more significant."
                );
            table.AddColumn(
                "Score",
                70,
                ColumnType.Real,
                "Andromeda score for the best associated MS/MS spectrum."
                );
            table.AddColumn(
                "Delta score",
                70,
                ColumnType.Real,
                "Score difference to the second best identified peptide with a different amino acid sequence."
                );
            table.AddColumn(
                "Score diff",
                70,
                ColumnType.Real,
                "Score difference to the second best positioning of modifications identified peptide with the same amino acid sequence."
                );
            table.AddColumn(
                "Localization prob",
                70,
                ColumnType.Real
                );
            table.AddColumn(
                "Combinatorics",
                70,
                ColumnType.Int,
                "Number of possible distributions of the modifications over the peptide sequence."
                );
            // Created only for multiplicity above 1, and Fill checks the same condition before
            // writing the state string.
            if (serverSession.MaxMultiplicity > 1) {
                table.AddColumn(
                    "Labeling state",
                    70,
                    ColumnType.String,
                    "Labeling state of the precursor isotope pattern used to identify the peptide."
                    );
            }
            table.AddColumn(
                "PIF",
                70,
                ColumnType.Real,
                "Short for Parent Ion Fraction; indicates the fraction the target peak makes up of the total intensity in the inclusion window."
                );
            table.AddColumn(
                "Fraction of total spectrum",
                70,
                ColumnType.Real,
                "The percentage the parent ion intensity makes up of the total intensity of the whole spectrum."
                );
            table.AddColumn(
                "Base peak fraction",
                70,
                ColumnType.Real,
                "The percentage the parent ion intensity in comparison to the highest peak in he MS spectrum."
                );
            table.AddColumn(
                "Precursor full scan number",
                70,
                ColumnType.Int,
                "The full scan number where the precursor ion was selected for fragmentation.");
            table.AddColumn(
                "Precursor Intensity",
                70,
                ColumnType.Real,
                "The intensity of the precursor ion at the scan number it was selected.");
            table.AddColumn(
                "Precursor apex fraction",
                70,
                ColumnType.Real,
                "The fraction the intensity of the precursor ion makes up of the peak (apex) intensity.");
            table.AddColumn(
                "Precursor apex offset",
                70,
                ColumnType.Int,
                "How many full scans the precursor ion is offset from the peak (apex) position."
                );
            table.AddColumn(
                "Precursor apex offset time",
                70,
                ColumnType.Real,
                "How much time the precursor ion is offset from the peak (apex) position."
                );
            // One column per (modification, amino acid) pair from GetDiagTypes, so a modification
            // with two diagnostic sites yields two columns; Fill rebuilds the identical name to
            // set "+".
            for (int i = 0; i < diagTypes.Length; i++) {
                var type = diagTypes[i];
                var mod = Tables.ModificationList[type].Name;
                table.AddColumn(
                    "Diagnostic peak " + mod + " " + diagAas[i],
                    70,
                    ColumnType.Text
                    );
            }
            // The following spectrum columns hold ';'-joined values per peak, in the order of the
            // hit's annotation and peak arrays.
            table.AddColumn(
                "Matches",
                200,
                ColumnType.Text,
                "The species of the peaks in the fragmentation spectrum after TopN filtering."
                );
            table.AddColumn(
                "Intensities",
                200,
                ColumnType.Array,
                "The intensities of the peaks in the fragmentation spectrum after TopN filtering."
                );
            table.AddColumn(
                "Mass deviations [Da]",
                200,
                ColumnType.Array,
                "The mass deviation of each peak in the fragmentation spectrum in absolute mass units."
                );
            table.AddColumn(
                "Mass deviations [ppm]",
                200,
                ColumnType.Array,
                "The mass deviation of each peak in the fragmentation spectrum in parts per million."
                );
            table.AddColumn(
                "Masses",
                200,
                ColumnType.Array,
                "The masses-over-charge of the peaks in the fragmentation spectrum."
                );
            table.AddColumn(
                "Number of matches",
                70,
                ColumnType.Int,
                "The number of peaks matching to the predicted fragmentation spectrum."
                );
            table.AddColumn(
                "Intensity coverage",
                70,
                ColumnType.Real,
                "The fraction of intensity in the MS/MS spectrum that is annotated."
                );
            table.AddColumn(
                "Peak coverage",
                70,
                ColumnType.Real,
                "The fraction of peaks in the MS/MS spectrum that are annotated."
                );
            table.AddColumn(
                "Neutral loss level",
                70,
                ColumnType.String,
                "How many neutral losses were applied to each fragment in the Andromeda scoring."
                );
            table.AddColumn(
                "ETD identification type",
                70,
                ColumnType.String,
                "For ETD spectra several different combinations of ion series are scored. " +
                    "Here the highest scoring combination is indicated"
                );
            table.AddColumn(
                "Reverse",
                50,
                ColumnType.String,
                "When marked with '+', this particular peptide was found to be part of a " +
                    "protein derived from the reversed part of the decoy database. " +
                    "These should be removed for further data analysis."
                );
            // The three "All" columns list every candidate peptide of the hit, one ';'-separated
            // entry per candidate.
            table.AddColumn(
                "All scores",
                200,
                ColumnType.Text
                // Keeps track of the scores of all candidate peptides, not only the best one.
                );
            table.AddColumn(
                "All sequences",
                200,
                ColumnType.Text
                // Keeps track of all sequences.
                );
            table.AddColumn(
                "All modified sequences",
                200,
                ColumnType.Text
                // Keeps track of all modified sequences.
                );

            // Reporter columns, when present, come after the candidate columns and before the
            // identifier columns.
            AddReporterColumns(mqpar, table);

            // Fill sets this to the hit's position in the combined data, which makes it
            // consecutive from 0.
            table.AddColumn("id", 45, ColumnType.Int,
                "A unique (consecutive) identifier for each row in the msms table, " +
                "which is used to cross-link the information in this file with the " +
                "information stored in the other files.");
            table.AddColumn("Protein group IDs", 100, ColumnType.Text,
                "The identifier of the protein-group this redundant peptide sequence is associated with, " +
                    "which can be used to look up the extended protein information in the file 'proteinGroups.txt'.\n" +
                "As a single peptide can be linked to multiple proteins (e.g. in the case of razor-proteins), multiple id’s can be stored here separated by a semicolon.\n" +
                "As a protein can be identified by multiple peptides, the same id can be found in different rows.");
            table.AddColumn("Peptide ID", 45, ColumnType.Int,
                "The identifier of the non-redundant peptide sequence.");
            table.AddColumn("Mod. peptide ID", 45, ColumnType.Int,
                "Identifier of the associated modification summary stored in the file 'modificationSpecificPeptides.txt'.");
            table.AddColumn("Evidence ID", 45, ColumnType.Int,
                "Identifier of the associated evidence stored in the file 'evidence.txt'.");
            // One site-ID column per internal modification name, matching the names Fill uses when
            // writing site identifiers.
            foreach (var modName in internalModifications) {
                table.AddColumn(modName + " site IDs", 45, ColumnType.Text,
                    "Identifier of the associated entry stored in the file '" + modName + "Sites.txt'."
                    );
            }
        }

        /// <summary>
        /// Check if the reporters were used when computing and if so,
        /// add the needed columns.
        /// </summary>
        /// <param name="mqpar"></param>
        /// <param name="table"></param>
        static void AddReporterColumns(DorleRaParams mqpar, ITable table) {
            // We use multiplicity to see which quantification level was used
            // for the peptide.
            int mult = mqpar.GetGroupParams(null).ReporterMultiplicity;
            // A negative reporter multiplicity means no reporter columns; zero still adds the two
            // summary columns from the overload.
            if (mult < 0) {
                return;  // Reporter ions not used.
            }
            AddReporterColumns(mult, table);
        }

        /// <summary>
        /// Adds mult numbered columns for each of three measures, then two summary columns; for
        /// mult 3 that is corrected 1–3, intensity 1–3, mass deviation 1–3, Reporter PIF and
        /// Reporter fraction, eleven columns, numbered from 1 to match FillReporterRatios.
        /// </summary>
        static void AddReporterColumns(int mult, ITable table) {
            for (int i = 0; i < mult; i++) {
                table.AddColumn(
                    "Reporter intensity corrected " + (i + 1),
                    70,
                    ColumnType.Real);
            }
            for (int i = 0; i < mult; i++) {
                table.AddColumn(
                    "Reporter intensity " + (i + 1),
                    70,
                    ColumnType.Real);
            }
            for (int i = 0; i < mult; i++) {
                table.AddColumn(
                    "Reporter mass deviation [mDa] " + (i + 1),
                    70,
                    ColumnType.Real);
            }
            table.AddColumn(
                    "Reporter PIF",
                    70,
                    ColumnType.Real);
            table.AddColumn(
                    "Reporter fraction",
                    70,
                    ColumnType.Real);
        }

        /// <summary>
        /// Walks each modification's sites and keeps one entry per site flagged with a diagnostic
        /// peak, so the two returned arrays stay parallel; order follows the input modifications
        /// and then their sites, and a modification without such sites adds nothing.
        /// </summary>
        static ushort[] GetDiagTypes(IEnumerable<ushort> types, out char[] diagAa) {
            var diagTypes = new List<ushort>();
            var diagAas = new List<char>();
            Modification mod;
            foreach (var type in types) {
                mod = Tables.ModificationList[type];
                foreach (var site in mod.Sites.Where(site => site.HasDiagnosticPeak)) {
                    diagTypes.Add(type);
                    diagAas.Add(site.Aa);
                }
            }
            diagAa = diagAas.ToArray();
            return diagTypes.ToArray();
        }

        /// <summary>
        /// Rebuilds the table from scratch, one row per hit in index order; the columns must
        /// already exist as declared by CreateColumns, since every value is written by name.
        /// </summary>
        public static void Fill(IDataTable table, CombinedData combinedData, DorleRaParams mqpar) {
            table.Clear();

            var hasGeneNames = combinedData.HasGeneNames;
            var bProteinNames = combinedData.HasProteinNames;
            // Modification sets, labels and internal modifications are recomputed for every hit
            // because they come from the parameter group of that hit's raw file.
            for (int i = 0; i < combinedData.MsmsHitCount; i++) {
                var row = table.NewRow();
                MsmsHit msmsHit;
                AbstractEvidence evidence;
                ModificationSpecificPeptide msp;
                IdentifiedPeptide ipep;
                // Besides the hit, the call hands back the hit's evidence, its
                // modification-specific peptide and its identified peptide, all used below.
                msmsHit = combinedData.GetMsmsHitAt(i, out evidence, out msp, out ipep);
                var groupParams = mqpar.GetGroupParamsForFile(msmsHit.RawFileIndex);
                // Unlike CreateColumns, the per-file modification list also includes the multi
                // modifications.
                var types = Tables.FromStringsToInds(
                    ArrayUtils.Concat(groupParams.variableModifications, groupParams.MultiModifications));
                char[] diagAas;
                var diagTypes = GetDiagTypes(types, out diagAas);
                // One amino-acid-to-mass dictionary per label state of this group, indexed later
                // by the hit's multiplet index.
                var labelMasses = PrecalcLabelMasses(groupParams.GetLabels());
                var internalModifications = groupParams.GetInternalModifications();
                // internalModInds is parallel to internalModifications; entry modInd feeds the
                // site-ID lookup for the column with the same index.
                var internalModInds = Tables.ToModificationIds(internalModifications);
                var proteinGroupIds = ipep.ProteinGroupIds;
                var internalModInd = MolUtil.GetInternalModifications(types);
                // The row id is the loop index, which is what the "id" column promises:
                // consecutive and unique within the table.
                row["id"] = i;
                row["Protein group IDs"] = StringUtils.Concat(";", proteinGroupIds);
                row["Peptide ID"] = ipep.Id;
                row["Mod. peptide ID"] = evidence.ModifiedPeptideId;
                for (int modInd = 0; modInd < internalModifications.Length; modInd++) {
                    row[internalModifications[modInd] + " site IDs"] =
                        StringUtils.Concat(";",
                        ModificationSpecificPeptideTable.GetSiteIds(msp, modInd, internalModInds[modInd], combinedData));
                }
                row["Evidence ID"] = msmsHit.EvidenceId;
                // The raw file name is taken from the evidence's raw file index, while the
                // parameter group above comes from the hit's own raw file index.
                row["Raw file"] = mqpar.GetFileNameWithoutExtension(evidence.RawFileIndex);
                row["Scan number"] = msmsHit.ScanNumber;
                row["Scan index"] = msmsHit.Ms2Ind;
                row["Sequence"] = ipep.Sequence;
                row["Length"] = ipep.Sequence.Length;
                // Column names here must match CreateColumns exactly; a negative missed-cleavage
                // count leaves that enzyme's cell empty.
                if (combinedData.AllEnzymes.Length > 1) {
                    foreach (var enz in combinedData.AllEnzymes) {
                        var enzs = StringUtils.Concat(";", enz.Array);
                        var missedCleavages = ipep.GetMissedCleavages(enz);
                        if (missedCleavages >= 0) {
                            row["Missed cleavages (" + enzs + ")"] = missedCleavages;
                        }
                    }
                } else if (combinedData.AllEnzymes.Length > 0) {
                    row["Missed cleavages"] = ipep.GetMissedCleavages(combinedData.AllEnzymes[0]);
                }
                row["Modifications"] = msp.Counts.ToString();
                // Modified sequence uses the hit's true modifications, not the
                // modification-specific peptide's counts.
                row["Modified sequence"] = MsUtil.GetModifiedSequence(ipep.Sequence, msmsHit.TrueModifications);
                foreach (var mod in types) {
                    row[Tables.ModificationList[mod].Name] = msp.Counts.GetModificationCount(mod);
                }
                // Per internal modification, both columns get a sequence string built from this
                // hit for that modification.
                foreach(var mod in internalModInd) {
                    row[Tables.ModificationList[mod].Name + " Probabilities"] = 
                        TableUtilsP.GetProbabilitySequence(ipep.Sequence, msmsHit, mod);
                    row[Tables.ModificationList[mod].Name + " Score diffs"] =
                        TableUtilsP.GetScoreDiffSequence(ipep.Sequence, msmsHit, mod);
                }
                row["Proteins"] = StringUtils.Concat(";", PeptideTable.GetProteinIds(ipep, combinedData));
                if (hasGeneNames) {
                    // Names are joined by ';' and then passed through StringUtils.Replace with
                    // invalidR before storing.
                    row["Gene Names"] = StringUtils.Replace(StringUtils.Concat(";", PeptideTable.GetGeneNames(ipep, combinedData)), StringUtils.invalidR);
                }
                if (bProteinNames) {
                    row["Protein Names"] = StringUtils.Replace(StringUtils.Concat(";", PeptideTable.GetProteinNames(ipep, combinedData)), StringUtils.invalidR);
                }
                // When the monoisotopic m/z is zero the measured m/z of the hit is used in its
                // place for the recalibrated mass below.
                var mzr = msmsHit.MonoisotopicMz;
                if (mzr == 0) {
                    mzr = msmsHit.Mz;
                }
                var fm = groupParams.fixedModifications;
                // Theoretical neutral mass: monoisotopic sequence mass under the group's fixed
                // modifications plus the variable-modification delta of the modification-specific
                // peptide.
                var precMass = AminoAcids.CalcMonoisotopicMass(ipep.Sequence, fm) + msp.DeltaMass;
                // The first multiplet index picks the label state; a negative index means no label
                // mass is added. For a state mapping K to 8.0 and sequence "PEPKTIDEK", 16.0 is
                // added.
                var multiInd = msmsHit.MultipletIndexArray[0];
                if (multiInd >= 0) {
                    precMass += CalcLabelDiff(labelMasses[multiInd], ipep.Sequence);
                }
                var charge = evidence.Charge;
                row["Charge"] = charge;
                // MSMS peaks
                row["Fragmentation"] = msmsHit.GetFragmentationType().Name;
                row["Mass analyzer"] = msmsHit.GetMassAnalyzer().Name;
                // uIntMz is the theoretical m/z without label mass and uExtMz includes it; for a
                // mass of 1000.0 at charge 2, uExtMz is 500.0 plus one proton mass.
                var uIntMz = (AminoAcids.CalcMonoisotopicMass(ipep.Sequence, fm) + msp.DeltaMass) / charge +
                            Molecule.massProton;
                var uExtMz = precMass / charge + Molecule.massProton;
                row["m/z"] = NumUtils.RoundSignificantDigits(uExtMz, 8);
                row["Mass"] = NumUtils.RoundSignificantDigits(precMass, 8);
                // Both convert an m/z back to a neutral mass by subtracting a proton and
                // multiplying by the charge; uMz uses the measured m/z, uMzRec the monoisotopic
                // one or its fallback.
                var uMz = (msmsHit.Mz - Molecule.massProton) * charge;
                var uMzRec = (mzr - Molecule.massProton) * charge;
                // Relative error in ppm against the labeled theoretical mass; uMzRec 1000.002
                // against precMass 1000.0 gives 2 ppm.
                var uDiffRec = (uMzRec - precMass) / precMass * 1000000;
                var uDiffRecPpm = uDiffRec;
                row["Simple mass error [ppm]"] = NumUtils.RoundSignificantDigits(uDiffRecPpm, 8);
                // For multiplet evidence the errors compare the calibrated mass, turned into an
                // m/z, with the unlabeled theoretical m/z uIntMz, and the isotope index is derived
                // from the measured mass.
                if (evidence is MultipletEvidence) {
                    var me = evidence as MultipletEvidence;
                    var uCalMz = me.CalibratedMass;
                    var uCalMz2 = uCalMz / charge + Molecule.massProton;
                    row["Mass error [ppm]"] = NumUtils.RoundSignificantDigits((uCalMz2 - uIntMz) / uIntMz * 1000000, 5);
                    row["Mass error [Da]"] = NumUtils.RoundSignificantDigits(uCalMz2 - uIntMz, 5);
                    var isotopeIndex = msmsHit.MultipletIndexArray[0];
                    // Without a multiplet index no label mass difference is subtracted.
                    var massDiff = isotopeIndex < 0 ? 0 : me.MassDiffs[isotopeIndex];
                    // Rounding the leftover mass difference to the nearest integer gives the
                    // suggested isotope; a residual of 1.003 becomes 1. Only this branch sets
                    // "Isotope index".
                    var uSuggestIso = (int)Math.Round(uMz - evidence.CalibratedMass - massDiff);
                    row["Isotope index"] = uSuggestIso;
                } else if (evidence is IsotopeEvidence) {
                    // Isotope evidence supplies its own mass errors, rounded to 5 significant
                    // digits like the multiplet branch.
                    row["Mass error [ppm]"] = NumUtils.RoundSignificantDigits(evidence.GetMassErrorPpm(), 5);
                    row["Mass error [Da]"] = NumUtils.RoundSignificantDigits(evidence.GetMassErrorDa(), 5);
                } else {
                    // Any other evidence type gets NaN for both mass errors.
                    row["Mass error [ppm]"] = double.NaN;
                    row["Mass error [Da]"] = double.NaN;
                }
                row["Retention time"] = NumUtils.RoundSignificantDigits(msmsHit.RetentionTime, 5);
                row["Type"] = evidence.Type;
                row["PEP"] = NumUtils.RoundSignificantDigits(msmsHit.Pep, 5);
                // These go through DorleRaUtils.SetDouble with the same precision argument 5 used
                // for the rounded columns above.
                DorleRaUtils.SetDouble(row, "Score", msmsHit.Score, 5);
                DorleRaUtils.SetDouble(row, "Delta score", msmsHit.DeltaScore, 5);
                DorleRaUtils.SetDouble(row, "Score diff", msmsHit.ScoreDiff, 5);
                DorleRaUtils.SetDouble(row, "Localization prob", msmsHit.LocalizationProb, 5);
                DorleRaUtils.SetDouble(row, "Combinatorics", msmsHit.Combinatorics, 5);
                var stateStr = msmsHit.GetMultipletStateString();
                // A null state string, or a multiplicity of 1 or less, leaves the column unset;
                // the second check matches the condition under which CreateColumns adds it.
                if (stateStr != null && combinedData.MaxMultiplicity > 1) {
                    row["Labeling state"] = stateStr;
                }
                row["PIF"] = msmsHit.IntensityFractionWindow;
                row["Fraction of total spectrum"] = msmsHit.IntensityFractionTotal;
                row["Base peak fraction"] = msmsHit.BasePeakFraction;
                row["Precursor full scan number"] = msmsHit.PrecursorFullScanNumber;
                row["Precursor Intensity"] = msmsHit.PrecursorIntensity;
                row["Precursor apex fraction"] = msmsHit.PrecursorApexFraction;
                row["Precursor apex offset"] = msmsHit.PrecursorApexOffset;
                row["Precursor apex offset time"] = msmsHit.PrecursorApexOffsetTime;
                // Cells are only written when the diagnostic peak is present, so absence shows as
                // an empty cell rather than a marker.
                for (int i2 = 0; i2 < diagTypes.Length; i2++) {
                    var type = diagTypes[i2];
                    var mod = Tables.ModificationList[type].Name;
                    if (msmsHit.HasDiagnosticPeak(diagTypes[i2], diagAas[i2])) {
                        row["Diagnostic peak " + mod + " "
                            + diagAas[i2]] = "+";
                    }
                }
                row["Scan event number"] = msmsHit.ScanEventIndex;
                // "Number of matches" below is the count of these annotation strings.
                var annots = PeakAnnotation.ToStrings(msmsHit.Annotation);
                row["Matches"] = StringUtils.Concat(";", annots);
                // The clone keeps the rounding from changing the hit's own intensity array; each
                // value keeps one significant digit, so 12345.6 becomes 10000.
                var intensities = (double[])msmsHit.Intensities.Clone();
                for (int i2 = 0; i2 < intensities.Length; i2++) {
                    intensities[i2] = NumUtils.RoundSignificantDigits(intensities[i2], 1);
                }
                row["Intensities"] = StringUtils.Concat(";", intensities);
                row["Mass deviations [Da]"] = StringUtils.Concat(";", msmsHit.MassDiffs);
                // Per-peak ppm values, parallel to the Da deviations and the masses written next
                // to them.
                row["Mass deviations [ppm]"] = StringUtils.Concat(";", MakePpm(msmsHit.MassDiffs, msmsHit.Masses));
                row["Masses"] = StringUtils.Concat(";", msmsHit.Masses);
                row["Number of matches"] = annots.Length;
                row["Intensity coverage"] = msmsHit.IntensityCoverage;
                row["Peak coverage"] = msmsHit.PeakCoverage;
                // Maps the hit's neutral-loss code to text; see GetNeutralLossLevelString.
                row["Neutral loss level"] = GetNeutralLossLevelString(msmsHit.Nloss);
                row["ETD identification type"] = msmsHit.EtdType.ToString() ?? "";
                // Only reverse hits get "+", all others stay empty.
                if (ipep.Reverse) {
                    row["Reverse"] = "+";
                }
                // Summarizes all scores of all peptides.
                row["All scores"] = StringUtils.Concat(";", msmsHit.scoresArray);
                // Both arrays run parallel to msmsHit.Peptides and use only each candidate's
                // Peptide1.
                var modifiedSequences = new string[msmsHit.Peptides.Length];
                var sequences = new string[msmsHit.Peptides.Length];
                for (int i2 = 0; i2 < modifiedSequences.Length; i2++) {
                    var tempSeq = msmsHit.Peptides[i2].Peptide1.Sequence;
                    modifiedSequences[i2] = MsUtil.GetModifiedSequence(tempSeq,
                        msmsHit.Peptides[i2].Peptide1.Modifications.GetTrueModifications());
                    sequences[i2] = tempSeq;
                }
                row["All sequences"] = StringUtils.Concat(";", sequences);
                row["All modified sequences"] = StringUtils.Concat(";", modifiedSequences);
                // Reporter cells are filled last and only when reporter columns were created.
                FillReporters(msmsHit, mqpar, row);

                table.AddRow(row);
            }
        }

        /// <summary>
        /// Check if the group parameters define reporter columns. If so
        /// fill those columns using data from the msmsHit.
        /// </summary>
        /// <param name="group"></param>
        /// <param name="mqpar"></param>
        /// <param name="row"></param>
        static void FillReporters(MsmsHit group, DorleRaParams mqpar, DataRow2 row) {
            // Uses the same multiplicity check as AddReporterColumns, so cells are written only
            // when the columns exist; the parameter named group is the MS/MS hit itself.
            int mult = mqpar.GetGroupParams(null).ReporterMultiplicity;
            if (mult < 0) {
                return; // No reporter colums defined
            }
            FillReporterRatios(group, row);
        }

        /// <summary>
        /// If the msmsHit has reporter results, fill the reporter columns
        /// of the row using the reporter results.
        /// </summary>
        /// <param name="evidence"></param>
        /// <param name="row"></param>
        static void FillReporterRatios(
            MsmsHit evidence, DataRow2 row) {
            // A hit without reporter results leaves all reporter cells empty.
            var result = evidence.ReporterResult;
            if (result == null) {
                return;
            }
            // The loop runs over the corrected intensities; the uncorrected array must have at
            // least as many entries, while the mass deviation array may be null.
            double[] intensities = result.ReporterIntensities;
            double[] intensitiesNoCorrections = result.ReporterIntensitiesNoCorrection;
            double[] massDevs = result.ReporterMassDevs;
            // Write each item in the arrays to separate column.
            for (int i = 0; i < intensities.Length; i++) {
                DorleRaUtils.SetDouble(row,
                     "Reporter intensity corrected " + (i + 1),
                     intensities[i], 5);
                DorleRaUtils.SetDouble(row,
                     "Reporter intensity " + (i + 1),
                     intensitiesNoCorrections[i], 5);
                // Deviations are scaled by 1000 into mDa, so 0.0012 becomes 1.2; with no deviation
                // array the cell gets NaN.
                DorleRaUtils.SetDouble(row,
                     "Reporter mass deviation [mDa] " + (i + 1),
                     (massDevs != null ? massDevs[i] : double.NaN) * 1000, 5);
            }
        }

        /// <summary>
        /// Calculates the ppm errors of the peaks matching
        /// against the theoretical spectrum.
        /// </summary>
        /// <param name="massDiffs"></param>
        /// <param name="masses"></param>
        /// <returns></returns>
        static double[] MakePpm(IList<double> massDiffs, IList<double> masses) {
            // Per-peak ppm as deviation over mass times 10^6; 0.002 at mass 500 gives 4 ppm.
            // masses must have at least as many entries as massDiffs.
            double[] ppms = new double[massDiffs.Count];
            for (int i = 0; i < ppms.Length; i++) {
                ppms[i] = massDiffs[i] / masses[i] * 1000000;
            }
            return ppms;
        }

        /// <summary>
        /// Only codes 2 and 3 have names ("Once" and "Twice"); every other value, including 0 and
        /// 1, is reported as "None".
        /// </summary>
        static object GetNeutralLossLevelString(int nloss) {
            if (nloss == 2) {
                return "Once";
            } else if (nloss == 3) {
                return "Twice";
            } else {
                return "None";
            }
        }

        /// <summary>
        /// Sums label masses over a sequence: the '-' entry, if present, is added once, then each
        /// residue adds its entry per occurrence. With '-'→4.0 and K→8.0, "AKK" gives 4.0 + 8.0 +
        /// 8.0 = 20.0; residues without an entry add 0.
        /// </summary>
        public static double CalcLabelDiff(IDictionary<char, double> d, IEnumerable<char> sequence) {
            var res = 0.0;
            if (d.ContainsKey('-')) {
                res += d['-'];
            }
            foreach (var uAa in sequence) {
                if (d.ContainsKey(uAa)) {
                    res += d[uAa];
                }
            }
            return res;
        }

        /// <summary>
        /// One dictionary per label state, in the same order as lmods, so Fill can index it by the
        /// hit's multiplet index.
        /// </summary>
        static Dictionary<char, double>[] PrecalcLabelMasses(IList<string[]> lmods) {
            var diffs = new Dictionary<char, double>[lmods.Count];
            for (int i = 0; i < diffs.Length; i++) {
                diffs[i] = PrecalcLabelMasses(lmods[i]);
            }
            return diffs;
        }

        /// <summary>
        /// Each label string is parsed by Modification2 and every amino acid it names maps to that
        /// label's delta mass; Dictionary.Add throws if two labels in one state name the same amino
        /// acid.
        /// </summary>
        static Dictionary<char, double> PrecalcLabelMasses(IEnumerable<string> lmods) {
            var diff = new Dictionary<char, double>();
            foreach (var lab in lmods) {
                var mod = new Modification2(lab);
                for (int j = 0; j < mod.AaCount; j++) {
                    diff.Add(mod.GetAaAt(j), mod.DeltaMass);
                }
            }
            return diff;
        }
    }
}
