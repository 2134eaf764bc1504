/*
 * Holds one modification site: a residue (Aa) carrying the modification code umod, linked to
 * protein groups through the parallel lists ProtGroupIds/PosWithinProt and to peptides through the
 * parallel lists PepIds/PosWithinPep. Most queries walk PepIds, look each peptide up in a
 * caller-supplied peptide map, go into its modification-specific forms and their evidence, and
 * keep evidence by modification count, evidence type, raw file and a positional-probability
 * cutoff. Ratios, intensities and reporter intensities are then computed from that evidence by
 * ProteinRatiosAndSignificance. Protein-level answers (razor group, protein ids, annotations,
 * sequence and modification windows) walk ProtGroupIds with a protein-group map and a protein set.
 * Per-experiment localization and best-score indices are stored through AddLocalization and
 * AddBestScore, and all state round-trips through Write and the BinaryReader constructor, which
 * must read in the order Write emits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Util;
using BaseLibS.Ms.Data.Protein;
using MsLib.Data.Evidence;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Search;

namespace MsLib.Data.Sites
{
    public class Site
    {
        /// <summary>
        /// Probability cutoff used when a caller asks for localized evidence (localized == true). A
        /// best MS/MS hit giving the site position 0.8 passes; one giving 0.7 does not.
        /// </summary>
        private const double locThreshold = 0.75;
        /// <summary>
        /// Cutoff used when localized is false, and by the evidence-id and MS/MS-id queries.
        /// Because it sits just below 0.5, a position scored at exactly 0.5, such as a modification
        /// split evenly between two residues, still passes, while 0.75 would reject it.
        /// </summary>
        private const double intensityLocThres = 0.4999;
        /// <summary>
        /// Modification code this site stands for. Every count, presence and positional-probability
        /// lookup on peptides and MS/MS hits uses it, and it is written and read as a ushort.
        /// </summary>
        private readonly ushort umod;

        /// <summary>
        /// Starts a site in one protein group at one protein position. Best-evidence indices start
        /// at -1 and best localization values at NaN, so an unset value cannot be mistaken for
        /// index 0 or probability 0. Peptides are attached later through AddPeptide, so PepIds and
        /// PosWithinPep start empty.
        /// </summary>
        public Site(int protGroupId, int position, char aa, ushort umod)
        {
            BestScoreEvidenceIndex = -1;
            BestDeltaScoreEvidenceIndex = -1;
            BestPepEvidenceIndex = -1;
            BestLocEvidenceIndex = -1;
            PosWithinProt = new List<int>();
            BestLocScoreDiff = double.NaN;
            BestLocProb = double.NaN;
            PosWithinPep = new List<int>();
            PepIds = new List<int>();
            // ProtGroupIds and PosWithinProt are parallel: entry k of one belongs to entry k of
            // the other. Every method that indexes them relies on the two lists having equal
            // length.
            ProtGroupIds = new List<int> {protGroupId};
            PosWithinProt.Add(position);
            Aa = aa;
            this.umod = umod;
        }

        /// <summary>
        /// Rebuilds a site from the layout produced by Write. Every read must match Write's order
        /// and types exactly, or all later fields are shifted. The five per-experiment dictionaries
        /// already exist and are empty here, because field initializers run before the constructor
        /// body.
        /// </summary>
        public Site(BinaryReader reader)
        {
            PosWithinProt = new List<int>();
            PosWithinPep = new List<int>();
            PepIds = new List<int>();
            ProtGroupIds = new List<int>();
            // Protein groups and positions are stored as interleaved pairs after a single count,
            // which restores both parallel lists with equal length.
            var count = reader.ReadInt32();
            for (var i = 0; i < count; i++)
            {
                ProtGroupIds.Add(reader.ReadInt32());
                PosWithinProt.Add(reader.ReadInt32());
            }
            // Same interleaved pair layout for peptide ids and their site positions. PepIds come
            // back in the order they were written, so an order set by Sort2 before Write survives
            // the round trip.
            count = reader.ReadInt32();
            for (var i = 0; i < count; i++)
            {
                PepIds.Add(reader.ReadInt32());
                PosWithinPep.Add(reader.ReadInt32());
            }
            BestLocProb = reader.ReadDouble();
            BestLocScoreDiff = reader.ReadDouble();
            BestLocEvidenceIndex = reader.ReadInt32();
            BestScoreEvidenceIndex = reader.ReadInt32();
            BestDeltaScoreEvidenceIndex = reader.ReadInt32();
            BestPepEvidenceIndex = reader.ReadInt32();
            // ReadChar decodes the character with the reader's text encoding, so the writer's
            // encoding must match for Aa to round-trip.
            Aa = reader.ReadChar();
            umod = reader.ReadUInt16();
            // Each dictionary is stored as a count followed by key/value pairs. On a duplicate key
            // only the first pair is kept, so a repeated key cannot make Dictionary.Add throw.
            count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                var exp = FileUtils.ReadString(reader);
                var prob = reader.ReadDouble();
                if (!expBestLocProb.ContainsKey(exp))
                    expBestLocProb.Add(exp, prob);
            }
            count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                var exp = FileUtils.ReadString(reader);
                var diff = reader.ReadDouble();
                if (!expBestLocScoreDiff.ContainsKey(exp))
                    expBestLocScoreDiff.Add(exp, diff);
            }
            count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                var exp = FileUtils.ReadString(reader);
                var ind = reader.ReadInt32();
                if (!expBestLocEvidenceIndex.ContainsKey(exp))
                    expBestLocEvidenceIndex.Add(exp, ind);
            }
            count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                var exp = FileUtils.ReadString(reader);
                var ind = reader.ReadInt32();
                if (!expBestScoreEvidenceIndex.ContainsKey(exp))
                    expBestScoreEvidenceIndex.Add(exp, ind);
            }
            count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                var exp = FileUtils.ReadString(reader);
                var ind = reader.ReadInt32();
                if (!expBestPepEvidenceIndex.ContainsKey(exp))
                    expBestPepEvidenceIndex.Add(exp, ind);
            }
        }

        public List<int> ProtGroupIds { get; set; }
        public List<int> PosWithinProt { get; set; }
        public List<int> PepIds { get; set; }
        public List<int> PosWithinPep { get; set; }
        /// <summary>
        /// These overall best values have public setters and are otherwise only serialized here.
        /// Per-experiment values live in the dictionaries below.
        /// </summary>
        public double BestLocProb { get; set; }
        public double BestLocScoreDiff { get; set; }
        public char Aa { get; set; }
        public int BestLocEvidenceIndex { get; set; }
        public int BestScoreEvidenceIndex { get; set; }
        public int BestDeltaScoreEvidenceIndex { get; set; }
        public int BestPepEvidenceIndex { get; set; }
        /// <summary>
        /// Per-experiment results, keyed by the exp string given to AddLocalization and
        /// AddBestScore and written by Write in dictionary enumeration order.
        /// </summary>
        private readonly Dictionary<string, double> expBestLocProb = new Dictionary<string, double>();
        private readonly Dictionary<string, double> expBestLocScoreDiff = new Dictionary<string, double>();
        private readonly Dictionary<string, int> expBestLocEvidenceIndex = new Dictionary<string, int>();
        private readonly Dictionary<string, int> expBestScoreEvidenceIndex = new Dictionary<string, int>();
        private readonly Dictionary<string, int> expBestPepEvidenceIndex = new Dictionary<string, int>();

        /// <summary>
        /// True when at least one IMsmsEvidence in the given raw files belongs to a form with one
        /// or more copies of umod and gives the site position a probability of at least 0.4999. A
        /// null rawFileIndices means no file restriction. The channel output is discarded because
        /// no common channels are passed.
        /// </summary>
        public bool IsIdentifiedByMsms(HashSet<int> rawFileIndices, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            IMsmsEvidence[] ev;
            int[][] norm;
            ev = GetMsmsEvidenceRestrictedGe(rawFileIndices, 1, peptideMap, null, out norm);
            return ev.Length > 0;
        }

        /// <summary>
        /// Three-way decision on evidence with at least one umod copy localized at 0.4999 or
        /// better. No such evidence of any type gives NotIdentified. Some IMsmsEvidence among it
        /// gives ByMsms. Evidence that exists but none of which implements IMsmsEvidence gives
        /// ByMatching. The evidence list is built twice: once for any type, once for IMsmsEvidence
        /// only.
        /// </summary>
        public IdentificationType GetIdentificationType(HashSet<int> rawFileIndices, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            AbstractEvidence[] evL;
            int[][] normEvL;
            evL = GetEvidenceGe(false, 1, peptideMap, rawFileIndices, null, null, null, out normEvL);
            if (evL.Length == 0)
                return IdentificationType.NotIdentified;
            if (IsIdentifiedByMsms(rawFileIndices, peptideMap))
                return IdentificationType.ByMsms;
            return IdentificationType.ByMatching;
        }

        /// <summary>
        /// Returns the index stored by AddBestScore for this experiment. An unknown experiment
        /// throws KeyNotFoundException, unlike GetBestP and GetBestScoreDiff, which return NaN.
        /// </summary>
        public int GetBestScoreEvidenceIndex(string exp)
        {
            return expBestScoreEvidenceIndex[exp];
        }

        /// <summary>
        /// Same lookup for the stored bestPepIndex; it also throws on an unknown experiment.
        /// </summary>
        public int GetBestPepEvidenceIndex(string exp)
        {
            return expBestPepEvidenceIndex[exp];
        }

        /// <summary>
        /// Appends to both peptide lists together so they stay parallel. No duplicate check and no
        /// sorting happen here; call Sort2 once all peptides are added.
        /// </summary>
        public void AddPeptide(int pepId, int pos)
        {
            PepIds.Add(pepId);
            PosWithinPep.Add(pos);
        }

        /// <summary>
        /// Reorders PepIds ascending and applies the same index permutation to PosWithinPep, so
        /// each peptide keeps its site position. ContainsPeptide's binary search and SameAs's
        /// element-by-element comparison both depend on this order. Example: PepIds [9, 2, 5] with
        /// positions [0, 4, 1] become [2, 5, 9] and [4, 1, 0].
        /// </summary>
        public void Sort2()
        {
            var ind = PepIds.ToArray().Order();
            PepIds = PepIds.SubList(ind);
            PosWithinPep = PosWithinPep.SubList(ind);
        }

        public bool ContainsPeptide(int pepId)
        {
            // List.BinarySearch returns a non-negative index only on a match, and its answer is
            // meaningful only when PepIds is sorted ascending, as Sort2 leaves it.
            return PepIds.BinarySearch(pepId) >= 0;
        }

        /// <summary>
        /// Two sites are the same when they list the same peptides with the same site positions in
        /// the same order. Protein groups, Aa and umod are not compared. Both sites should be
        /// sorted by Sort2 first, since [2, 5] and [5, 2] compare unequal.
        /// </summary>
        public bool SameAs(Site site)
        {
            if (PepIds.Count != site.PepIds.Count)
                return false;
            for (int i = 0; i < PepIds.Count; i++)
            {
                if (PepIds[i] != site.PepIds[i])
                    return false;
                if (PosWithinPep[i] != site.PosWithinPep[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Merges another site's protein-group memberships into this one by appending both parallel
        /// lists together. Peptide lists are left untouched, and duplicate group ids are kept.
        /// </summary>
        public void Incorporate(Site site)
        {
            ProtGroupIds.AddRange(site.ProtGroupIds);
            PosWithinProt.AddRange(site.PosWithinProt);
        }

        /// <summary>
        /// Serializes in the exact order the BinaryReader constructor reads. Each pair loop indexes
        /// the position list by the other list's count, so unequal parallel lists break it.
        /// </summary>
        public void Write(BinaryWriter writer)
        {
            writer.Write(ProtGroupIds.Count);
            for (int i = 0; i < ProtGroupIds.Count; i++)
            {
                writer.Write(ProtGroupIds[i]);
                writer.Write(PosWithinProt[i]);
            }
            writer.Write(PepIds.Count);
            for (int i = 0; i < PepIds.Count; i++)
            {
                writer.Write(PepIds[i]);
                writer.Write(PosWithinPep[i]);
            }
            writer.Write(BestLocProb);
            writer.Write(BestLocScoreDiff);
            writer.Write(BestLocEvidenceIndex);
            writer.Write(BestScoreEvidenceIndex);
            writer.Write(BestDeltaScoreEvidenceIndex);
            writer.Write(BestPepEvidenceIndex);
            writer.Write(Aa);
            writer.Write(umod);
            // Each per-experiment dictionary is written as its entry count followed by (key,
            // value) pairs. Keys go through FileUtils.WriteString so that FileUtils.ReadString can
            // read them back.
            writer.Write(expBestLocProb.Count);
            foreach (var exp in expBestLocProb.Keys)
            {
                FileUtils.WriteString(exp, writer);
                writer.Write(expBestLocProb[exp]);
            }
            writer.Write(expBestLocScoreDiff.Count);
            foreach (var exp in expBestLocScoreDiff.Keys)
            {
                FileUtils.WriteString(exp, writer);
                writer.Write(expBestLocScoreDiff[exp]);
            }
            writer.Write(expBestLocEvidenceIndex.Count);
            foreach (var exp in expBestLocEvidenceIndex.Keys)
            {
                FileUtils.WriteString(exp, writer);
                writer.Write(expBestLocEvidenceIndex[exp]);
            }
            writer.Write(expBestScoreEvidenceIndex.Count);
            foreach (var exp in expBestScoreEvidenceIndex.Keys)
            {
                FileUtils.WriteString(exp, writer);
                writer.Write(expBestScoreEvidenceIndex[exp]);
            }
            writer.Write(expBestPepEvidenceIndex.Count);
            foreach (var exp in expBestPepEvidenceIndex.Keys)
            {
                FileUtils.WriteString(exp, writer);
                writer.Write(expBestPepEvidenceIndex[exp]);
            }
        }

        /// <summary>
        /// Collects the ids of every modification-specific form of the site's peptides that carries
        /// umod anywhere, regardless of position or number of copies. Every PepIds entry must exist
        /// in peptideMap, or the lookup throws KeyNotFoundException.
        /// </summary>
        public int[] GetModPepIds(Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            var modPepIds = new List<int>();
            foreach (var pepId in PepIds)
            {
                var peptide = peptideMap[pepId];
                foreach (var modPep in peptide.ModifcationSpecificPeptides)
                {
                    if (modPep.HasModification(umod))
                        modPepIds.Add(modPep.Id);
                }
            }
            return modPepIds.ToArray();
        }

        /// <summary>
        /// Core evidence filter for an exact modification count. It walks each site peptide i, its
        /// forms with exactly modCount copies of umod, and their evidence. An item is kept when it
        /// matches type, the optional SiteProperties (sequence, Counts, charge) and the raw file
        /// set. For modCount above zero, the site position PosWithinPep[i] must also reach the
        /// localization cutoff; for modCount zero, no localization is checked. normChannels is
        /// filled in step with the kept evidence, from commonChannels indexed by raw file index.
        /// </summary>
        private AbstractEvidence[] GetEvidence(bool localized, int modCount, IDictionary<int, IdentifiedPeptide> peptideMap,
            ICollection<int> fileIndices, Type type, SiteProperties siteProp, int[][] commonChannels, out int[][] normChannels)
        {
            // True selects 0.75 and false selects 0.4999.
            double locThres = localized ? locThreshold : intensityLocThres;
            var evi = new List<AbstractEvidence>();
            var normChannelsList = new List<int[]>();
            for (int i = 0; i < PepIds.Count; i++)
            {
                var pep = peptideMap[PepIds[i]];
                // siteProp narrows the search to one peptide sequence, one modification Counts
                // value and one charge. When it is null, every sequence, form and charge is kept.
                if (siteProp != null && !siteProp.Sequence.Equals(pep.Sequence)) continue;
                foreach (var modPep in pep.ModifcationSpecificPeptides)
                {
                    if (siteProp != null && !siteProp.Counts.Equals(modPep.Counts)) continue;
                    if (modPep.GetModCount(umod) == modCount)
                    {
                        foreach (var ev in modPep.Evidence)
                        {
                            if (type != null && !type.IsInstanceOfType(ev)) continue;
                            if (siteProp != null && siteProp.Charge != ev.Charge) continue;
                            // Localization is judged from the evidence's best-scoring MS/MS hit
                            // when it has one. Otherwise only a MultipletMatchEvidence can supply
                            // a positional probability, and evidence with neither is dropped.
                            // Example with the 0.75 cutoff: a hit placing the modification at the
                            // site with 0.9 keeps the evidence, while 0.6 drops it.
                            if (modCount > 0)
                            {
                                var evm = ev.GetBestScoreMsmsHit();
                                if (evm != null)
                                {
                                    var f = evm.GetPositionalProbability(umod, PosWithinPep[i]);
                                    if (f >= locThres)
                                    {
                                        if (fileIndices == null || fileIndices.Contains(ev.RawFileIndex))
                                        {
                                            evi.Add(ev);
                                            // The channel entry is added only when the evidence is
                                            // kept, so normChannels[k] belongs to the returned
                                            // evidence[k]. commonChannels needs an entry for every
                                            // raw file index that can occur.
                                            if (commonChannels != null)
                                                normChannelsList.Add(commonChannels[ev.RawFileIndex]);
                                        }
                                    }
                                }
                                else if (ev is MultipletMatchEvidence)
                                {
                                    var mev = (MultipletMatchEvidence)ev;
                                    var f = mev.GetPositionalProbability(umod, PosWithinPep[i]);
                                    if (f >= locThres)
                                    {
                                        if (fileIndices == null || fileIndices.Contains(ev.RawFileIndex))
                                        {
                                            evi.Add(ev);
                                            if (commonChannels != null)
                                                normChannelsList.Add(commonChannels[ev.RawFileIndex]);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // With zero copies there is no site position to localize, so only
                                // the raw file filter applies.
                                if (fileIndices == null || fileIndices.Contains(ev.RawFileIndex))
                                {
                                    evi.Add(ev);
                                    if (commonChannels != null)
                                        normChannelsList.Add(commonChannels[ev.RawFileIndex]);
                                }
                            }
                        }
                    }
                }
            }
            // With siteProp set, the result keeps one evidence per raw file: the one GetMaxInd
            // picks as most intense.
            if (siteProp != null)
                evi = FilterFileIndices(evi);
            normChannels = normChannelsList.ToArray();
            return evi.ToArray();
        }

        /// <summary>
        /// Groups evidence by RawFileIndex and keeps one item per group. Example: evidence A and B
        /// from file 3, with intensity sums 10 and 40, and C from file 5 leave B and C.
        /// </summary>
        private static List<AbstractEvidence> FilterFileIndices(IEnumerable<AbstractEvidence> e)
        {
            var dict = new Dictionary<int,List<AbstractEvidence>>();
            foreach (var ev in e)
            {
                if (!dict.ContainsKey(ev.RawFileIndex))
                    dict.Add(ev.RawFileIndex, new List<AbstractEvidence>());
                dict[ev.RawFileIndex].Add(ev);
            }
            var evL = new List<AbstractEvidence>();
            foreach (var list in dict.Values)
            {
                evL.Add(list[GetMaxInd(list)]);
            }
            return evL;
        }

        private static int GetMaxInd(IList<AbstractEvidence> ev)
        {
            // A single item is chosen without computing intensities. Otherwise the index comes
            // from MaxInd over each item's GetIntensity, and evidence that is neither
            // MultipletEvidence nor IsotopeMsmsEvidence counts as 0.
            if (ev.Count == 1) return 0;
            var intens = new double[ev.Count];
            for (int i = 0; i < intens.Length; i++)
            {
                intens[i] = GetIntensity(ev[i]);
            }
            return intens.MaxInd();
        }

        /// <summary>
        /// Intensity used only to choose among evidence from the same raw file: the summed
        /// intensity for the two supported evidence kinds, and 0 for any other.
        /// </summary>
        private static double GetIntensity(AbstractEvidence e)
        {
            if (e is MultipletEvidence)
            {
                return ((MultipletEvidence) e).GetIntensitySum();
            }
            if (e is IsotopeMsmsEvidence)
            {
                return ((IsotopeMsmsEvidence)e).GetIntensitySum();
            }

            return 0;
        }

        /// <summary>
        /// Variant of GetEvidence for modCount or more copies of umod. The localization test
        /// applies to every item, even when modCount is 0, so evidence with no best MS/MS hit that
        /// is not a MultipletMatchEvidence is always dropped. A non-null siteProp filters but does
        /// not reduce the result to one evidence per raw file. Example with modCount 2: forms with
        /// 2 and 3 copies are both searched.
        /// </summary>
        private AbstractEvidence[] GetEvidenceGe(bool localized, int modCount, IDictionary<int, IdentifiedPeptide> peptideMap,
            ICollection<int> fileIndices, Type type, SiteProperties siteProp, int[][] commonChannels, out int[][] normChannels)
        {
            double locThres = localized ? locThreshold : intensityLocThres;
            var evi = new List<AbstractEvidence>();
            var normChannelsList = new List<int[]>();
            for (int i = 0; i < PepIds.Count; i++)
            {
                var pep = peptideMap[PepIds[i]];
                if (siteProp != null && !siteProp.Sequence.Equals(pep.Sequence)) continue;
                foreach (var modPep in pep.ModifcationSpecificPeptides)
                {
                    if (siteProp != null && !siteProp.Counts.Equals(modPep.Counts)) continue;
                    if (modPep.GetModCount(umod) >= modCount)
                    {
                        foreach (var ev in modPep.Evidence)
                        {
                            if (siteProp != null && siteProp.Charge != ev.Charge) continue;
                            if (type != null && !type.IsInstanceOfType(ev)) continue;
                            var evm = ev.GetBestScoreMsmsHit();
                            if (evm != null)
                            {
                                var f = evm.GetPositionalProbability(umod, PosWithinPep[i]);
                                if (f >= locThres)
                                {
                                    if (fileIndices == null || fileIndices.Contains(ev.RawFileIndex))
                                    {
                                        evi.Add(ev);
                                        if (commonChannels != null)
                                            normChannelsList.Add(commonChannels[ev.RawFileIndex]);
                                    }
                                }
                            }
                            else if (ev is MultipletMatchEvidence)
                            {
                                var mev = (MultipletMatchEvidence)ev;
                                var f = mev.GetPositionalProbability(umod, PosWithinPep[i]);
                                if (f >= locThres)
                                {
                                    if (fileIndices == null || fileIndices.Contains(ev.RawFileIndex))
                                    {
                                        evi.Add(ev);
                                        if (commonChannels != null)
                                            normChannelsList.Add(commonChannels[ev.RawFileIndex]);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            normChannels = normChannelsList.ToArray();
            return evi.ToArray();
        }

        /// <summary>
        /// Lists the (peptide sequence, charge, modification Counts) combinations behind the
        /// evidence that GetEvidence would keep for the same exact count, type and files, without a
        /// siteProp. Duplicates are removed by the HashSet using SiteProperties equality, and the
        /// array comes out in the set's enumeration order.
        /// </summary>
        private SiteProperties[] GetSiteProperties(bool localized, int modCount, IDictionary<int, IdentifiedPeptide> peptideMap,
            ICollection<int> fileIndices, Type type)
        {
            double locThres = localized ? locThreshold : intensityLocThres;
            var props = new HashSet<SiteProperties>();
            for (int i = 0; i < PepIds.Count; i++)
            {
                var pep = peptideMap[PepIds[i]];
                foreach (var modPep in pep.ModifcationSpecificPeptides)
                {
                    if (modPep.GetModCount(umod) == modCount)
                    {
                        foreach (var ev in modPep.Evidence)
                        {
                            if (type != null && !type.IsInstanceOfType(ev)) continue;
                            if (modCount > 0)
                            {
                                var evm = ev.GetBestScoreMsmsHit();
                                if (evm != null)
                                {
                                    var f = evm.GetPositionalProbability(umod, PosWithinPep[i]);
                                    if (f >= locThres)
                                    {
                                        if (fileIndices == null || fileIndices.Contains(ev.RawFileIndex))
                                            props.Add(new SiteProperties(pep.Sequence, ev.Charge, modPep.Counts));
                                    }
                                }
                                else if (ev is MultipletMatchEvidence)
                                {
                                    var mev = (MultipletMatchEvidence)ev;
                                    var f = mev.GetPositionalProbability(umod, PosWithinPep[i]);
                                    if (f >= locThres)
                                    {
                                        if (fileIndices == null || fileIndices.Contains(ev.RawFileIndex))
                                            props.Add(new SiteProperties(pep.Sequence, ev.Charge, modPep.Counts));
                                    }
                                }
                            }
                            else
                            {
                                if (fileIndices == null || fileIndices.Contains(ev.RawFileIndex))
                                    props.Add(new SiteProperties(pep.Sequence, ev.Charge, modPep.Counts));
                            }
                        }
                    }
                }
            }
            return props.ToArray();
        }

        /// <summary>
        /// Same as GetSiteProperties for modCount or more copies, with GetEvidenceGe's rule that
        /// localization is always checked.
        /// </summary>
        private SiteProperties[] GetSitePropertiesGe(bool localized, int modCount, IDictionary<int, IdentifiedPeptide> peptideMap,
            ICollection<int> fileIndices, Type type)
        {
            double locThres = localized ? locThreshold : intensityLocThres;
            var props = new HashSet<SiteProperties>();
            for (int i = 0; i < PepIds.Count; i++)
            {
                var pep = peptideMap[PepIds[i]];
                foreach (var modPep in pep.ModifcationSpecificPeptides)
                {
                    if (modPep.GetModCount(umod) >= modCount)
                    {
                        foreach (var ev in modPep.Evidence)
                        {
                            if (type != null && !type.IsInstanceOfType(ev)) continue;
                            var evm = ev.GetBestScoreMsmsHit();
                            if (evm != null)
                            {
                                var f = evm.GetPositionalProbability(umod, PosWithinPep[i]);
                                if (f >= locThres)
                                {
                                    if (fileIndices == null || fileIndices.Contains(ev.RawFileIndex))
                                        props.Add(new SiteProperties(pep.Sequence, ev.Charge, modPep.Counts));
                                }
                            }
                            else if (ev is MultipletMatchEvidence)
                            {
                                var mev = (MultipletMatchEvidence)ev;
                                var f = mev.GetPositionalProbability(umod, PosWithinPep[i]);
                                if (f >= locThres)
                                {
                                    if (fileIndices == null || fileIndices.Contains(ev.RawFileIndex))
                                        props.Add(new SiteProperties(pep.Sequence, ev.Charge, modPep.Counts));
                                }
                            }
                        }
                    }
                }
            }

            return props.ToArray();
        }

        /// <summary>
        /// Builds a peptide map holding only this site's peptides, fetched through qdata. A peptide
        /// id listed twice in PepIds makes Dictionary.Add throw. The map serves methods that look
        /// only at PepIds; GetModificationWindow also reads other peptides of the protein groups,
        /// which this map does not contain.
        /// </summary>
        public Dictionary<int, IdentifiedPeptide> GetPeptideMapSmall(IProteinQuantData qdata)
        {
            var map = new Dictionary<int, IdentifiedPeptide>();
            foreach (var pepid in PepIds)
            {
                var pep = qdata.GetPeptideAt(pepid);
                map.Add(pepid, pep);
            }
            return map;
        }

        /// <summary>
        /// Collects evidence for any form that carries umod at least once. An item is kept when its
        /// best MS/MS hit, or failing that its MultipletMatchEvidence, gives the site position at
        /// least posThres. No type, file or count filter applies.
        /// </summary>
        private AbstractEvidence[] GetEvidence(double posThres, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var evi = new List<AbstractEvidence>();
            for (int i = 0; i < PepIds.Count; i++)
            {
                var pep = peptideMap[PepIds[i]];
                foreach (var modPep in pep.ModifcationSpecificPeptides)
                {
                    if (modPep.HasModification(umod))
                    {
                        foreach (var ev in modPep.Evidence)
                        {
                            var evm = ev.GetBestScoreMsmsHit();
                            if (evm != null)
                            {
                                var f = evm.GetPositionalProbability(umod, PosWithinPep[i]);
                                if (f >= posThres)
                                    evi.Add(ev);
                            }
                            else if (ev is MultipletMatchEvidence)
                            {
                                var mev = (MultipletMatchEvidence)ev;
                                var f = mev.GetPositionalProbability(umod, PosWithinPep[i]);
                                if (f >= posThres)
                                    evi.Add(ev);
                            }
                        }
                    }
                }
            }
            return evi.ToArray();
        }

        private int[] GetEvidenceIds(double posThres, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            // The Id values come out in the same order as the evidence.
            var evi = GetEvidence(posThres, peptideMap);
            var res = new int[evi.Length];
            for (int i = 0; i < res.Length; i++)
            {
                res[i] = evi[i].Id;
            }
            return res;
        }

        /// <summary>
        /// Public form fixed at the 0.4999 cutoff.
        /// </summary>
        public int[] GetEvidenceIds(Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            return GetEvidenceIds(intensityLocThres, peptideMap);
        }

        private int[] GetMsmsIds(double posThres, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            // Concatenates the MS/MS hit ids of every kept evidence item; an id shared by two
            // items appears twice.
            var evi = GetEvidence(posThres, peptideMap);
            List<int> res = new List<int>();
            foreach (var evidence in evi)
            {
                res.AddRange(evidence.MsmsHitIds);
            }
            return res.ToArray();
        }

        public int[] GetMsmsIds(Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            // Public form fixed at the 0.4999 cutoff.
            return GetMsmsIds(intensityLocThres, peptideMap);
        }

        /// <summary>
        /// For every non-decoy protein in every protein group of the site, finds the first site
        /// peptide (in PepIds order) whose sequence occurs in the protein, and records the
        /// accession with the site's zero-based position there. Example: a peptide found at index
        /// 40 with the site at peptide position 3 gives 43. Proteins containing none of the
        /// peptides are left out, so the two outputs stay parallel but can be shorter than the
        /// protein count, and an accession shared by two groups is listed twice.
        /// </summary>
        public string[] GetProteinIds(ProteinSet proteinSet, Dictionary<int, IdentifiedPeptide> peptideMap,
            Dictionary<int, ProteinGroup> proteinMap, out int[] positionsWithinProteins)
        {
            var pgIds = ProtGroupIds.ToArray();
            List<string> protIds = new List<string>();
            List<int> relevantPositions = new List<int>();
            foreach (var pgId in pgIds)
            {
                var pg = proteinMap[pgId];
                var acs = pg.ProteinIds;
                foreach (var ac in acs)
                {
                    var prot = proteinSet.Get(ac);
                    if (prot.Decoy) continue;
                    var aas = prot.AaSequence;
                    // search the peptides
                    for (int pepCount = 0; pepCount < PepIds.Count; pepCount++)
                    {
                        var pepId = PepIds[pepCount];
                        var seq = peptideMap[pepId].Sequence;
                        // IndexOf finds only the first occurrence, so a peptide that occurs twice
                        // in a protein maps to its earlier copy.
                        var ind = aas.IndexOf(seq, StringComparison.InvariantCulture);
                        if (ind < 0) continue;
                        protIds.Add(ac);
                        relevantPositions.Add(ind + PosWithinPep[pepCount]);
                        // One entry per protein: later peptides are not tried once one matches.
                        break;
                    }
                }
            }
            positionsWithinProteins = relevantPositions.ToArray();
            return protIds.ToArray();
        }

        /// <summary>
        /// Takes the first protein id of each group, one per group, in ProtGroupIds order.
        /// </summary>
        public string[] GetLeadingProteinIds(Dictionary<int, ProteinGroup> proteinMap)
        {
            var pgIds = ProtGroupIds.ToArray();
            var protIds = new List<string>();
            foreach (var pgId in pgIds)
            {
                var pg = proteinMap[pgId];
                var acs = pg.ProteinIds;
                protIds.Add(acs[0]); // no matter if isoforms or other non-leading proteins
            }
            return protIds.ToArray();
        }

        /// <summary>
        /// Returns PepIds reordered by descending sequence length. Negating the lengths lets an
        /// ascending ordering put the longest first: lengths 7, 12, 9 become keys -7, -12, -9 and
        /// the order 12, 9, 7.
        /// </summary>
        private IEnumerable<int> GetLongestPeptideIdsFirst(IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var pepData = new int[PepIds.Count];
            for (var count = 0; count < PepIds.Count; count++)
            {
                var pep = peptideMap[PepIds[count]];
                pepData[count] = -pep.Sequence.Length;
            }
            var ind = pepData.Order();
            return PepIds.SubArray(ind);
        }

        /// <summary>
        /// Picks the razor group. Peptides are tried longest first, and for each peptide the groups
        /// are tried in ProtGroupIds order; the first group whose IsRazor holds for that peptide
        /// wins. If no pair matches, a site in exactly one group still gets that group, and any
        /// other site gets -1. The query is lazy, so returning inside the loop stops the search at
        /// the first match.
        /// </summary>
        private int GetRazorProteinGroupId(IDictionary<int, IdentifiedPeptide> peptideMap, IDictionary<int, ProteinGroup> proteinMap)
        {
            var pepIds = GetLongestPeptideIdsFirst(peptideMap);
            foreach (var t in pepIds.SelectMany(pepId => ProtGroupIds,
                    (pepId, t) => new {cs = new {pepId, t}, pg = proteinMap[t]}).
                Where(a => a.pg.IsRazor(a.cs.pepId)).Select(a => a.cs.t))
            {
                return t;
            }
            return ProtGroupIds.Count == 1 ? ProtGroupIds[0] : -1;
        }

        /// <summary>
        /// Same search as GetRazorProteinGroupId, but returns the position within ProtGroupIds,
        /// which PosWithinRazorProt needs to index PosWithinProt. The fallbacks are 0 for a single
        /// group and -1 otherwise.
        /// </summary>
        private int GetRazorProteinGroupIndex(IDictionary<int, IdentifiedPeptide> peptideMap, IDictionary<int, ProteinGroup> proteinMap)
        {
            var pepIds = GetLongestPeptideIdsFirst(peptideMap);
            foreach (var pepId in pepIds)
            {
                for (var index = 0; index < ProtGroupIds.Count; index++)
                {
                    var pg = proteinMap[ProtGroupIds[index]];
                    if (pg.IsRazor(pepId))
                        return index;
                }
            }
            return ProtGroupIds.Count == 1 ? 0 : -1;
        }

        public string GetRazorProteinId(Dictionary<int, IdentifiedPeptide> peptideMap, Dictionary<int, ProteinGroup> proteinMap)
        {
            var id = GetRazorProteinGroupId(peptideMap, proteinMap);
            // Returns the razor group's first protein id, or null when no razor group is found.
            return id == -1 ? null : proteinMap[id].ProteinIds[0];
        }

        /// <summary>
        /// Returns the distinct non-empty protein names from the given annotations; the site's own
        /// state is not used. Output order is the HashSet's enumeration order.
        /// </summary>
        public string[] GetProteinNames(ProteinAnnotation[] protAnnot)
        {
            var names = new HashSet<string>();
            foreach (var annot in protAnnot)
            {
                var pname = annot.ProteinName;
                if (!string.IsNullOrEmpty(pname))
                    names.Add(pname);
            }
            return names.ToArray();
        }

        public string[] GetGeneNames(ProteinAnnotation[] protAnnot)
        {
            var names = new HashSet<string>();
            foreach (var annot in protAnnot)
            {
                var gname = annot.GeneName;
                if (!string.IsNullOrEmpty(gname))
                    names.Add(gname);
            }
            return names.ToArray();
        }

        /// <summary>
        /// Unlike the name and gene variants, descriptions go into a list, so duplicates stay and
        /// input order is kept; only null and empty strings are skipped.
        /// </summary>
        public string[] GetProteinDescriptions(ProteinAnnotation[] protAnnot)
        {
            var names = new List<string>();
            foreach (var annot in protAnnot)
            {
                var desc = annot.Description;
                if (!string.IsNullOrEmpty(desc))
                    names.Add(desc);
            }
            return names.ToArray();
        }

        /// <summary>
        /// Takes IsotopeMsmsEvidence with exactly nmods copies in the given files from GetEvidence,
        /// then keeps only the items whose IsRequantified is true. The three overloads below differ
        /// only in the file restriction (none) and the count rule (exact or at least).
        /// </summary>
        private IsotopeMsmsEvidence[] GetQuantifiableIsotopeMsmsEvidenceRestricted(ICollection<int> fileIndices,
            bool localized, int nmods, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var inds = new List<int>();
            var evL = GetEvidence(localized, nmods, peptideMap, fileIndices, typeof(IsotopeMsmsEvidence), null, null,
                out var norm);
            // This cast cannot fail, because the type filter admits only IsotopeMsmsEvidence.
            var ev = ToIsotopeMsmsEvidence(evL);
            for (var index = 0; index < ev.Length; index++)
            {
                var e = ev[index];
                if (e.IsRequantified)
                    inds.Add(index);
            }
            var indices = inds.ToArray();
            return ev.SubArray(indices);
        }

        private IsotopeMsmsEvidence[] GetQuantifiableIsotopeMsmsEvidenceRestrictedGe(ICollection<int> fileIndices,
            bool localized, int nmods, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var inds = new List<int>();
            var evL = GetEvidenceGe(localized, nmods, peptideMap, fileIndices, typeof(IsotopeMsmsEvidence), null, null,
                out var norm);
            var ev = ToIsotopeMsmsEvidence(evL);
            for (var index = 0; index < ev.Length; index++)
            {
                var e = ev[index];
                if (e.IsRequantified)
                    inds.Add(index);
            }
            var indices = inds.ToArray();
            return ev.SubArray(indices);
        }

        private IsotopeMsmsEvidence[] GetQuantifiableIsotopeMsmsEvidenceRestricted(bool localized, int nmods,
            IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var inds = new List<int>();
            var evL = GetEvidence(localized, nmods, peptideMap, null, typeof(IsotopeMsmsEvidence), null, null,
                out var norm);
            var ev = ToIsotopeMsmsEvidence(evL);
            for (var index = 0; index < ev.Length; index++)
            {
                var e = ev[index];
                if (e.IsRequantified)
                    inds.Add(index);
            }
            var indices = inds.ToArray();
            return ev.SubArray(indices);
        }

        private IsotopeMsmsEvidence[] GetQuantifiableIsotopeMsmsEvidenceRestrictedGe(bool localized, int nmods,
            IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var inds = new List<int>();
            var evL = GetEvidenceGe(localized, nmods, peptideMap, null, typeof(IsotopeMsmsEvidence), null, null,
                out var norm);
            var ev = ToIsotopeMsmsEvidence(evL);
            for (var index = 0; index < ev.Length; index++)
            {
                var e = ev[index];
                if (e.IsRequantified)
                    inds.Add(index);
            }
            var indices = inds.ToArray();
            return ev.SubArray(indices);
        }

        /// <summary>
        /// Ratio between channels ind1 and ind2 from the unmodified forms (zero copies of umod) in
        /// the given files, combining multiplet and isotope MS/MS evidence. No localization cutoff
        /// applies at count 0. Only the ratio and normalized ratio are returned; GetRatio's count
        /// and deviation outputs are discarded.
        /// </summary>
        public void GetUnmodPeptideRatio(HashSet<int> rawFileIndices, out double ratio, out double normalizedRatio,
            int ind1, int ind2, Dictionary<int, IdentifiedPeptide> peptideMap, bool advancedRatios, double pvalThres)
        {
            var evL = GetEvidence(false, 0, peptideMap, rawFileIndices, typeof (MultipletEvidence), null, null, out var norm);
            var ev = ToMultipletEvidence(evL);
            var evI = GetQuantifiableIsotopeMsmsEvidenceRestricted(rawFileIndices, false, 0, peptideMap);
            ProteinRatiosAndSignificance.GetRatio(ind1, ind2, ev, evI, 1, out ratio, out normalizedRatio, out var _, out var _,
                out var _, advancedRatios, pvalThres);
        }

        /// <summary>
        /// Same ratio with no raw file restriction.
        /// </summary>
        public void GetUnmodPeptideRatio(out double ratio, out double normalizedRatio, int ind1, int ind2,
            Dictionary<int, IdentifiedPeptide> peptideMap, bool advancedRatios, double pvalThres)
        {
            var evL = GetEvidence(false, 0, peptideMap, null, typeof(MultipletEvidence), null, null, out var norm);
            var ev = ToMultipletEvidence(evL);
            var evI = GetQuantifiableIsotopeMsmsEvidenceRestricted(false, 0, peptideMap);
            ProteinRatiosAndSignificance.GetRatio(ind1, ind2, ev, evI, 1, out ratio, out normalizedRatio, out var _, out var _,
                out var _, advancedRatios, pvalThres);
        }

        /// <summary>
        /// Special Ge counter, because many sites should correspond to no PTM
        /// </summary>
        private void GetRatioNmodGe(out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev,
            out bool localized, int nmod, ICollection<int> fileIndices, int ind1, int ind2, IDictionary<int, IdentifiedPeptide> peptideMap,
            bool advancedRatios, double pvalThres, out RatioEstimation ratioEstimation)
        {
            // Uses two passes. Evidence with nmod or more copies localized at 0.75 is tried first,
            // and localized stays true if any multiplet or requantified isotope evidence is found.
            // Otherwise the pass is repeated at 0.4999 and localized becomes false. If that is
            // empty too, GetRatio is still called with empty arrays, so every output parameter is
            // assigned.
            localized = true;
            var ev = ToMultipletEvidence(GetEvidenceGe(true, nmod, peptideMap, fileIndices, typeof (MultipletEvidence),
                null, null, out var normEv));
            var evI = GetQuantifiableIsotopeMsmsEvidenceRestrictedGe(fileIndices, true, nmod, peptideMap);
            if (ev.Length + evI.Length > 0)
                ProteinRatiosAndSignificance.GetRatio(ind1, ind2, ev, evI, 1, out ratio, out normalizedRatio, out count, out isoCount,
                    out dev, advancedRatios, pvalThres, out ratioEstimation);
            else // in this case we don't know which modification has been quantified, only that it is localized
            {
                localized = false;
                ev = ToMultipletEvidence(GetEvidenceGe(false, nmod, peptideMap, fileIndices, typeof (MultipletEvidence), null,
                    null, out normEv));
                evI = GetQuantifiableIsotopeMsmsEvidenceRestrictedGe(fileIndices, false, nmod, peptideMap);
                if (ev.Length + evI.Length > 0)
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, ev, evI, 1, out ratio, out normalizedRatio, out count, out isoCount,
                        out dev, advancedRatios, pvalThres, out ratioEstimation);
                else
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, new MultipletEvidence[0], new IsotopeMsmsEvidence[0], 1,
                        out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, pvalThres,
                        out ratioEstimation);
            }
        }

        /// <summary>
        /// Special Ge counter, because many sites should correspond to no PTM
        /// </summary>
        private void GetRatioNmodGe(out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev,
                                    out bool localized, int nmod, int ind1, int ind2, IDictionary<int, IdentifiedPeptide> peptideMap,
                                    bool advancedRatios, double pvalThres, out RatioEstimation ratioEstimation)
        {
            // Same two-pass fallback with no raw file restriction.
            localized = true;
            var ev = ToMultipletEvidence(GetEvidenceGe(true, nmod, peptideMap, null, typeof(MultipletEvidence),
                null, null, out var normEv));
            var evI = GetQuantifiableIsotopeMsmsEvidenceRestrictedGe(true, nmod, peptideMap);
            if (ev.Length + evI.Length > 0)
                ProteinRatiosAndSignificance.GetRatio(ind1, ind2, ev, evI, 1, out ratio, out normalizedRatio, out count, out isoCount,
                    out dev, advancedRatios, pvalThres, out ratioEstimation);
            else // in this case we don't know which modification has been quantified, only that it is localized
            {
                localized = false;
                ev = ToMultipletEvidence(GetEvidenceGe(false, nmod, peptideMap, null, typeof(MultipletEvidence), null,
                    null, out normEv));
                evI = GetQuantifiableIsotopeMsmsEvidenceRestrictedGe(false, nmod, peptideMap);
                if (ev.Length + evI.Length > 0)
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, ev, evI, 1, out ratio, out normalizedRatio, out count, out isoCount,
                        out dev, advancedRatios, pvalThres, out ratioEstimation);
                else
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, new MultipletEvidence[0], new IsotopeMsmsEvidence[0], 1,
                        out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, pvalThres,
                        out ratioEstimation);
            }
        }

        private void GetRatioFixedNmod(out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev,
            out bool localized, int nmod, ICollection<int> fileIndices, int ind1, int ind2, IDictionary<int, IdentifiedPeptide> peptideMap,
            bool advancedRatios, double pvalThres)
        {
            // Exact-count counterpart of GetRatioNmodGe: forms with exactly nmod copies, localized
            // at 0.75 first, then at 0.4999, then empty arrays. This overload uses the GetRatio
            // form that has no RatioEstimation output.
            localized = true;
            var ev = ToMultipletEvidence(GetEvidence(true, nmod, peptideMap, fileIndices, typeof (MultipletEvidence), null, null,
                out var normEv));
            var evI = GetQuantifiableIsotopeMsmsEvidenceRestricted(fileIndices, true, nmod, peptideMap);
            if (ev.Length + evI.Length > 0)
                ProteinRatiosAndSignificance.GetRatio(ind1, ind2, ev, evI, 1, out ratio, out normalizedRatio, out count, out isoCount,
                    out dev, advancedRatios, pvalThres);
            else // in this case we don't know which modification has been quantified, only that it is localized
            {
                localized = false;
                ev = ToMultipletEvidence(GetEvidence(false, nmod, peptideMap, fileIndices, typeof (MultipletEvidence), null, null,
                    out normEv));
                evI = GetQuantifiableIsotopeMsmsEvidenceRestricted(fileIndices, false, nmod, peptideMap);
                if (ev.Length + evI.Length > 0)
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, ev, evI, 1, out ratio, out normalizedRatio, out count, out isoCount,
                        out dev, advancedRatios, pvalThres);
                else
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, new MultipletEvidence[0], new IsotopeMsmsEvidence[0], 1,
                        out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, pvalThres);
            }
        }

        private void GetRatioFixedNmod(out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev, out bool localized,
                                       int nmod, int ind1, int ind2, IDictionary<int, IdentifiedPeptide> peptideMap, bool advancedRatios, double pvalThres,
                                       out RatioEstimation ratioEstimation)
        {
            // Same exact-count fallback over all raw files, also returning the RatioEstimation
            // from whichever GetRatio call runs.
            localized = true;
            var ev = ToMultipletEvidence(GetEvidence(true, nmod, peptideMap, null, typeof(MultipletEvidence), null, null, out var normEv));
            var evI = GetQuantifiableIsotopeMsmsEvidenceRestricted(true, nmod, peptideMap);
            if (ev.Length + evI.Length > 0)
                ProteinRatiosAndSignificance.GetRatio(ind1, ind2, ev, evI, 1, out ratio, out normalizedRatio, out count, out isoCount, out dev,
                    advancedRatios, pvalThres, out ratioEstimation);
            else // in this case we don't know which modification has been quantified, only that it is localized
            {
                localized = false;
                ev = ToMultipletEvidence(GetEvidence(false, nmod, peptideMap, null, typeof(MultipletEvidence), null, null,
                    out normEv));
                evI = GetQuantifiableIsotopeMsmsEvidenceRestricted(false, nmod, peptideMap);
                if (ev.Length + evI.Length > 0)
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, ev, evI, 1, out ratio, out normalizedRatio, out count, out isoCount,
                        out dev, advancedRatios, pvalThres, out ratioEstimation);
                else
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, new MultipletEvidence[0], new IsotopeMsmsEvidence[0], 1,
                        out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, pvalThres, out ratioEstimation);
            }
        }

        /// <summary>
        /// Casts element by element; an element of another type throws InvalidCastException, so
        /// callers pass lists already filtered by type.
        /// </summary>
        private static MultipletEvidence[] ToMultipletEvidence(IList<AbstractEvidence> x)
        {
            var multi = new MultipletEvidence[x.Count];
            for (var i = 0; i < multi.Length; i++)
            {
                multi[i] = (MultipletEvidence)x[i];
            }
            return multi;
        }

        private static IsotopeMsmsEvidence[] ToIsotopeMsmsEvidence(IList<AbstractEvidence> x)
        {
            var multi = new IsotopeMsmsEvidence[x.Count];
            for (var i = 0; i < multi.Length; i++)
            {
                multi[i] = (IsotopeMsmsEvidence) x[i];
            }
            return multi;
        }

        /// <summary>
        /// Same element-wise cast, to IMsmsEvidence.
        /// </summary>
        private static IMsmsEvidence[] ToIMsmsEvidence(IList<AbstractEvidence> x)
        {
            var multi = new IMsmsEvidence[x.Count];
            for (var i = 0; i < multi.Length; i++)
            {
                multi[i] = (IMsmsEvidence)x[i];
            }
            return multi;
        }

        /// <summary>
        /// Fills one slot per modification-count column. Slot i (for i below nmod - 1) uses exactly
        /// i + 1 copies of umod, and the last slot uses nmod or more. Example with nmod 3: slot 0
        /// is exactly one copy, slot 1 exactly two, slot 2 three or more. nmod must be at least 1,
        /// because with 0 the last-slot write indexes -1. ratioEstimation comes only from the last
        /// slot, since the fixed-count overload with files produces none.
        /// </summary>
        public void GetRatioMultiple(out double[] ratio, out double[] normalizedRatio, out int[] count, out int[] isoCount, out double[] dev,
            HashSet<int> fileIndices, out bool[] localized, out int bestIndex, int nmod, int ind1, int ind2, bool advancedRatios,
            double pvalThres, Dictionary<int, IdentifiedPeptide> peptideMap, out RatioEstimation ratioEstimation)
        {
            ratio = new double[nmod];
            normalizedRatio = new double[nmod];
            count = new int[nmod];
            isoCount = new int[nmod];
            dev = new double[nmod];
            localized = new bool[nmod];
            for (int i = 0; i < nmod - 1; i++)
            {
                GetRatioFixedNmod(out ratio[i], out normalizedRatio[i], out count[i], out isoCount[i], out dev[i], out localized[i],
                    i + 1, fileIndices, ind1, ind2, peptideMap, advancedRatios, pvalThres);
            }
            GetRatioNmodGe(out ratio[nmod - 1], out normalizedRatio[nmod - 1], out count[nmod - 1], out isoCount[nmod - 1], out dev[nmod - 1], out localized[nmod - 1],
                nmod, fileIndices, ind1, ind2, peptideMap, advancedRatios, pvalThres, out ratioEstimation);
            bestIndex = GetBestIndex(normalizedRatio, nmod);
        }

        /// <summary>
        /// Same columns over all raw files. Each fixed-count call writes ratioEstimation, but the
        /// last-slot call writes it last, so the returned value belongs to nmod or more copies.
        /// </summary>
        public void GetRatioMultiple(out double[] ratio, out double[] normalizedRatio, out int[] count, out int[] isoCount, out double[] dev,
            out bool[] localized, out int bestIndex, int nmod, int ind1, int ind2, bool advancedRatios, double pvalThres,
            Dictionary<int, IdentifiedPeptide> peptideMap, out RatioEstimation ratioEstimation)
        {
            ratio = new double[nmod];
            normalizedRatio = new double[nmod];
            count = new int[nmod];
            isoCount = new int[nmod];
            dev = new double[nmod];
            localized = new bool[nmod];
            for (int i = 0; i < nmod - 1; i++)
            {
                GetRatioFixedNmod(out ratio[i], out normalizedRatio[i], out count[i], out isoCount[i], out dev[i], out localized[i],
                    i + 1, ind1, ind2, peptideMap, advancedRatios, pvalThres, out ratioEstimation);
            }
            GetRatioNmodGe(out ratio[nmod - 1], out normalizedRatio[nmod - 1], out count[nmod - 1], out isoCount[nmod - 1], out dev[nmod - 1], out localized[nmod - 1],
                nmod, ind1, ind2, peptideMap, advancedRatios, pvalThres, out ratioEstimation);
            bestIndex = GetBestIndex(normalizedRatio, nmod);
        }

        /// <summary>
        /// Returns the first column with a usable normalized ratio, meaning finite and positive.
        /// Example: [NaN, 0, 1.3] gives 2, and a list with no usable value gives -1.
        /// </summary>
        private static int GetBestIndex(IList<double> normalizedRatio, int nmod)
        {
            var bestIndex = -1;
            for (var i = 0; i < nmod; i++)
            {
                var r = normalizedRatio[i];
                if (double.IsNaN(r) || double.IsInfinity(r) || r <= 0) continue;
                bestIndex = i;
                break;
            }
            return bestIndex;
        }

        /// <summary>
        /// Returns one intensity per modification-count column, laid out like GetRatioMultiple:
        /// column i covers exactly i + 1 copies, and the last column nModColumns or more. LFQ and
        /// isotope MS/MS evidence are passed separately to
        /// ProteinRatiosAndSignificance.GetIntensity with the selector which. A given siteProp must
        /// hold one entry per column and narrows that column to one sequence, charge and Counts;
        /// exact-count columns then keep one evidence per raw file, while the last column, built by
        /// GetEvidenceGe, does not. nModColumns must be at least 1.
        /// </summary>
        public double[] GetIntensityMultiple(HashSet<int> rawFileIndices, int which,
            Dictionary<int, IdentifiedPeptide> peptideMap, SiteProperties[] siteProp, int nModColumns)
        {
            var intens = new double[nModColumns];
            var i = 0;
            for (; i < intens.Length - 1; i++)
            {
                intens[i] = ProteinRatiosAndSignificance.GetIntensity(
                    CastMe(GetEvidence(false, i + 1, peptideMap, rawFileIndices, typeof (ILfqEvidence),
                    siteProp != null ? siteProp[i] : null, null, out var _)),
                    GetEvidence(false, i + 1, peptideMap, rawFileIndices,
                    typeof (IsotopeMsmsEvidence), siteProp != null ? siteProp[i] : null, null, out var _), which);
            }
            intens[intens.Length - 1] = ProteinRatiosAndSignificance.GetIntensity(
                CastMe(GetEvidenceGe(false, intens.Length, peptideMap, rawFileIndices, typeof(ILfqEvidence),
                siteProp != null ? siteProp[intens.Length - 1] : null, null, out var _)),
                GetEvidenceGe(false, intens.Length, peptideMap, rawFileIndices,
                typeof (IsotopeMsmsEvidence), siteProp != null ? siteProp[intens.Length - 1] : null, null, out var _), which);
            return intens;
        }

        /// <summary>
        /// Casts each item to ILfqEvidence; an item that does not implement it throws
        /// InvalidCastException.
        /// </summary>
        private ILfqEvidence[] CastMe(AbstractEvidence[] x)
        {
            var multi = new ILfqEvidence[x.Length];
            for (var i = 0; i < multi.Length; i++)
            {
                multi[i] = (ILfqEvidence)x[i];
            }
            return multi;
        }

        /// <summary>
        /// Returns candidate SiteProperties per column, with the same column layout as
        /// GetIntensityMultiple's siteProp argument: exactly i + 1 copies for column i, and the
        /// last column at nModColumns or more.
        /// </summary>
        public SiteProperties[][] GetSitePropertiesMultiple(HashSet<int> rawFileIndices,
            Dictionary<int, IdentifiedPeptide> peptideMap, int nModColumns)
        {
            var prop = new SiteProperties[nModColumns][];
            for (var i = 0; i < prop.Length - 1; i++)
            {
                prop[i] = GetSiteProperties(false, i + 1, peptideMap, rawFileIndices, null);
            }
            prop[prop.Length - 1] = GetSitePropertiesGe(false, prop.Length, peptideMap, rawFileIndices, null);
            return prop;
        }

        /// <summary>
        /// All-files counterpart of GetIntensityMultiple, with no SiteProperties narrowing and with
        /// MultipletEvidence instead of ILfqEvidence as the first evidence kind.
        /// </summary>
        public double[] GetIntensityMultiple(int which, Dictionary<int, IdentifiedPeptide> peptideMap, int nModColumns)
        {
            var intens = new double[nModColumns];
            var i = 0;
            for (; i < intens.Length - 1; i++)
            {
                intens[i] = ProteinRatiosAndSignificance.GetIntensity(
                    CastMe(GetEvidence(false, i + 1, peptideMap, null, typeof (MultipletEvidence), null, null, out var _)),
                    GetEvidence(false, i + 1, peptideMap, null, typeof (IsotopeMsmsEvidence),
                        null, null, out var _), which);
            }
            intens[intens.Length - 1] = ProteinRatiosAndSignificance.GetIntensity(
                CastMe(GetEvidenceGe(false, intens.Length, peptideMap, null, typeof (MultipletEvidence), null, null, out var _)),
                GetEvidenceGe(false, intens.Length, peptideMap, null, typeof (IsotopeMsmsEvidence), null, null, out var _), which);
            return intens;
        }

        /// <summary>
        /// Intensity from forms carrying one or more copies of umod, with the site localized at
        /// 0.4999 or better, in the given files.
        /// </summary>
        public double GetIntensity(HashSet<int> rawFileIndices, int which, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            return ProteinRatiosAndSignificance.GetIntensity(
                CastMe(GetEvidenceGe(false, 1, peptideMap, rawFileIndices, typeof (MultipletEvidence), null, null, out var _)),
                GetEvidenceGe(false, 1, peptideMap, rawFileIndices, typeof (IsotopeMsmsEvidence), null, null, out var _), which);
        }

        /// <summary>
        /// Intensity from the site peptides' unmodified forms (zero copies), which are not filtered
        /// by localization.
        /// </summary>
        public double GetIntensityUnmod(HashSet<int> rawFileIndices, int which, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            return ProteinRatiosAndSignificance.GetIntensity(
                CastMe(GetEvidence(false, 0, peptideMap, rawFileIndices, typeof (MultipletEvidence), null, null, out var _)),
                GetEvidence(false, 0, peptideMap, rawFileIndices, typeof (IsotopeMsmsEvidence),
                    null, null, out var _), which);
        }

        public double GetIntensityUnmod(int which, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            return ProteinRatiosAndSignificance.GetIntensity(
                CastMe(GetEvidence(false, 0, peptideMap, null, typeof (MultipletEvidence), null, null, out var _)),
                GetEvidence(false, 0, peptideMap, null, typeof (IsotopeMsmsEvidence), null, null, out var _), which);
        }

        /// <summary>
        /// Ratio of the razor protein group, delegated to its GetRatio. The flag x is passed
        /// through unchanged.
        /// </summary>
        public void GetProteinRatio(IProteinQuantData combinedData, out double ratio, out double normalizedRatio,
            HashSet<int> rawFileIndices, int ind1, int ind2, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification,
            int minRatioCount, bool advancedRatios, double pvalThres, Dictionary<int, IdentifiedPeptide> peptideMap,
            Dictionary<int, ProteinGroup> proteinMap, bool x)
        {
            var razorId = GetRazorProteinGroupId(peptideMap, proteinMap);
            // Negative covers the -1 returned when no group is razor for any site peptide and the
            // site spans several groups; both outputs are then NaN.
            if (razorId < 0)
            {
                ratio = double.NaN;
                normalizedRatio = double.NaN;
            }
            else
            {
                var p = proteinMap[razorId];
                p.GetRatio(ind1, ind2, rawFileIndices, combinedData, out ratio, out normalizedRatio, out var _, out var _,
                    out var _, quantMode, useCounterparts, restrictProteinQuantification, minRatioCount, advancedRatios,
                    pvalThres, peptideMap, x);
            }
        }

        /// <summary>
        /// One protein-group ratio per entry of ProtGroupIds, in that order, with no razor
        /// selection.
        /// </summary>
        public void GetProteinRatios(IProteinQuantData combinedData, out double[] ratio, out double[] normalizedRatio,
            HashSet<int> rawFileIndices, int ind1, int ind2, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification,
            int minRatioCount, bool advancedRatios, double pvalThres, Dictionary<int, ProteinGroup> proteinMap,
            IDictionary<int, IdentifiedPeptide> peptideMap, bool x)
        {
            ratio = new double[ProtGroupIds.Count];
            normalizedRatio = new double[ProtGroupIds.Count];
            for (var index = 0; index < ProtGroupIds.Count; index++)
            {
                var id = ProtGroupIds[index];
                var p = proteinMap[id];
                p.GetRatio(ind1, ind2, rawFileIndices, combinedData, out ratio[index], out normalizedRatio[index], out var _,
                    out var _, out var _, quantMode, useCounterparts, restrictProteinQuantification, minRatioCount, advancedRatios,
                    pvalThres, peptideMap, x);
            }
        }

        /// <summary>
        /// All-files form of the razor group ratio.
        /// </summary>
        public void GetProteinRatio(IProteinQuantData combinedData, out double ratio, out double normalizedRatio,
            int ind1, int ind2, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification,
            int minRatioCount, bool advancedRatios, double pvalThres,
            Dictionary<int, IdentifiedPeptide> peptideMap, Dictionary<int, ProteinGroup> proteinMap)
        {
            var razorId = GetRazorProteinGroupId(peptideMap, proteinMap);
            if (razorId < 0)
            {
                ratio = double.NaN;
                normalizedRatio = double.NaN;
            }
            else
            {
                var p = proteinMap[razorId];
                p.GetRatio(ind1, ind2, combinedData, out ratio, out normalizedRatio, out var _, out var _, out var _,
                    quantMode, useCounterparts, restrictProteinQuantification, minRatioCount, advancedRatios, pvalThres,
                    peptideMap);
            }
        }

        /// <summary>
        /// All-files form of the per-group ratios.
        /// </summary>
        public void GetProteinRatios(IProteinQuantData combinedData, out double[] ratios, out double[] normalizedRatios,
            int ind1, int ind2, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification,
            int minRatioCount, bool advancedRatios, double pvalThres,
            Dictionary<int, ProteinGroup> proteinMap, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            ratios = new double[ProtGroupIds.Count];
            normalizedRatios = new double[ProtGroupIds.Count];
            for (int i = 0; i < ratios.Length; i++)
            {
                var pgId = ProtGroupIds[i];
                var pg = proteinMap[pgId];
                pg.GetRatio(ind1, ind2, combinedData, out ratios[i], out normalizedRatios[i], out var _, out var _, out var _,
                    quantMode, useCounterparts, restrictProteinQuantification, minRatioCount, advancedRatios,
                    pvalThres, peptideMap);
            }
        }

        private string[] GetSequenceWindows(int len, ProteinSet proteinSet, IDictionary<int, ProteinGroup> proteinMap)
        {
            // One window per protein group, in ProtGroupIds order.
            var res = new string[ProtGroupIds.Count];
            for (int i = 0; i < res.Length; i++)
            {
                res[i] = GetSequenceWindow(i, len, proteinSet, proteinMap);
            }
            return res;
        }

        private string GetSequenceWindow(int pgInd, int len, ProteinSet proteinSet, IDictionary<int, ProteinGroup> proteinMap)
        {
            var pg = proteinMap[ProtGroupIds[pgInd]];
            var seq = pg.GetFirstForwardProteinSequence(proteinSet);
            // Returns an empty string rather than null, so every group gets a string even without
            // a forward protein sequence.
            if (seq == null) return "";
            var pos = PosWithinProt[pgInd];
            return GetSequenceWindow(seq, pos, len);
        }

        public ushort[][] GetModificationWindow(ProteinSet proteinSet,
            IDictionary<int, ProteinGroup> proteinMap, IDictionary<int, IdentifiedPeptide> peptideMap,
            out bool[] peptideTrace)
        {
            // A half-width of 15 gives 31 slots, with the site in slot 15.
            return GetModificationWindow(windowLen, proteinSet, proteinMap, peptideMap, out peptideTrace);
        }

        private const int windowLen = 15;
        private ushort[][] GetModificationWindow(int len, ProteinSet proteinSet, IDictionary<int, ProteinGroup> proteinMap,
            IDictionary<int, IdentifiedPeptide> peptideMap, out bool[] peptideTrace)
        {
            // Slot k of the result lists the modification codes seen k - len residues from the
            // site. The site peptides' own modifications come first; then, for each protein group,
            // those of the group's other peptides are merged in. peptideTrace comes only from the
            // site peptides.
            var peptideMods = GetModsContainingSite(len, out peptideTrace, peptideMap);
            for (int i = 0; i < ProtGroupIds.Count; i++)
            {
                var proteinMods = GetModsNotContainingSite(i, len, proteinMap, peptideMap, proteinSet);
                AddMods(peptideMods, proteinMods);
            }
            return peptideMods;
        }

        /// <summary>
        /// mods2 is null when a group has no forward sequence; each slot is then only passed
        /// through UniqueValues. Otherwise slot i of both arrays is concatenated first. Both arrays
        /// hold 2·len+1 slots, as both builders create them.
        /// </summary>
        private static void AddMods(IList<ushort[]> mods, IList<ushort[]> mods2)
        {
            for (var i = 0; i < mods.Count; i++)
            {
                var m = mods2 != null ? mods[i].Concat(mods2[i]) : mods[i];
                mods[i] = m.UniqueValues();
            }
        }

        /// <summary>
        /// Gathers modifications from the protein group's peptides that are not site peptides,
        /// placed on the same 2·len+1 window around the site's protein position pos. A residue at
        /// peptide position i maps to slot i - pos + len + ind, so a peptide starting at ind = pos
        /// puts its first residue in the centre slot len. Peptides starting after the window end
        /// are skipped.
        /// </summary>
        private ushort[][] GetModsNotContainingSite(int pgInd, int len, IDictionary<int, ProteinGroup> proteinMap,
            IDictionary<int, IdentifiedPeptide> peptideMap, ProteinSet proteinSet)
        {
            var pg = proteinMap[ProtGroupIds[pgInd]];
            var pos = PosWithinProt[pgInd];
            var seq = pg.GetFirstForwardProteinSequence(proteinSet);
            if (seq == null) return null;
            // Window limits are clipped to the protein. Example: pos 5 with len 15 gives start 0
            // and, in a long enough protein, end 20.
            var start = pos - len;
            if (start < 0) start = 0;
            var end = pos + len;
            if (end > seq.Length - 1) end = seq.Length - 1;
            var tr = new HashSet<ushort>[2 * len + 1];
            for (int i = 0; i < tr.Length; i++)
            {
                tr[i] = new HashSet<ushort>();
            }
            var pepIds = new HashSet<int>(PepIds);
            foreach (var pepId in pg.PeptideIds)
            {
                if (pepIds.Contains(pepId)) continue;
                var pep = peptideMap[pepId];
                var b = pep.Sequence;
                var ind = seq.IndexOf(b, StringComparison.InvariantCulture);
                var ind2 = ind + seq.Length - 1;
                if (ind > end) continue;
                if (ind2 < start) continue;
                foreach (var modPep in pep.ModifcationSpecificPeptides)
                {
                    foreach (var ev in modPep.Evidence)
                    {
                        var msms = ev.GetBestScoreMsmsHit();
                        var modState = msms?.TrueModifications;
                        if (modState == null) continue;
                        for (var i = 0; i < modState.Length; i++)
                        {
                            var i2 = i - pos + len + ind;
                            // Residues that fall outside the window are dropped one by one, so a
                            // peptide that only partly overlaps still contributes its overlapping
                            // residues.
                            if (i2 < 0 || i2 >= 2 * len + 1) continue;
                            var mod = modState.GetModificationAt(i);
                            // ushort.MaxValue marks an unmodified residue and is not recorded.
                            const ushort nomod = ushort.MaxValue;
                            if (mod == nomod) continue;
                            tr[i2].Add(mod);
                        }
                    }
                }
            }
            var res = new ushort[tr.Length][];
            for (var i = 0; i < res.Length; i++)
            {
                // Each slot's codes are sorted ascending.
                res[i] = tr[i].ToArray();
                Array.Sort(res[i]);
            }
            return res;
        }

        /// <summary>
        /// Builds the window from the site peptides themselves: only evidence whose best MS/MS hit
        /// has umod at exactly the site position contributes. Peptide position i maps to slot i -
        /// pos + len. Example with len 15 and pos 3: residue 3 lands in centre slot 15 and residue
        /// 0 in slot 12. Positions outside 0..2·len are skipped.
        /// </summary>
        private ushort[][] GetModsContainingSite(int len, out bool[] peptideTrace, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var tr = new HashSet<ushort>[2 * len + 1];
            for (var i = 0; i < tr.Length; i++)
            {
                tr[i] = new HashSet<ushort>();
            }
            peptideTrace = new bool[2 * len + 1];
            for (var index = 0; index < PepIds.Count; index++)
            {
                var pepId = PepIds[index];
                var pep = peptideMap[pepId];
                var pos = PosWithinPep[index];
                foreach (var modPep in pep.ModifcationSpecificPeptides)
                {
                    foreach (var ev in modPep.Evidence)
                    {
                        var msms = ev.GetBestScoreMsmsHit();
                        var modState = msms?.TrueModifications;
                        if (modState == null) continue;
                        var mod = modState.GetModificationAt(pos);
                        if (mod != umod) continue;
                        for (var i = 0; i < modState.Length; i++)
                        {
                            var i2 = i - pos + len;
                            if (i2 < 0 || i2 >= 2 * len + 1) continue;
                            // Set before the no-modification check, so peptideTrace marks every
                            // window slot covered by a contributing peptide, whether or not that
                            // residue is modified.
                            peptideTrace[i2] = true;
                            var m = modState.GetModificationAt(i);
                            const ushort nomod = ushort.MaxValue;
                            if (m == nomod) continue;
                            tr[i2].Add(m);
                        }
                    }
                }
            }
            var res = new ushort[tr.Length][];
            for (var i = 0; i < res.Length; i++)
            {
                res[i] = tr[i].ToArray();
                Array.Sort(res[i]);
            }
            return res;
        }

        /// <summary>
        /// Builds a text window of 2·len+1 characters centred on pos, padded with '_' where it runs
        /// past either end. Example: a 10-residue sequence with pos 2 and len 15 gives start -13
        /// and 13 leading markers, end 17 and 8 trailing markers, and residues 0..9 in the middle,
        /// 31 characters in all.
        /// </summary>
        private static string GetSequenceWindow(string sequence, int pos, int len)
        {
            const char marker = '_';
            var start = pos - len;
            var startI = 0;
            if (start < 0)
            {
                startI = -start;
                start = 0;
            }
            var end = pos + len;
            var endI = 0;
            if (end > sequence.Length - 1)
            {
                endI = end - sequence.Length + 1;
                end = sequence.Length - 1;
            }
            var sb = new StringBuilder();
            for (var i = 0; i < startI; i++)
            {
                sb.Append(marker);
            }
            // When start lies past the last residue, which happens when pos is more than len
            // beyond the end, no residues are copied and only markers are written.
            if (start >= 0 && start < sequence.Length && end < sequence.Length)
                sb.Append(sequence.Substring(start, end - start + 1));
            for (var i = 0; i < endI; i++)
            {
                sb.Append(marker);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Records or replaces one experiment's localization result. Probability, score difference
        /// and evidence index are always set together, so the three dictionaries share their keys
        /// while they are changed only here and by the reader.
        /// </summary>
        public void AddLocalization(string exp, double prob, double diff, int index)
        {
            if (expBestLocProb.ContainsKey(exp))
                expBestLocProb.Remove(exp);
            if (expBestLocScoreDiff.ContainsKey(exp))
                expBestLocScoreDiff.Remove(exp);
            if (expBestLocEvidenceIndex.ContainsKey(exp))
                expBestLocEvidenceIndex.Remove(exp);
            expBestLocProb.Add(exp, prob);
            expBestLocScoreDiff.Add(exp, diff);
            expBestLocEvidenceIndex.Add(exp, index);
        }

        /// <summary>
        /// Records or replaces one experiment's best-score and bestPep evidence indices, always as
        /// a pair.
        /// </summary>
        public void AddBestScore(string exp, int bestScoreIndex, int bestPepIndex)
        {
            if (expBestScoreEvidenceIndex.ContainsKey(exp))
                expBestScoreEvidenceIndex.Remove(exp);
            expBestScoreEvidenceIndex.Add(exp, bestScoreIndex);
            if (expBestPepEvidenceIndex.ContainsKey(exp))
                expBestPepEvidenceIndex.Remove(exp);
            expBestPepEvidenceIndex.Add(exp, bestPepIndex);
        }

        public double GetBestP(string exp)
        {
            // Returns NaN for an experiment with no stored value; GetBestScoreDiff follows the
            // same rule.
            return !expBestLocProb.ContainsKey(exp) ? double.NaN : expBestLocProb[exp];
        }

        public double GetBestScoreDiff(string exp)
        {
            return !expBestLocScoreDiff.ContainsKey(exp) ? double.NaN : expBestLocScoreDiff[exp];
        }

        /// <summary>
        /// Returns the site's position in the given protein group, taken from the first matching
        /// ProtGroupIds entry. A group that is not listed throws a plain Exception.
        /// </summary>
        internal int GetPosWithinProteinGroup(int proteinGroupId)
        {
            for (int i = 0; i < ProtGroupIds.Count; i++)
            {
                if (ProtGroupIds[i] == proteinGroupId)
                    return PosWithinProt[i];
            }
            throw new Exception("Protein group not contained.");
        }

        /// <summary>
        /// Returns the annotations of every non-decoy protein, in any of the site's groups, whose
        /// sequence contains at least one site peptide. Annotation i of a group is paired with its
        /// ProteinIds[i]. Each annotation appears once, judged by ProteinAnnotation equality in
        /// existingNames, in first-seen order.
        /// </summary>
        public ProteinAnnotation[] GetProteinAnnotations(ProteinSet proteinSet, Dictionary<int, IdentifiedPeptide> peptideMap,
            Dictionary<int, ProteinGroup> proteinMap)
        {
            var pgIds = ProtGroupIds.ToArray();
            var protNames = new List<ProteinAnnotation>();
            var existingNames = new HashSet<ProteinAnnotation>();
            foreach (var pgId in pgIds)
            {
                var pg = proteinMap[pgId];
                var acs = pg.ProteinIds;
                for (var i = 0; i < acs.Length; i++)
                {
                    var prot = proteinSet.Get(acs[i]);
                    if (prot.Decoy) continue;
                    var aas = prot.AaSequence;
                    // search the peptides
                    foreach (var pepId in PepIds)
                    {
                        var pepSeq = peptideMap[pepId].Sequence;
                        var ind = aas.IndexOf(pepSeq, StringComparison.InvariantCulture);
                        if (ind < 0) continue;
                        var p = pg.GetProteinAnnotation(i);
                        // With no break after the first match, later peptides of the same protein
                        // reach this check again; the set keeps them from adding the annotation
                        // twice.
                        if (existingNames.Contains(p)) continue;
                        protNames.Add(p);
                        existingNames.Add(p);
                    }
                }
            }
            return protNames.ToArray();
        }

        /// <summary>
        /// A site counts as reverse if any of its peptides is; IsContaminant uses the same
        /// any-peptide rule.
        /// </summary>
        public bool IsReverse(Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            foreach (var pepId in PepIds)
            {
                var pep = peptideMap[pepId];
                if (pep.Reverse)
                    return true;
            }
            return false;
        }

        public bool IsContaminant(Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            foreach (var pepId in PepIds)
            {
                var pep = peptideMap[pepId];
                if (pep.Contaminant)
                    return true;
            }
            return false;
        }

        public int PosWithinRazorProt(Dictionary<int, IdentifiedPeptide> peptideMap, Dictionary<int, ProteinGroup> proteinMap)
        {
            // Returns -1 when no razor group is found. With one group and no razor match, that
            // group's position is used.
            var i = GetRazorProteinGroupIndex(peptideMap, proteinMap);
            if (i < 0)
                return -1;
            return PosWithinProt[i];
        }

        public string[] GetSequenceWindows(ProteinSet proteinSet, Dictionary<int, ProteinGroup> proteinMap)
        {
            return GetSequenceWindows(windowLen, proteinSet, proteinMap);
        }

        /// <summary>
        /// Returns IMsmsEvidence with nmods or more copies localized at 0.4999 or better. When
        /// commonChannels is given, normChannels pairs each item with commonChannels[RawFileIndex].
        /// The overloads below vary the count rule and the file restriction.
        /// </summary>
        private IMsmsEvidence[] GetMsmsEvidenceRestrictedGe(ICollection<int> fileIndices, int nmods,
            IDictionary<int, IdentifiedPeptide> peptideMap, int[][] commonChannels, out int[][] normChannels)
        {
            var evL = GetEvidenceGe(false, nmods, peptideMap, fileIndices, typeof(IMsmsEvidence), null, commonChannels, out normChannels);
            return ToIMsmsEvidence(evL);
        }


        /// <summary>
        /// Exact-count form; for nmods above zero, localization is checked at 0.4999.
        /// </summary>
        private IMsmsEvidence[] GetMsmsEvidenceRestricted(ICollection<int> fileIndices, int nmods,
            IDictionary<int, IdentifiedPeptide> peptideMap, int[][] commonChannels, out int[][] normChannels)
        {
            return ToIMsmsEvidence(GetEvidence(false, nmods, peptideMap, fileIndices, typeof(IMsmsEvidence), null, commonChannels, out normChannels));
        }

        private IMsmsEvidence[] GetMsmsEvidenceRestricted(int nmods, IDictionary<int, IdentifiedPeptide> peptideMap, int[][] commonChannels, out int[][] normChannels)
        {
            return ToIMsmsEvidence(GetEvidence(false, nmods, peptideMap, null, typeof(IMsmsEvidence), null, commonChannels, out normChannels));
        }

        private IMsmsEvidence[] GetMsmsEvidenceRestrictedGe(int nmods, IDictionary<int, IdentifiedPeptide> peptideMap, int[][] commonChannels, out int[][] normChannels)
        {
            return ToIMsmsEvidence(GetEvidenceGe(false, nmods, peptideMap, null, typeof(IMsmsEvidence), null, commonChannels, out normChannels));
        }

        /// <summary>
        /// All-files counterpart of GetIntensity with raw file indices.
        /// </summary>
        public double GetIntensity(int which, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            return ProteinRatiosAndSignificance.GetIntensity(
                CastMe(GetEvidenceGe(false, 1, peptideMap, null, typeof(MultipletEvidence), null, null, out var _)),
                GetEvidenceGe(false, 1, peptideMap, null, typeof(IsotopeMsmsEvidence), null, null, out var _), which);
        }

        public void GetReporterIntensities(int mult, HashSet<int> rawFileIndices, out double[] intens,
            out double[] intensNotCorrected, out int[] counts, bool filterPif, double reporterPif,
            double repFracThreshold, double bpfThreshold, IDictionary<int, IdentifiedPeptide> peptideMap,
            bool onMonoisotopeOnly, ReporterNormalization normalization, int[][] commonChannels,
            double isobaricWeightExponent, bool useFillTime)
        {
            // Reporter intensities come from IMsmsEvidence with one or more localized copies of
            // umod in the given raw files. The channel rows taken from commonChannels are passed
            // alongside, one per evidence item.
            var evL = GetMsmsEvidenceRestrictedGe(rawFileIndices, 1, peptideMap, commonChannels, out var normEvL);
            ProteinRatiosAndSignificance.GetReporterIntensities(filterPif, reporterPif, repFracThreshold, bpfThreshold, mult, evL, normEvL,
                out intens, out intensNotCorrected, out counts, onMonoisotopeOnly,
                normalization, isobaricWeightExponent, useFillTime);
        }

        public void GetReporterIntensitiesMultiple(int mult, HashSet<int> rawFileIndices, out double[][] intens,
            out double[][] intensNotCorrected, out int[][] counts, bool filterPif, double reporterPif,
            double repFracThreshold, double bpfThreshold, IDictionary<int, IdentifiedPeptide> peptideMap,
            bool onMonoisotopeOnly, ReporterNormalization normalization, int[][] commonChannels,
            double isobaricWeightExponent, bool useFillTime)
        {
            // Three rows split by copy count: row 0 is exactly one copy, row 1 exactly two, row 2
            // three or more, each computed independently. Unlike GetRatioMultiple, the row count
            // is fixed at 3.
            intens = new double[3][];
            intensNotCorrected = new double[3][];
            counts = new int[3][];
            var evL = GetMsmsEvidenceRestricted(rawFileIndices, 1, peptideMap, commonChannels, out var normEvL);
            ProteinRatiosAndSignificance.GetReporterIntensities(filterPif, reporterPif, repFracThreshold, bpfThreshold, mult, evL, normEvL,
                out intens[0], out intensNotCorrected[0], out counts[0], onMonoisotopeOnly, normalization, isobaricWeightExponent, useFillTime);
            var evL2 = GetMsmsEvidenceRestricted(rawFileIndices, 2, peptideMap, commonChannels, out var normEvL2);
            ProteinRatiosAndSignificance.GetReporterIntensities(filterPif, reporterPif, repFracThreshold, bpfThreshold, mult, evL2, normEvL2,
                out intens[1], out intensNotCorrected[1], out counts[1], onMonoisotopeOnly,
                normalization, isobaricWeightExponent, useFillTime);
            var evL3 = GetMsmsEvidenceRestrictedGe(rawFileIndices, 3, peptideMap, commonChannels, out var normEvL3);
            ProteinRatiosAndSignificance.GetReporterIntensities(filterPif, reporterPif, repFracThreshold, bpfThreshold, mult, evL3, normEvL3,
                out intens[2], out intensNotCorrected[2], out counts[2], onMonoisotopeOnly, normalization, isobaricWeightExponent, useFillTime);
        }

        public void GetReporterIntensities(int mult, out double[] intens,
            out double[] intensNotCorrected, out int[] counts, bool filterPif, double reporterPif,
            double repFracThreshold, double bpfThreshold, IDictionary<int, IdentifiedPeptide> peptideMap,
            bool onMonoisotopeOnly, ReporterNormalization normalization, int[][] commonChannels,
            double isobaricWeightExponent, bool useFillTime)
        {
            // All-files form over one or more copies.
            var evL = GetMsmsEvidenceRestrictedGe(1, peptideMap, commonChannels, out var normEvL);
            ProteinRatiosAndSignificance.GetReporterIntensities(filterPif, reporterPif, repFracThreshold, bpfThreshold, mult, evL, normEvL,
                out intens, out intensNotCorrected, out counts, onMonoisotopeOnly, normalization, isobaricWeightExponent, useFillTime);
        }

        public void GetReporterIntensitiesMultiple(int mult, out double[][] intens,
            out double[][] intensNotCorrected, out int[][] counts, bool filterPif, double reporterPif,
            double repFracThreshold, double bpfThreshold, IDictionary<int, IdentifiedPeptide> peptideMap,
            bool onMonoisotopeOnly, ReporterNormalization normalization, int[][] commonChannels,
            double isobaricWeightExponent, bool useFillTime)
        {
            // All-files form of the three-row split.
            intens = new double[3][];
            intensNotCorrected = new double[3][];
            counts = new int[3][];
            var evL = GetMsmsEvidenceRestricted(1, peptideMap, commonChannels, out var normEvL);
            ProteinRatiosAndSignificance.GetReporterIntensities(filterPif, reporterPif, repFracThreshold, bpfThreshold, mult, evL, normEvL,
                out intens[0], out intensNotCorrected[0], out counts[0], onMonoisotopeOnly, normalization, isobaricWeightExponent, useFillTime);
            var evL2 = GetMsmsEvidenceRestricted(2, peptideMap, commonChannels, out var normEvL2);
            ProteinRatiosAndSignificance.GetReporterIntensities(filterPif, reporterPif, repFracThreshold, bpfThreshold, mult, evL2, normEvL2,
                out intens[1], out intensNotCorrected[1], out counts[1], onMonoisotopeOnly,
                normalization, isobaricWeightExponent, useFillTime);
            var evL3 = GetMsmsEvidenceRestrictedGe(3, peptideMap, commonChannels, out var normEvL3);
            ProteinRatiosAndSignificance.GetReporterIntensities(filterPif, reporterPif, repFracThreshold, bpfThreshold, mult, evL3, normEvL3,
                out intens[2], out intensNotCorrected[2], out counts[2], onMonoisotopeOnly, normalization, isobaricWeightExponent, useFillTime);
        }

        /// <summary>
        /// Returns the distinct counts of the named modification mod, looked up by string rather
        /// than by umod, on the best MS/MS hit of each IMsmsEvidence with one or more localized
        /// umod copies. The result is sorted ascending and is empty when no such evidence exists.
        /// Example: best hits with counts 1, 2, 1 give [1, 2].
        /// </summary>
        public int[] GetModCounts(string mod, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            var cs = new HashSet<int>();
            var evL = GetEvidenceGe(false, 1, peptideMap, null, typeof(IMsmsEvidence), null, null, out var _);
            foreach (var ev in evL)
            {
                var best = ev.GetBestScoreMsmsHit();
                if (best != null)
                    cs.Add(best.GetModCount(mod));
            }
            var res = cs.ToArray();
            Array.Sort(res);
            return res;
        }
    }
}
