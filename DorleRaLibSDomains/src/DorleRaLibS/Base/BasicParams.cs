/*
 * Declares the session-wide settings every analysis kind must supply as abstract properties. It
 * adds virtual helpers that read only FilePaths and Experiments: a file's bare name, its index
 * file path, a file's index by bare name, and the files of one experiment. These helpers work for
 * any subclass once those arrays are filled.
 */
using BaseLibS.Util;
using MsLib.Util;
using System;
using System.Collections.Generic;
using System.IO;

namespace DorleRaLibS.Base
{
    /// <summary>
    /// What every kind of session parameters (peptides, metabolites, top-down) tells about its raw
    /// files, folders and run settings. The per-file arrays are parallel, one entry per file.
    /// </summary>
    [Serializable]
    public abstract class BasicParams
    {
        public abstract string[] FilePaths { get; set; }
        public abstract string[] Experiments { get; set; }
        public abstract short[] Fractions { get; set; }
        public abstract bool[] Ptms { get; set; }
        public abstract int[] ParamGroupIndices { get; set; }
        public abstract string[] ReferenceChannel { get; set; }
        public abstract string GlobalBaseFolder { get; set; }
        public abstract string CombinedFolder { get; }
        public abstract string ProcessFolder { get; }
        public abstract string TxtFolder { get; }
        public abstract string ParameterFilename { get; }
        public abstract CalculationType CalculationType { get; }
        public abstract bool CalcPeakProperties { get; }
        public abstract bool HasFractions { get; }
        public abstract bool HasExperiments { get; }
        public abstract string[] AllExperimentValues { get; }
        public abstract int FileCount { get; }
        public abstract bool UseDotNetCore { get; }
        public abstract string SmtpHost { get; set; }
        public abstract string EmailFromAddress { get; set; }
        public abstract string EmailAddress { get; set; }
        public abstract bool SendEmail { get; set; }
        public abstract string Name { get; set; }
        public abstract int NumThreads { get; set; }
        public abstract string DorleRaVersion { get; set; }

        public virtual string GetFileNameWithoutExtension(int index)
        {
            // For "data/run1.raw" this gives "run1"; an index outside FilePaths throws.
            return Path.GetFileNameWithoutExtension(FilePaths[index]);
        }

        public virtual string IndexFilePath(int fileIndex)
        {
            // The index file sits beside the raw file, at the same path with the extension swapped
            // for Suffix.index.
            return Path.ChangeExtension(FilePaths[fileIndex], Suffix.index);
        }

        /// <summary>
        /// Matches the file name without extension; -1 when no file has it.
        /// </summary>
        public virtual int GetRawFileIndex(string rawFileName)
        {
            // Names are compared with string.Equals, which is ordinal and case-sensitive. When two
            // files share a name the lowest index wins, and a null name matches none.
            for (int i = 0; i < FilePaths.Length; i++)
            {
                if (GetFileNameWithoutExtension(i).Equals(rawFileName))
                {
                    return i;
                }
            }
            return -1;
        }

        public virtual HashSet<int> GetFileIndices(string exp)
        {
            var result = new HashSet<int>();
            // Loops over Experiments, so a file with no entry there is never included. The static
            // Equals lets a null exp match null entries, and no match gives an empty set.
            for (int i = 0; i < Experiments.Length; i++)
            {
                if (Equals(Experiments[i], exp))
                {
                    result.Add(i);
                }
            }
            return result;
        }
    }
}
