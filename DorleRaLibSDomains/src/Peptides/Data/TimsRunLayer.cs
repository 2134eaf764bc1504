/*
 * Connects one polarity of a TIMS run to the generic run-layer logic, passing calibration,
 * multiplet and MS/MS-scan lookups on to the run's peak-list layer for that polarity. For DIA,
 * each stored slice of library matches is read again from BasePath. FillProteinToPepTableDia uses
 * the slices to build protein-to-sequence tables, and ProcessDiaPeptides uses them to attach
 * evidence and fragment hits to identified peptides. An isotope cluster's representative sequence
 * comes from the best-scoring MS/MS identification, with the SP identifications as a fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Ms;
using BaseLibS.Num;
using BaseLibS.Param;
using DorleRaLibS.Domains.Peptides.Data.PlistData;
using DorleRaLibS.Domains.Peptides.Data.RunTypes;
using DorleRaLibS.Domains.Peptides.Dia;
using DorleRaLibS.Domains.Peptides.Dia.Data;
using DorleRaLibS.Domains.Peptides.Dia.DataTims;
using DorleRaLibS.Domains.Peptides.Dia.Library;
using DorleRaLibS.Domains.Peptides.Search;
using MsLib.Data.Evidence.Dia;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Psm;
using MsLib.Search;

namespace DorleRaLibS.Domains.Peptides.Data
{
    public class TimsRunLayer : GenericRunLayer
    {
        public TimsRunLayer(TimsRun run, bool positive)
        {
            Run = run;
            Init(positive);
        }

        public TimsRun Run { get; }

        /// <summary>
        /// This is resolved through Run on every access, picking the layer that matches Positive.
        /// </summary>
        public PeakListLayerDataTims PeakListLayer => Run.PeakList.GetLayer(Positive);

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

        public override GenericPeakListLayerData GenericPeakListLayer => PeakListLayer;

        /// <summary>
        /// Walks every DIA slice of the run. Each match with a q-value at or below
        /// LibraryDia.matchQvalue becomes a LibraryTimsDiaEvidence under the modification-specific
        /// entry of the identified peptide with the same sequence. peptideSequences must be sorted
        /// for Array.BinarySearch and index-aligned with identifiedPeptides; a match whose sequence
        /// is absent is dropped.
        /// </summary>
        public override void ProcessDiaPeptides(IdentifiedPeptide[] identifiedPeptides, string[] peptideSequences,
            int fileIndex, Dictionary<string, int> proteinIdToGroupIndex,
            DiaQuantMethod diaQuantMethod, DiaFeatureQuantMethod diaFeatureQuantMethod, int diaTopNForQuant)
        {
            int numSlices = DiaRangeCombination.GetCount(Run);
            for (int sliceInd = 0; sliceInd < numSlices; sliceInd++)
            {
                DiaSliceDataTims sliceData = DiaDataFactoryTims.Read(BasePath, sliceInd);
                foreach (DiaLibraryMatch match in sliceData.Matches)
                {
                    if (match.Qvalue > LibraryDia.matchQvalue) continue;
                    // Holds the distinct protein groups of the match, used only for UniqueGroup.
                    // Proteins missing from the map are ignored, so a match whose mapped proteins
                    // all fall in one group counts as unique.
                    HashSet<int> groupIndices = new HashSet<int>();
                    foreach (string proteinId in match.Proteins)
                    {
                        if (!proteinIdToGroupIndex.ContainsKey(proteinId)) continue;
                        int groupIndex = proteinIdToGroupIndex[proteinId];
                        if (!groupIndices.Contains(groupIndex)) groupIndices.Add(groupIndex);
                    }
                    int peptideInd = Array.BinarySearch(peptideSequences, match.Sequence);
                    if (peptideInd < 0) continue;
                    IdentifiedPeptide identifiedPeptide = identifiedPeptides[peptideInd];
                    // The entry is keyed by the counts that ProjectToCounts gives; matches with
                    // equal counts share one entry, which is created the first time the counts are
                    // seen.
                    PeptideModificationCounts modCounts = match.Modifications.GetTrueModifications().ProjectToCounts();
                    if (!identifiedPeptide.modifiedPeptides.ContainsKey(modCounts))
                    {
                        identifiedPeptide.modifiedPeptides.Add(modCounts, new ModificationSpecificPeptide(modCounts));
                    }
                    ModificationSpecificPeptide modifiedPeptide = identifiedPeptide.modifiedPeptides[modCounts];
                    // The observed retention time is looked up in Ms1Rt by the match's scan index.
                    // The precursor is flagged as matched when PrecMatchProfileInd is
                    // non-negative.
                    DiaEvidence diaEvidence = new LibraryTimsDiaEvidence(fileIndex, Ms1Rt[match.ScanInd], match.LibraryRt,
                        match.K0Inv, match.LibraryK0Inv,
                        match.Charge,
                        match.GetIntensity(diaQuantMethod, diaTopNForQuant, diaFeatureQuantMethod),
                        match.GetIntensities(diaQuantMethod, diaTopNForQuant, diaFeatureQuantMethod),
                        match.PrecIntensity, (float) match.FragIntensities.Sum(), match.Pep, match.SecondScore, match.Qvalue,
                        match.LibraryInd,
                        match.CalibratedPrecMass,
                        match.UncalibratedPrecMass,
                        match.PrecMatchProfileInd >= 0,
                        match.SampleFragmentOverlap,
                        match.IntensityCorr);
                    modifiedPeptide.Evidence.Add(diaEvidence);
                    float[] intensities = match.GetFragIntensitiesForQuant(diaFeatureQuantMethod);
                    for (int i = 0; i < match.FragAnnot.Length; i++)
                    {
                        double intens = intensities[i];
                        // The negated test also skips NaN, so only strictly positive intensities
                        // become hits. The hit index is 1-based (i + 1).
                        if (!(intens > 0)) continue;
                        FragmentType fragType = new FragmentType(match.FragAnnot[i]);
                        DiaFragmentHit hit = new DiaFragmentHit(match.FragAnnot[i], fragType.Charge,
                            match.CalcFragMasses[i], match.UncalibratedFragMasses[i], match.CalibratedFragMasses[i],
                            intens, i + 1);
                        diaEvidence.fragments.Add(hit);
                    }
                    // Each accepted match of the peptide overwrites these flags, so the last one
                    // read decides them. For example, a later two-protein match sets UniqueProtein
                    // to false after a one-protein match set it to true.
                    identifiedPeptides[peptideInd].UniqueProtein = match.Proteins.Length == 1;
                    identifiedPeptides[peptideInd].UniqueGroup = groupIndices.Count == 1;
                }
            }
        }

        internal override void DeepDispose()
        {
            base.DeepDispose();
            // The base layer is disposed first; ?. skips disposal when GetLayer returns null.
            PeakListLayer?.Dispose();
        }

        /// <summary>
        /// For every match with a q-value at or below psmFdr, each of its proteins records the
        /// match's sequence. The inner dictionary works as a set with dummy 0 values, so a repeated
        /// sequence is stored once. Entries already in protIdToPepSeqs are kept and extended.
        /// </summary>
        public override void FillProteinToPepTableDia(Dictionary<string, Dictionary<string, byte>> protIdToPepSeqs,
            double psmFdr)
        {
            int numSlices = DiaRangeCombination.GetCount(Run);
            for (int sliceInd = 0; sliceInd < numSlices; sliceInd++)
            {
                DiaSliceDataTims sliceData = DiaDataFactoryTims.Read(BasePath, sliceInd);
                foreach (DiaLibraryMatch match in sliceData.Matches)
                {
                    if (match.Qvalue > psmFdr) continue;
                    foreach (string protein in match.Proteins)
                    {
                        if (!protIdToPepSeqs.ContainsKey(protein))
                        {
                            protIdToPepSeqs.Add(protein, new Dictionary<string, byte>());
                        }
                        if (!protIdToPepSeqs[protein].ContainsKey(match.Sequence))
                            protIdToPepSeqs[protein].Add(match.Sequence, 0);
                    }
                }
            }
        }

        protected override int[] GetMsmsScanNumbersForMultiplet(int mid)
        {
            return PeakListLayer.GetMsmsScanNumbersForIsotopeCluster(mid).ToArray();
        }

        /// <summary>
        /// Each MS/MS scan of the isotope cluster is scored by its first listed peptide, and the
        /// highest score wins. Ties keep the earlier scan because the comparison is strict. For
        /// example, scans scoring 80 and 95 return the sequence of the 95 hit, with 95.
        /// </summary>
        public override (string, double) GetBestSequenceForMultiplet(int index)
        {
            Identifications identifications = MultiIdentifications;
            IList<int> msmsScanNumbersForMultiplet = GetMsmsScanNumbersForMultiplet(index);
            string sequence = null; 
            double score = double.MinValue;
            foreach (int scanNumber in msmsScanNumbersForMultiplet)
            {
                AndromedaPeptide[] peptides = identifications.GetPeptidesByScanNumber(scanNumber);

                if (peptides != null)
                {
                    string seqCheck = peptides[0].Peptide1.Sequence;
                    double scoreCheck = peptides[0].Score;

                    if (scoreCheck > score)
                    {
                        score = scoreCheck;
                        sequence = seqCheck;
                    }
                }
            }

            // When no scan had identifications, the sequence comes from the SP identifications at
            // this index and the score is set to 0. If that lookup also fails, the result is
            // (null, 0).
            if (sequence == null)
            {
                IdentificationsSp identificationsSp = MultiIdentificationsSp;
                AndromedaPeptide[] peptides = identificationsSp.GetBestPeptidesAt(index);
                if (peptides != null)
                {
                    var seqCheck = peptides[0].Peptide1.Sequence;
                    sequence = seqCheck;
                }

                score = 0;
            }

            return (sequence, score);
        }

        public override RawFileLayer RawFileLayer => Run.RawFile.GetLayer(Positive);

        public override string RawFileName => Run.RawFileName;

        public override string RawFileFolder => Run.RawFileFolder;
    }
}
