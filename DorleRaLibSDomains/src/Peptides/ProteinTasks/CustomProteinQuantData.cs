/*
 * Presents a CombinedData instance through IProteinQuantData as the custom-quantification view.
 * Protein groups, the label-free result, the group count and label-free reading and writing go to
 * the CombinedData members whose names carry Custom. Peptides, modified peptides, sites, file info
 * and run-level flags come from the shared members. Sites, TopNResult, ProteinGroups, Peptides and
 * the interface-only IbaqResult are held on this object instead.
 */
using System.Collections.Generic;
using System.IO;
using DorleRaLibS.Domains.Peptides.Data;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Data.Sites;
using MsLib.Search;

namespace DorleRaLibS.Domains.Peptides.ProteinTasks
{
    public partial class CustomProteinQuantData : IProteinQuantData, ICombinedDataProvider
    {
        /// <summary>
        /// The single backing store: every delegating member reads or writes it, so changes made
        /// through this view show up on the shared instance.
        /// </summary>
        private readonly CombinedData combinedData;

        public CustomProteinQuantData(CombinedData combinedData)
        {
            this.combinedData = combinedData;
        }

        public Site[][] Sites { get; set; }

        /// <summary>
        /// Both accessors go through CombinedData.CustomLabelFreeResult and nothing is cached here,
        /// so an assignment replaces the value on the shared object.
        /// </summary>
        public LabelFreeQuantResult[] LabelFreeResult
        {
            get => combinedData.CustomLabelFreeResult;
            set => combinedData.CustomLabelFreeResult = value;
        }

        /// <summary>
        /// Pairs with GetProteinGroupAt, which also goes to a Custom member; PeptideCount below
        /// comes from the shared count.
        /// </summary>
        public int ProteinGroupCount => combinedData.CustomProteinGroupCount;

        public int PeptideCount => combinedData.PeptideCount;

        /// <summary>
        /// Explicit implementation with its own backing field: a value set through an
        /// IProteinQuantData reference is returned only through that interface, while the public
        /// IbaqResult below always returns null.
        /// </summary>
        IbaqResult IProteinQuantData.IbaqResult { get; set; }

        public TopNQuantResult TopNResult { get; set; }

        public IbaqResult IbaqResult => null;

        public ProteinGroup GetProteinGroupAt(int index)
        {
            return combinedData.GetCustomProteinGroupAt(index);
        }

        public IdentifiedPeptideList GetPeptides()
        {
            return combinedData.GetPeptides();
        }

        /// <summary>
        /// Held locally and not passed to CombinedData; the ten-argument SetData forwards its
        /// protein groups and peptides without assigning these properties.
        /// </summary>
        public ProteinGroup[] ProteinGroups { get; set; }
        public IdentifiedPeptideList Peptides { get; set; }

        public int ModSpecificPeptideCount { get; }

        public void ReadPeptides()
        {
        }

        public void ReadProteinGroups()
        {
        }

        public void SetData(UnidentifiedPeptideList proteinGroups)
        {
        }

        public ModificationSpecificPeptide GetModifiedPeptideAt(int index)
        {
            return combinedData.GetModifiedPeptideAt(index);
        }

        public ModificationSpecificPeptide GetModifiedPeptideAt(int index,
            IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            return combinedData.GetModifiedPeptideAt(index, peptideMap);
        }

        public bool AreQuantifiableModifications(ushort[] modificationTypes)
        {
            return combinedData.AreQuantifiableModifications(modificationTypes);
        }

        public IdentifiedPeptide GetPeptideAt(int index)
        {
            return combinedData.GetPeptideAt(index);
        }

        public Site GetSiteAt(int index, int imod)
        {
            return combinedData.GetSiteAt(index, imod);
        }

        public bool HasGeneNames => combinedData.HasGeneNames;

        public bool HasProteinNames => combinedData.HasProteinNames;

        public byte MaxMultiplicity => combinedData.MaxMultiplicity;

        public int TotalMaxCharge => combinedData.TotalMaxCharge;

        public BaseLibS.Data.EquatableArray<string>[] AllEnzymes => combinedData.AllEnzymes;

        public char[] AllAas => combinedData.AllAas;

        public string[] AllVarMods => combinedData.AllVarMods;

        public bool HasTims => combinedData.HasTims;

        public bool HasMsms => combinedData.HasMsms;

        public bool IsCustomQuantification => true;

        /// <summary>
        /// Built from the shared Folder: Folder "out" gives "out/tmpLfqCustom" where the separator
        /// is '/'. LfqNormPrefix ends in an underscore, so any suffix a caller appends follows it
        /// directly.
        /// </summary>
        public string TmpLfqPrefix => combinedData.Folder + Path.DirectorySeparatorChar + "tmpLfqCustom";

        public string LfqNormPrefix => combinedData.Folder + Path.DirectorySeparatorChar + "lfqNormCustom_";

        public string Folder => combinedData.Folder;

        public string[] GetInternalModifications()
        {
            return combinedData.GetInternalModifications();
        }

        public void ReadFileInfo()
        {
            combinedData.ReadFileInfo();
        }

        /// <summary>
        /// Loading and saving use the Custom label-free routines of CombinedData rather than the
        /// plain ones.
        /// </summary>
        public void ReadLabelFree()
        {
            combinedData.ReadCustomLabelFree();
        }

        public void WriteLabelFree()
        {
            combinedData.WriteCustomLabelFree();
        }

        /// <summary>
        /// Passes all ten arguments on unchanged and in the same positions, so callers must supply
        /// the arrays in the order CombinedData.SetData takes them.
        /// </summary>
        public void SetData(ProteinGroup[] proteinGroups, IdentifiedPeptideList newPeptides, int[] toArray,
            int[] ints, int[] toArray1, int[] ints1, int[] toArray2, int[] ints2, int[] toArray3, int[] ints3)
        {
            combinedData.SetData(proteinGroups, newPeptides, toArray, ints, toArray1, ints1, toArray2,
                ints2, toArray3, ints3);
        }

        /// <summary>
        /// Always false for this view, while IsCustomQuantification above is always true.
        /// </summary>
        public bool HasMultipleIntensities => false;
    }
}
