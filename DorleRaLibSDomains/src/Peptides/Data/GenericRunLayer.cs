/*
 * Holds the per-run, per-polarity identification stores and turns search results into filtered
 * stores and peptide evidence. Init must run first: it fixes the polarity, creates the output
 * folder and builds every store from BasePath plus a suffix, so other members see null stores
 * until then. The Filter methods call ReadCalibration, prune candidates in one or two passes, drop
 * rows left empty and write the store back; the Copy methods snapshot a filtered store into its
 * All twin. Lookups search the multiplet, then isotope, then peak store, and the AddMatches
 * methods attach matched multiplets to peptides as evidence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Num.Vector;
using BaseLibS.Ms;
using BaseLibS.Ms.Data.Protein;
using BaseLibS.Param;
using BaseLibS.Util;

using DorleRaLibS.Base;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data.PlistData;
using DorleRaLibS.Domains.Peptides.Denovo;
using DorleRaLibS.Domains.Peptides.Dependent;
using DorleRaLibS.Domains.Peptides.Features;
using DorleRaLibS.Domains.Peptides.MassDiff;
using DorleRaLibS.Domains.Peptides.Matching;
using DorleRaLibS.Domains.Peptides.Search;
using DorleRaLibS.Domains.Peptides.Data.RunTypes;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Evidence;
using MsLib.Data.Protein;
using MsLib.Predict.Rank;
using MsLib.Search;
using MsLib.Util;

namespace DorleRaLibS.Domains.Peptides.Data
{
    /// <summary>
    /// Abstract base for one raw file's search results; subclasses provide the raw file, the peak
    /// list, calibration, multiplet mass errors, amino-acid counts and the MS/MS scans of a
    /// multiplet, while this class owns the identification stores built on those.
    /// </summary>
    public abstract class GenericRunLayer : IDisposable
    {
        #region Overridables

        public abstract RawFileLayer RawFileLayer { get; }

        public abstract string RawFileName { get; }

        public abstract string RawFileFolder { get; }

        /// <summary>
        /// Loads calibration before filtering; every Filter method calls it first, so the mass
        /// errors returned by GetMultipletMassError can depend on it.
        /// </summary>
        public abstract void ReadCalibration();

        /// <summary>
        /// Returns the multiplet's mass error for a candidate mass; the filters accept a candidate
        /// when its absolute DeltaMass is at most six times this value.
        /// </summary>
        protected abstract double GetMultipletMassError(int id, double mass);

        /// <summary>
        /// Returns the amino-acid counts of a multiplet, passed to FitsAaCounts together with the
        /// symbols from GetAllAas and the conflicting labelled amino acids.
        /// </summary>
        protected abstract int[] GetMultipletAacounts(int index);

        public abstract void FillProteinToPepTableDia(Dictionary<string, Dictionary<string, byte>> protIdToPepSeqs, double psmFdr); 

        /// <summary>
        /// MS/MS scan numbers linked to a multiplet; the multiplet lookups walk these numbers
        /// through the identification stores.
        /// </summary>
        protected abstract int[] GetMsmsScanNumbersForMultiplet(int mid);

        public abstract (string, double) GetBestSequenceForMultiplet(int index);

        public abstract GenericPeakListLayerData GenericPeakListLayer { get; }

        public abstract void ProcessDiaPeptides(IdentifiedPeptide[] identifiedPeptides, string[] peptideSequences, int fileIndex, Dictionary<string,int> proteinIdToGroupIndex, DiaQuantMethod diaQuantMethod, DiaFeatureQuantMethod diaFeatureQuantMethod, int diaTopNForQuant);

        /// <summary>
        /// Set by Init; chooses the "p0" or "n0" subfolder in BasePath, so it must be set before
        /// BasePath is read.
        /// </summary>
        internal bool Positive { get; set; }


        #endregion

        #region Properties
        
        /// <summary>
        /// Folder plus file stem shared by every store file; suffixes are appended by string
        /// concatenation, not as path parts. Example: folder "runs", file "A1", positive polarity
        /// gives runs/A1/p0/A1 (separator per platform), and a suffix then extends the last part.
        /// </summary>
        public string BasePath
        {
            get
            {
                return Path.Combine(RawFileFolder,RawFileName, Positive  ? "p0" : "n0", RawFileName);
            }
        }

        /// <summary>
        /// Multiplet-query identifications; FilterMultiIdentifications prunes and rewrites this
        /// store, and the lookup methods below read its rows.
        /// </summary>
        public Identifications MultiIdentifications { get; private set; }

        /// <summary>
        /// Snapshot of MultiIdentifications written by CopyMultiIdentifications; GetPeptideAll and
        /// GetPsmInfo read from the All stores instead of the filtered ones.
        /// </summary>
        public Identifications MultiIdentificationsAll { get; private set; }

        /// <summary>
        /// Sp store keyed by multiplet index rather than by scan; consulted only when
        /// mqpar.secondPeptide is set and the run is neither timsDda nor DIA.
        /// </summary>
        public IdentificationsSp MultiIdentificationsSp { get; set; }

        public IdentificationsSpCross MultiIdentificationsSpCross { get; set; }

        public IdentificationsCross MultiIdentificationsCross { get; private set; }

        /// <summary>
        /// MS3 cross-link store; its file name is the multiplet cross name plus "_" and Suffix.ms3.
        /// </summary>
        public IdentificationsCross MultiIdentificationsCrossMs3 { get; private set; }

        public Identifications IsotopeIdentifications { get; private set; }

        public Identifications IsotopeIdentificationsAll { get; private set; }

        public IdentificationsCross IsotopeIdentificationsCross { get; private set; }

        public Identifications PeakIdentifications { get; private set; }

        public Identifications PeakIdentificationsAll { get; private set; }

        public IdentificationsCross PeakIdentificationsCross { get; private set; }

        public IdentificationsCross PeakIdentificationsCrossMs3 { get; private set; }

        public DependentIdentifications MultiDpi { get; set; }

        public DependentIdentifications IsoDpi { get; set; }

        public DenovoIdentifications DenovoIdentifications { get; set; }

        public MassDiffIdentifications MassDiffIdentifications { get; set; }

        public Results Results { get; set; }

        public MsmsData MsmsData { get; set; }

        public Ms3Data Ms3Data { get; set; }

        public LibraryMatchData LibraryMatchData { get; set; }

        public ReQuantResult ReQuantResult { get; set; }

        internal NeucodeQuantResult NeucodeQuantResult { get; set; }

        public IsotopeCalculationResults IsotopeCalculationResult { get; set; }

        /// <summary>
        /// Init sets this to false; when true, FilterMultiIdentificationsCross drops a candidate
        /// whose two peptides both have FragOverlap zero.
        /// </summary>
        public bool IsFragmentOverlapFilteringOn { get; private set; }

        /// <summary>
        /// Binds this layer to a polarity and builds each store from BasePath plus its suffix; no
        /// store exists before this runs.
        /// </summary>
        internal void Init(bool positive)
        {
            Positive = positive;
            // Only the parent of BasePath is created, because the last part of BasePath is a file
            // stem, not a folder; CreateDirectory also makes any missing parents.
            if (!Directory.Exists(Path.GetDirectoryName(BasePath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(BasePath));
            }
            MultiIdentifications = new Identifications(BasePath + Suffix.Iden(QueryType.Multiplet));
            IsotopeIdentifications = new Identifications(BasePath + Suffix.Iden(QueryType.Isotope));
            PeakIdentifications = new Identifications(BasePath + Suffix.Iden(QueryType.Peak));
            MultiIdentificationsAll = new Identifications(BasePath + Suffix.IdenAll(QueryType.Multiplet));
            IsotopeIdentificationsAll = new Identifications(BasePath + Suffix.IdenAll(QueryType.Isotope));
            PeakIdentificationsAll = new Identifications(BasePath + Suffix.IdenAll(QueryType.Peak));
            MultiIdentificationsCross = new IdentificationsCross(BasePath + Suffix.IdenCross(QueryType.Multiplet));
            IsotopeIdentificationsCross = new IdentificationsCross(BasePath + Suffix.IdenCross(QueryType.Isotope));
            PeakIdentificationsCross = new IdentificationsCross(BasePath + Suffix.IdenCross(QueryType.Peak));
            // The MS3 stores reuse the cross suffix with "_" and Suffix.ms3 appended, so they
            // never share a file with the plain cross stores.
            MultiIdentificationsCrossMs3 = new IdentificationsCross(BasePath + Suffix.IdenCross(QueryType.Multiplet) + "_" + Suffix.ms3);
            PeakIdentificationsCrossMs3 = new IdentificationsCross(BasePath + Suffix.IdenCross(QueryType.Peak) + "_" + Suffix.ms3);

            MultiIdentificationsSp = new IdentificationsSp(BasePath + Suffix.idenSp);
            MultiIdentificationsSpCross = new IdentificationsSpCross(BasePath + Suffix.idenSpCross);
            MultiDpi = new DependentIdentifications(BasePath + Suffix.Dep(QueryType.Multiplet));
            IsoDpi = new DependentIdentifications(BasePath + Suffix.Dep(QueryType.Isotope));
            DenovoIdentifications = new DenovoIdentifications(BasePath + Suffix.tags);
            MassDiffIdentifications = new MassDiffIdentifications(BasePath + Suffix.mDiff);
            Results = new Results(BasePath + Suffix.res);
            MsmsData = new MsmsData(BasePath + Suffix.aplBin, BasePath + Suffix.aplInd);
            Ms3Data = new Ms3Data(BasePath + Suffix.aplBin3, BasePath + Suffix.aplInd3);
            LibraryMatchData = new LibraryMatchData(BasePath + Suffix.libMatch);
            // The requant, neucode and isotope-calculation results follow the same
            // BasePath-plus-suffix naming as the identification stores.
            var fileName = BasePath + Suffix.requant;
            ReQuantResult = new ReQuantResult(fileName);
            var neucodeFile = BasePath + Suffix.neuQuant;
            NeucodeQuantResult = new NeucodeQuantResult(neucodeFile);
            var isoCalcfile = BasePath + Suffix.isoCalc;
            IsotopeCalculationResult = new IsotopeCalculationResults(isoCalcfile);
            IsFragmentOverlapFilteringOn = false;
        }

        /// <summary>
        /// Transfers identified peptides onto this run's multiplets from matched mass lists. A
        /// match is used only if it has an entry for fileIndex, its multiplet exists, the multiplet
        /// is not already identified here, its sequence is in peptideSequences and its scores pass
        /// ValidMatchScore; the match q-value comes from the mbrFdr file when that applies.
        /// </summary>
        public void ProcessMatchedPeptides(int fileIndex, IdentifiedPeptide[] identifiedPeptides,
            string[] peptideSequences, MassList[] matches, DorleRaParams mqpar,
            ReporterQuantResult rqr, GroupParams groupParams)
        {
            int[] matchMultipletIds = null;
            double[] matchErrors = null;
            // The mbrFdr file is read only when match-between-runs FDR is on and this group
            // receives matches (MatchTo or MatchFromAndTo); otherwise every match gets a NaN
            // error.
            if (mqpar.matchBetweenRunsFdr)
            {
                var matchType = groupParams.GetMatchType();
                if (matchType == MatchType.MatchFromAndTo || matchType == MatchType.MatchTo)
                {
                    var reader = FileUtils.GetBinaryReader(BasePath + Suffix.mbrFdr);
                    // Read order must follow the file layout: an int array of multiplet ids, one
                    // double array that is skipped, then the double array of errors parallel to
                    // the ids.
                    matchMultipletIds = FileUtils.ReadInt32Array(reader);
                    FileUtils.ReadDoubleArray(reader);
                    matchErrors = FileUtils.ReadDoubleArray(reader);
                    reader.Close();
                }
            }
            // Collects the MS/MS ids of matched multiplets that have MS/MS scans; filled by the
            // private AddMatches.
            var matchedMsmsIds = new HashSet<int>();
            foreach (var match in matches)
            {
                int index = match.GetIndexFromFileIndex(fileIndex); // fileIndex tells the experiment number here
                if (index < 0) continue;
                int multipletId = match.GetMultipletIndex(index);
                // NaN marks a match whose multiplet has no entry in the mbrFdr arrays.
                double matchErr = double.NaN; // no match
                if (matchMultipletIds != null)
                {
                    // BinarySearch needs matchMultipletIds in ascending order; a negative result
                    // leaves the error at NaN.
                    int j = Array.BinarySearch(matchMultipletIds, multipletId);
                    if (j >= 0) matchErr = matchErrors[j];
                }
                Multiplet labelCluster = GenericPeakListLayer.GetMultiplet(multipletId);
                if (labelCluster == null) continue;
                // Skips multiplets that already have their own identification, either a scan whose
                // HighestScoringCorrect flag is set or an entry in the Sp store, so transferred
                // evidence is never added on top of a direct one.
                if (MultipletIsIdentified(multipletId)) continue;

                // BinarySearch needs peptideSequences sorted with the default string comparer,
                // with identifiedPeptides in the same order; a miss skips the match.
                int peptideIndex = Array.BinarySearch(peptideSequences, match.PeptideInfo.Sequence);
                if (peptideIndex < 0) continue;
                if (ValidMatchScore(match, mqpar))
                    AddMatches(identifiedPeptides[peptideIndex], match.PeptideInfo.GetTrueModifications(),
                      fileIndex, multipletId, labelCluster, GenericPeakListLayer,
                      RawFileLayer, match.PeptideInfo.ModProbabilities, match.AvMass,
                      match.AvCalibTime, match.AvIonMob, match.PeptideInfo.Score, matchErr,
                      groupParams, rqr, matchedMsmsIds);
            }
        }

        /// <summary>
        /// Attaches unidentified peptide features to this run's multiplets. matches is a slice
        /// whose position maps to a peptide index: i + startInd - peptideSplitStartInd. Example:
        /// startInd 100, peptideSplitStartInd 80, i 5 gives index 25; indices outside
        /// unidentifiedPeptides are skipped.
        /// </summary>
        public void ProcessMatchedPeptides(int fileIndex, UnidentifiedPeptide[] unidentifiedPeptides, MassList[] matches,
          int startInd, double timeTol, ReporterQuantResult rqr, GroupParams groupParams, int peptideSplitStartInd)
        {
            for (int i = 0; i < matches.Length; i++)
            {
                var match = matches[i];
                int index = match.GetIndexFromFileIndex(fileIndex); // fileIndex tells the experiment number here
                if (index < 0) continue;
                int multipletId = match.GetMultipletIndex(index);
                Multiplet labelCluster = GenericPeakListLayer.GetMultiplet(multipletId);
                if (labelCluster == null) continue;
                int peptideIndex = i + startInd - peptideSplitStartInd;
                if (peptideIndex < 0 || peptideIndex >= unidentifiedPeptides.Length) continue;
                AddMatches(unidentifiedPeptides[peptideIndex], fileIndex, multipletId,
                  labelCluster, RawFileLayer, GenericPeakListLayer,
                  match.AvCalibTime, timeTol, rqr, groupParams);
            }
        }

        /// <summary>
        /// Adds evidence only when the multiplet's calibrated retention time lies within timeTol of
        /// matchTime. Example: calibrated 30.2, match 30.0, tolerance 0.5 gives a difference of
        /// 0.2, so evidence is added; at 30.6 nothing is added. Multiplets with MS/MS scans get
        /// MS/MS evidence, and the others get multiplet-only evidence.
        /// </summary>
        public static void AddMatches(UnidentifiedPeptide peptide, int fileIndex, int multipletId,
          Multiplet m, RawFileLayer rf, GenericPeakListLayerData peakList, double matchTime, double timeTol,
          ReporterQuantResult rqr, GroupParams param)
        {
            double calibTime = peakList.GetCalibratedRtFromRt(m.RetentionTime);
            if (Math.Abs(calibTime - matchTime) <= timeTol)
            {
                var dmsmsIds = peakList.GetMsmsIdsForMultiplet(multipletId);
                if (dmsmsIds.Length > 0)
                {
                    var multipletMatch = new UnidentifiedMultipletMsmsEvidence(multipletId, fileIndex, peakList.GetMultipletCharge(multipletId),
                      calibTime, matchTime, m.RetentionTime, m.RetentionTimeMin, m.RetentionTimeMax, m.Ratios, m.Shifts, m.NormalizedRatios,
                      m.Intensities, m.IntensityCorrection, m.Mass, m.UncalibratedMass, m.HighestPeakMzs, m.Npoints, m.Niso, m.Nscans, m.MassDiffs);
                    // Reporter results are attached per MS/MS scan: reporterIonMs2 reads the MS2
                    // scan itself, and reporterIonMs3 reads each dependent MS3 scan; any other
                    // reporter run type adds none.
                    if (param.lcmsRunType.IsReporterQuant)
                    {
                        foreach (var dmsms in dmsmsIds)
                        {
                            if (param.lcmsRunType.Equals(LcmsRunTypes.reporterIonMs2))
                            {
                                var reporterResult = Identifications.GetReporterResultMs2(peakList, rf, rqr, dmsms);
                                multipletMatch.AddReporterResult(reporterResult);
                            }
                            else if (param.lcmsRunType.Equals(LcmsRunTypes.reporterIonMs3))
                            {
                                // Ms2DependentMs3Inds is indexed by the MS/MS id and gives the MS3
                                // scans that follow it; each one adds a separate reporter result.
                                var ms3indices = rf.Ms2DependentMs3Inds[dmsms];
                                foreach (var ms3ind in ms3indices)
                                {
                                    var reporterResult = Identifications.GetReporterResultMs3(rqr, ms3ind);
                                    multipletMatch.AddReporterResult(reporterResult);
                                }
                            }
                        }
                    }
                    peptide.AddEvidence(multipletMatch);
                }
                else
                {
                    peptide.AddEvidence(new UnidentifiedMultipletOnlyEvidence(multipletId, fileIndex, peakList.GetMultipletCharge(multipletId),
                      calibTime, matchTime, m.RetentionTime, m.RetentionTimeMin, m.RetentionTimeMax, m.Ratios, m.Shifts,
                      m.NormalizedRatios, m.Intensities, m.IntensityCorrection, m.Mass, m.UncalibratedMass, m.HighestPeakMzs, m.Npoints, m.Niso, m.Nscans, m.MassDiffs));
                }
            }
        }

        /// <summary>
        /// Two-pass filter of the Sp store, whose rows are keyed by multiplet index. Pass one drops
        /// candidates that fail the amino-acid count check or have invalid modifications. Pass two
        /// drops candidates outside the mass tolerance. Rows left empty are removed from every
        /// parallel array, and the store is sorted and written.
        /// </summary>
        public void FilterMultiIdentificationsSp(bool doMassFiltering, GroupParams param, bool filterAaCounts)
        {
            ReadCalibration();
            var confAas = MolUtil.GetConflictingAas(param.GetLabels().Concat());
            // In this store the row key is already a multiplet index, so it goes straight into
            // GetMultipletAacounts and GetMultipletMassError.
            int[] scanNumbers = MultiIdentificationsSp.MultipletIndices;
            AndromedaPeptide[][] peptides = new AndromedaPeptide[scanNumbers.Length][];

            var aaSymbols = AminoAcids.GetSingleLetters(param.GetAllAas());
            for (int i = 0; i < scanNumbers.Length; i++)
            {
                var mia = GetMultipletAacounts(scanNumbers[i]);
                var ps = MultiIdentificationsSp.GetPeptidesAt(i);
                var filteredList = new List<AndromedaPeptide>();
                foreach (var p in ps)
                {
                    // The amino-acid count check applies only when requested and the multiplicity
                    // exceeds one.
                    if (filterAaCounts && param.Multiplicity > 1 && !p.FitsAaCounts(aaSymbols, mia, confAas))
                        continue;

                    if (!p.ValidModifications()) continue;
                    filteredList.Add(p);
                }
                peptides[i] = filteredList.ToArray();
            }
            // The store must hold the pass-one lists before pass two, because pass two reads rows
            // back through GetPeptidesAt.
            MultiIdentificationsSp.SetData(peptides);

            for (int i = 0; i < scanNumbers.Length; i++)
            {
                int mid = scanNumbers[i];
                var ps = MultiIdentificationsSp.GetPeptidesAt(i);
                var filteredList = new List<AndromedaPeptide>();
                foreach (var p in ps)
                {
                    double relativeMassErr = GetMultipletMassError(mid, p.Mass);
                    // Example: a mass error of 0.5 allows an absolute DeltaMass up to 3.0, so 2.8
                    // passes and -3.2 fails; with doMassFiltering off, every candidate passes.
                    bool valid = Math.Abs(p.DeltaMass) <= 6 * relativeMassErr;
                    if (valid || !doMassFiltering)
                        filteredList.Add(p);
                }
                peptides[i] = filteredList.ToArray();
            }
            // Compaction: row lengths [2,0,1] give keepInds [0,2] and cnt 2, and every parallel
            // array is then cut with the same indices to stay aligned.
            int cnt = 0;
            int[] keepInds = new int[scanNumbers.Length];
            for (int i = 0; i < scanNumbers.Length; i++)
                if (peptides[i].Length != 0)
                    keepInds[cnt++] = i;
            Array.Resize(ref keepInds, cnt);
            peptides = peptides.SubArray(keepInds);
            scanNumbers = scanNumbers.SubArray(keepInds);
            // The scan numbers, fixed modifications and HighestScoringCorrect flags are read from
            // the store and cut with the same keepInds, so each kept row keeps its own values.
            int[] scanNumbers2 = MultiIdentificationsSp.ScanNumbers.SubArray(keepInds);
            var fixedMods = MultiIdentificationsSp.FixedModifications.SubArray(keepInds);
            var hsc = MultiIdentificationsSp.HighestScoringCorrect.SubArray(keepInds);
            MultiIdentificationsSp.SetData(peptides, scanNumbers, scanNumbers2, fixedMods, hsc);
            MultiIdentificationsSp.SortMultipletIndices();
            MultiIdentificationsSp.Write();
        }

        /// <summary>
        /// Two-pass filter for cross-link results. The source is the Sp cross store when
        /// doesSearchSpCross is set, else the MS3 store when isMs3Cleavable is set, else the plain
        /// cross store. Pass one applies amino-acid, modification, minMatchXl and fragment-overlap
        /// checks and keeps the best survivor's forward and half-decoy flags. Pass two applies mass
        /// and composition checks. Empty rows are then dropped and the chosen store is rewritten.
        /// </summary>
        public void FilterMultiIdentificationsCross(bool doMassFiltering, bool filterAaCounts, GroupParams param, bool filterComposition, ProteinSet proteinSet, bool doesSearchSpCross = false, bool isMs3Cleavable = false)
        {
            ReadCalibration();
            var minMatchXl = param.minMatchXl;
            var aaSymbols = AminoAcids.GetSingleLetters(param.GetAllAas());
            var confAas = MolUtil.GetConflictingAas(param.GetLabels().Concat());
            // For the Sp cross store, scanNumbers holds multiplet indices and scanNumbers2 the
            // MS/MS scan numbers; for the other two stores both are the same ScanNumbers array.
            int[] scanNumbers = doesSearchSpCross ? MultiIdentificationsSpCross.MultipletIndices : isMs3Cleavable ? MultiIdentificationsCrossMs3.ScanNumbers : MultiIdentificationsCross.ScanNumbers;
            int[] scanNumbers2 = doesSearchSpCross ? MultiIdentificationsSpCross.ScanNumbers : isMs3Cleavable ? MultiIdentificationsCrossMs3.ScanNumbers : MultiIdentificationsCross.ScanNumbers;
            var fixedMod = doesSearchSpCross ? MultiIdentificationsSpCross.FixedModifications : isMs3Cleavable ? MultiIdentificationsCrossMs3.FixedModifications : MultiIdentificationsCross.FixedModifications;
            var hsc = doesSearchSpCross ? MultiIdentificationsSpCross.HighestScoringCorrect : isMs3Cleavable ? MultiIdentificationsCrossMs3.HighestScoringCorrect : MultiIdentificationsCross.HighestScoringCorrect;
            var hsDecoy = doesSearchSpCross ? MultiIdentificationsSpCross.HighestScoringHalfDecoy : isMs3Cleavable ? MultiIdentificationsCrossMs3.HighestScoringHalfDecoy : MultiIdentificationsCross.HighestScoringHalfDecoy;
            AndromedaPeptide[][] peptides = new AndromedaPeptide[scanNumbers.Length][];
            int[] msmsIds = new int[scanNumbers.Length];
            int[] myScanNumbers = new int[scanNumbers.Length];
            ushort[][] myFixedMods = new ushort[scanNumbers.Length][];
            bool[] hsc2 = new bool[scanNumbers.Length];
            bool[] hsHD2 = new bool[scanNumbers.Length];
            for (int i = 0; i < scanNumbers.Length; i++)
            {
                // Only the plain cross store maps MS/MS scans to multiplets here; a scan with no
                // multiplet gets an empty row, which pass two then drops.
                if (!doesSearchSpCross && !isMs3Cleavable)
                {
                    var mIndInfo = GenericPeakListLayer.GetMultipletInfoForMsmsScanNumber(scanNumbers[i]);
                    if (mIndInfo == null)
                    {
                        peptides[i] = new AndromedaPeptide[0];
                        continue;
                    }
                }

                var mInd = doesSearchSpCross ? scanNumbers[i] : isMs3Cleavable ? scanNumbers[i] : GenericPeakListLayer.GetMultipletInfoForMsmsScanNumber(scanNumbers[i])[0];
                // MS3 rows get an empty amino-acid count array instead of a multiplet lookup.
                var mia = isMs3Cleavable ? new int[0] : GetMultipletAacounts(mInd);
                var ps = doesSearchSpCross ? MultiIdentificationsSpCross.GetPeptidesAt(i) : isMs3Cleavable ? MultiIdentificationsCrossMs3.GetPeptidesAt(i) : MultiIdentificationsCross.GetPeptidesAt(i);
                var filteredList = new List<AndromedaPeptide>();
                // The score floor of 0.0 means a row whose surviving candidates all score 0 or
                // less never sets found, so its original flags are kept at 391.
                double maxPeptideScore = 0.0;
                bool forward2 = false;
                bool halfDecoy2 = false;
                bool found = false;
                foreach (var p in ps)
                {
                    if (filterAaCounts && param.Multiplicity > 1 && !p.FitsAaCounts(aaSymbols, mia, confAas)) continue;
                    if (!p.ValidModifications()) continue;
                    // Candidates below the group's minMatchXl in MinCountCross are removed.
                    if (p.MinCountCross < minMatchXl) continue;
                    if (IsFragmentOverlapFilteringOn && p.Peptide1.FragOverlap == 0 && p.Peptide2.FragOverlap == 0) continue;
                    filteredList.Add(p);
                    if (p.Score > maxPeptideScore)
                    {
                        maxPeptideScore = p.Score;
                        forward2 = p.IsForward(proteinSet);
                        halfDecoy2 = p.IsHalfDecoy(proteinSet);
                        found = true;
                    }
                }
                peptides[i] = filteredList.ToArray();
                msmsIds[i] = scanNumbers2[i];
                myFixedMods[i] = fixedMod[i];
                myScanNumbers[i] = scanNumbers[i];
                // The flags are replaced only when a surviving candidate beat the 0.0 floor;
                // otherwise the stored HighestScoringCorrect and HighestScoringHalfDecoy values
                // carry over.
                if (filteredList.Count > 0 & found)
                {
                    hsc2[i] = forward2;
                    hsHD2[i] = halfDecoy2;
                }
                else
                {
                    hsc2[i] = hsc[i];
                    hsHD2[i] = hsDecoy[i];
                }
            }
            // The pass-one lists are written into the chosen store so that pass two reads them
            // back through GetPeptidesAt.
            if (doesSearchSpCross)
            {
                MultiIdentificationsSpCross.SetData(peptides, myScanNumbers, msmsIds, myFixedMods, hsc2, hsHD2);
            }
            else if (!doesSearchSpCross && !isMs3Cleavable)
            {
                MultiIdentificationsCross.SetData(msmsIds, peptides, myFixedMods, hsc2, hsHD2);
            }
            else
            {
                MultiIdentificationsCrossMs3.SetData(msmsIds, peptides, myFixedMods, hsc2, hsHD2);
            }

            int cnt = 0;
            int[] keepInds = new int[scanNumbers.Length];
            for (int i = 0; i < scanNumbers.Length; i++)
            {
                Modification[] fms = null;
                // Fixed modifications are turned into Modification objects only when the
                // composition filter needs them.
                if (filterComposition) fms = Tables.FromIndices(fixedMod[i]);
                if (!doesSearchSpCross)
                {
                    // MS3 rows get an empty array so the null check passes, and they use multiplet
                    // index 0 at the next step.
                    var mIndInfo = isMs3Cleavable ? new int[0] : GenericPeakListLayer.GetMultipletInfoForMsmsScanNumber(scanNumbers[i]);
                    if (mIndInfo == null)
                    {
                        peptides[i] = new AndromedaPeptide[0];
                        continue;
                    }
                }
                var mInd = doesSearchSpCross ? scanNumbers[i] : isMs3Cleavable ? 0 : GenericPeakListLayer.GetMultipletInfoForMsmsScanNumber(scanNumbers[i])[0];
                var ps = doesSearchSpCross ? MultiIdentificationsSpCross.GetPeptidesAt(i) : isMs3Cleavable ? MultiIdentificationsCrossMs3.GetPeptidesAt(i) : MultiIdentificationsCross.GetPeptidesAt(i);
                double maxPeptideScore = 0.0;
                int maxPeptideIndex = 0;
                var filteredList = new List<AndromedaPeptide>();
                for (int j = 0; j < ps.Length; j++)
                {
                    var p = ps[j];
                    bool valid = true;
                    if (doMassFiltering && !doesSearchSpCross)
                    {
                        double relativeMassErr = GetMultipletMassError(mInd, p.Mass);
                        valid = Math.Abs(p.DeltaMass) <= 6 * relativeMassErr;
                    }
                    // The composition check runs only for candidates scoring below 70 and never in
                    // Sp cross mode. Example: a score of 65 is checked with FitsAt against the
                    // multiplet, while 85 skips the check.
                    if (filterComposition && p.Score < 70 && !doesSearchSpCross)
                    {
                        var c = p.CalcComposition(fms);
                        bool fits = GenericPeakListLayer.CompositionInfo.FitsAt(c, mInd);
                        if (!fits) valid = false;
                    }
                    if (valid && !doesSearchSpCross)
                    {
                        filteredList.Add(p);
                        if (p.Score > maxPeptideScore)
                        {
                            maxPeptideScore = p.Score;
                            maxPeptideIndex = j;
                        }
                    }
                    // In Sp cross mode only the mass bound applies, and with doMassFiltering off
                    // every candidate is kept; maxPeptideIndex then stays 0.
                    if (doesSearchSpCross)
                    {
                        if (Math.Abs(p.DeltaMass) <= 6 * GetMultipletMassError(mInd, p.Mass) || !doMassFiltering)
                            filteredList.Add(p);
                    }
                }
                // Only rows with survivors are kept, and their flags are recomputed from the row
                // candidate at maxPeptideIndex.
                if (filteredList.Count > 0)
                {
                    hsc2[i] = ps[maxPeptideIndex].IsForward(proteinSet);
                    hsHD2[i] = ps[maxPeptideIndex].IsHalfDecoy(proteinSet);
                    keepInds[cnt++] = i;
                }
                peptides[i] = filteredList.ToArray();
            }
            Array.Resize(ref keepInds, cnt);
            peptides = peptides.SubArray(keepInds);
            msmsIds = msmsIds.SubArray(keepInds);
            myFixedMods = myFixedMods.SubArray(keepInds);
            hsc2 = hsc2.SubArray(keepInds);
            hsHD2 = hsHD2.SubArray(keepInds);


            if (!doesSearchSpCross && !isMs3Cleavable)
            {
                MultiIdentificationsCross.SetData(msmsIds, peptides, myFixedMods, hsc2, hsHD2);
                MultiIdentificationsCross.Write();
            }
            else if (doesSearchSpCross)
            {
                // Only the Sp cross store stores the row keys separately, so only here
                // myScanNumbers is cut to the kept rows.
                myScanNumbers = myScanNumbers.SubArray(keepInds);
                MultiIdentificationsSpCross.SetData(peptides, myScanNumbers, msmsIds, myFixedMods, hsc2, hsHD2);
                MultiIdentificationsSpCross.Write();
            }
            else
            {
                MultiIdentificationsCrossMs3.SetData(msmsIds, peptides, myFixedMods, hsc2, hsHD2);
                MultiIdentificationsCrossMs3.Write();
            }
        }
    

        /// <summary>
        /// Two-pass filter of the multiplet store, whose rows are keyed by MS/MS scan number. Each
        /// scan is mapped to its first multiplet. Pass one applies the amino-acid count and
        /// modification checks, and pass two applies the mass and composition checks. Empty rows
        /// are then dropped and the store is rewritten.
        /// </summary>
        public void FilterMultiIdentifications(bool doMassFiltering, bool filterAaCounts, GroupParams param, bool filterComposition)
        {
            ReadCalibration();
            var aaSymbols = AminoAcids.GetSingleLetters(param.GetAllAas());
            var confAas = MolUtil.GetConflictingAas(param.GetLabels().Concat());
            int[] msmsIds = MultiIdentifications.ScanNumbers;
            var fixedMod = MultiIdentifications.FixedModifications;
            bool[] hsc = MultiIdentifications.HighestScoringCorrect;
            AndromedaPeptide[][] peptides = new AndromedaPeptide[msmsIds.Length][];
            for (int i = 0; i < msmsIds.Length; i++)
            {
                // A scan with no multiplet gets an empty row, which the compaction below removes.
                var mIndInfo = GenericPeakListLayer.GetMultipletInfoForMsmsScanNumber(msmsIds[i]);
                if (mIndInfo == null)
                {
                    peptides[i] = new AndromedaPeptide[0];
                    continue;
                }
                var mInd = mIndInfo[0];
                int[] mia = GetMultipletAacounts(mInd);

                var ps = MultiIdentifications.GetPeptidesAt(i);
                List<AndromedaPeptide> filteredList = new List<AndromedaPeptide>();
                foreach (var p in ps)
                {
                    if (filterAaCounts && param.Multiplicity > 1 && !p.FitsAaCounts(aaSymbols, mia, confAas))
                        continue;
                    if (!p.ValidModifications()) continue;
                    filteredList.Add(p);
                }
                peptides[i] = filteredList.ToArray();
            }
            // Pass one is written back so that pass two reads the pruned lists; the scan numbers,
            // fixed modifications and flags are passed back unchanged.
            MultiIdentifications.SetData(msmsIds, peptides, fixedMod, hsc);

            for (int i = 0; i < msmsIds.Length; i++)
            {
                Modification[] fms = null;
                if (filterComposition) fms = Tables.FromIndices(fixedMod[i]);
                var mIndInfo = GenericPeakListLayer.GetMultipletInfoForMsmsScanNumber(msmsIds[i]);
                if (mIndInfo == null)
                {
                    peptides[i] = new AndromedaPeptide[0];
                    continue;
                }
                var mInd = mIndInfo[0];
                var ps = MultiIdentifications.GetPeptidesAt(i);
                var filteredList = new List<AndromedaPeptide>();
                foreach (var p in ps)
                {
                    bool valid = true;
                    if (doMassFiltering)
                    {
                        double relativeMassErr = GetMultipletMassError(mInd, p.Mass);
                        valid = Math.Abs(p.DeltaMass) <= 6 * relativeMassErr;
                    }
                    // Candidates scoring 70 or more skip the composition check. Below 70, the
                    // composition is built with the row's fixed modifications and must fit the
                    // multiplet.
                    if (filterComposition && p.Score < 70)
                    {
                        var c = p.CalcComposition(fms);
                        bool fits = GenericPeakListLayer.CompositionInfo.FitsAt(c, mInd);
                        if (!fits) valid = false;
                    }
                    if (valid) filteredList.Add(p);
                }
                peptides[i] = filteredList.ToArray();
            }
            int cnt = 0;
            int[] keepInds = new int[msmsIds.Length];
            for (int i = 0; i < msmsIds.Length; i++)
                if (peptides[i].Length != 0)
                    keepInds[cnt++] = i;
            Array.Resize(ref keepInds, cnt);
            peptides = peptides.SubArray(keepInds);
            msmsIds = msmsIds.SubArray(keepInds);
            fixedMod = fixedMod.SubArray(keepInds);
            hsc = hsc.SubArray(keepInds);
            // The compacted arrays replace the store contents, and Write persists them under the
            // multiplet identification file name.
            MultiIdentifications.SetData(msmsIds, peptides, fixedMod, hsc);
            MultiIdentifications.Write();
        }

        /// <summary>
        /// Reads the multiplet store and writes the same rows under the IdenAll name, so the All
        /// copy reflects whatever the store held on disk when this ran.
        /// </summary>
        public void CopyMultiIdentifications()
        {
            MultiIdentifications.Read();
            MultiIdentificationsAll.type = QueryType.Multiplet;
            MultiIdentificationsAll.SetData(MultiIdentifications.scanNumbers, MultiIdentifications.peptides, MultiIdentifications.FixedModifications,
              MultiIdentifications.HighestScoringCorrect);
            MultiIdentificationsAll.Write();
        }

        /// <summary>
        /// Keeps every candidate, so only rows whose list is empty are removed before the peak
        /// store is rewritten.
        /// </summary>
        public void FilterPeakIdentifications(GroupParams groupParams)
        {
            ReadCalibration();
            int[] scanNumbers = PeakIdentifications.ScanNumbers;
            var fixedMod = PeakIdentifications.FixedModifications;
            var hsc = PeakIdentifications.HighestScoringCorrect;
            AndromedaPeptide[][] peptides = new AndromedaPeptide[scanNumbers.Length][];
            for (int i = 0; i < scanNumbers.Length; i++)
            {
                var ps = PeakIdentifications.GetPeptidesAt(i);
                List<AndromedaPeptide> filteredList = new List<AndromedaPeptide>();
                foreach (var p in ps)
                {
                    filteredList.Add(p);
                }
                peptides[i] = filteredList.ToArray();
            }
            int cnt = 0;
            int[] keepInds = new int[scanNumbers.Length];
            for (int i = 0; i < scanNumbers.Length; i++)
                if (peptides[i].Length != 0)
                    keepInds[cnt++] = i;
            Array.Resize(ref keepInds, cnt);
            peptides = peptides.SubArray(keepInds);
            scanNumbers = scanNumbers.SubArray(keepInds);
            fixedMod = fixedMod.SubArray(keepInds);
            hsc = hsc.SubArray(keepInds);
            PeakIdentifications.SetData(scanNumbers, peptides, fixedMod, hsc);
            PeakIdentifications.Write();
        }

        /// <summary>
        /// Snapshot of the peak store into PeakIdentificationsAll, taken the same way as
        /// CopyMultiIdentifications.
        /// </summary>
        public void CopyPeakIdentifications()
        {
            PeakIdentifications.Read();
            PeakIdentificationsAll.type = QueryType.Peak;
            PeakIdentificationsAll.SetData(PeakIdentifications.scanNumbers, PeakIdentifications.peptides, PeakIdentifications.FixedModifications,
              PeakIdentifications.HighestScoringCorrect);
            PeakIdentificationsAll.Write();
        }

        /// <summary>
        /// Filters peak cross-link results, from the MS3 store when isMs3Cleavable is set. Null
        /// rows and null candidates are skipped, and candidates below minMatchXl are dropped. Rows
        /// with survivors take their forward and half-decoy flags from the highest-scoring
        /// candidate; the other rows stay null and are removed.
        /// </summary>
        public void FilterPeakIdentificationsCross(GroupParams groupParams, ProteinSet proteinSet, bool isMs3Cleavable = false)
        {
            ReadCalibration();
            var minMatchXl = groupParams.minMatchXl;
            int[] scanNumbers = isMs3Cleavable ? PeakIdentificationsCrossMs3.ScanNumbers : PeakIdentificationsCross.ScanNumbers;
            var fixedMod = isMs3Cleavable ? PeakIdentificationsCrossMs3.FixedModifications : PeakIdentificationsCross.FixedModifications;
            AndromedaPeptide[][] peptides = new AndromedaPeptide[scanNumbers.Length][];
            bool[] forward = new bool[scanNumbers.Length];
            bool[] halfDecoy = new bool[scanNumbers.Length];
            for (int i = 0; i < scanNumbers.Length; i++)
            {
                var ps = isMs3Cleavable ? PeakIdentificationsCrossMs3.GetPeptidesAt(i) : PeakIdentificationsCross.GetPeptidesAt(i);
                // The floor of 0.0 means that when every survivor scores 0 or less, the flags come
                // from row position 0.
                double maxPeptideScore = 0.0;
                int maxPeptideIndex = 0;
                var filteredList = new List<AndromedaPeptide>();
                if (ps == null)
                    continue;
                for (int j = 0; j < ps.Length; j++)
                {
                    var p = ps[j];
                    if (p == null)
                        continue;
                    if (p.MinCountCross < minMatchXl) continue;
                    filteredList.Add(p);
                    if (p.Score > maxPeptideScore)
                    {
                        maxPeptideScore = p.Score;
                        maxPeptideIndex = j;
                    }
                }
                if (filteredList.Count > 0)
                {
                    peptides[i] = filteredList.ToArray();
                    forward[i] = ps[maxPeptideIndex].IsForward(proteinSet);
                    halfDecoy[i] = ps[maxPeptideIndex].IsHalfDecoy(proteinSet);
                }
            }
            int cnt = 0;
            int[] keepInds = new int[scanNumbers.Length];
            for (int i = 0; i < scanNumbers.Length; i++)
                if (peptides[i] != null)
                    keepInds[cnt++] = i;
            Array.Resize(ref keepInds, cnt);
            peptides = peptides.SubArray(keepInds);
            scanNumbers = scanNumbers.SubArray(keepInds);
            fixedMod = fixedMod.SubArray(keepInds);
            forward = forward.SubArray(keepInds);
            halfDecoy = halfDecoy.SubArray(keepInds);


            if (isMs3Cleavable)
            {
                PeakIdentificationsCrossMs3.SetData(scanNumbers, peptides, fixedMod, forward, halfDecoy);
                PeakIdentificationsCrossMs3.Write();
            }
            else
            {
                PeakIdentificationsCross.SetData(scanNumbers, peptides, fixedMod, forward, halfDecoy);
                PeakIdentificationsCross.Write();
            }
        }

        /// <summary>
        /// Returns null for any query type other than Multiplet, Isotope or Peak.
        /// </summary>
        public Identifications GetIdentifications(QueryType type)
        {
            // The mapping from query type to store matches the stores built in Init.
            switch (type)
            {
                case QueryType.Multiplet:
                    return MultiIdentifications;
                case QueryType.Isotope:
                    return IsotopeIdentifications;
                case QueryType.Peak:
                    return PeakIdentifications;
            }
            return null;
        }

        /// <summary>
        /// Cross counterpart of GetIdentifications; it returns null for any query type other than
        /// Multiplet, Isotope or Peak.
        /// </summary>
        public IdentificationsCross GetIdentificationsCross(QueryType type)
        {
            switch (type)
            {
                case QueryType.Multiplet:
                    return MultiIdentificationsCross;
                case QueryType.Isotope:
                    return IsotopeIdentificationsCross;
                case QueryType.Peak:
                    return PeakIdentificationsCross;
            }
            return null;
        }

        /// <summary>
        /// Init builds MS3 cross stores only for the multiplet and peak queries, so every other
        /// query type returns null.
        /// </summary>
        public IdentificationsCross GetIdentificationsCrossMs3(QueryType type)
        {
            if (type == QueryType.Multiplet)
            {
                return MultiIdentificationsCrossMs3;
            }
            if (type == QueryType.Peak)
            { 
                return PeakIdentificationsCrossMs3;
            }
            return null;
        }

        public IdentificationsSp GetIdentificationsSp()
        {
            return MultiIdentificationsSp;
        }

        public IdentificationsSpCross GetIdentificationsSpCross()
        {
            return MultiIdentificationsSpCross;
        }

        /// <summary>
        /// Adds protein-to-peptide entries from the multiplet, isotope and peak stores. The Sp
        /// store is added only when secondPeptide is set and the run is neither timsDda nor DIA.
        /// DIA runs that use a library also delegate to FillProteinToPepTableDia with the peptide
        /// FDR.
        /// </summary>
        public void FillProteinToPepTable(Dictionary<string, Dictionary<string, byte>> protIdToPepSeqs, 
            ProteinSet proteinSet, GroupParams groupParams, DorleRaParams mqpar)
        {
            var lcmsRunType = groupParams.lcmsRunType;
            MultiIdentifications.FillProteinToPepTable(protIdToPepSeqs, proteinSet, mqpar, MsmsData, groupParams);
            IsotopeIdentifications.FillProteinToPepTable(protIdToPepSeqs, proteinSet, mqpar, MsmsData, groupParams);
            PeakIdentifications.FillProteinToPepTable(protIdToPepSeqs, proteinSet, mqpar, MsmsData, groupParams);
            if (mqpar.secondPeptide && !Equals(lcmsRunType, LcmsRunTypes.timsDda) && !lcmsRunType.IsDia)
            {
                MultiIdentificationsSp.FillProteinToPepTable(protIdToPepSeqs, proteinSet, mqpar, MsmsData, groupParams);
            }
            if (lcmsRunType.IsDia && lcmsRunType.UsesLibrary)
            {
                FillProteinToPepTableDia(protIdToPepSeqs, mqpar.peptideFdr);
            }
        }

        /// <summary>
        /// Groups evidence by modification counts. The first match with given counts creates its
        /// ModificationSpecificPeptide entry, and later matches whose states project to equal
        /// counts add to the same entry.
        /// </summary>
        internal static void AddMatches(IdentifiedPeptide ip, PeptideModificationState varMods,
          int fileIndex, int labelId, Multiplet labelCluster, GenericPeakListLayerData peakList, RawFileLayer rf,
          Dictionary<ushort, double[]> modProbabilities, double matchMass, double matchTime, double matchIonMob, double matchedScore, double qvalue, GroupParams param,
          ReporterQuantResult rqr, HashSet<int> matchedMsmsIds)
        {
            PeptideModificationCounts modCounts = varMods.ProjectToCounts();
            if (!ip.modifiedPeptides.ContainsKey(modCounts))
            {
                var modPeptide = new ModificationSpecificPeptide(modCounts);
                ip.modifiedPeptides.Add(modCounts, modPeptide);
            }
            AddMatches(ip.modifiedPeptides[modCounts], fileIndex, labelId, labelCluster, peakList, rf,
              modProbabilities, matchMass, matchTime, matchIonMob, varMods, matchedScore, qvalue, ip.Sequence, param, rqr, matchedMsmsIds);
        }

        /// <summary>
        /// Chooses one of three evidence kinds. A timsDda run always gets ion-mobility evidence,
        /// even when MS/MS scans exist, and then does not record MS/MS ids. Otherwise a multiplet
        /// with MS/MS scans gets MS/MS evidence and its ids go into matchedMsmsIds, and one without
        /// scans gets no-MS/MS evidence.
        /// </summary>
        private static void AddMatches(ModificationSpecificPeptide msp, int fileIndex, int multipletId, Multiplet m,
          GenericPeakListLayerData peakList, RawFileLayer rf, 
          Dictionary<ushort, double[]> modProbabilities, double matchMass, double matchTime, double matchIonMob, PeptideModificationState varMods,
          double matchedScore, double qvalue, string sequence, GroupParams param, ReporterQuantResult rqr, HashSet<int> matchedMsmsIds)
        {
            double calibTime = peakList.GetCalibratedRtFromRt(m.RetentionTime);

            bool lcmsRunIsTims = Equals(param.lcmsRunType, LcmsRunTypes.timsDda);
            var dmsmsIds = peakList.GetMsmsIdsForMultiplet(multipletId);

            if (lcmsRunIsTims)
            {
                // The cast requires that a timsDda run's peak list be a PeakListLayerDataTims; any
                // other type throws InvalidCastException.
                var tims = (PeakListLayerDataTims)peakList;
                var iso = tims.GetIsotopeCluster(multipletId);
                double calibKinv = tims.GetCalibratedIonMobFromIonMob(iso.K0InvMean);
                // The mass passed is the neutral mass plus charge times the proton mass. Example:
                // mass 1000 at charge 2 gives about 1002.015.
                double deconvolutedIntensity = DeisotopingTims.Transform(calibKinv, iso.Charge, m.Mass + iso.Charge * Molecule.massProton);
                double[] kinv = null;
                var profileKinv = iso.ProfileK0Inv;
                // Without an ion-mobility profile, the calibrated profile stays null and is passed
                // on as null.
                if (profileKinv != null)
                {
                    kinv = new double[profileKinv.Length];
                    for (int i = 0; i < profileKinv.Length; i++)
                    {
                        kinv[i] = tims.GetCalibratedIonMobFromIonMob(profileKinv[i]);
                    }
                }
                msp.Evidence.Add(new TimsMultipletMatchEvidence(multipletId, fileIndex, peakList.GetMultipletCharge(multipletId), calibTime, m.RetentionTime, m.RetentionTimeMin, m.RetentionTimeMax, m.Ratios, m.Shifts, m.NormalizedRatios
                    , m.Intensities, m.IntensityCorrection, m.Mass, m.UncalibratedMass, m.HighestPeakMzs, m.Npoints, m.Niso, m.Nscans, null, iso.IonMobilityInd, iso.IonMobilityIndDip, iso.IonMobilityIndMin, iso.IonMobilityIndMax, iso.K0InvMean, iso.K0InvMin, iso.K0InvMax, iso.CcsMean, iso.CcsMin, iso.CcsMax, 
                    calibKinv, matchIonMob, matchMass, matchTime, matchedScore, qvalue, sequence, profileKinv, kinv, iso.ProfileIntensities, iso.ProfileIndices, m.MassDiffs,
                    deconvolutedIntensity));
            }
            else if (dmsmsIds.Length > 0)
            {
                foreach (var dmsms in dmsmsIds) matchedMsmsIds.Add(dmsms);
                var multipletMatch = new MultipletMatchMsmsEvidence(multipletId, fileIndex, peakList.GetMultipletCharge(multipletId), calibTime, modProbabilities,
                  matchMass, matchTime, varMods, matchedScore, m.RetentionTime, m.RetentionTimeMin, m.RetentionTimeMax, m.Ratios, m.Shifts, m.NormalizedRatios,
                  m.Intensities, m.IntensityCorrection, m.Mass, m.UncalibratedMass, m.HighestPeakMzs, m.Npoints, m.Niso, m.Nscans, qvalue, sequence, m.MassDiffs, dmsmsIds);
                // Reporter results follow the same MS2 and MS3 rules as in the unidentified
                // AddMatches.
                if (param.lcmsRunType.IsReporterQuant)
                {
                    foreach (var dmsms in dmsmsIds)
                    {
                        if (param.lcmsRunType.Equals(LcmsRunTypes.reporterIonMs2))
                        {
                            var reporterResult = Identifications.GetReporterResultMs2(peakList, rf, rqr, dmsms);
                            multipletMatch.AddReporterResult(reporterResult);
                        }
                        else if (param.lcmsRunType.Equals(LcmsRunTypes.reporterIonMs3))
                        {
                            var ms3indices = rf.Ms2DependentMs3Inds[dmsms];
                            foreach (var ms3ind in ms3indices)
                            {
                                var reporterResult = Identifications.GetReporterResultMs3(rqr, ms3ind);
                                multipletMatch.AddReporterResult(reporterResult);
                            }
                        }
                    }
                }
                msp.Evidence.Add(multipletMatch);
            }
            else
            {
                msp.Evidence.Add(new MultipletMatchNoMsmsEvidence(multipletId, fileIndex, peakList.GetMultipletCharge(multipletId), calibTime, modProbabilities,
                  matchMass, matchTime, varMods, matchedScore, m.RetentionTime, m.RetentionTimeMin, m.RetentionTimeMax, m.Ratios, m.Shifts,
                  m.NormalizedRatios, m.Intensities, m.IntensityCorrection, m.Mass, m.UncalibratedMass, m.HighestPeakMzs, m.Npoints, m.Niso, m.Nscans, qvalue, sequence, m.MassDiffs));
            }
        }
        /// <summary>
        /// The thresholds depend on whether the peptide has any true modifications. Both the score
        /// and the delta score must reach their minimum. Example: with a modified minimum of 40, a
        /// modified match scoring 35 fails before its delta score is checked.
        /// </summary>
        protected static bool ValidMatchScore(MassList match, DorleRaParams mqpar)
        {
            if (match.PeptideInfo.Score < (match.PeptideInfo.GetTrueModifications().Count == 0
                   ? mqpar.minScoreUnmodifiedPeptides
                   : mqpar.minScoreModifiedPeptides))
            {
                return false;
            }

            return match.PeptideInfo.DeltaScore >= (match.PeptideInfo.GetTrueModifications().Count == 0
                   ? mqpar.minDeltaScoreUnmodifiedPeptides
                   : mqpar.minDeltaScoreModifiedPeptides);
        }
        #endregion

        /// <summary>
        /// Finds the highest-scoring row among the multiplet's MS/MS scans in the multiplet store,
        /// comparing the first candidate of each row. The Sp store's best row for the multiplet
        /// replaces it only if its score is strictly higher. With no rows in either store, it
        /// returns null with fixedMods null and scanNum -1.
        /// </summary>
        public AndromedaPeptide[] GetBestHitForMultiplet(int mid, out object fixedMods, out int scanNum)
        {
            int[] msmsScanNumbers = GetMsmsScanNumbersForMultiplet(mid);
            // Starting at double.MinValue lets the first row found win; on equal scores the
            // earlier scan is kept.
            var bestScores = double.MinValue;
            AndromedaPeptide[] bestPeptides = null;
            object bestMods = null;
            int bestScanNum = -1;
            foreach (var k in msmsScanNumbers)
            {

                var ind = MultiIdentifications.GetIndexByScanNumber(k);
                if (ind < 0) continue;
                var andromedaPeptides = MultiIdentifications.GetPeptidesAt(ind);
                var fixedMod = MultiIdentifications.FixedModifications[ind];

                var score = andromedaPeptides[0].Score;
                if (score > bestScores)
                {
                    bestScores = score;
                    bestPeptides = andromedaPeptides;
                    bestMods = fixedMod;
                    bestScanNum = k;
                }
            }
            AndromedaPeptide[] bestPeptidesSp = MultiIdentificationsSp.GetBestPeptidesAt(mid, out ushort[] bestFixedMods, out int bestScanNumSp);
            if (bestPeptidesSp != null && bestPeptidesSp[0].Score > bestScores)
            {
                bestPeptides = bestPeptidesSp;
                bestMods = bestFixedMods;
                bestScanNum = bestScanNumSp;
            }

            fixedMods = bestMods;
            scanNum = bestScanNum;
            return bestPeptides;
        }

        /// <summary>
        /// The HashSet merges sequences found in several stores; the order of the returned array is
        /// not defined by this method.
        /// </summary>
        public string[] GetIdentifiedSequences(bool secondPeptide)
        {
            var sequences = new HashSet<string>();
            MultiIdentifications.AddSequences(sequences);
            IsotopeIdentifications.AddSequences(sequences);
            PeakIdentifications.AddSequences(sequences);
            if (secondPeptide)
                MultiIdentificationsSp.AddSequences(sequences);
            return sequences.ToArray();
        }

        /// <summary>
        /// Reads from the All snapshots. With no entry it returns null strings, score 0, a NaN pep,
        /// no proteins and reverse false; otherwise reverse is the negation of IsForward.
        /// </summary>
        public void GetPsmInfo(int scanNum, out string sequence, out string modSequence, out string modi, out double score, out double pep, ProteinSet proteinSet, out string[] proteins, out bool reverse)

        {
            var psm = GetPeptideAll(scanNum);
            if (psm == null)
            {
                sequence = null;
                modSequence = null;
                modi = null;
                score = 0;
                pep = Double.NaN;
                proteins = new string[0];
                reverse = false;
                return;
            }
            sequence = psm.Peptide1.Sequence;
            var varMods = psm.Peptide1.Modifications.GetTrueModifications();
            modi = varMods.ProjectToCounts().ToString();
            modSequence =  MsUtil.GetModifiedSequence(sequence,varMods);
            score = psm.Score;
            pep = psm.Pep;
            proteins = psm.GetProteinIds(proteinSet);
            reverse = !psm.IsForward(proteinSet);
        }

        /// <summary>
        /// True only when a filtered store has the scan and its first candidate is forward; false
        /// when no store has it.
        /// </summary>
        public bool IsIdentified(int scanNum, ProteinSet proteinSet)
        {
            return GetPeptide(scanNum)?.IsForward(proteinSet)??false;
        }

        /// <summary>
        /// msmsIds are MS2 indices, converted to scan numbers before lookup. An empty array returns
        /// null and -1, and a single id returns its peptide, which may be null.
        /// </summary>
        public AndromedaPeptide GetBestPeptide(int[] msmsIds, out int bestMsmsId)
        {
            if (msmsIds.Length == 0)
            {
                bestMsmsId = -1;
                return null;
            }
            if (msmsIds.Length == 1)
            {
                int scanNum = RawFileLayer.GetScanNumberFromMs2Index(msmsIds[0]);
                bestMsmsId = msmsIds[0];
                return GetPeptide(scanNum);
            }
            int sn = RawFileLayer.GetScanNumberFromMs2Index(msmsIds[0]);
            bestMsmsId = msmsIds[0];
            var bestPeptide = GetPeptide(sn);
            // A later peptide replaces the current best only on a strictly higher score, or when
            // the current best is null. Example: ids [4,7,9] with peptides null, 50, 50 pick 7. If
            // all are null, the first id is still reported.
            for (int i = 1; i < msmsIds.Length; i++)
            {
                sn = RawFileLayer.GetScanNumberFromMs2Index(msmsIds[i]);
                var pep = GetPeptide(sn);
                if (pep == null)
                    continue;
                if (bestPeptide == null || pep.Score > bestPeptide.Score)
                {
                    bestPeptide = pep;
                    bestMsmsId = msmsIds[i];
                }
            }
            return bestPeptide;
        }


        /// <summary>
        /// The stores are checked in the fixed order multiplet, isotope, peak, so a scan in more
        /// than one store returns the first store's first candidate.
        /// </summary>
        public AndromedaPeptide GetPeptide(int scanNum)
        {
            int index = MultiIdentifications.GetIndexByScanNumber(scanNum);
            if (index >= 0)
                return MultiIdentifications.GetPeptidesAt(index)[0];
            int index2 = IsotopeIdentifications.GetIndexByScanNumber(scanNum);
            if (index2 >= 0)
                return IsotopeIdentifications.GetPeptidesAt(index2)[0];
            int index3 = PeakIdentifications.GetIndexByScanNumber(scanNum);
            if (index3 >= 0)
                return PeakIdentifications.GetPeptidesAt(index3)[0];
            return null;
        }

        /// <summary>
        /// Same lookup order as GetPeptide, but over the All snapshots.
        /// </summary>
        public AndromedaPeptide GetPeptideAll(int scanNum)
        {
            int index = MultiIdentificationsAll.GetIndexByScanNumber(scanNum);
            if (index >= 0)
                return MultiIdentificationsAll.GetPeptidesAt(index)[0];
            int index2 = IsotopeIdentificationsAll.GetIndexByScanNumber(scanNum);
            if (index2 >= 0)
                return IsotopeIdentificationsAll.GetPeptidesAt(index2)[0];
            int index3 = PeakIdentificationsAll.GetIndexByScanNumber(scanNum);
            if (index3 >= 0)
                return PeakIdentificationsAll.GetPeptidesAt(index3)[0];
            return null;
        }

        /// <summary>
        /// Fills the outputs from the first store that has the scan, in the order multiplet,
        /// isotope, peak. The return value is the forward flag of the first candidate, so false
        /// with a non-null sequence means the scan was found but is not forward.
        /// </summary>
        internal bool IsIdentified(int scanNum, out string sequence, out PeptideModificationState varMods, out object fixedMods,
            ProteinSet proteinSet)
        {
            var iden = MultiIdentifications;
            int ind = iden.GetIndexByScanNumber(scanNum);
            if (ind >= 0)
            {
                var andromedaPeptide = iden.GetPeptidesAt(ind)[0];
                sequence = andromedaPeptide.Peptide1.Sequence;
                fixedMods = iden.FixedModifications[ind];

                varMods = andromedaPeptide.Peptide1.Modifications;
                return andromedaPeptide.IsForward(proteinSet);
            }

            var iden2 = IsotopeIdentifications;
            int ind2 = iden2.GetIndexByScanNumber(scanNum);
            if (ind2 >= 0)
            {
                var andromedaPeptide = iden2.GetPeptidesAt(ind2)[0];
                sequence = andromedaPeptide.Peptide1.Sequence;
                fixedMods = iden2.FixedModifications[ind2];

                varMods = andromedaPeptide.Peptide1.Modifications;
                return andromedaPeptide.IsForward(proteinSet);
            }

            var iden3 = PeakIdentifications;
            int ind3 = iden3.GetIndexByScanNumber(scanNum);
            if (ind3 >= 0)
            {
                var andromedaPeptide = iden3.GetPeptidesAt(ind3)[0];
                sequence = andromedaPeptide.Peptide1.Sequence;
                fixedMods = iden3.FixedModifications[ind3];

                varMods = andromedaPeptide.Peptide1.Modifications;
                return andromedaPeptide.IsForward(proteinSet);
            }

            sequence = null;
            varMods = null;
            fixedMods = null;
            return false;
        }

        /// <summary>
        /// Sorts the scan numbers in place, so the caller receives them ascending. Only the
        /// multiplet store is checked, and the method returns true at the first scan whose first
        /// candidate is forward.
        /// </summary>
        internal bool IsMultipletIdentified(int silInd, out int[] scanNumbers, ProteinSet proteinSet)
        {
            scanNumbers = GetMsmsScanNumbersForMultiplet(silInd);
            if (scanNumbers.Length == 0)
                return false;
            Array.Sort(scanNumbers);
            var iden = MultiIdentifications;
            foreach (var k in scanNumbers)
            {
                int ind = iden.GetIndexByScanNumber(k);
                if (ind < 0)
                    continue;
                var andromedaPeptide = iden.GetPeptidesAt(ind)[0];
                if (andromedaPeptide.IsForward(proteinSet))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Cross variant; a row counts when its first candidate has any forward hit in the protein
        /// set.
        /// </summary>
        internal bool IsMultipletIdentifiedCross(int silInd, out int[] scanNumbers, ProteinSet proteinSet)
        {
            scanNumbers = GetMsmsScanNumbersForMultiplet(silInd);
            if (scanNumbers.Length == 0)
                return false;
            Array.Sort(scanNumbers);
            var iden = MultiIdentificationsCross;
            foreach (var k in scanNumbers)
            {
                int ind = iden.GetIndexByScanNumber(k);
                if (ind < 0)
                    continue;
                var andromedaPeptide = iden.GetPeptidesAt(ind)[0];
                if (andromedaPeptide.HasAForwardHit(proteinSet))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Uses the stored HighestScoringCorrect flag rather than recomputing forward status
        /// against a protein set, and searches in the order multiplet, isotope, peak.
        /// </summary>
        internal bool IsIdentified(int scanNum)
        {
            var iden = MultiIdentifications;
            int ind = iden.GetIndexByScanNumber(scanNum);
            if (ind >= 0)
                return iden.IsHighestScoringCorrect(ind);
            var iden2 = IsotopeIdentifications;
            int ind2 = iden2.GetIndexByScanNumber(scanNum);
            if (ind2 >= 0)
                return iden2.IsHighestScoringCorrect(ind2);
            var iden3 = PeakIdentifications;
            int ind3 = iden3.GetIndexByScanNumber(scanNum);
            if (ind3 >= 0)
                return iden3.IsHighestScoringCorrect(ind3);

            return false;
        }

        /// <summary>
        /// Returns the first candidate of the first store holding the scan, in the same order as
        /// GetPeptide; the precursor value does not change the result.
        /// </summary>
        internal AndromedaPeptide GetSearchEnginePeptide(int msmsScanNumber, byte precursor)
        {
            var iden = MultiIdentifications;
            int ind = iden.GetIndexByScanNumber(msmsScanNumber);
            if (ind >= 0)
                return iden.GetPeptidesAt(ind)[0];
            iden = IsotopeIdentifications;
            ind = iden.GetIndexByScanNumber(msmsScanNumber);
            if (ind >= 0)
                return iden.GetPeptidesAt(ind)[0];
            iden = PeakIdentifications;
            ind = iden.GetIndexByScanNumber(msmsScanNumber);
            return ind >= 0 ? iden.GetPeptidesAt(ind)[0] : null;
        }

        /// <summary>
        /// Returns -1 when no store has the scan; otherwise the label index comes from the peptide
        /// itself.
        /// </summary>
        public int GetLabelIndex(int msmsScanNumber, byte precursor, char[] aas, byte multiplicity, string[][] labels)
        {
            var andr = GetSearchEnginePeptide(msmsScanNumber, precursor);
            if (andr == null)
                return -1;

            return andr.CalcLabelIndex(aas, multiplicity, labels);
        }

        /// <summary>
        /// True if any MS/MS scan of the multiplet has its HighestScoringCorrect flag set, or if
        /// the Sp store holds the multiplet index.
        /// </summary>
        internal bool MultipletIsIdentified(int ind)
        {
            int[] scanNumbers = GetMsmsScanNumbersForMultiplet(ind);
            foreach (var j in scanNumbers)
                if (IsIdentified(j))
                    return true;
            if (MultipletIsSecpepIdentified(ind)) return true;
            return false;
        }

        private bool MultipletIsSecpepIdentified(int ind)
        {
            return MultiIdentificationsSp.ContainsIndex(ind);
        }

        /// <summary>
        /// Retention time arrays are passed through from RawFileLayer.
        /// </summary>
        public double[] Ms1Rt => RawFileLayer.Ms1Rt;

        public double[] Ms2Rt => RawFileLayer.Ms2Rt;

        public double[] Ms3Rt => RawFileLayer.Ms3Rt;

        /// <summary>
        /// Checks the file system on every call, so the result can change if the library match file
        /// is created later.
        /// </summary>
        public bool HasLibraryMatch => File.Exists(BasePath + Suffix.libMatch);

        /// <summary>
        /// NeucodeQuantResult is read first and passed only to the multiplet store; the isotope and
        /// peak stores receive null. The Sp and DIA steps use the same run-type gates as
        /// FillProteinToPepTable, and DIA processing runs whenever mqpar.HasDia is set.
        /// </summary>
        public void ProcessSearchEnginePeptides(RankPredictionModel ipm, int fileIndex,
            Dictionary<string, int> proteinIdToGroupIndex, 
            IdentifiedPeptide[] peptides, string[] peptideSequences, ProteinSet proteinSet, 
            GroupParams gp, DorleRaParams mqpar, int[] topIntens, IDictionary<string,ICachedAndromedaScore> cachedAndomedaForMassAnalyzer)
        {
            NeucodeQuantResult.Read();
            MultiIdentifications.ProcessPeptides(ipm, mqpar, fileIndex, proteinIdToGroupIndex, GenericPeakListLayer, RawFileLayer, MsmsData, peptides,
                peptideSequences, ReQuantResult, NeucodeQuantResult, proteinSet, BasePath, topIntens, cachedAndomedaForMassAnalyzer);
            IsotopeIdentifications.ProcessPeptides(ipm, mqpar, fileIndex, proteinIdToGroupIndex, GenericPeakListLayer, RawFileLayer, MsmsData, peptides,
                peptideSequences, ReQuantResult, null, proteinSet, BasePath, topIntens, cachedAndomedaForMassAnalyzer);
            PeakIdentifications.ProcessPeptides(ipm, mqpar, fileIndex, proteinIdToGroupIndex, GenericPeakListLayer, RawFileLayer, MsmsData, peptides,
                peptideSequences, ReQuantResult, null, proteinSet, BasePath, topIntens, cachedAndomedaForMassAnalyzer);
            if (mqpar.secondPeptide && !Equals(gp.lcmsRunType, LcmsRunTypes.timsDda) && !gp.lcmsRunType.IsDia)
            {
                MultiIdentificationsSp.ProcessPeptides(ipm, mqpar, fileIndex, proteinIdToGroupIndex, GenericPeakListLayer, RawFileLayer, this, MsmsData, peptides,
                    peptideSequences, NeucodeQuantResult, proteinSet, topIntens,cachedAndomedaForMassAnalyzer);
            }
            if (mqpar.HasDia)
            {
                ProcessDiaPeptides(peptides, peptideSequences, fileIndex, proteinIdToGroupIndex, gp.diaQuantMethod,gp.diaFeatureQuantMethod, gp.diaTopNForQuant);
            }
        }

        /// <summary>
        /// Disposes the data and store objects and then clears their references, so any later call
        /// that reads one of the cleared stores fails with a NullReferenceException.
        /// </summary>
        public void Dispose()
        {
            MsmsData?.Dispose();
            Ms3Data?.Dispose();
            MultiIdentifications?.Dispose();
            IsotopeIdentifications?.Dispose();
            PeakIdentifications?.Dispose();
            MultiIdentificationsCross?.Dispose();
            IsotopeIdentificationsCross?.Dispose();
            PeakIdentificationsCross?.Dispose();
            MultiIdentificationsCrossMs3?.Dispose();
            PeakIdentificationsCrossMs3?.Dispose();
            ReQuantResult?.Dispose();
            NeucodeQuantResult?.Dispose();
            MultiDpi?.Dispose();
            IsoDpi?.Dispose();
            DenovoIdentifications?.Dispose();
            MassDiffIdentifications?.Dispose();
            Results?.Dispose();
            Results = null;
            MultiIdentifications = null;
            IsotopeIdentifications = null;
            PeakIdentifications = null;
            MultiIdentificationsCross = null;
            IsotopeIdentificationsCross = null;
            PeakIdentificationsCross = null;
            MultiIdentificationsCrossMs3 = null;
            PeakIdentificationsCrossMs3 = null;
            MsmsData = null;
            Ms3Data = null;
            ReQuantResult = null;
            MultiDpi = null;
            IsoDpi = null;
            DenovoIdentifications = null;
            MassDiffIdentifications = null;
        }

        /// <summary>
        /// Same release order as Dispose, but the identification and cross stores get DeepDispose;
        /// the method is virtual, so subclasses can release their own resources as well.
        /// </summary>
        internal virtual void DeepDispose()
        {
            MsmsData?.Dispose();
            Ms3Data?.Dispose();
            MultiIdentifications?.DeepDispose();
            IsotopeIdentifications?.DeepDispose();
            PeakIdentifications?.DeepDispose();
            MultiIdentificationsCross?.DeepDispose();
            IsotopeIdentificationsCross?.DeepDispose();
            PeakIdentificationsCross?.DeepDispose();
            MultiIdentificationsCrossMs3?.DeepDispose();
            PeakIdentificationsCrossMs3?.DeepDispose();
            ReQuantResult?.Dispose();
            NeucodeQuantResult?.Dispose();
            MultiDpi?.Dispose();
            IsoDpi?.Dispose();
            DenovoIdentifications?.Dispose();
            MassDiffIdentifications?.Dispose();
            Results?.Dispose();
            Results = null;
            MultiIdentifications = null;
            IsotopeIdentifications = null;
            PeakIdentifications = null;
            MultiIdentificationsCross = null;
            IsotopeIdentificationsCross = null;
            PeakIdentificationsCross = null;
            MultiIdentificationsCrossMs3 = null;
            PeakIdentificationsCrossMs3 = null;
            MsmsData = null;
            Ms3Data = null;
            ReQuantResult = null;
            MultiDpi = null;
            IsoDpi = null;
            DenovoIdentifications = null;
            MassDiffIdentifications = null;
        }
    }
}
