using System.Collections.Generic;
using System.IO;
using BaseLibS.Mol;
using BaseLibS.Util;

namespace DorleRaLib.Forms
{
    /// <summary>
    /// A known small molecule: its CAS number, name and elemental composition.
    /// </summary>
    public class ChemCompound
    {
        public readonly string cas;
        public readonly string name;
        public readonly string formula;

        public ChemCompound(string cas, string name, string formula)
        {
            this.cas = cas;
            this.name = name;
            this.formula = formula;
        }
    }

    /// <summary>
    /// The known small molecules by their empirical formula, read from conf/compounds.txt beside
    /// the program when it is there: one compound a line, CAS number, name and formula separated
    /// by tabs.
    /// </summary>
    public static class ChemCompounds
    {
        public static readonly Dictionary<string, List<ChemCompound>> compositionToCompounds = Read();

        private static Dictionary<string, List<ChemCompound>> Read()
        {
            var result = new Dictionary<string, List<ChemCompound>>();
            string file = Path.Combine(FileUtils.executablePath, "conf", "compounds.txt");
            if (!File.Exists(file))
                return result;
            foreach (string line in File.ReadAllLines(file))
            {
                string[] w = line.Split('\t');
                if (w.Length < 3 || string.IsNullOrWhiteSpace(w[2]))
                    continue;
                string formula = new Molecule(w[2]).GetEmpiricalFormula();
                if (!result.ContainsKey(formula))
                    result.Add(formula, new List<ChemCompound>());
                result[formula].Add(new ChemCompound(w[0], w[1], formula));
            }
            return result;
        }
    }
}
