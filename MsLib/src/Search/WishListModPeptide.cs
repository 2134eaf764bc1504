/*
 * Holds one fixed set of peptide-database settings and uses them for three things: equality with
 * another set, a hash, and the path or file that a PeptideListController gives for them. All
 * fields are set once in the constructor and never changed here. Equals compares every field.
 * GetHashCode, GetPath and CreateFile pass the settings on to PeptideUtil or the controller, with
 * the same arguments in the same order. Because of that shared list, objects that are equal give
 * the same hash and ask for the same path.
 */
using BaseLibS.Mol;
using BaseLibS.Ms;
using BaseLibS.Ms.Decoy;
using BaseLibS.Ms.Search;
using MsLib.Data.Peptide;
using System;
using BaseLibS.Num;
using BaseLibS.Util;

namespace MsLib.Search
{
    /// <summary>
    /// Settings that identify one modified-peptide database, used to compare, hash and locate it
    /// through a PeptideListController.
    /// </summary>
    public class WishListModPeptide
    {
        /// <summary>
        /// Both FASTA arrays, like the other one-level arrays, are compared with
        /// ArrayUtils.EqualArrays. Whether the elements match therefore depends on that helper and
        /// on how FastaFileInfo defines equality.
        /// </summary>
        private readonly FastaFileInfo[] fastaFiles;
        private readonly FastaFileInfo[] fastaFilesPg;
        private readonly DecoyStrategy decoyStrategy;
        private readonly bool includeContaminants;
        private readonly string[] enzymes;
        private readonly EnzymeMode enzymeMode;
        private readonly bool independentEnzymes;
        private readonly VariationMode variationMode;
        private readonly int maxMissedCleavages;
        private readonly string[] fixedModifications;
        private readonly string[] variableModifications;
        private readonly string[] multiModifications;

        /// <summary>
        /// The three jagged arrays are compared with EqualArraysOfArrays, not EqualArrays. Each
        /// inner array counts toward equality.
        /// </summary>
        private readonly string[][] labelModifications;
        /// <summary>
        /// This flag is compared and hashed on its own, apart from the two arrays after it. Two
        /// objects with the same arrays but different flags are not equal.
        /// </summary>
        private readonly bool hasAdditionalVariableModifications;
        private readonly string[][] additionalVariableModifications;
        private readonly string[][] additionalVariableModificationProteins;
        private readonly double maxPeptideMass;
        /// <summary>
        /// maxNmods is compared in Equals and passed to CreateFile, but it is left out of the
        /// hashed string and GetPath. Settings that differ only in maxNmods are unequal, yet they
        /// share a hash and a path.
        /// </summary>
        private readonly int maxNmods;
        private readonly int minPepLenNoEnzyme;
        private readonly int maxPepLenNoEnzyme;
        /// <summary>
        /// disableMd5 is passed through to the hash string, the path and the set-creation call. Its
        /// effect is decided there.
        /// </summary>
        private readonly bool disableMd5;

        /// <summary>
        /// Arrays are stored as given, not copied; changing them afterwards changes this object's
        /// equality, hash and path.
        /// </summary>
        public WishListModPeptide(FastaFileInfo[] fastaFiles, FastaFileInfo[] fastaFilesPg,
            DecoyStrategy decoyStrategy, bool includeContaminants, string[] enzymes, EnzymeMode enzymeMode,
            bool independentEnzymes, int maxMissedCleavages, string[] fixedModifications,
            string[] variableModifications, string[] multiModifications, string[][] labelModifications,
            bool hasAdditionalVariableModifications, string[][] additionalVariableModifications,
            string[][] additionalVariableModificationProteins, double maxPeptideMass, int maxNmods,
            int minPepLenNoEnzyme, int maxPepLenNoEnzyme, VariationMode variationMode, bool disableMd5)
        {
            this.fastaFiles = fastaFiles;
            this.fastaFilesPg = fastaFilesPg;
            this.decoyStrategy = decoyStrategy;
            this.includeContaminants = includeContaminants;
            this.enzymes = enzymes;
            this.enzymeMode = enzymeMode;
            this.independentEnzymes = independentEnzymes;
            this.maxMissedCleavages = maxMissedCleavages;
            this.fixedModifications = fixedModifications;
            this.variableModifications = variableModifications;
            this.multiModifications = multiModifications;
            this.labelModifications = labelModifications;
            this.hasAdditionalVariableModifications = hasAdditionalVariableModifications;
            this.additionalVariableModifications = additionalVariableModifications;
            this.additionalVariableModificationProteins = additionalVariableModificationProteins;
            this.maxPeptideMass = maxPeptideMass;
            this.maxNmods = maxNmods;
            this.minPepLenNoEnzyme = minPepLenNoEnzyme;
            this.maxPepLenNoEnzyme = maxPepLenNoEnzyme;
            this.variationMode = variationMode;
            this.disableMd5 = disableMd5;
        }


        /// <summary>
        /// Any setting added to the hashed string must also be compared in the typed overload
        /// below. Otherwise two equal objects could get different hashes.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact type, so an instance of a derived type never equals this one.
            return obj.GetType() == typeof(WishListModPeptide) && Equals((WishListModPeptide)obj);
        }

        /// <summary>
        /// Does the field-by-field comparison that the object overload hands off to. It can also be
        /// called directly with a typed argument.
        /// </summary>
        public bool Equals(WishListModPeptide other)
        {
            // A null argument gives false and is never dereferenced.
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // Arrays go through ArrayUtils.EqualArrays and EqualArraysOfArrays rather than
            // reference comparison. maxPeptideMass must match exactly: 4600 and 4600.0000001 are
            // not equal.
            return ArrayUtils.EqualArrays(other.fastaFiles, fastaFiles) &&
                   ArrayUtils.EqualArrays(other.fastaFilesPg, fastaFilesPg) &&
                   Equals(other.decoyStrategy, decoyStrategy) &&
                   other.includeContaminants.Equals(includeContaminants) &&
                   ArrayUtils.EqualArrays(other.enzymes, enzymes) &&
                   other.enzymeMode == enzymeMode &&
                   other.independentEnzymes == independentEnzymes &&
                   other.variationMode == variationMode &&
                   other.maxMissedCleavages == maxMissedCleavages &&
                   ArrayUtils.EqualArrays(other.fixedModifications, fixedModifications) &&
                   ArrayUtils.EqualArrays(other.variableModifications, variableModifications) &&
                   ArrayUtils.EqualArrays(other.multiModifications, multiModifications) &&
                   ArrayUtils.EqualArraysOfArrays(other.labelModifications, labelModifications) &&
                   other.hasAdditionalVariableModifications == hasAdditionalVariableModifications &&
                   ArrayUtils.EqualArraysOfArrays(other.additionalVariableModifications, additionalVariableModifications) &&
                   ArrayUtils.EqualArraysOfArrays(other.additionalVariableModificationProteins, additionalVariableModificationProteins) &&
                   other.maxPeptideMass == maxPeptideMass &&
                   other.maxNmods == maxNmods &&
                   other.minPepLenNoEnzyme == minPepLenNoEnzyme &&
                   other.maxPepLenNoEnzyme == maxPepLenNoEnzyme &&
                   other.disableMd5 == disableMd5;
        }

        /// <summary>
        /// The settings string is rebuilt and hashed on every call, with no caching. Repeated
        /// dictionary lookups pay that cost each time. A deterministic hash keeps the value the
        /// same from one process to another, unlike string.GetHashCode.
        /// </summary>
        public override int GetHashCode()
        {
            // The hash comes from the settings string built by PeptideUtil.GetModPeptideString,
            // passed through GetDeterministicHashCode.
            return HashCode.GetDeterministicHashCode(PeptideUtil.GetModPeptideString(fastaFiles, fastaFilesPg, decoyStrategy,
                includeContaminants, enzymes, enzymeMode,
                independentEnzymes, maxMissedCleavages,
                fixedModifications, variableModifications, multiModifications, labelModifications,
                hasAdditionalVariableModifications, additionalVariableModifications, additionalVariableModificationProteins,
                maxPeptideMass, minPepLenNoEnzyme, maxPepLenNoEnzyme, variationMode, disableMd5));
        }

        /// <summary>
        /// Only the controller decides the actual location. Equal objects pass identical arguments
        /// here, so they get the same path from the same controller.
        /// </summary>
        public string GetPath(PeptideListController plc)
        {
            // Takes the same settings, in the same order, as the string hashed in GetHashCode.
            return plc.GetModPeptidePath(fastaFiles, fastaFilesPg, decoyStrategy,
                includeContaminants, enzymes, enzymeMode,
                independentEnzymes, maxMissedCleavages,
                fixedModifications, variableModifications, multiModifications,
                labelModifications, hasAdditionalVariableModifications, additionalVariableModifications, additionalVariableModificationProteins,
                maxPeptideMass, minPepLenNoEnzyme, maxPepLenNoEnzyme, variationMode, disableMd5);
        }

        /// <summary>
        /// The argument order differs from the constructor's. searchFolder comes first, maxNmods
        /// follows maxPeptideMass, and variationMode and disableMd5 come last after the run
        /// settings. Several neighbouring parameters are bools, so swapping two of them would still
        /// compile without error.
        /// </summary>
        public void CreateFile(PeptideListController plc, int nCores, string searchFolder, string infoFolder, bool useDotNetCore, bool profile, CalculationType calculationType)
        {
            // Besides the settings GetPath takes, this also passes maxNmods and the run settings:
            // cores, folders, calculation type and runtime flags.
            plc.GetModPeptideSet(searchFolder, fastaFiles, fastaFilesPg, decoyStrategy, includeContaminants,
                enzymes, enzymeMode, independentEnzymes,
                maxMissedCleavages, fixedModifications, variableModifications, multiModifications, labelModifications,
                hasAdditionalVariableModifications, additionalVariableModifications, additionalVariableModificationProteins,
                maxPeptideMass, maxNmods, minPepLenNoEnzyme, maxPepLenNoEnzyme, nCores, infoFolder, calculationType, useDotNetCore, profile, variationMode, disableMd5);
        }
    }
}
