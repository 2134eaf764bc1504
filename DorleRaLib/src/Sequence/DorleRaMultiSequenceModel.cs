/*
 * Lays out the proteins of several protein groups as display rows, one row for each pair of
 * protein and visible track. For a row index, the track is row % TrackCount, the group comes from
 * a floor search in ProteinGroupStarts, and the protein within the group is the offset from that
 * start divided by TrackCount. UpdateSequenceDisplay must run before rendering; it stores the data
 * and computes the group starts. Reset recomputes the starts when TracksSelectionForm changes
 * which tracks are visible. The Get...Info methods supply per-protein data from the annotation
 * model and the protein set for the individual tracks to draw.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using BaseLibS.Graph;

using BaseLibS.Ms.Data.Protein;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Parse.Uniprot;
using BaseLibS.Util;

using MsLib.Sequence;
using UtilsWf.Msa;

namespace DorleRaLib.Sequence
{
    public class DorleRaMultiSequenceModel : MultiSequenceModel, ISequenceControl
    {
        /// <summary>
        /// Owns the list of visible tracks; TrackCount and GetTracks both come from it.
        /// </summary>
        readonly TracksSelectionForm tracksForm;

        /// <summary>
        /// Row index of the last track row of each protein, filled by CalcProteinGroupStarts.
        /// </summary>
        int[] lineIndices;
        int[][] alignment; // alignment[i][j] = j-th position in i-th protein. Null if no alignment desired
        /// <summary>
        /// Used as the column count only while an alignment is set; UpdateSequenceDisplay resets it
        /// to 0.
        /// </summary>
        internal int alignmentLength;

        ProteinSet proteinSet;
        ISequenceDisplayModel model;

        public override int[] LineIndices => lineIndices;

        public override bool IsEmpty => GroupIndices == null || GroupIndices.Length == 0;


        public DorleRaMultiSequenceModel()
        {
            // The form gets a back reference to this model so its buttons can call TracksChanged.
            tracksForm = new TracksSelectionForm { SequenceWindow = this };
        }


        internal void TracksChanged()
        {
            // Changing the visible tracks changes the number of rows per protein, so the group
            // starts and line indices have to be recomputed.
            Reset();
        }

        public void Init(FeatureType[] allFeatureTypes1)
        {
            // Each call appends rows to the track table, so calling it more than once repeats the
            // track list.
            tracksForm.Init(allFeatureTypes1);
        }


        /// <summary>
        /// Button for form that lets you select which tracks to show and in which order.
        /// </summary>
        public ToolStripButton GetTracksButton()
        {
            var button = new ToolStripButton
            {
                DisplayStyle = ToolStripItemDisplayStyle.Image,
                ImageTransparentColor = Color.Magenta,
                Name = "tracksButton",
                Size = new Size(23, 22),
                Text = "Select tracks"
            };
            // Only makes the form visible. Closing the form hides it, so the same instance and its
            // selections are reused.
            button.Click += 
                (sender, args) => tracksForm.Visible = true;
            return button;
        }

        public int[] GroupIndices { get; set; }
        /// <summary>
        /// The jagged properties are indexed first by the group's display position and then by the
        /// protein within that group.
        /// </summary>
        public string[][] ProteinIds { get; set; } // from protein group
        public int[][] PeptideIds { get; set; }
        public bool[][] Razor { get; set; }
        public int[][] ProteinLengths { get; set; }

        /// <summary>
        /// Group starts in pixels, used by RenderRow for vertical offsets.
        /// </summary>
        internal int[] ProteinGroupStartsOld { get; set; }
        /// <summary>
        /// Group starts in rows, used to map a row index to its group.
        /// </summary>
        internal int[] ProteinGroupStarts { get; set; }

        public override int ColumnCount => IsAligned ? alignmentLength : LongestProteinLength;
        public override string Title => "";

        public override string GetRowHeader(int row)
        {
            if (row < 0 || row >= RowCount)
            {
                return "";
            }
            // Example: with 3 tracks and groups of 2 and 1 proteins the starts are [0, 6]; row 7
            // is group 1, protein (7-6)/3 = 0, track 7 % 3 = 1. Taking row % TrackCount over the
            // whole table works because every group start is a multiple of TrackCount.
            int trackIndex = row % TrackCount;
            int protGroupIndex = ArrayUtils.FloorIndex(ProteinGroupStarts, row);
            int protDisplayGroupInd = (row - ProteinGroupStarts[protGroupIndex]) / TrackCount;
            string[] proteinIdsInGroup = ProteinIds[protGroupIndex];

            var tracks = GetTracks();
            DisplayTrack track = tracks[trackIndex];
            return proteinIdsInGroup[protDisplayGroupInd] + " " + track.Title;
        }

        public override string GetHeaderRowHeader(int row)
        {
            return "";
        }

        public override void RenderRow(int row, IGraphics g, int x, int y, int width, bool header)
        {
            if (row < 0 || row >= RowCount)
            {
                return;
            }

            int trackIndex = row % TrackCount;
            int protGroupInd = ArrayUtils.FloorIndex(ProteinGroupStarts, row);
            int protDisplayGroupInd = (row - ProteinGroupStarts[protGroupInd]) / TrackCount;
            DisplayTrack[] tracks = GetTracks();
            DisplayTrack track = tracks[trackIndex];
            int[] groupStarts = ProteinGroupStartsOld;

            // The vertical position comes from the pixel starts and is passed to the track
            // relative to the requested y.
            int protMainGroupRowHeight = CellHeight + BetweenSequencesGap;
            int seqY = groupStarts[protGroupInd] + (protDisplayGroupInd * tracks.Length + trackIndex) * protMainGroupRowHeight;
            int ySeqOffset = seqY - y; // relative to the top of the current row
            // Integer division turns the pixel span into cell columns; with CellWidth 10, x 25 and
            // width 50 this gives columns 2 to 7. Because the division truncates toward zero,
            // seqX1 is negative only when x is -CellWidth or less.
            int seqX1 = x / CellWidth;
            int seqX2 = (x + width) / CellWidth;
            if (seqX1 >= 0)
            {
                track.RenderTrack(protGroupInd, protDisplayGroupInd, g, this, seqX1, seqX2, x, ySeqOffset, CellWidth, FontSize);
            }
        }

        public override void Reset()
        {
            CalcProteinGroupStarts();
        }

        public override int RowCount => ProteinCount * TrackCount;

        public override int HeaderRowCount => 0;

        /// <summary>
        /// Number of tracks for each protein. Omits header tracks.
        /// </summary>
        internal int TrackCount => tracksForm.TrackCount;

        public DisplayTrack[] GetTracks()
        {
            return tracksForm.GetTracks();
        }

        public KnownModsTrackInfo GetKnownModsInfo(int protGroupInd, int protInd)
        {
            // protGroupInd is a display position; GroupIndices maps it to the group index that the
            // annotation model uses.
            int proteinGroupIndex = GroupIndices[protGroupInd];
            ProteinAnnotation protAnnot = model.GetProteinAnnotation(proteinGroupIndex, protInd);
            return new KnownModsTrackInfo(protAnnot.ModTypesPsp, protAnnot.ModPosPsp);
        }

        public PfamDomainsTrackInfo GetPfamDomainsInfo(int protGroupInd, int protInd)
        {
            int proteinGroupIndex = GroupIndices[protGroupInd];
            ProteinAnnotation protAnnot = model.GetProteinAnnotation(proteinGroupIndex, protInd);
            return new PfamDomainsTrackInfo(protAnnot.PfamIds, protAnnot.PfamNames,
                protAnnot.PfamStart, protAnnot.PfamEnd);
        }

        public UniprotFeatureTrackInfo GetUniprotFeatureInfo(int protGroupInd, int protInd, string title)
        {
            int proteinGroupIndex = GroupIndices[protGroupInd];
            ProteinAnnotation protAnnot = model.GetProteinAnnotation(proteinGroupIndex, protInd);

            // Strips the "UniProt:" prefix that TracksSelectionForm.Init puts on feature track
            // names, leaving the UniProt feature name for the lookup.
            if (title.StartsWith("UniProt:"))
            {
                title = title.Substring(title.IndexOf(':') + 1);
            }
            var type = FeatureType.GetFeatureType(title);
            // If the protein has no features of this type, the track gets an empty array.
            var features = protAnnot.Features.ContainsKey(type)
                ? protAnnot.Features[type]
                : new List<UniprotFeature>();

            return new UniprotFeatureTrackInfo(features.ToArray());
        }

        public MeasuredModsTrackInfo GetMeasuredModsInfo(int protGroupInd, int protInd)
        {
            string protId = ProteinIds[protGroupInd][protInd];
            Protein prot = proteinSet.Get(protId);
            // Decoys get an empty sequence, so IndexOf finds no non-empty peptide and no
            // modifications are placed.
            string proteinSeq = prot.Decoy ? "" : prot.AaSequence;
            int proteinGroupIndex = GroupIndices[protGroupInd];

            // Find all modifications in current protein
            string[] modNames = model.GetInternalModifications();
            int modCount = modNames.Length;
            // The set keeps a modification name and position only once, even when several sites or
            // peptides report it.
            var modifications = new HashSet<Tuple<string, int>>();
            for (int modTypeInd = 0; modTypeInd < modCount; modTypeInd++)
            {
                string modName = modNames[modTypeInd];
                int[] siteIds = model.GetSiteIdsForProteinGroup(proteinGroupIndex, modTypeInd);
                foreach (int siteId in siteIds)
                {
                    var pepIds = model.GetPeptideIdsForSite(siteId, modTypeInd);
                    var positionsWithinPep = model.GetPositionsWithinPepForSite(siteId, modTypeInd);
                    for (int i = 0; i < pepIds.Count; i++)
                    {
                        int pepId = pepIds[i];
                        int posWithinPep = positionsWithinPep[i];
                        string pepSeq = model.GetPeptideSequenceAt(pepId);
                        if (string.IsNullOrEmpty(pepSeq))
                            continue;
                        // Only the first occurrence of the peptide in the protein is used.
                        int indexInProt = proteinSeq.IndexOf(pepSeq, StringComparison.InvariantCulture);
                        if (indexInProt < 0)
                            continue;
                        // The position is the peptide's start in the protein plus the site's
                        // position within the peptide; for example 10 + 3 = 13.
                        int indexOfModInProt = posWithinPep + indexInProt;
                        modifications.Add(new Tuple<string, int>(modName, indexOfModInProt));
                    }
                }
            }

            // Splits the pairs into two parallel arrays, in the set's enumeration order rather
            // than sorted.
            string[] modNameArray = new string[modifications.Count];
            int[] positionArray = new int[modifications.Count];
            Tuple<string, int>[] modificationArray = modifications.ToArray();
            for (int i = 0; i < modNameArray.Length; i++)
            {
                modNameArray[i] = modificationArray[i].Item1;
                positionArray[i] = modificationArray[i].Item2;
            }

            return new MeasuredModsTrackInfo(modNameArray, positionArray);
        }

        /// <summary>
        /// Builds parallel arrays, with entries added only after both skip checks so the lists stay
        /// aligned. razor1 is read at the same index as pepIds, so it needs at least as many
        /// entries.
        /// </summary>
        public SequenceTrackInfo GetSequenceInfo(string protId, int[] pepIds, bool[] razor1)
        {
            Protein prot = proteinSet.Get(protId);
            string proteinSeq = prot.Decoy ? "" : prot.AaSequence;

            var peps0 = new List<int>();
            var peps1 = new List<int>();
            var isUniqueGroups = new List<bool>();
            var isUniqueProteins = new List<bool>();
            var isRazor = new List<bool>();
            for (int index = 0; index < pepIds.Length; index++)
            {
                int pepId = pepIds[index];
                string pepSeq = model.GetPeptideSequenceAt(pepId);
                if (string.IsNullOrEmpty(pepSeq)) continue;

                int position = proteinSeq.IndexOf(pepSeq, StringComparison.InvariantCulture);
                if (position < 0) continue;

                peps0.Add(position);
                peps1.Add(pepSeq.Length);

                isUniqueGroups.Add(model.PeptideIsUniqueGroup(pepId));
                isUniqueProteins.Add(model.PeptideIsUniqueProtein(pepId));

                isRazor.Add(razor1[index]);
            }
            return new SequenceTrackInfo(proteinSeq, peps0.ToArray(), peps1.ToArray(), 
                isUniqueGroups.ToArray(), isUniqueProteins.ToArray(), isRazor.ToArray());
        }

        /// <summary>
        /// Replaces all display data and clears any alignment. The protein set factory is invoked
        /// once per call, and the group starts are rebuilt to match the new data.
        /// </summary>
        public void UpdateSequenceDisplay(int[] groupIndices1, string[][] proteinIds1, int[][] pepIds1, bool[][] razor1, 
            int[][] proteinLengths1, Func<ProteinSet> createProteinSet, ISequenceDisplayModel model1)
        {
            GroupIndices = groupIndices1;
            ProteinIds = proteinIds1;
            PeptideIds = pepIds1;
            Razor = razor1;
            ProteinLengths = proteinLengths1;
            alignment = null;
            alignmentLength = 0;
            proteinSet = createProteinSet.Invoke();
            model = model1;
            CalcProteinGroupStarts();
        }

        #region //// Helpers

        internal bool IsAligned => alignment != null;

        // For the display
        void CalcProteinGroupStarts()
        {
            // Without group indices the previous starts and line indices are left unchanged.
            if (GroupIndices == null)
            {
                return;
            }
            ProteinGroupStartsOld = new int[GroupIndices.Length];
            ProteinGroupStarts = new int[GroupIndices.Length];
            // Example: 3 tracks, CellHeight plus gap of 20, and groups of 2 and 1 proteins give
            // ProteinGroupStarts [0, 6] and ProteinGroupStartsOld [0, 120].
            for (int i = 1; i < GroupIndices.Length; i++)
            {
                int trackCount = TrackCount;
                int perProtein = ProteinIds[i - 1].Length;
                int mem = perProtein * trackCount * (CellHeight + BetweenSequencesGap);
                ProteinGroupStartsOld[i] = ProteinGroupStartsOld[i - 1] + mem;
                ProteinGroupStarts[i] = ProteinGroupStarts[i - 1] + perProtein * trackCount;
            }
            var indices = new List<int>();
            // y counts proteins from 1, so y * TrackCount - 1 is the last row of each protein;
            // with 3 tracks this gives 2, 5, 8.
            int y = 1;
            for (int gi = 0; gi < GroupIndices.Length; gi++)
            {
                int perProtein = TrackCount;
                int proteinCount = ProteinIds[gi].Length;
                for (int j = 0; j < proteinCount; j++)
                {
                    indices.Add(y * perProtein - 1);
                    y++;
                }
            }
            lineIndices = indices.ToArray();
        }

        /// <summary>
        /// Length of the longest protein in the entire data set.
        /// </summary>
        internal int LongestProteinLength
        {
            get
            {
                // Returns 0 when no lengths are set or every group is empty.
                if (ProteinLengths == null)
                {
                    return 0;
                }
                int len = 0;
                foreach (int[] ls in ProteinLengths)
                {
                    foreach (int l in ls)
                    {
                        if (l > len)
                        {
                            len = l;
                        }
                    }
                }
                return len;
            }
        }

        /// <summary>
        /// Number of proteins in the entire data set.
        /// </summary>
        int ProteinCount
        {
            get
            {
                // Sums the protein count over all groups; RowCount multiplies this by TrackCount.
                if (ProteinIds == null)
                {
                    return 0;
                }
                int count = 0;
                foreach (string[] ids in ProteinIds)
                {
                    count += ids.Length;
                }
                return count;
            }
        }

        #endregion
    }
}
