/*
 * Describes one protein list by its FastaFileInfo arrays, its decoy strategy and its contaminant
 * and MD5 flags, and passes these to a PeptideListController to build the list or get its path.
 * Equals, GetHashCode, CreateFile and GetPath all use the same five fields, so equal instances
 * give identical input to the hash and to both controller calls.
 */
using System;
using BaseLibS.Mol;
using BaseLibS.Ms.Decoy;
using BaseLibS.Ms.Search;
using BaseLibS.Num;
using BaseLibS.Util;
using MsLib.Data.Peptide;

namespace MsLib.Search
{
    public class WishListProtein
    {
        private readonly FastaFileInfo[] fastaFiles;
        private readonly FastaFileInfo[] fastaFilesPg;
        private readonly DecoyStrategy decoyStrategy;
        private readonly bool includeContamiants;
        private readonly bool disableMd5;

        public WishListProtein(FastaFileInfo[] fastaFiles, FastaFileInfo[] fastaFilesPg, DecoyStrategy decoyStrategy, bool includeContamiants, bool disableMd5)
        {
            this.fastaFiles = fastaFiles;
            this.fastaFilesPg = fastaFilesPg;
            this.decoyStrategy = decoyStrategy;
            this.includeContamiants = includeContamiants;
            this.disableMd5 = disableMd5;
        }

        /// <summary>
        /// Only an object of exactly this type can be equal; a subclass instance fails the GetType
        /// test.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            return obj.GetType() == typeof(WishListProtein) && Equals((WishListProtein)obj);
        }

        /// <summary>
        /// other == null is a reference test; decoyStrategy goes through the static object.Equals,
        /// so two nulls count as equal.
        /// </summary>
        public bool Equals(WishListProtein other)
        {
            if (other == null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            return ArrayUtils.EqualArrays(other.fastaFiles, fastaFiles) &&
                   ArrayUtils.EqualArrays(other.fastaFilesPg, fastaFilesPg) &&
                   Equals(other.decoyStrategy, decoyStrategy) &&
                   other.includeContamiants == includeContamiants &&
                   other.disableMd5 == disableMd5;
        }

        /// <summary>
        /// The hash input is the string PeptideUtil.GetProteinString builds from the five compared
        /// fields.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.GetDeterministicHashCode(PeptideUtil.GetProteinString(fastaFiles, fastaFilesPg, decoyStrategy, includeContamiants, disableMd5));
        }

        /// <summary>
        /// Takes no folder or run options, unlike the peptide version; only the five identity
        /// fields reach GetProteinSet.
        /// </summary>
        public void CreateFile(PeptideListController plc)
        {
            plc.GetProteinSet(fastaFiles, fastaFilesPg, decoyStrategy, includeContamiants, disableMd5);
        }

        public string GetPath(PeptideListController plc)
        {
            return plc.GetProteinPath(fastaFiles, fastaFilesPg, decoyStrategy, includeContamiants, disableMd5);
        }
    }
}
