/*
 * Builds theoretical fragment m/z lists for CID spectra of a peptide sequence, in a fixed order: y
 * ions, their water, ammonia, neutral-loss and doubly charged variants, an optional a2 peak, b
 * ions with the same variants, and finally diagnostic masses. Each fragment occupies one index
 * shared by parallel arrays: the mass, an optional annotation, a dependent index naming the plain
 * peak a loss peak derives from, and optional left/right indices linking neighbours in the same
 * series, with -1 at series ends. GetCidQueryMassesNoAnnot picks the path. With a real rank model
 * it delegates to GetCidQueryMasses, which builds annotated series through
 * GetCidQueryMassesNoDiagnostic, appends diagnostic masses and asks the model for ranks. Otherwise
 * it writes the same series without annotations and leaves ranks null.
 */
using BaseLibS.Mol;
using BaseLibS.Util;
using MsLib.Annot;
using MsLib.Search;
using System;
using System.Collections.Generic;
using MsLib.Analyzer;
using MsLib.Predict.Rank;

namespace MsLib.Fragment {
    /// <summary>
    /// Holds no fields of its own; every mass, index and annotation table it uses comes from
    /// FragmentSeries, AminoAcids and Molecule.
    /// </summary>
    public static class FragmentSeriesCid {
        /// <summary>
        /// Returns an exactly sized mass array: the annotated CID fragments followed by diagnostic
        /// masses, with parallel annotation, dependent and neighbour arrays and ranks from the
        /// model. left and right are null when calcNeighbors is false.
        /// </summary>
        internal static double[] GetCidQueryMasses(ScoreArgs args, RankPredictionModel ipm, string sequence, int[] ntermInds, int[] ctermInds, double[] ntermMass, double[] ctermMass, PeptideModificationInfo fixedMods, PeptideModificationState varMods,
                                            FragmentationType fragType, int charge,
                                            bool calcNeighbors, bool includeNeutralLoss, bool secondLoss, double[] fixedMasses, char[] fixedMassesAa, Modification fixedNtermMod, Modification fixedCtermMod, Dictionary<ushort, Modification2> specialMods, out PeakAnnotation[] annotation, out short[] dependent, out short[] ranks, out short[] left, out short[] right,
                                            MsmsMassAnalyzer ma) {

            // The callee fills buffers sized to an upper bound, so idx, not the buffer length, is
            // the number of valid entries.
            int idx = FragmentSeriesCid.GetCidQueryMassesNoDiagnostic(args, sequence, ntermInds, ctermInds, ntermMass, ctermMass, fixedMods, varMods, charge, calcNeighbors, includeNeutralLoss, secondLoss, fixedMasses, fixedMassesAa, fixedNtermMod, fixedCtermMod, specialMods, out double[] masses, out PeakAnnotation[] annotations, out short[] dependents, out short[] lefts, out short[] rights);

            int noDiag = idx;
            // Diagnostic masses depend only on the sequence and its variable modifications, so
            // they are computed separately from the b/y series.
            int diagCount = FragmentSeries.GetDiagnosticMasses(sequence, varMods, out double[] diagMasses2, out PeakAnnotation[] annotations2);
            int total = noDiag + diagCount;

            // Sized to exactly the valid fragments plus the diagnostics, so the oversized buffers'
            // unused tail is dropped by copying only the first noDiag entries.
            double[] total1 = new double[total];
            annotation = new PeakAnnotation[total];
            dependent  = new short[total];
            left  = calcNeighbors ?  new short[total] : null;
            right = calcNeighbors ?  new short[total] : null;

            Array.Copy(masses, total1, noDiag);
            Array.Copy(annotations, annotation, noDiag);
            Array.Copy(dependents, dependent, noDiag);
            if (calcNeighbors) {
                Array.Copy(lefts, left, noDiag);
                Array.Copy(rights, right, noDiag);
            }
            // Diagnostic entries go after every fragment series, so the fragment indices stored in
            // dependent, left and right stay valid unchanged.
            Array.Copy(diagMasses2, 0, total1, noDiag, diagCount);
            Array.Copy(annotations2, 0, annotation, noDiag, diagCount);
            // A diagnostic peak has no parent peak and no series neighbours, so all its link
            // fields are -1.
            for (int i = 0; i < diagCount; i++) {
                dependent[noDiag + i] = (short)-1;
                if (calcNeighbors) {
                    left[noDiag + i] = -1;
                    right[noDiag + i] = -1;
                }
            }

            // Ranks are requested only after the annotation array holds both fragment and
            // diagnostic entries, so the model is given the complete list.
            ranks = ipm.GetRanks(fragType, charge, sequence, varMods, annotation, ma);
            return total1;
        }


        /// <summary>
        /// Returns the number of valid entries in masses. With a non-empty rank model the arrays
        /// come exactly sized from GetCidQueryMasses and ranks are filled. Otherwise the arrays are
        /// oversized, ranks is null and the annotations are never built. This path also appends
        /// diagnostic masses through AddDiagnosticMassesNoAnnot.
        /// </summary>
        internal static int GetCidQueryMassesNoAnnot(ScoreArgs args, RankPredictionModel ipm, string sequence, int[] ntermInds, int[] ctermInds, double[] ntermMass, double[] ctermMass, PeptideModificationInfo fixedMods, PeptideModificationState varMods, 
                                            FragmentationType fragType, int charge, 
                                            out double[] masses, out short[] dependents, out short[] ranks, 
                                            bool calcNeighbors, out short[] left, out short[] right, bool includeNeutralLoss, bool secondLoss, double[] fixedMasses, char[] fixedMassesAa, Modification fixedNtermMod, Modification fixedCtermMod, Dictionary<ushort, Modification2> specialMods, MsmsMassAnalyzer ma) {

            FragmentSeries.CreateAnnot();
            // A null model and an EmptyRankPredictionModel both take the unranked path below; any
            // other model goes through the annotated builder, whose annotation output is then
            // discarded.
            if (ipm != null && ! (ipm is EmptyRankPredictionModel)) {
                double[] result = FragmentSeriesCid.GetCidQueryMasses(args, ipm, sequence, ntermInds, ctermInds, ntermMass, ctermMass, fixedMods, varMods, fragType, charge, calcNeighbors, includeNeutralLoss, secondLoss, fixedMasses, fixedMassesAa, fixedNtermMod, fixedCtermMod, specialMods, out PeakAnnotation[] annotations, out dependents, out ranks, out left, out right, ma);
                masses = result;
                return result.Length;
            }

            // Besides the cumulative masses, these calls report where doubly charged y and b ions
            // start (preCharge2Start, preCharge2End) and where the a2/b series starts (preAStart);
            // a negative value disables the matching block below.
            double[] cTermMasses = FragmentSeries.GetCtermMasses(sequence, ctermInds, ctermMass, out int preCharge2Start, fixedMods, varMods, fixedMasses, fixedMassesAa, fixedNtermMod, fixedCtermMod, specialMods);
            double[] nTermMasses = FragmentSeries.GetNtermMasses(sequence, ntermInds, ntermMass, out int preCharge2End, out int preAStart, fixedMods, varMods, fixedMasses, fixedMassesAa, fixedNtermMod, fixedCtermMod, specialMods);

            double[] YIons = FragmentSeries.GetYSeries(cTermMasses);
            double[] BIons = FragmentSeries.GetBSeries(nTermMasses);

            int idx = 0;
            int length = sequence.Length;

            // Upper bound on entries, counting one sequence length per optional series and four
            // for neutral losses on each terminus. Example: length 10 with water and ammonia, no
            // neutral loss, charge 2 and higherCharges gives 60+10+10+10+10+10 = 110 slots. Loops
            // below may fill fewer when a series starts late.
            int total = 6 * length + (args.includeWater ? length : 0) + (args.includeAmmonia ? length : 0) + (includeNeutralLoss ? 4 * length : 0) + (charge > 2 && args.higherCharges ? 2 * length : 0)
                + (args.includeWater ? length : 0) + (args.includeAmmonia ? length : 0) + (includeNeutralLoss ? 4 * length : 0) + (charge >= 2 && args.higherCharges ? length : 0);

            masses = new double[total];

            dependents = new short[total];
            left  = calcNeighbors ? new short[total] : null;
            right = calcNeighbors ? new short[total] : null;

            // The plain y series fills output indices 0 to YIons.Length-1, so a y loss peak can
            // point at its parent with dependent = i.
            for (int i = 0; i < YIons.Length; i++) {
                masses[idx] = YIons[i];
                dependents[idx] = (short)-1;
                if (calcNeighbors) {
                    left[idx]  = i > 0                ? (short)(idx - 1) : (short)-1;
                    right[idx] = i < YIons.Length - 1 ? (short)(idx + 1) : (short)-1;
                }
                idx++;
            }

            int ctermWaterStartInd = -1;
            if (args.includeWater) {
                ctermWaterStartInd = FragmentSeries.GetCtermWaterLossInd(sequence);
                for (int i = 0; i < YIons.Length; i++) {
                    // A y water-loss peak is written only when its residue position (ctermInds[i],
                    // or i when ctermInds is null) has reached the start index from
                    // GetCtermWaterLossInd. A negative start index means no y water-loss peak at
                    // all.
                    if (ctermWaterStartInd >= 0 && ((ctermInds != null ? ctermInds[i] : i) >= ctermWaterStartInd)) {
                        masses[idx] = YIons[i] - Molecule.massWater;
                        // With dependentLosses the peak is tied to the plain y peak at output
                        // index i; otherwise it stands alone (-1).
                        dependents[idx] = (short)(args.dependentLosses ? i : -1);
                        if (calcNeighbors) {
                            // The left link is set only when the previous position was also
                            // eligible, so the first peak of this loss series gets -1 even if an
                            // earlier output entry exists.
                            left[idx]  = i > 0 && (ctermInds != null ? ctermInds[i - 1] : i - 1) >= ctermWaterStartInd ? (short)(idx - 1) : (short)-1;
                            right[idx] = i < YIons.Length - 1 ? (short)(idx + 1) : (short)-1;
                        }
                        idx++;
                    }
                }
            }

            int ctermNh3StartInd = -1;
            if (args.includeAmmonia) {
                ctermNh3StartInd = FragmentSeries.GetCtermNh3LossInd(sequence);
                for (int i = 0; i < YIons.Length; i++) {
                    // Same eligibility and linking rules as the water loss above, using the
                    // ammonia start index.
                    if (ctermNh3StartInd >= 0 && ((ctermInds != null ? ctermInds[i] : i) >= ctermNh3StartInd)) {
                        masses[idx] = YIons[i] - Molecule.massAmmonia;
                        dependents[idx] = (short)(args.dependentLosses ? i : -1);
                        if (calcNeighbors) {
                            left[idx]  = i > 0 && (ctermInds != null ? ctermInds[i - 1] : i - 1) >= ctermNh3StartInd ? (short)(idx - 1) : (short)-1;
                            right[idx] = i < YIons.Length - 1 ? (short)(idx + 1) : (short)-1;
                        }
                        idx++;
                    }
                }
            }

            // Neutral-loss variants get the water and ammonia start indices so they can use the
            // same position thresholds; idx is advanced by reference.
            if (includeNeutralLoss) {
                FragmentSeries.AddNeutralLossCtermSeriesNoAnnot(ref idx, ctermInds, masses, dependents, calcNeighbors, left, right, sequence, varMods, YIons, secondLoss,
                    args.includeWater, ctermWaterStartInd, args.includeAmmonia, ctermNh3StartInd, args.dependentLosses);
            }

            // Doubly charged y ions are added only above charge 2. The singly protonated mass plus
            // one proton, halved, gives the 2+ m/z: a y of 500.25 becomes (500.25 + 1.00728) / 2 ≈
            // 250.63.
            if (charge > 2 && args.higherCharges) {
                if (preCharge2Start >= 0) {
                    for (int i = preCharge2Start; i < YIons.Length; i++) {
                        double mz = YIons[i];
                        double mh = mz + Molecule.massProton;
                        masses[idx] = mh / 2;
                        dependents[idx] = (short)-1;
                        if (calcNeighbors) {
                            left[idx]  = i > preCharge2Start  ? (short)(idx - 1) : (short)-1;
                            right[idx] = i < YIons.Length - 1 ? (short)(idx + 1) : (short)-1;
                        }
                        idx++;
                    }
                }
            }

            // The single a2 peak is the N-terminal mass at preAStart plus the a-ion offset; it is
            // not linked to any series, so both neighbours are -1.
            if (nTermMasses.Length > 1) {
                if (preAStart != -1) {
                    masses[idx] = nTermMasses[preAStart] + AminoAcids.aIonMassOffset;
                    dependents[idx] = (short)-1;
                    if (calcNeighbors) {
                        left[idx]  = (short)-1;
                        right[idx] = (short)-1;
                    }
                    idx++;
                }
            }

            // bStart marks where the plain b series begins in the output, which the b loss
            // dependents below are computed from.
            int bStart = idx;

            // When preAStart is set, the b series starts at that same position; otherwise it
            // starts at 1.
            int bInd = preAStart != -1 ? preAStart : 1; //B-ions start at second position
            for (int i = bInd; i < BIons.Length; i++) {
                masses[idx] = BIons[i];
                dependents[idx] = (short)-1;
                if (calcNeighbors) {
                    left[idx] = i > bInd ? (short)(idx - 1) : (short)-1;
                    right[idx] = i < BIons.Length - 1 ? (short)(idx + 1) : (short)-1;
                }
                idx++;
            }

            int ntermWaterStartInd = -1;
            if (args.includeWater) {
                ntermWaterStartInd = FragmentSeries.GetNtermWaterLossInd(sequence);
                for (int i = bInd; i < BIons.Length; i++) {
                    if (ntermWaterStartInd >= 0 && !((ntermInds != null ? ntermInds[i] : i) < ntermWaterStartInd)) {
                        masses[idx] = BIons[i] - Molecule.massWater;
                        // Maps position i to the output index of its plain b peak. With bInd = 1
                        // and bStart = 40, i = 3 gives 42, the entry written for i = 3 (40 + 3 -
                        // 1).
                        dependents[idx] = (short)(args.dependentLosses ? bStart + i - bInd : -1);
                        if (calcNeighbors) {
                            left[idx] = i > bInd && (ntermInds != null ? ntermInds[i - 1] : i - 1) >= ntermWaterStartInd ? (short)(idx - 1) : (short)-1;
                            right[idx] = i < BIons.Length - 1 ? (short)(idx + 1) : (short)-1;
                        }
                        idx++;
                    }
                }
            }

            int ntermNh3StartInd = -1;
            if (args.includeAmmonia) {
                ntermNh3StartInd = FragmentSeries.GetNtermNh3LossInd(sequence);
                for (int i = bInd; i < BIons.Length; i++) {
                    if (ntermNh3StartInd >= 0 && ! ((ntermInds != null ? ntermInds[i] : i) < ntermNh3StartInd)) {
                        masses[idx] = BIons[i] - Molecule.massAmmonia;
                        dependents[idx] = (short)(args.dependentLosses ? bStart + i - bInd : -1);
                        if (calcNeighbors) {
                            left[idx] = i > bInd && (ntermInds != null ? ntermInds[i - 1] : i - 1) >= ntermNh3StartInd ? (short)(idx - 1) : (short)-1;
                            right[idx] = i < BIons.Length - 1 ? (short)(idx + 1) : (short)-1;
                        }
                        idx++;
                    }
                }
            }

            if (includeNeutralLoss) {
                FragmentSeries.AddNeutralLossNtermSeriesNoAnnot(ref idx, ntermInds, masses, dependents, calcNeighbors, left, right, sequence, varMods, BIons, secondLoss,
                    args.includeWater, ntermWaterStartInd, args.includeAmmonia, ntermNh3StartInd, args.dependentLosses);
            }

            // Same 2+ conversion as for y ions, starting at preCharge2End.
            if (charge > 2 && args.higherCharges) {
                if (preCharge2End >= 0) {
                    for (int i = preCharge2End; i < BIons.Length; i++) {
                        double mz = BIons[i];
                        double mh = mz + Molecule.massProton;
                        masses[idx] = mh / 2;
                        dependents[idx] = (short)-1;
                        if (calcNeighbors) {
                            left[idx] = i > preCharge2End ? (short)(idx - 1) : (short)-1;
                            right[idx] = i < BIons.Length - 1 ? (short)(idx + 1) : (short)-1;
                        }
                        idx++;
                    }
                }
            }

            // Diagnostic masses are appended last, after both terminal series, through idx.
            FragmentSeries.AddDiagnosticMassesNoAnnot(ref idx, masses, dependents, calcNeighbors, left, right, sequence, varMods);

            // No rank model is used on this path, so callers receive null ranks.
            ranks = null;

            // idx counts only the filled slots; entries past it in the arrays are unused zeros.
            return idx;
        }


        /// <summary>
        /// Builds the annotated b/y fragment series into arrays sized to an upper bound and returns
        /// how many entries were filled. Diagnostic masses are left to the caller. Its series
        /// order, thresholds and link rules match the unannotated path in GetCidQueryMassesNoAnnot.
        /// </summary>
        private static int GetCidQueryMassesNoDiagnostic(ScoreArgs args, string sequence, int[] ntermInds, int[] ctermInds, double[] ntermMass, double[] ctermMass, PeptideModificationInfo fixedMods, PeptideModificationState varMods,
                                            int charge,
                                            bool calcNeighbors, bool includeNeutralLoss, bool secondLoss, double[] fixedMasses, char[] fixedMassesAa, Modification fixedNtermMod, Modification fixedCtermMod, Dictionary<ushort, Modification2> specialMods,
                                            out double[] masses, out PeakAnnotation[] annotations, out short[] dependents, out short[] left, out short[] right) {

            // CreateAnnot runs before any of the FragmentSeries annotation tables below are read.
            FragmentSeries.CreateAnnot();
            // seqLength is one less than the residue count, so the a2 check below needs at least
            // three residues.
            int seqLength = sequence.Length - 1;

            double[] cTermMasses = FragmentSeries.GetCtermMasses(sequence, ctermInds, ctermMass, out int preCharge2Start, fixedMods, varMods, fixedMasses, fixedMassesAa, fixedNtermMod, fixedCtermMod, specialMods);
            double[] nTermMasses = FragmentSeries.GetNtermMasses(sequence, ntermInds, ntermMass, out int preCharge2End, out int preAStart, fixedMods, varMods, fixedMasses, fixedMassesAa, fixedNtermMod, fixedCtermMod, specialMods);

            double[] YIons = FragmentSeries.GetYSeries(cTermMasses);
            double[] BIons = FragmentSeries.GetBSeries(nTermMasses);

            int idx = 0;
            int length = sequence.Length;

            // Same upper-bound scheme as in GetCidQueryMassesNoAnnot, with one sequence length
            // reserved per terminus for doubly charged ions whenever charge is at least 2 and
            // higherCharges is set.
            int total = 6 * length + (args.includeWater ? length : 0) + (args.includeAmmonia ? length : 0) + (includeNeutralLoss ? 4 * length : 0) + (charge >= 2 && args.higherCharges ? length : 0)
                + (args.includeWater ? length : 0) + (args.includeAmmonia ? length : 0) + (includeNeutralLoss ? 4 * length : 0) + (charge >= 2 && args.higherCharges ? length : 0);

            masses = new double[total];
            annotations = new PeakAnnotation[total];
            dependents = new short[total];
            left  = calcNeighbors ? new short[total] : null;
            right = calcNeighbors ? new short[total] : null;

            for (int i = 0; i < YIons.Length; i++) {
                masses[idx] = YIons[i];
                // Annotations come from per-position tables indexed by residue position
                // (ctermInds[i] when given); entries with i of 200 or more get a null annotation.
                annotations[idx] = i < 200 ? FragmentSeries.ySeriesAnnot[ctermInds != null ? ctermInds[i] : i] : null;
                dependents[idx] = (short)-1;
                if (calcNeighbors) {
                    left[idx]  = i > 0                ? (short)(idx - 1) : (short)-1;
                    right[idx] = i < YIons.Length - 1 ? (short)(idx + 1) : (short)-1;
                }
                idx++;
            }

            int ctermWaterStartInd = -1;
            if (args.includeWater) {
                ctermWaterStartInd = FragmentSeries.GetCtermWaterLossInd(sequence);
                for (int i = 0; i < YIons.Length; i++) {
                    if (ctermWaterStartInd >= 0 && ((ctermInds != null ? ctermInds[i] : i) >= ctermWaterStartInd)) {
                        masses[idx] = YIons[i] - Molecule.massWater;
                        annotations[idx] = i < 200 ? FragmentSeries.ySeriesWater[ctermInds != null ? ctermInds[i] : i] : null;
                        dependents[idx] = (short)(args.dependentLosses ? i : -1);
                        if (calcNeighbors) {
                            left[idx]  = i > 0 && (ctermInds != null ? ctermInds[i - 1] : i - 1) >= ctermWaterStartInd ? (short)(idx - 1) : (short)-1;
                            right[idx] = i < YIons.Length - 1 ? (short)(idx + 1) : (short)-1;
                        }
                        idx++;
                    }
                }
            }

            int ctermNh3StartInd = -1;
            if (args.includeAmmonia) {
                ctermNh3StartInd = FragmentSeries.GetCtermNh3LossInd(sequence);
                for (int i = 0; i < YIons.Length; i++) {
                    if (ctermNh3StartInd >= 0 && ((ctermInds != null ? ctermInds[i] : i) >= ctermNh3StartInd)) {
                        masses[idx] = YIons[i] - Molecule.massAmmonia;
                        annotations[idx] = i < 200 ? FragmentSeries.ySeriesAmmonia[ctermInds != null ? ctermInds[i] : i] : null;
                        dependents[idx] = (short)(args.dependentLosses ? i : -1);
                        if (calcNeighbors) {
                            left[idx]  = i > 0 && (ctermInds != null ? ctermInds[i - 1] : i - 1) >= ctermNh3StartInd ? (short)(idx - 1) : (short)-1;
                            right[idx] = i < YIons.Length - 1 ? (short)(idx + 1) : (short)-1;
                        }
                        idx++;
                    }
                }
            }

            if (includeNeutralLoss) {
                // The annotation tables for the primary loss, water, ammonia and second loss are
                // passed so the callee can label each peak it adds.
                FragmentSeries.AddNeutralLossCtermSeries(ref idx, ctermInds, masses, annotations, dependents, calcNeighbors, left, right, sequence, varMods, YIons, secondLoss,
                    args.includeWater, ctermWaterStartInd, args.includeAmmonia, ctermNh3StartInd, args.dependentLosses,
                    FragmentSeries.ySeriesLoss, FragmentSeries.ySeriesWater, FragmentSeries.ySeriesAmmonia, FragmentSeries.ySeriesLoss2);
            }

            if (charge > 2 && args.higherCharges) {
                if (preCharge2Start >= 0) {
                    for (int i = preCharge2Start; i < YIons.Length; i++) {
                        double mz = YIons[i];
                        double mh = mz + Molecule.massProton;
                        masses[idx] = mh / 2;
                        annotations[idx] = (i < 200 ? FragmentSeries.y2SeriesAnnot[ctermInds != null ? ctermInds[i] : i] : null);
                        dependents[idx] = (short)-1;
                        if (calcNeighbors) {
                            left[idx]  = i > preCharge2Start  ? (short)(idx - 1) : (short)-1;
                            right[idx] = i < YIons.Length - 1 ? (short)(idx + 1) : (short)-1;
                        }
                        idx++;
                    }
                }
            }

            // Unlike GetCidQueryMassesNoAnnot, which tests nTermMasses.Length, this test uses the
            // sequence length.
            if (seqLength > 1) {
                if (preAStart != -1) {
                    masses[idx] = nTermMasses[preAStart] + AminoAcids.aIonMassOffset;
                    annotations[idx] = FragmentSeries.a2Annot;
                    dependents[idx] = (short)-1;
                    if (calcNeighbors) {
                        left[idx]  = (short)-1;
                        right[idx] = (short)-1;
                    }
                    idx++;
                }
            }

            int bStart = idx;

            int bInd = preAStart != -1 ? preAStart : 1; //B-ions start at second position
            for (int i = bInd; i < BIons.Length; i++) {
                masses[idx] = BIons[i];
                annotations[idx] = i < 200 ? FragmentSeries.bSeriesAnnot[ntermInds != null ? ntermInds[i] : i] : null;
                dependents[idx] = (short)-1;
                if (calcNeighbors) {
                    left[idx] = i > bInd ? (short)(idx - 1) : (short)-1;
                    right[idx] = i < BIons.Length - 1 ? (short)(idx + 1) : (short)-1;
                }
                idx++;
            }

            int ntermWaterStartInd = -1;
            if (args.includeWater) {
                ntermWaterStartInd = FragmentSeries.GetNtermWaterLossInd(sequence);
                for (int i = bInd; i < BIons.Length; i++) {
                    if (ntermWaterStartInd >= 0 && ! ((ntermInds != null ? ntermInds[i] : i) < ntermWaterStartInd)) {
                        masses[idx] = BIons[i] - Molecule.massWater;
                        annotations[idx] = (i < 200 ? FragmentSeries.bSeriesWater[ntermInds != null ? ntermInds[i] : i] : null);
                        dependents[idx] = (short)(args.dependentLosses ? bStart + i - bInd : -1);
                        if (calcNeighbors) {
                            left[idx] = i > bInd && (ntermInds != null ? ntermInds[i - 1] : i - 1) >= ntermWaterStartInd ? (short)(idx - 1) : (short)-1;
                            right[idx] = i < BIons.Length - 1 ? (short)(idx + 1) : (short)-1;
                        }
                        idx++;
                    }
                }
            }

            int ntermNh3StartInd = -1;
            if (args.includeAmmonia) {
                ntermNh3StartInd = FragmentSeries.GetNtermNh3LossInd(sequence);
                for (int i = bInd; i < BIons.Length; i++) {
                    if (ntermNh3StartInd >= 0 && ! ((ntermInds != null ? ntermInds[i] : i) < ntermNh3StartInd)) {
                        masses[idx] = BIons[i] - Molecule.massAmmonia;
                        annotations[idx] = (i < 200 ? FragmentSeries.bSeriesAmmonia[ntermInds != null ? ntermInds[i] : i] : null);
                        dependents[idx] = (short)(args.dependentLosses ? bStart + i - bInd : -1);
                        if (calcNeighbors) {
                            left[idx] = i > bInd && (ntermInds != null ? ntermInds[i - 1] : i - 1) >= ntermNh3StartInd ? (short)(idx - 1) : (short)-1;
                            right[idx] = i < BIons.Length - 1 ? (short)(idx + 1) : (short)-1;
                        }
                        idx++;
                    }
                }
            }

            if (includeNeutralLoss) {
                FragmentSeries.AddNeutralLossNtermSeries(ref idx, ntermInds, masses, annotations, dependents, calcNeighbors, left, right, sequence, varMods, BIons, secondLoss,
                    args.includeWater, ntermWaterStartInd, args.includeAmmonia, ntermNh3StartInd, args.dependentLosses,
                    FragmentSeries.bSeriesLoss, FragmentSeries.bSeriesWater, FragmentSeries.bSeriesAmmonia, FragmentSeries.bSeriesLoss2);
            }

            if (charge > 2 && args.higherCharges) {
                if (preCharge2End >= 0) {
                    for (int i = preCharge2End; i < BIons.Length; i++) {
                        double mz = BIons[i];
                        double mh = mz + Molecule.massProton;
                        masses[idx] = mh / 2;
                        annotations[idx] = (i < 200 ? FragmentSeries.b2SeriesAnnot[ntermInds != null ? ntermInds[i] : i] : null);
                        dependents[idx] = (short)-1;
                        if (calcNeighbors) {
                            left[idx] = i > preCharge2End ? (short)(idx - 1) : (short)-1;
                            right[idx] = i < BIons.Length - 1 ? (short)(idx + 1) : (short)-1;
                        }
                        idx++;
                    }
                }
            }

            // The caller copies only the first idx entries of each array.
            return idx;
        }

    }
}
