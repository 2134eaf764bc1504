/*
 * Stores optional lower and upper bounds on the sulfur, oxygen and hydrogen counts of a molecule
 * for each position of an indexed list, and tests molecules against them. An instance is either
 * built unconstrained for a given length or read from a binary stream. Write emits the same nine
 * arrays in the same order the reader constructor consumes them, so the two must stay in step.
 */
using BaseLibS.Mol;
using BaseLibS.Util;
using System.IO;

namespace DorleRaLibS.Domains.Peptides.Features
{
    public class CompositionInfo
    {
        // Element composition range constraints. Negative values mean
        // that the element is not constrained.
        // S
        public int[] countS;
        public int[] minS;
        public int[] maxS;

        // O
        public int[] countO;
        public int[] minO;
        public int[] maxO;

        // H
        public int[] countH;
        public int[] minH;
        public int[] maxH;

        public CompositionInfo(BinaryReader reader)
        {
            countS = FileUtils.ReadInt32Array(reader);
            minS = FileUtils.ReadInt32Array(reader);
            maxS = FileUtils.ReadInt32Array(reader);
            countO = FileUtils.ReadInt32Array(reader);
            minO = FileUtils.ReadInt32Array(reader);
            maxO = FileUtils.ReadInt32Array(reader);
            countH = FileUtils.ReadInt32Array(reader);
            minH = FileUtils.ReadInt32Array(reader);
            maxH = FileUtils.ReadInt32Array(reader);
        }

        /// <summary>
        /// Every entry starts at -1, so FitsAt accepts any molecule at any index until bounds are
        /// set.
        /// </summary>
        public CompositionInfo(int len)
        {
            countS = new int[len];
            minS = new int[len];
            maxS = new int[len];
            countO = new int[len];
            minO = new int[len];
            maxO = new int[len];
            countH = new int[len];
            minH = new int[len];
            maxH = new int[len];
            for (int i = 0; i < len; i++)
            {
                countS[i] = -1;
                minS[i] = -1;
                maxS[i] = -1;
                countO[i] = -1;
                minO[i] = -1;
                maxO[i] = -1;
                countH[i] = -1;
                minH[i] = -1;
                maxH[i] = -1;
            }
        }

        public void Write(BinaryWriter writer)
        {
            FileUtils.Write(countS, writer);
            FileUtils.Write(minS, writer);
            FileUtils.Write(maxS, writer);
            FileUtils.Write(countO, writer);
            FileUtils.Write(minO, writer);
            FileUtils.Write(maxO, writer);
            FileUtils.Write(countH, writer);
            FileUtils.Write(minH, writer);
            FileUtils.Write(maxH, writer);
        }

        /// <summary>
        /// After this every array is null, and FitsAt throws on any later call.
        /// </summary>
        public void Dispose()
        {
            countS = null;
            maxS = null;
            minS = null;
            countO = null;
            maxO = null;
            minO = null;
            countH = null;
            minH = null;
            maxH = null;
        }

        /// <summary>
        /// Only the min arrays decide whether an element is checked, and the count arrays are never
        /// read here. Bounds are inclusive, so minO 2 with maxO 4 rejects a molecule with 5 O. A
        /// non-negative min with its max still at -1 rejects every molecule.
        /// </summary>
        public bool FitsAt(Molecule comp, int ind)
        {
            if (minO[ind] >= 0)
            {
                int count = comp.GetOCount();
                if (count < minO[ind] || count > maxO[ind]) return false;
            }
            if (minH[ind] >= 0)
            {
                int count = comp.GetHCount();
                if (count < minH[ind] || count > maxH[ind]) return false;
            }
            if (minS[ind] >= 0)
            {
                int count = comp.GetSCount();
                if (count < minS[ind] || count > maxS[ind]) return false;
            }

            return true;
        }
    }
}
