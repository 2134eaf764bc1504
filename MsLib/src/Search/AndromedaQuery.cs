/*
 * Base for query types that gather AndromedaPeptide hits parsed from text lines, keep those long
 * enough, pick the top score and dispose them together.
 */
using BaseLibS.Ms.Data.Protein;
using System;
using BaseLibS.Mol;
using MsLib.Util;

namespace MsLib.Search
{
    public abstract class AndromedaQuery : IDisposable
    {
        public string RawFile { get; set; }

        /// <summary>
        /// Returns a ushort array of Tables.Modifications indices only if every name is found. At
        /// the first unknown name it returns the input string array itself, so the result is either
        /// type.
        /// </summary>
        public static object TransformFixedMods(string[] fixedMods)
        {
            ushort[] mods = new ushort[fixedMods.Length];
            for (int i = 0; i < mods.Length; i++)
            {
                if (!Tables.Modifications.ContainsKey(fixedMods[i]))
                {
                    return fixedMods;
                }
                Modification mod = Tables.Modifications[fixedMods[i]];
                mods[i] = mod.Index;
            }
            return mods;
        }

        protected AndromedaQuery(string rawFile)
        {
            RawFile = rawFile;
        }

        public abstract AndromedaPeptide GetBestPeptide();

        public abstract AndromedaPeptide[] GetPeptides();

        public abstract void Dispose();

        public abstract void Add(int count, string line, ProteinSet proteinSet, int minLength);

        public abstract int Count { get; }
    }
}
