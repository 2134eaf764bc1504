using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DorleRaLibS.Domains.Metabolites.Data
{
    /// <summary>
    /// Reads a molecule library: a header line, then one entry per line with its nominal mass,
    /// its compositions joined by ',' (the base molecule first, then its isotope-labelled forms)
    /// and its signed charges joined by ','; the columns are tab-separated. This is the layout that
    /// FeatureDetectionMUtil writes.
    /// </summary>
    public static class MoleculeListParser
    {
        /// <summary>
        /// The library that ships with the program (compositions.txt, built into this assembly).
        /// </summary>
        public static Dictionary<int, List<SmallMoleculeCluster>> Parse(bool fromChebi, bool isCompleted)
        {
            using (StreamReader reader = new StreamReader(typeof(MoleculeListParser).Assembly.GetManifestResourceStream("compositions.txt")))
            {
                return Parse(fromChebi, isCompleted, reader);
            }
        }

        public static Dictionary<int, List<SmallMoleculeCluster>> Parse(bool fromChebi, bool isCompleted, string file)
        {
            using (StreamReader reader = new StreamReader(file))
            {
                return Parse(fromChebi, isCompleted, reader);
            }
        }

        /// <summary>
        /// Entries keyed by nominal mass; every molecule is marked with fromChebi and isCompleted.
        /// </summary>
        private static Dictionary<int, List<SmallMoleculeCluster>> Parse(bool fromChebi, bool isCompleted, TextReader reader)
        {
            Dictionary<int, List<SmallMoleculeCluster>> result = new Dictionary<int, List<SmallMoleculeCluster>>();
            reader.ReadLine();
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }
                string[] w = line.Split('\t');
                int nominalMass = int.Parse(w[0]);
                string[] compositions = w[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                int[] charges = w.Length > 2 ? w[2].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray() : new int[0];
                if (!result.ContainsKey(nominalMass))
                {
                    result.Add(nominalMass, new List<SmallMoleculeCluster>());
                }
                result[nominalMass].Add(new SmallMoleculeCluster(compositions, charges, fromChebi, isCompleted));
            }
            return result;
        }
    }
}
