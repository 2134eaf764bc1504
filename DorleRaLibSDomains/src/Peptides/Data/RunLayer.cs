/*
 * Ties one polarity of a Run to that polarity's peak-list layer and raw-file layer, and answers
 * per-scan and per-multiplet questions by combining them with the inherited identification stores.
 * Precursor lookup tries a multiplet first, then an isotope cluster, then the raw parent m/z. The
 * isotope filters call ReadCalibration before they compute mass errors, then shrink their stores
 * by dropping scans left with no hit, and rewrite them. The DIA methods read every slice file
 * under BasePath in turn, and either attach matches as evidence to identified peptides or collect
 * protein-to-sequence pairs. The layer properties are not cached: each access goes back through
 * Run and Positive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Ms;
using BaseLibS.Num;
using BaseLibS.Ms.Data.Protein;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data.PlistData;
using DorleRaLibS.Domains.Peptides.Data.RunTypes;
using DorleRaLibS.Domains.Peptides.Dia.Data;
using DorleRaLibS.Domains.Peptides.Dia.DataSimple;
using DorleRaLibS.Domains.Peptides.Dia.Library;
using DorleRaLibS.Domains.Peptides.Search;
using MsLib.Data.Evidence.Dia;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Psm;
using MsLib.Search;
using MsLib.Util;

namespace DorleRaLibS.Domains.Peptides.Data
{
    /// <summary>
    /// One polarity of a raw file without ion mobility: its peak list and its stored search
    /// results.
    /// </summary>
    public class RunLayer : GenericRunLayer
    {
        public RunLayer(Run run, bool positive)
        {
            // Run is assigned before Init, because every layer property below reaches its data
            // through Run.
            Run = run;
            Init(positive);
        }

        public Run Run { get; }

        /// <summary>
        /// Each access asks Run.PeakList for the layer again, so methods that use it many times
        /// copy it into a local first.
        /// </summary>
        public PeakListLayerData PeakListLayer => Run.PeakList.GetLayer(Positive);

        public override GenericPeakListLayerData GenericPeakListLayer => PeakListLayer;

        public override RawFileLayer RawFileLayer => Run.RawFile.GetLayer(Positive);

        public override string RawFileName => Run.RawFileName;

        public override string RawFileFolder => Run.RawFileFolder;

        public override void ReadCalibration()
        {
            PeakListLayer.ReadCalibration();
        }

        protected override double GetMultipletMassError(int id, double mass)
        {
            return PeakListLayer.GetMultipletMassError(id, mass);
        }

        protected override int[] GetMultipletAacounts(int index)
        {
            return PeakListLayer.GetMultiplet(index).AaCounts;
        }

        protected override int[] GetMsmsScanNumbersForMultiplet(int mid)
        {
            RawFileLayer rawFile = RawFileLayer;
            // The raw-file layer is held in a local so the property lookup is not repeated for
            // every MS/MS id while each id is mapped to its scan number.
            return PeakListLayer.GetMsmsIdsForMultiplet(mid).Select(rawFile.GetScanNumberFromMs2Index).ToArray();
        }

        /// <summary>
        /// The sequence and score of the best first-ranked peptide over the multiplet's MS/MS
        /// scans; without one, the best peptide stored for the multiplet with a score of 0.
        /// </summary>
        public override (string, double) GetBestSequenceForMultiplet(int index)
        {
            string sequence = null;
            // Starting at MinValue lets any first-ranked hit win. A hit must be strictly greater
            // to replace the current best, so with scores 50, 80 and 80 the sequence comes from
            // the second scan.
            double score = double.MinValue;
            foreach (int scanNumber in GetMsmsScanNumbersForMultiplet(index))
            {
                AndromedaPeptide[] peptides = MultiIdentifications.GetPeptidesByScanNumber(scanNumber);
                if (peptides != null && peptides.Length > 0 && peptides[0].Score > score)
                {
                    score = peptides[0].Score;
                    sequence = peptides[0].Peptide1.Sequence;
                }
            }
            // This path runs only when no scan gave a first-ranked hit. The fallback looks up
            // MultiIdentificationsSp by the multiplet index rather than by scan number.
            if (sequence == null)
            {
                AndromedaPeptide[] peptides = MultiIdentificationsSp.GetBestPeptidesAt(index);
                if (peptides != null && peptides.Length > 0)
                {
                    sequence = peptides[0].Peptide1.Sequence;
                }
                // The score is 0 even if the fallback also finds nothing, so the caller then gets
                // (null, 0).
                score = 0;
            }
            return (sequence, score);
        }

        /// <summary>
        /// Charge, m/z and kind of the precursor of an MS/MS scan: type 0 for a multiplet (its
        /// calibrated mass at the charge of its first cluster), 1 for an isotope cluster, 2 for a
        /// single peak or none (the recorded precursor m/z, moved by the precursor shift, with
        /// charge 0).
        /// </summary>
        public void GetPrecursorInfo(out byte charge, out double mz, out byte type, int scanNumber, double ms2PrecursorShift)
        {
            PeakListLayerData peakList = PeakListLayer;
            int[] multipletInfo = peakList.GetMultipletInfoForMsmsScanNumber(scanNumber);
            if (multipletInfo != null)
            {
                int m = multipletInfo[0];
                charge = (byte) peakList.GetMultipletCharge(m);
                // The second entry, when present, picks the label state. With a single entry,
                // state 0 is used.
                int state = multipletInfo.Length > 1 ? multipletInfo[1] : 0;
                // Converts the neutral mass to m/z. For example, a mass of 1000.0 at charge 2
                // gives 500.0 plus the proton mass.
                mz = peakList.GetMultipletMass(m, state) / charge + Molecule.massProton;
                type = 0;
                return;
            }
            int ici = peakList.GetIsotopeIndexForMsmsScanNumber(scanNumber);
            if (ici >= 0)
            {
                charge = (byte) peakList.GetIsotopeClusterCharge(ici);
                mz = peakList.GetIsotopeClusterMassEstimate(ici) / charge + Molecule.massProton;
                type = 1;
                return;
            }
            RawFileLayer rawFile = RawFileLayer;
            int ms2Ind = rawFile.GetMs2IndexFromScanNumber(scanNumber);
            charge = 0;
            // A negative index means the scan number is not a known MS/MS scan, and the m/z is
            // then NaN.
            mz = ms2Ind >= 0 ? rawFile.GetMs2ParentMz(ms2Ind, ms2PrecursorShift) : double.NaN;
            type = 2;
        }

        /// <summary>
        /// Reads the filtered isotope-cluster identifications and writes them unchanged into the
        /// "All" store.
        /// </summary>
        public void CopyIsotopeIdentifications()
        {
            IsotopeIdentifications.Read();
            // The store is tagged as an isotope query before its data are set and written.
            IsotopeIdentificationsAll.type = QueryType.Isotope;
            IsotopeIdentificationsAll.SetData(IsotopeIdentifications.scanNumbers, IsotopeIdentifications.peptides,
                IsotopeIdentifications.FixedModifications, IsotopeIdentifications.HighestScoringCorrect);
            IsotopeIdentificationsAll.Write();
        }

        /// <summary>
        /// Keeps the isotope-cluster hits whose modifications are valid and, with mass filtering,
        /// whose mass error is within six times the cluster's; scans left with no hit are dropped
        /// before writing.
        /// </summary>
        public void FilterIsotopeIdentifications(bool doMassFiltering, GroupParams param)
        {
            // Calibration is loaded first so that the cluster mass errors below use calibrated
            // values.
            ReadCalibration();
            PeakListLayerData peakList = PeakListLayer;
            int[] scanNumbers = IsotopeIdentifications.ScanNumbers;
            var fixedMod = IsotopeIdentifications.FixedModifications;
            bool[] hsc = IsotopeIdentifications.HighestScoringCorrect;
            // Holds one hit array per scan, parallel to scanNumbers.
            var peptides = new AndromedaPeptide[scanNumbers.Length][];
            for (int i = 0; i < scanNumbers.Length; i++)
            {
                int ici = peakList.GetIsotopeIndexForMsmsScanNumber(scanNumbers[i]);
                var filteredList = new List<AndromedaPeptide>();
                foreach (var p in IsotopeIdentifications.GetPeptidesAt(i))
                {
                    if (!p.ValidModifications()) continue;
                    // A negative cluster index means the scan has no isotope cluster, so its hits
                    // pass without the mass check.
                    if (doMassFiltering && ici >= 0)
                    {
                        double massError = peakList.GetIsotopeCluster(ici).GetMassError(peakList.MassErrorNormalization, p.Mass);
                        // The tolerance is six times the cluster's mass error. A mass error of 1.5
                        // in the peak list's normalization drops any hit whose absolute DeltaMass
                        // exceeds 9.
                        if (Math.Abs(p.DeltaMass) > 6 * massError) continue;
                    }
                    filteredList.Add(p);
                }
                peptides[i] = filteredList.ToArray();
            }
            // The same keep indices cut all four arrays, so scan numbers, hits, fixed
            // modifications and flags stay aligned.
            int[] keep = Enumerable.Range(0, scanNumbers.Length).Where(i => peptides[i].Length > 0).ToArray();
            IsotopeIdentifications.SetData(scanNumbers.SubArray(keep), peptides.SubArray(keep), fixedMod.SubArray(keep), hsc.SubArray(keep));
            IsotopeIdentifications.Write();
        }

        /// <summary>
        /// Filters the isotope-cluster cross-link hits by minMatchXl (and, with mass filtering, by
        /// the cluster's mass error) and sets the forward and half-decoy flags from the top hit.
        /// </summary>
        public void FilterIsotopeIdentificationsCross(bool doMassFiltering, GroupParams groupParams, ProteinSet proteinSet)
        {
            ReadCalibration();
            PeakListLayerData peakList = PeakListLayer;
            int[] scanNumbers = IsotopeIdentificationsCross.ScanNumbers;
            var fixedMod = IsotopeIdentificationsCross.FixedModifications;
            var peptides = new AndromedaPeptide[scanNumbers.Length][];
            var forward = new bool[scanNumbers.Length];
            var halfDecoy = new bool[scanNumbers.Length];
            for (int i = 0; i < scanNumbers.Length; i++)
            {
                AndromedaPeptide[] ps = IsotopeIdentificationsCross.GetPeptidesAt(i);
                // A scan with no hit array keeps a null entry and is removed at the keep step.
                if (ps == null) continue;
                int ici = peakList.GetIsotopeIndexForMsmsScanNumber(scanNumbers[i]);
                var filteredList = new List<AndromedaPeptide>();
                AndromedaPeptide best = null;
                foreach (var p in ps)
                {
                    // Null hits are skipped, and so are hits whose MinCountCross is below
                    // minMatchXl.
                    if (p == null || p.MinCountCross < groupParams.minMatchXl) continue;
                    if (doMassFiltering && ici >= 0 &&
                        Math.Abs(p.DeltaMass) > 6 * peakList.GetIsotopeCluster(ici).GetMassError(peakList.MassErrorNormalization, p.Mass))
                    {
                        continue;
                    }
                    filteredList.Add(p);
                    // The best hit is the highest-scoring survivor. On equal scores the earlier
                    // hit stays.
                    if (best == null || p.Score > best.Score) best = p;
                }
                if (filteredList.Count > 0)
                {
                    peptides[i] = filteredList.ToArray();
                    // The forward and half-decoy flags come only from the best hit, not from the
                    // other hits kept for the scan.
                    forward[i] = best.IsForward(proteinSet);
                    halfDecoy[i] = best.IsHalfDecoy(proteinSet);
                }
            }
            int[] keep = Enumerable.Range(0, scanNumbers.Length).Where(i => peptides[i] != null).ToArray();
            IsotopeIdentificationsCross.SetData(scanNumbers.SubArray(keep), peptides.SubArray(keep), fixedMod.SubArray(keep),
                forward.SubArray(keep), halfDecoy.SubArray(keep));
            IsotopeIdentificationsCross.Write();
        }

        public override void ProcessDiaPeptides(IdentifiedPeptide[] identifiedPeptides, string[] peptideSequences,
            int fileIndex, Dictionary<string, int> proteinIdToGroupIndex,
            DiaQuantMethod diaQuantMethod, DiaFeatureQuantMethod diaFeatureQuantMethod, int diaTopNForQuant)
        {
            // There is one slice per DIA range combination of the run, and each slice is read from
            // BasePath by its index.
            int numSlices = DiaRangeCombination.GetCount(Run);
            for (int sliceInd = 0; sliceInd < numSlices; sliceInd++)
            {
                DiaSliceDataSimple sliceData = DiaDataFactorySimple.Read(BasePath, sliceInd);
                foreach (DiaLibraryMatch match in sliceData.Matches)
                {
                    // Matches with a q-value above the library threshold are skipped before
                    // anything is counted.
                    if (match.Qvalue > LibraryDia.matchQvalue) continue;
                    var groupIndices = new HashSet<int>();
                    foreach (string proteinId in match.Proteins)
                    {
                        // Protein ids missing from the map add no group. The set keeps each group
                        // once, however many of its proteins the match lists.
                        if (proteinIdToGroupIndex.TryGetValue(proteinId, out int groupIndex)) groupIndices.Add(groupIndex);
                    }
                    // Binary search needs peptideSequences sorted by the default string comparer,
                    // with identifiedPeptides in the same order. A sequence that is not found
                    // skips the match.
                    int peptideInd = Array.BinarySearch(peptideSequences, match.Sequence);
                    if (peptideInd < 0) continue;
                    IdentifiedPeptide identifiedPeptide = identifiedPeptides[peptideInd];
                    // Evidence is grouped by the match's true modifications reduced to counts. The
                    // entry for a count set is created the first time that set appears.
                    PeptideModificationCounts modCounts = match.Modifications.GetTrueModifications().ProjectToCounts();
                    if (!identifiedPeptide.modifiedPeptides.ContainsKey(modCounts))
                    {
                        identifiedPeptide.modifiedPeptides.Add(modCounts, new ModificationSpecificPeptide(modCounts));
                    }
                    // The retention time comes from Ms1Rt at the match's scan index, and the
                    // library retention time is stored beside it.
                    DiaEvidence diaEvidence = new LibrarySimpleDiaEvidence(fileIndex, Ms1Rt[match.ScanInd], match.LibraryRt,
                        match.Charge,
                        match.GetIntensity(diaQuantMethod, diaTopNForQuant, diaFeatureQuantMethod),
                        match.GetIntensities(diaQuantMethod, diaTopNForQuant, diaFeatureQuantMethod),
                        match.PrecIntensity, (float) match.FragIntensities.Sum(), match.Pep, match.SecondScore, match.Qvalue,
                        match.LibraryInd, match.CalibratedPrecMass, match.UncalibratedPrecMass,
                        match.PrecMatchProfileInd >= 0, match.SampleFragmentOverlap, match.IntensityCorr);
                    identifiedPeptide.modifiedPeptides[modCounts].Evidence.Add(diaEvidence);
                    float[] intensities = match.GetFragIntensitiesForQuant(diaFeatureQuantMethod);
                    for (int i = 0; i < match.FragAnnot.Length; i++)
                    {
                        double intens = intensities[i];
                        // The negated test also skips NaN intensities, which a plain intens <= 0
                        // check would let through.
                        if (!(intens > 0)) continue;
                        var fragType = new FragmentType(match.FragAnnot[i]);
                        diaEvidence.fragments.Add(new DiaFragmentHit(match.FragAnnot[i], fragType.Charge,
                            match.CalcFragMasses[i], match.UncalibratedFragMasses[i], match.CalibratedFragMasses[i],
                            intens, i + 1));
                    }
                    // Every accepted match overwrites both flags, so for a peptide with several
                    // matches the last one processed decides them.
                    identifiedPeptide.UniqueProtein = match.Proteins.Length == 1;
                    identifiedPeptide.UniqueGroup = groupIndices.Count == 1;
                }
            }
        }

        /// <summary>
        /// Builds the protein-to-peptide table from the DIA matches within psmFdr; the inner
        /// dictionary works as a set.
        /// </summary>
        public override void FillProteinToPepTableDia(Dictionary<string, Dictionary<string, byte>> protIdToPepSeqs,
            double psmFdr)
        {
            int numSlices = DiaRangeCombination.GetCount(Run);
            for (int sliceInd = 0; sliceInd < numSlices; sliceInd++)
            {
                DiaSliceDataSimple sliceData = DiaDataFactorySimple.Read(BasePath, sliceInd);
                foreach (DiaLibraryMatch match in sliceData.Matches)
                {
                    // Matches are selected here by the caller's psmFdr, not by the library q-value
                    // threshold used in ProcessDiaPeptides.
                    if (match.Qvalue > psmFdr) continue;
                    foreach (string protein in match.Proteins)
                    {
                        if (!protIdToPepSeqs.ContainsKey(protein))
                        {
                            protIdToPepSeqs.Add(protein, new Dictionary<string, byte>());
                        }
                        // The byte value is never used. Writing the same sequence again leaves a
                        // single entry, so duplicates collapse.
                        protIdToPepSeqs[protein][match.Sequence] = 0;
                    }
                }
            }
        }

        internal override void DeepDispose()
        {
            // Run.DeepDispose calls this before it sets PeakList to null, so PeakListLayer can
            // still reach the peak list here.
            base.DeepDispose();
            PeakListLayer?.Dispose();
        }
    }
}
