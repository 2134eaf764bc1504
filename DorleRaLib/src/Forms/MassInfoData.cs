using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Parse;
using BaseLibS.Util;
using DorleRaLibS.Masses;

namespace DorleRaLib.Forms
{
    /// <summary>
    /// The mass lists that the viewer marks along the m/z axis: the known small molecules of
    /// ChemCompounds as singly charged ions of the current polarity, or custom lists read from
    /// tab-separated files. mode says which one is shown.
    /// </summary>
    public class MassInfoData
    {
        public MassListMode mode = MassListMode.None;
        public readonly List<CustomMassList> customData = new List<CustomMassList>();

        /// <summary>
        /// True when the chosen mode has masses to show.
        /// </summary>
        public bool ShowAnything =>
            mode == MassListMode.SmallMolecules ? ChemCompounds.compositionToCompounds.Count > 0 :
            mode == MassListMode.CustomLists && customData.Count > 0 && customData[0].Mz.Length > 0;

        /// <summary>
        /// The masses of the first custom list in [mz1, mz2), ascending, with the list's other
        /// columns for each: otherCols[k][i] belongs to mass i and column remainingColNames[k].
        /// Without a list there are none.
        /// </summary>
        public double[] GetCustomMzValuesBetween(double mz1, double mz2, out List<string>[] otherCols)
        {
            if (customData.Count == 0)
            {
                otherCols = new List<string>[0];
                return new double[0];
            }
            CustomMassList data = customData[0];
            int[] rows = Enumerable.Range(0, data.Mz.Length).Where(i => data.Mz[i] >= mz1 && data.Mz[i] < mz2)
                .OrderBy(i => data.Mz[i]).ToArray();
            otherCols = data.OtherColumns.Select(col => rows.Select(i => col[i]).ToList()).ToArray();
            return rows.Select(i => data.Mz[i]).ToArray();
        }

        /// <summary>
        /// The small molecules' ions in [mz1, mz2), ascending: [M+H]+ when positive, [M-H]- else.
        /// compositions are the ions' formulas and charges their charges.
        /// </summary>
        public double[] GetSmallMoleculeMzvaluesBetween(double mz1, double mz2, bool positive, out string[] compositions,
            out int[] charges)
        {
            int charge = positive ? 1 : -1;
            var ions = new List<Tuple<double, string>>();
            foreach (string formula in ChemCompounds.compositionToCompounds.Keys)
            {
                Molecule neutral = new Molecule(formula);
                Molecule ion = positive ? Molecule.Sum(neutral, new Molecule("H")) : Molecule.Subtract(neutral, new Molecule("H"));
                double mz = neutral.MonoIsotopicMass + charge * Molecule.massProton;
                if (mz >= mz1 && mz < mz2) ions.Add(Tuple.Create(mz, ion.GetEmpiricalFormula()));
            }
            ions.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            compositions = ions.Select(t => t.Item2).ToArray();
            charges = ions.Select(t => charge).ToArray();
            return ions.Select(t => t.Item1).ToArray();
        }
    }

    /// <summary>
    /// A custom mass list: a tab-separated file with a header whose "m/z" column (else its first
    /// column) holds the masses; the other columns are kept as text to show beside them.
    /// </summary>
    public class CustomMassList
    {
        public double[] Mz { get; }
        public string[] remainingColNames { get; }
        public string[][] OtherColumns { get; }
        public int ColumnCount => remainingColNames.Length;

        public CustomMassList(string filename)
        {
            string[] names = TabSep.GetColumnNames(filename);
            string mzName = names.FirstOrDefault(n => n.Trim().Equals("m/z", StringComparison.OrdinalIgnoreCase)) ?? names[0];
            remainingColNames = names.Where(n => n != mzName).ToArray();
            Mz = TabSep.GetColumn(mzName, filename).Select(s => Parser.TryDouble(s, out double v) ? v : double.NaN).ToArray();
            OtherColumns = TabSep.GetColumns(remainingColNames, filename);
        }
    }
}
