/*
 * Writes a flat table of DIA spectral library entries, one row per cluster of each library
 * sequence. CreateColumns declares the columns, and their names are the keys FillLibrary writes
 * to, so it has to run before Fill. Fill walks the parameter groups, parses each group's libraries
 * from its peptide, evidence and msms paths, and passes each library to FillLibrary, which emits
 * the rows.
 */
using System;

using BaseLibS.Mol;
using BaseLibS.Param;

using MsLib;
using MsLib.Util;
using BaseLibS.Table;

using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Table.Param;
using DorleRaLibS.Domains.Peptides.Dia.Library;

namespace DorleRaLibS.Domains.Peptides.Table
{
    public class DiaLibraryTable
    {
        public static void CreateColumns(DataTableWriterSerializer table, CombinedData combinedData, DorleRaParams mqpar)
        {
            // A column renamed here must be renamed in FillLibrary too, since rows are filled by
            // these exact names.
            table.AddColumn("Parameter group", 45, ColumnType.int32, "Index of the parameter group.");
            table.AddColumn("Library index", 45, ColumnType.int32, "Index of the library.");
            table.AddColumn("Library entry index", 45, ColumnType.int32, "Index of the library entry.");
            table.AddColumn("Cluster index", 45, ColumnType.int32, "Index of the cluster.");
            table.AddColumn("Sequence", 80, ColumnType.StringType, "");
            table.AddColumn("Modified sequence", 80, ColumnType.StringType, "");
            table.AddColumn("Precursor charge", 45, ColumnType.int32, "");
            table.AddColumn("Precursor m/z", 45, ColumnType.double64, "");
            table.AddColumn("Precursor mass", 45, ColumnType.double64, "");
            table.AddColumn("Retention time", 45, ColumnType.double64, "");
            table.AddColumn("1/K0", 45, ColumnType.double64, "");
        }

        public static void Fill(DataTableWriterSerializer table, CombinedData combinedData, DorleRaParams mqpar)
        {
            // gInd is the group's position in mqpar.groups, so "Parameter group" refers to that
            // array order even though skipped groups add no rows.
            for (int gInd = 0; gInd < mqpar.groups.Length; gInd++)
            {
                var gpar = mqpar.groups[gInd];
                // Only groups whose library type is dorleRa are written; other groups produce no
                // rows.
                if (gpar.diaLibraryType != ExtractionLibraryType.dorleRa)
                {
                    continue;
                }

                // Fixed modifications are parsed once per group and applied to every sequence's
                // mass in that group's libraries.
                var fixedMods = BaseLibS.Mol.Modification.FromStrings(gpar.fixedModifications);

                string readFromCacheFileFailure;
                var libs = DiaLibrary.ParseLibraries(gpar.diaPeptidePaths, gpar.diaEvidencePaths, gpar.diaMsmsPaths,
                    out readFromCacheFileFailure, false, false, gpar.lcmsRunType.IsTims);

                // libInd is the library's position in the array ParseLibraries returns.
                for (int libInd = 0; libInd < libs.Length; libInd++)
                {
                    var lib = libs[libInd];
                    FillLibrary(table, lib, gInd, libInd, fixedMods);
                }
            }
        }

        private static void FillLibrary(DataTableWriterSerializer table, DiaLibrary lib, int groupInd, int libraryInd, BaseLibS.Mol.Modification[] fixedMods)
        {
            // seqInd counts sequences in the enumeration order of lib.map.Values. It advances once
            // per sequence, after the cluster loop, so all clusters of one sequence share it. A
            // sequence with no clusters still uses up an index but writes no rows.
            int seqInd = 0;
            foreach (var seq in lib.map.Values)
            {
                // Computed once per sequence and shared by all its clusters.
                var mass = seq.GetMass(fixedMods);
                for (int clusterInd = 0; clusterInd < seq.clusters.Count; ++clusterInd)
                {
                    var cluster = seq.clusters[clusterInd];
                    var msms = cluster.GetHighestScoringMsmsEntry();
                    var rt = cluster.GetCalibratedRetentionTime();
                    var k0inv = cluster.GetCalibratedK0Inv();
                    var values = table.NewRow();
                    values["Parameter group"] = groupInd;
                    values["Library index"] = libraryInd;
                    values["Library entry index"] = seqInd;
                    values["Cluster index"] = clusterInd;
                    values["Sequence"] = seq.Sequence;
                    values["Modified sequence"] = seq.ModSequence;
                    values["Precursor charge"] = seq.Charge;
                    // Neutral mass divided by charge plus one proton mass; for example, mass 1000
                    // at charge 2 gives 500 + massProton.
                    values["Precursor m/z"] = mass / seq.Charge + Molecule.massProton;
                    values["Precursor mass"] = mass;
                    values["Retention time"] = rt;
                    values["1/K0"] = k0inv;
                    table.AddRow(values);

                }
                ++seqInd;
            }
        }
    }
}
