/*
 * Describes one peptide list by the thirteen settings that define it and hands those settings to a
 * PeptideListController, either to build the list or to get its path. Equals compares all thirteen
 * settings. GetHashCode hashes the settings string built by PeptideUtil.GetPeptideString.
 * CreateFile also passes folders, a core count and run options, and none of these take part in
 * equality.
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
    public class WishListPeptide
    {
        /// <summary>
        /// The fields are readonly, but the arrays are kept by reference from the constructor, so
        /// changing their contents from outside also changes equality and the hash.
        /// </summary>
        private readonly FastaFileInfo[] fastaFiles;
        private readonly FastaFileInfo[] fastaFilesPg;
        private readonly DecoyStrategy decoyStrategy;
        private readonly bool includeContamiants;
        private readonly string[] enzymes;
        private readonly EnzymeMode enzymeMode;
        private readonly bool independentEnzymes;
        private readonly VariationMode variationMode;
        private readonly int maxMissedCleavages;
        private readonly string[] fixedModifications;
        private readonly int minPepLenNoEnzyme;
        private readonly int maxPepLenNoEnzyme;
        private readonly bool disableMd5;

        public WishListPeptide(FastaFileInfo[] fastaFiles, FastaFileInfo[] fastaFilesPg, DecoyStrategy decoyStrategy, bool includeContamiants, string[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, int maxMissedCleavages, string[] fixedModifications, int minPepLenNoEnzyme, int maxPepLenNoEnzyme, VariationMode variationMode, bool disableMd5)
        {
            this.fastaFiles = fastaFiles;
            this.fastaFilesPg = fastaFilesPg;
            this.decoyStrategy = decoyStrategy;
            this.includeContamiants = includeContamiants;
            this.enzymes = enzymes;
            this.enzymeMode = enzymeMode;
            this.independentEnzymes = independentEnzymes;
            this.maxMissedCleavages = maxMissedCleavages;
            this.fixedModifications = fixedModifications;
            this.minPepLenNoEnzyme = minPepLenNoEnzyme;
            this.maxPepLenNoEnzyme = maxPepLenNoEnzyme;
            this.variationMode = variationMode;
            this.disableMd5 = disableMd5;
        }

        /// <summary>
        /// Only an object of exactly this type can be equal: an instance of a subclass fails the
        /// GetType test.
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
            return obj.GetType() == typeof(WishListPeptide) && Equals((WishListPeptide)obj);
        }

        /// <summary>
        /// Here other == null is a reference test. Arrays are compared with ArrayUtils.EqualArrays,
        /// and decoyStrategy with the static object.Equals, which also counts two nulls as equal.
        /// </summary>
        public bool Equals(WishListPeptide other)
        {
            if (other == null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // variationMode is compared here as well, since GetPeptideString receives it.
            return ArrayUtils.EqualArrays(other.fastaFiles, fastaFiles) &&
                   ArrayUtils.EqualArrays(other.fastaFilesPg, fastaFilesPg) &&
                   Equals(other.decoyStrategy, decoyStrategy) &&
                   other.includeContamiants == includeContamiants &&
                   ArrayUtils.EqualArrays(other.enzymes, enzymes) &&
                   other.enzymeMode == enzymeMode &&
                   other.independentEnzymes == independentEnzymes &&
                   other.maxMissedCleavages == maxMissedCleavages &&
                   ArrayUtils.EqualArrays(other.fixedModifications, fixedModifications) &&
                   other.minPepLenNoEnzyme == minPepLenNoEnzyme &&
                   other.maxPepLenNoEnzyme == maxPepLenNoEnzyme &&
                   other.variationMode == variationMode &&
                   other.disableMd5 == disableMd5;
        }

        /// <summary>
        /// The hash depends only on the arguments given to PeptideUtil.GetPeptideString, and two
        /// instances that Equals accepts pass identical arguments, since all of them are compared
        /// fields.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.GetDeterministicHashCode(PeptideUtil.GetPeptideString(fastaFiles, fastaFilesPg, decoyStrategy, includeContamiants, enzymes, enzymeMode, independentEnzymes, maxMissedCleavages, fixedModifications, maxPepLenNoEnzyme, maxPepLenNoEnzyme, variationMode, disableMd5));
        }

        /// <summary>
        /// Asks plc to build the peptide set under searchFolder from these settings; nCores, the
        /// folders, calculationType, useDotNetCore and profile are passed through but are not part
        /// of equality.
        /// </summary>
        public void CreateFile(PeptideListController plc, int nCores, string searchFolder, string infoFolder, bool useDotNetCore, bool profile, CalculationType calculationType)
        {
            plc.GetPeptideSet(searchFolder, fastaFiles, fastaFilesPg, decoyStrategy, includeContamiants, enzymes, enzymeMode, independentEnzymes, maxMissedCleavages, fixedModifications, minPepLenNoEnzyme, maxPepLenNoEnzyme, nCores, infoFolder, calculationType, useDotNetCore, profile, variationMode, disableMd5);
        }

        /// <summary>
        /// Asks plc for the path of the list these settings describe; it receives exactly the
        /// thirteen fields Equals compares, so equal instances pass identical arguments.
        /// </summary>
        public string GetPath(PeptideListController plc)
        {
            return plc.GetPeptidePath(fastaFiles, fastaFilesPg, decoyStrategy, includeContamiants, enzymes, enzymeMode, independentEnzymes, maxMissedCleavages, fixedModifications, minPepLenNoEnzyme, maxPepLenNoEnzyme, variationMode, disableMd5);
        }
    }
}
