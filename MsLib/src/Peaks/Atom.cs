/*
 * Turns a peptide sequence into an element composition string of symbol-count pairs, such as
 * "C5H9N1O2", by mapping the molecule's atom type indices through the element table. It then reads
 * per-element counts back out of that string with a regular expression.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BaseLibS.Mol;

namespace MsLib.Peaks
{
    public static class Atom
    {
        public static string GetAtomicComposition(string aminoAcidSeq, ChemElement[] elementsArray)
        {
            string ac = "";
            Molecule mol = AminoAcids.GetPeptideMolecule(aminoAcidSeq);
            int[] consElements = mol.AtomType;
            int[] consElementsCount = mol.AtomCount;

            for (int i = 0; i < consElements.Length; i++)
            {
                ac = ac + elementsArray[consElements[i]].Symbol + consElementsCount[i];
            }
            return ac;
        }

        public static Dictionary<string, int> CountAtomTypes(string aminoAcidSeq, List<string> atomTypes, ChemElement[] elementsArray)
        {
            Dictionary<string, int> atomTypeOccurance = new Dictionary<string, int>();
            string ac = GetAtomicComposition(aminoAcidSeq, elementsArray);

            foreach (string atomType in atomTypes)
            {
                // The greedy leading .* makes the last symbol followed by digits win. A type
                // absent from the string yields 0, and counts beyond the Int16 range make ToInt16
                // throw.
                Regex re = new Regex(".*" + atomType + @"(\d+).*");
                Match m = re.Match(ac);

                int n = m.Success ? System.Convert.ToInt16(m.Groups[1].ToString()) : 0;

                atomTypeOccurance.Add(atomType, n);
            }

            return atomTypeOccurance;
        }
    }
}
