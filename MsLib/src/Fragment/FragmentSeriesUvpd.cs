/*
 * Builds the list of theoretical fragment masses for one peptide sequence, with a matching
 * annotation, an optional parent-peak index and optional series neighbours for each mass. The
 * private builder first gets cumulative C-terminal and N-terminal masses from FragmentSeries. It
 * derives the y, x and z series from the C-terminal masses and the b, a and c series from the
 * N-terminal masses. Each series can add water, ammonia and neutral-loss variants and doubly
 * charged forms, all written into shared oversized parallel arrays through one running cursor. The
 * public method copies the filled prefix into exact-size arrays, appends diagnostic ion masses,
 * and passes the full annotation list to the rank model.
 */
using System;
using System.Collections.Generic;

using BaseLibS.Mol;

using MsLib.Annot;
using MsLib.Analyzer;
using MsLib.Search;
using MsLib.Predict.Rank;

namespace MsLib.Fragment {
    /// <summary>
    /// Stateless helpers. Everything they use lives in locals, parameters and the static annotation
    /// tables on FragmentSeries.
    /// </summary>
    public static class FragmentSeriesUvpd {
                 /// <summary>
                 /// Returns the combined mass array. annotation, dependent, left and right are
                 /// parallel to it: the same index describes the same peak. left and right are null
                 /// unless calcNeighbors is set. ranks comes from ipm after all series and
                 /// diagnostic annotations have been placed.
                 /// </summary>
                 internal static double[] GetUvpdQueryMasses(
            ScoreArgs args, RankPredictionModel ipm,
            string sequence, int[] ntermInds, int[] ctermInds, double[] ntermMass, double[] ctermMass,
            PeptideModificationInfo fixedMods, PeptideModificationState varMods, FragmentationType fragType,
            int charge,
            bool calcNeighbors,
            bool includeNeutralLoss, bool secondLoss,
            double[] fixedMasses, char[] fixedMassesAa, Modification fixedNtermMod, Modification fixedCtermMod, Dictionary<ushort, Modification2> specialMods,
            out PeakAnnotation[] annotation, out short[] dependent, out short[] ranks, out short[] left, out short[] right, MsmsMassAnalyzer ma) {
            // size is the number of slots the builder actually filled. The arrays it returns can
            // be longer than that, so only their first size entries may be copied.
            var size = GetUvpdQueryMassesNoDiagnostic(sequence, ntermInds, ctermInds, ntermMass, ctermMass,
                fixedMods, varMods, charge,
                out var massesNoDiagnostic, out var annotationNoDiagnostic, out var dependentNoDiagnostic,
                calcNeighbors, out var leftNoDiagnostic, out var rightNoDiagnostic,
                includeNeutralLoss, secondLoss,
                args.higherCharges, args.includeWater, args.includeAmmonia, args.dependentLosses,
                fixedMasses, fixedMassesAa, fixedNtermMod, fixedCtermMod, specialMods);

            //diagnostic ions
            var diagnosticMasses = FragmentSeries.GetDiagnosticMasses(sequence, varMods, out var diagnosticMassesNoDiagnostic, out var diagnosticAnnotationsNoDiagnostic);
            // GetDiagnosticMasses returns how many diagnostic masses it produced and fills the
            // arrays through its out parameters. That count is added to size to give the exact
            // final length.
            int size2 = size + diagnosticMasses;

            // These arrays are allocated at their exact final length, so no unused tail from the
            // builder's oversized arrays reaches the caller.
            var masses = new double[size2]; annotation = new PeakAnnotation[size2]; dependent = new short[size2];
            left = calcNeighbors ? new short[size2] : null;
            right = calcNeighbors ? new short[size2] : null;

            //the first get filled with masses for fragmentation types; then additional masses get appended
            Array.Copy(massesNoDiagnostic, masses, size);
            Array.Copy(annotationNoDiagnostic, annotation, size);
            Array.Copy(dependentNoDiagnostic, dependent, size);
            // The builder leaves left and right null when calcNeighbors is false, so they may be
            // copied only inside this check.
            if (calcNeighbors) {
                Array.Copy(leftNoDiagnostic, left, size);
                Array.Copy(rightNoDiagnostic, right, size);
            }

            //next get the diagnostic masses appended
            //diagnostic masses
            Array.Copy(diagnosticMassesNoDiagnostic, 0, masses, size, diagnosticMasses);
            // Diagnostic entries start at offset size. Indices stored in dependent, left and right
            // for the series entries point below size and do not move in the copy, so they stay
            // valid in the combined arrays.
            Array.Copy(diagnosticAnnotationsNoDiagnostic, 0, annotation, size, diagnosticMasses);
            for (int i = 0; i < diagnosticMasses; i++) {
                // A value of -1 is the marker for "no parent peak". Diagnostic ions are never tied
                // to another ion.
                dependent[size + i] = -1; //no dependent losses!                
                if (calcNeighbors) {
                    // With -1 on both sides, each diagnostic mass stands alone and no neighbour
                    // chain runs into the series block before it.
                    left[size + i] = -1; right[size + i] = -1; //no neighbors considered!
                }
            }

            // Ranks are requested only after the annotation array is complete, so the rank model
            // sees the diagnostic annotations as well as the series ones.
            ranks = ipm.GetRanks(fragType, charge, sequence, varMods, annotation, ma);
            return masses;
        }		
		
		/// <summary>
		/// Fills the output arrays series by series and returns the count of written slots. The
		/// arrays are sized from an upper estimate, so slots from the returned count onward are
		/// left at their default values. Dependent indices point to the slot of the unmodified ion
		/// in the same series, and only when dependentLosses is set. Neighbour indices link
		/// consecutive kept entries of one series and use -1 at each end.
		/// </summary>
		private static int GetUvpdQueryMassesNoDiagnostic(string sequence,
            int[] ntermInds, int[] ctermInds, double[] ntermMass, double[] ctermMass,
            PeptideModificationInfo fixedMods, PeptideModificationState varMods,
            int charge,
            out double[] masses, out PeakAnnotation[] annotations, out short[] dependents,
            bool calcNeighbors, out short[] left, out short[] right,
            bool includeNeutralLoss, bool secondLoss,
            bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses,
            double[] fixedMasses, char[] fixedMassesAa, Modification fixedNtermMod, Modification fixedCtermMod, Dictionary<ushort, Modification2> specialMods) { //set dependentLosses if you want the individual losses to be a dependent peak of the original ion.
                                                                                                                                                                     //create Annotations first (static)
            FragmentSeries.CreateAnnot();

            // ctermStart is the first position used for the doubly charged C-terminal ions. A
            // negative value turns those blocks off.
            var ctermMasses = FragmentSeries.GetCtermMasses(sequence, ctermInds, ctermMass,
                out var ctermStart, fixedMods, varMods, fixedMasses, fixedMassesAa, fixedNtermMod, fixedCtermMod, specialMods);
            // ntermStart plays the same role for the doubly charged N-terminal ions. aStart sets
            // the first position of every singly charged N-terminal block below.
            var ntermMasses = FragmentSeries.GetNtermMasses(sequence, ntermInds, ntermMass,
                out var ntermStart, out var aStart, fixedMods, varMods, fixedMasses, fixedMassesAa, fixedNtermMod, fixedCtermMod, specialMods);
            // A single cursor shared by all blocks. Each block writes at count and advances it, so
            // the blocks lie one after another in the order they appear in this method.
            int count = 0;
            //the counter for masses/annotations/dependents/leftmasses + rightmasses

            int len = sequence.Length;
            // Capacity estimate in multiples of the sequence length. Example: with len 10, water
            // on, ammonia and neutral loss off, and charge 2 with higherCharges, size is 60 + 60 +
            // 0 + 0 + 60 = 180.
            int size = 6 * len + (includeWater ? 6 * len : 0) + (includeAmmonia ? 6 * len : 0) +
                (includeNeutralLoss ? 24 * len : 0) + (charge >= 2 & higherCharges ? 6 * len : 0);
            // Only the first count slots of these arrays get filled. The rest keep default zeros
            // or nulls, which is why the return value must be used as the length.
            masses = new double[size];
            annotations = new PeakAnnotation[size];
            dependents = new short[size]; left = calcNeighbors ? new short[size] : null; right = calcNeighbors ? new short[size] : null;

            #region Ctermini          

            // The y block starts at slot 0 because count is still 0 here. So y ion j sits at slot
            // j, which the y loss blocks rely on when they use j directly as the dependent index.
            var yMasses = FragmentSeries.GetYSeries(ctermMasses);
            //y series
            for (int j = 0; j < yMasses.Length; j++) {
                masses[count] = yMasses[j];
                // The annotation table index is ctermInds[j] when ctermInds is given and j
                // otherwise. Positions j from 200 on get a null annotation.
                annotations[count] = (j < 200) ? FragmentSeries.ySeriesAnnot[ctermInds != null ? ctermInds[j] : j] : null;
                dependents[count] = -1;
                if (calcNeighbors) {
                    // Example: three y masses written at slots 0, 1, 2 get left values -1, 0, 1
                    // and right values 1, 2, -1, forming one chain per series.
                    left[count] = (j > 0) ? (short)(count - 1) : (short)(-1);
                    right[count] = (j < yMasses.Length - 1) ? (short)(count + 1) : (short)(-1);
                }
                count++;
            }
            // Stays -1 when water losses are off. It is passed to the neutral-loss helper below,
            // so it has to hold this series' value at that call.
            int ctermWaterLossInd = -1;
            //y series-H2O
            if (includeWater) {
                // A negative index means no water loss applies, and the block writes nothing.
                // Otherwise only positions whose mapped index is at least this value are kept.
                ctermWaterLossInd = FragmentSeries.GetCtermWaterLossInd(sequence);
                for (int j = 0; j < yMasses.Length; j++) {
                    if (ctermWaterLossInd >= 0 && (ctermInds != null ? ctermInds[j] : j) >= ctermWaterLossInd) {
                        masses[count] = yMasses[j] - Molecule.massWater;
                        annotations[count] = (j < 200) ? FragmentSeries.ySeriesWater[ctermInds != null ? ctermInds[j] : j] : null;
                        // Points at the slot of the matching y ion. Because the y block starts at
                        // slot 0, that slot is simply j.
                        dependents[count] = (short)(dependentLosses ? j : -1);
                        if (calcNeighbors) {
                            // The kept entries form one contiguous run. When earlier positions are
                            // filtered out by the loss index, the first kept entry gets -1 as its
                            // left neighbor.
                            left[count] = (j > 0 && (ctermInds != null ? ctermInds[j - 1] : j - 1) >= ctermWaterLossInd) ? (short)(count - 1) : (short)(-1);
                            right[count] = (j < yMasses.Length - 1) ? (short)(count + 1) : (short)(-1);
                        }
                        count++;
                    }
                }
            }
            int ctermNh3LossInd = -1;
            //y series-NH3
            if (includeAmmonia) {
                // Same filtering as the water block, with the ammonia loss index and ammonia mass.
                ctermNh3LossInd = FragmentSeries.GetCtermNh3LossInd(sequence);
                for (int j = 0; j < yMasses.Length; j++) {
                    if (ctermNh3LossInd >= 0 && (ctermInds != null ? ctermInds[j] : j) >= ctermNh3LossInd) {
                        masses[count] = yMasses[j] - Molecule.massAmmonia;
                        annotations[count] = (j < 200) ? FragmentSeries.ySeriesAmmonia[ctermInds != null ? ctermInds[j] : j] : null;
                        // As with water, the parent slot of y position j is j itself.
                        dependents[count] = (short)(dependentLosses ? j : -1);
                        if (calcNeighbors) {
                            left[count] = (j > 0 && (ctermInds != null ? ctermInds[j - 1] : j - 1) >= ctermNh3LossInd) ? (short)(count - 1) : (short)(-1);
                            right[count] = (j < yMasses.Length - 1) ? (short)(count + 1) : (short)(-1);
                        }
                        count++;
                    }
                }
            }
            //y-neutralLoss
            if (includeNeutralLoss) {
                // The helper advances count by reference and writes into the same arrays. It gets
                // the water and ammonia indices computed above and the y tables for losses, second
                // losses and combined water or ammonia losses.
                FragmentSeries.AddNeutralLossCtermSeries(ref count, ctermInds, masses, annotations, dependents, calcNeighbors, left, right,
                    sequence, varMods, yMasses, secondLoss, includeWater, ctermWaterLossInd, includeAmmonia, ctermNh3LossInd, dependentLosses, FragmentSeries.ySeriesLoss,
                    FragmentSeries.ySeriesWater, FragmentSeries.ySeriesAmmonia, FragmentSeries.ySeriesLoss2);
            }
            //do 2+ y ions
            if (charge > 2 & higherCharges && ctermStart >= 0) {
                // Doubly charged mass from a singly protonated one: add a proton and halve.
                // Example: mh 1000.0 gives about (1000.0 + 1.007) / 2 ≈ 500.50.
                for (int j = ctermStart; j < yMasses.Length; j++) {
                    double mh = yMasses[j];
                    double m = (mh + Molecule.massProton) / 2.0;
                    masses[count] = m;
                    annotations[count] = (j < 200) ? FragmentSeries.y2SeriesAnnot[ctermInds != null ? ctermInds[j] : j] : null;
                    dependents[count] = -1;
                    if (calcNeighbors) {
                        // The chain starts at ctermStart rather than 0, so only the entry for that
                        // position gets -1 on the left.
                        left[count] = (j > ctermStart) ? (short)(count - 1) : (short)(-1);
                        right[count] = (j < yMasses.Length - 1) ? (short)(count + 1) : (short)(-1);
                    }
                    count++;
                }
            }
            //x ions
            var xMasses = FragmentSeries.GetXSeries(ctermMasses);
            // Records the slot of the first x ion. From here on the loss blocks cannot use j alone
            // as the parent slot.
            int dependentBase = count;
            //x seriesa
            for (int j = 0; j < xMasses.Length; j++) {
                masses[count] = xMasses[j];
                annotations[count] = (j < 200) ? FragmentSeries.xSeriesAnnot[ctermInds != null ? ctermInds[j] : j] : null;
                dependents[count] = -1;
                if (calcNeighbors) {
                    left[count] = (j > 0) ? (short)(count - 1) : (short)(-1);
                    right[count] = (j < xMasses.Length - 1) ? (short)(count + 1) : (short)(-1);
                }
                count++;
            }
            // Reset so that, with water off, the x neutral-loss call receives -1 and not the value
            // left by the y blocks.
            ctermWaterLossInd = -1;
            //x series-H2O
            if (includeWater) {
                ctermWaterLossInd = FragmentSeries.GetCtermWaterLossInd(sequence);
                for (int j = 0; j < xMasses.Length; j++) {
                    if (ctermWaterLossInd >= 0 && (ctermInds != null ? ctermInds[j] : j) >= ctermWaterLossInd) {
                        masses[count] = xMasses[j] - Molecule.massWater;
                        annotations[count] = (j < 200) ? FragmentSeries.xSeriesWater[ctermInds != null ? ctermInds[j] : j] : null;
                        // Parent slot of x position j. Example: if the y blocks used 40 slots, x
                        // position 3 sits at slot 43 = dependentBase + 3.
                        dependents[count] = (short)(dependentLosses ? dependentBase + j : -1);
                        if (calcNeighbors) {
                            left[count] = (j > 0 && (ctermInds != null ? ctermInds[j - 1] : j - 1) >= ctermWaterLossInd) ? (short)(count - 1) : (short)(-1);
                            right[count] = (j < xMasses.Length - 1) ? (short)(count + 1) : (short)(-1);
                        }
                        count++;
                    }
                }
            }
            // Reset for the same reason as the water index, ahead of the x neutral-loss call.
            ctermNh3LossInd = -1;
            //x series-NH3
            if (includeAmmonia) {
                ctermNh3LossInd = FragmentSeries.GetCtermNh3LossInd(sequence);
                for (int j = 0; j < xMasses.Length; j++) {
                    if (ctermNh3LossInd >= 0 && (ctermInds != null ? ctermInds[j] : j) >= ctermNh3LossInd) {
                        masses[count] = xMasses[j] - Molecule.massAmmonia;
                        annotations[count] = (j < 200) ? FragmentSeries.xSeriesAmmonia[ctermInds != null ? ctermInds[j] : j] : null;
                        dependents[count] = (short)(dependentLosses ? dependentBase + j : -1);
                        if (calcNeighbors) {
                            left[count] = (j > 0 && (ctermInds != null ? ctermInds[j - 1] : j - 1) >= ctermNh3LossInd) ? (short)(count - 1) : (short)(-1);
                            right[count] = (j < xMasses.Length - 1) ? (short)(count + 1) : (short)(-1);
                        }
                        count++;
                    }
                }
            }
            //x-neutralLoss
            if (includeNeutralLoss) {
                // Same helper as for y, given the x masses and the x annotation tables.
                FragmentSeries.AddNeutralLossCtermSeries(ref count, ctermInds, masses, annotations, dependents, calcNeighbors, left, right,
                    sequence, varMods, xMasses, secondLoss, includeWater, ctermWaterLossInd, includeAmmonia, ctermNh3LossInd, dependentLosses, FragmentSeries.xSeriesLoss,
                    FragmentSeries.xSeriesWater, FragmentSeries.xSeriesAmmonia, FragmentSeries.xSeriesLoss2);
            }
            //do 2+ x ions
            if (charge > 2 & higherCharges && ctermStart >= 0) {
                // Same halving as for y, applied from ctermStart over the x masses.
                for (int j = ctermStart; j < xMasses.Length; j++) {
                    double mh = xMasses[j];
                    double m = (mh + Molecule.massProton) / 2.0;
                    masses[count] = m;
                    annotations[count] = (j < 200) ? FragmentSeries.x2SeriesAnnot[ctermInds != null ? ctermInds[j] : j] : null;
                    dependents[count] = -1;
                    if (calcNeighbors) {
                        left[count] = (j > ctermStart) ? (short)(count - 1) : (short)(-1);
                        right[count] = (j < xMasses.Length - 1) ? (short)(count + 1) : (short)(-1);
                    }
                    count++;
                }
            }

            //z ions
            var zMasses = FragmentSeries.GetZSeries(ctermMasses);
            dependentBase = count; //dependent indices should not start at 0 for individual series
            //z series
            for (int j = 0; j < zMasses.Length; j++) {
                // z ions follow the x blocks directly in the arrays, and their loss entries refer
                // back through the new dependentBase.
                masses[count] = zMasses[j];
                annotations[count] = (j < 200) ? FragmentSeries.zSeriesAnnot[ctermInds != null ? ctermInds[j] : j] : null;
                dependents[count] = -1;
                if (calcNeighbors) {
                    left[count] = (j > 0) ? (short)(count - 1) : (short)(-1);
                    right[count] = (j < xMasses.Length - 1) ? (short)(count + 1) : (short)(-1);
                }
                count++;
            }
            // Reset before the z blocks so the z neutral-loss call sees -1 when water is off.
            ctermWaterLossInd = -1;
            //z series-H2O
            if (includeWater) {
                ctermWaterLossInd = FragmentSeries.GetCtermWaterLossInd(sequence);
                for (int j = 0; j < zMasses.Length; j++) {
                    if (ctermWaterLossInd >= 0 && (ctermInds != null ? ctermInds[j] : j) >= ctermWaterLossInd) {
                        masses[count] = zMasses[j] - Molecule.massWater;
                        annotations[count] = (j < 200) ? FragmentSeries.zSeriesWater[ctermInds != null ? ctermInds[j] : j] : null;
                        // Example: if dependentBase is 90, z position 2 has its parent at slot 92.
                        dependents[count] = (short)(dependentLosses ? dependentBase + j : -1);
                        if (calcNeighbors) {
                            left[count] = (j > 0 && (ctermInds != null ? ctermInds[j - 1] : j - 1) >= ctermWaterLossInd) ? (short)(count - 1) : (short)(-1);
                            right[count] = (j < zMasses.Length - 1) ? (short)(count + 1) : (short)(-1);
                        }
                        count++;
                    }
                }
            }
            // Reset before the z blocks so the z neutral-loss call sees -1 when ammonia is off.
            ctermNh3LossInd = -1;
            //z series-NH3
            if (includeAmmonia) {
                ctermNh3LossInd = FragmentSeries.GetCtermNh3LossInd(sequence);
                for (int j = 0; j < zMasses.Length; j++) {
                    if (ctermNh3LossInd >= 0 && (ctermInds != null ? ctermInds[j] : j) >= ctermNh3LossInd) {
                        masses[count] = zMasses[j] - Molecule.massAmmonia;
                        annotations[count] = (j < 200) ? FragmentSeries.zSeriesAmmonia[ctermInds != null ? ctermInds[j] : j] : null;
                        dependents[count] = (short)(dependentLosses ? dependentBase + j : -1);
                        if (calcNeighbors) {
                            left[count] = (j > 0 && (ctermInds != null ? ctermInds[j - 1] : j - 1) >= ctermNh3LossInd) ? (short)(count - 1) : (short)(-1);
                            right[count] = (j < zMasses.Length - 1) ? (short)(count + 1) : (short)(-1);
                        }
                        count++;
                    }
                }
            }
            //z-neutralLoss
            if (includeNeutralLoss) {
                // Same helper again, with the z masses and the z annotation tables.
                FragmentSeries.AddNeutralLossCtermSeries(ref count, ctermInds, masses, annotations, dependents, calcNeighbors, left, right,
                    sequence, varMods, zMasses, secondLoss, includeWater, ctermWaterLossInd, includeAmmonia, ctermNh3LossInd, dependentLosses, FragmentSeries.zSeriesLoss,
                    FragmentSeries.zSeriesWater, FragmentSeries.zSeriesAmmonia, FragmentSeries.zSeriesLoss2);
            }
            //do 2+ z ions
            if (charge > 2 & higherCharges && ctermStart >= 0) {
                // Doubly charged z ions use the same ctermStart gate and halving as y and x.
                for (int j = ctermStart; j < zMasses.Length; j++) {
                    double mh = zMasses[j];
                    double m = (mh + Molecule.massProton) / 2.0;
                    masses[count] = m;
                    annotations[count] = (j < 200) ? FragmentSeries.z2SeriesAnnot[ctermInds != null ? ctermInds[j] : j] : null;
                    dependents[count] = -1;
                    if (calcNeighbors) {
                        left[count] = (j > ctermStart) ? (short)(count - 1) : (short)(-1);
                        right[count] = (j < zMasses.Length - 1) ? (short)(count + 1) : (short)(-1);
                    }
                    count++;
                }
            }
            #endregion

            #region Ntermini

            // Unlike the C-terminal blocks, the singly charged N-terminal blocks do not start at
            // position 0. Example: with aStart -1 they start at 1, and b position j goes to slot
            // dependentBase + j - 1.
            int bStart1 = aStart != -1 ? aStart : 1; //index start for all masses but padding, so that dimension is []
            var bMasses = FragmentSeries.GetBSeries(ntermMasses);
            // Slot of the first b ion, used by the b loss blocks below.
            dependentBase = count;
            //b series
            for (int j = bStart1; j < bMasses.Length; j++) {
                masses[count] = bMasses[j];
                annotations[count] = (j < 200) ? FragmentSeries.bSeriesAnnot[ntermInds != null ? ntermInds[j] : j] : null;
                dependents[count] = -1;
                if (calcNeighbors) {
                    // The chain begins at bStart1, so the first written b entry has no left
                    // neighbour.
                    left[count] = (j > bStart1) ? (short)(count - 1) : (short)(-1);
                    right[count] = (j < bMasses.Length - 1) ? (short)(count + 1) : (short)(-1);
                }
                count++;
            }
            // Stays -1 when water is off. It is handed to the b neutral-loss helper below.
            int ntermWaterLossInd = -1;
            //b series-H2O
            if (includeWater) {
                // Same filtering rule as the C-terminal blocks, using the N-terminal water loss
                // index and ntermInds.
                ntermWaterLossInd = FragmentSeries.GetNtermWaterLossInd(sequence);
                for (int j = bStart1; j < bMasses.Length; j++) {
                    if (ntermWaterLossInd >= 0 && (ntermInds != null ? ntermInds[j] : j) >= ntermWaterLossInd) {
                        masses[count] = bMasses[j] - Molecule.massWater;
                        annotations[count] = (j < 200) ? FragmentSeries.bSeriesWater[
                            ntermInds != null ? ntermInds[j] : j] : null;
                        // The offset subtracts bStart1 because the b block began at that position.
                        // Example: dependentBase 120, bStart1 1, j 4 gives slot 123, where b
                        // position 4 was written (120 + 3).
                        dependents[count] = (short)(dependentLosses ? dependentBase + j - bStart1 : -1);
                        if (calcNeighbors) {
                            // A left link exists only when the previous position is inside the
                            // block and also passed the loss filter. Otherwise this entry starts a
                            // new chain.
                            left[count] = (j > bStart1 && (ntermInds != null ? ntermInds[j - 1] : j - 1) >= ntermWaterLossInd) ? (short)(count - 1) : (short)(-1);
                            right[count] = (j < bMasses.Length - 1) ? (short)(count + 1) : (short)(-1);
                        }
                        count++;
                    }
                }
            }
            // Stays -1 when ammonia is off. It is passed on to the b neutral-loss helper.
            int ntermNh3LossInd = -1;
            //b series-NH3
            if (includeAmmonia) {
                ntermNh3LossInd = FragmentSeries.GetNtermNh3LossInd(sequence);
                for (int j = bStart1; j < bMasses.Length; j++) {
                    if (ntermNh3LossInd >= 0 && (ntermInds != null ? ntermInds[j] : j) >= ntermNh3LossInd) {
                        masses[count] = bMasses[j] - Molecule.massAmmonia;
                        annotations[count] = (j < 200) ? FragmentSeries.bSeriesAmmonia[ntermInds != null ? ntermInds[j] : j] : null;
                        // Same parent offset as the water block, dependentBase + j - bStart1.
                        dependents[count] = (short)(dependentLosses ? dependentBase + j - bStart1 : -1);
                        if (calcNeighbors) {
                            left[count] = (j > bStart1 && (ntermInds != null ? ntermInds[j - 1] : j - 1) >= ntermNh3LossInd) ? (short)(count - 1) : (short)(-1);
                            right[count] = (j < bMasses.Length - 1) ? (short)(count + 1) : (short)(-1);
                        }
                        count++;
                    }
                }
            }
            //b-neutralLoss
            if (includeNeutralLoss) {
                // The N-terminal variant of the neutral-loss helper. It gets the b masses, the b
                // tables and the N-terminal loss indices, and advances count by reference.
                FragmentSeries.AddNeutralLossNtermSeries(ref count, ntermInds, masses, annotations, dependents, calcNeighbors, left, right,
                    sequence, varMods, bMasses, secondLoss, includeWater, ntermWaterLossInd, includeAmmonia, ntermNh3LossInd, dependentLosses, FragmentSeries.bSeriesLoss,
                    FragmentSeries.bSeriesWater, FragmentSeries.bSeriesAmmonia, FragmentSeries.bSeriesLoss2);
            }
            //do 2+ b ions
            if (charge > 2 & higherCharges && ntermStart >= 0) {
                // Doubly charged b ions start at ntermStart, not bStart1, and use the same
                // proton-then-halve step.
                for (int j = ntermStart; j < bMasses.Length; j++) {
                    double mh = bMasses[j];
                    double m = (mh + Molecule.massProton) / 2.0;
                    masses[count] = m;
                    annotations[count] = (j < 200) ? FragmentSeries.b2SeriesAnnot[ntermInds != null ? ntermInds[j] : j] : null;
                    dependents[count] = -1;
                    if (calcNeighbors) {
                        left[count] = (j > ntermStart) ? (short)(count - 1) : (short)(-1);
                        right[count] = (j < bMasses.Length - 1) ? (short)(count + 1) : (short)(-1);
                    }
                    count++;
                }
            }
            //a ions         
            var aMasses = FragmentSeries.GetASeries(ntermMasses);
            // Slot of the first a ion. The a loss blocks add j - bStart1 to it to find their
            // parent.
            dependentBase = count;
            //a series
            for (int j = bStart1; j < aMasses.Length; j++) {
                masses[count] = aMasses[j];
                annotations[count] = (j < 200) ? FragmentSeries.aSeriesAnnot[ntermInds != null ? ntermInds[j] : j] : null;
                dependents[count] = -1;
                if (calcNeighbors) {
                    left[count] = (j > bStart1) ? (short)(count - 1) : (short)(-1);
                    right[count] = (j < bMasses.Length - 1) ? (short)(count + 1) : (short)(-1);
                }
                count++;
            }
            // Reset so that, with water off, the a neutral-loss call receives -1.
            ntermWaterLossInd = -1;
            //a series-H2O
            if (includeWater) {
                ntermWaterLossInd = FragmentSeries.GetNtermWaterLossInd(sequence);
                for (int j = bStart1; j < aMasses.Length; j++) {
                    if (ntermWaterLossInd >= 0 && (ntermInds != null ? ntermInds[j] : j) >= ntermWaterLossInd) {
                        masses[count] = aMasses[j] - Molecule.massWater;
                        annotations[count] = (j < 200) ? FragmentSeries.aSeriesWater[ntermInds != null ? ntermInds[j] : j] : null;
                        // Parent slot of a position j, counted from the start of the a block.
                        dependents[count] = (short)(dependentLosses ? dependentBase + j - bStart1 : -1);
                        if (calcNeighbors) {
                            left[count] = (j > bStart1 && (ntermInds != null ? ntermInds[j - 1] : j - 1) >= ntermWaterLossInd) ? (short)(count - 1) : (short)(-1);
                            right[count] = (j < aMasses.Length - 1) ? (short)(count + 1) : (short)(-1);
                        }
                        count++;
                    }
                }
            }
            // Reset before the a ammonia block for the same reason as the water index.
            ntermNh3LossInd = -1;
            //a series-NH3
            if (includeAmmonia) {
                ntermNh3LossInd = FragmentSeries.GetNtermNh3LossInd(sequence);
                for (int j = bStart1; j < aMasses.Length; j++) {
                    if (ntermNh3LossInd >= 0 && (ntermInds != null ? ntermInds[j] : j) >= ntermNh3LossInd) {
                        masses[count] = aMasses[j] - Molecule.massAmmonia;
                        annotations[count] = (j < 200) ? FragmentSeries.aSeriesAmmonia[ntermInds != null ? ntermInds[j] : j] : null;
                        dependents[count] = (short)(dependentLosses ? dependentBase + j - bStart1 : -1);
                        if (calcNeighbors) {
                            left[count] = (j > bStart1 && (ntermInds != null ? ntermInds[j - 1] : j - 1) >= ntermNh3LossInd) ? (short)(count - 1) : (short)(-1);
                            right[count] = (j < aMasses.Length - 1) ? (short)(count + 1) : (short)(-1);
                        }
                        count++;
                    }
                }
            }
            //a-neutralLoss
            if (includeNeutralLoss) {
                // Same N-terminal helper, with the a masses and the a annotation tables.
                FragmentSeries.AddNeutralLossNtermSeries(ref count, ntermInds, masses, annotations, dependents, calcNeighbors, left, right,
                    sequence, varMods, aMasses, secondLoss, includeWater, ntermWaterLossInd, includeAmmonia, ntermNh3LossInd, dependentLosses, FragmentSeries.aSeriesLoss,
                    FragmentSeries.aSeriesWater, FragmentSeries.aSeriesAmmonia, FragmentSeries.aSeriesLoss2);
            }
            //do 2+ a ions
            if (charge > 2 & higherCharges && ntermStart >= 0) {
                // Doubly charged a ions, gated and halved in the same way as the b ions.
                for (int j = ntermStart; j < aMasses.Length; j++) {
                    double mh = aMasses[j];
                    double m = (mh + Molecule.massProton) / 2.0;
                    masses[count] = m;
                    annotations[count] = (j < 200) ? FragmentSeries.a2SeriesAnnot[ntermInds != null ? ntermInds[j] : j] : null;
                    dependents[count] = -1;
                    if (calcNeighbors) {
                        left[count] = (j > ntermStart) ? (short)(count - 1) : (short)(-1);
                        right[count] = (j < aMasses.Length - 1) ? (short)(count + 1) : (short)(-1);
                    }
                    count++;
                }
            }
            //c ions
            var cMasses = FragmentSeries.GetCSeries(ntermMasses);
            // Slot of the first c ion, used by the c loss blocks.
            dependentBase = count;
            //c series
            for (int j = bStart1; j < cMasses.Length; j++) {
                masses[count] = cMasses[j];
                annotations[count] = (j < 200) ? FragmentSeries.cSeriesAnnot[ntermInds != null ? ntermInds[j] : j] : null;
                dependents[count] = -1;
                if (calcNeighbors) {
                    left[count] = (j > bStart1) ? (short)(count - 1) : (short)(-1);
                    right[count] = (j < cMasses.Length - 1) ? (short)(count + 1) : (short)(-1);
                }
                count++;
            }
            // Reset so that, with water off, the c neutral-loss call receives -1.
            ntermWaterLossInd = -1;
            //c series-H2O
            if (includeWater) {
                ntermWaterLossInd = FragmentSeries.GetNtermWaterLossInd(sequence);
                for (int j = bStart1; j < cMasses.Length; j++) {
                    if (ntermWaterLossInd >= 0 && (ntermInds != null ? ntermInds[j] : j) >= ntermWaterLossInd) {
                        masses[count] = cMasses[j] - Molecule.massWater;
                        annotations[count] = (j < 200) ? FragmentSeries.cSeriesWater[ntermInds != null ? ntermInds[j] : j] : null;
                        // Example: dependentBase 200, bStart1 1, j 2 gives parent slot 201, the
                        // second c entry.
                        dependents[count] = (short)(dependentLosses ? dependentBase + j - bStart1 : -1);
                        if (calcNeighbors) {
                            left[count] = (j > bStart1 && (ntermInds != null ? ntermInds[j - 1] : j - 1) >= ntermWaterLossInd) ? (short)(count - 1) : (short)(-1);
                            right[count] = (j < cMasses.Length - 1) ? (short)(count + 1) : (short)(-1);
                        }
                        count++;
                    }
                }
            }
            // Reset before the c ammonia block for the same reason.
            ntermNh3LossInd = -1;
            //c series-NH3
            if (includeAmmonia) {
                ntermNh3LossInd = FragmentSeries.GetNtermNh3LossInd(sequence);
                for (int j = bStart1; j < cMasses.Length; j++) {
                    if (ntermNh3LossInd >= 0 && (ntermInds != null ? ntermInds[j] : j) >= ntermNh3LossInd) {
                        masses[count] = cMasses[j] - Molecule.massAmmonia;
                        annotations[count] = (j < 200) ? FragmentSeries.cSeriesAmmonia[ntermInds != null ? ntermInds[j] : j] : null;
                        dependents[count] = (short)(dependentLosses ? dependentBase + j - bStart1 : -1);
                        if (calcNeighbors) {
                            left[count] = (j > bStart1 && (ntermInds != null ? ntermInds[j - 1] : j - 1) >= ntermNh3LossInd) ? (short)(count - 1) : (short)(-1);
                            right[count] = (j < cMasses.Length - 1) ? (short)(count + 1) : (short)(-1);
                        }
                        count++;
                    }
                }
            }
            //c-neutralLoss
            if (includeNeutralLoss) {
                // Last neutral-loss call, with the c masses and the c annotation tables.
                FragmentSeries.AddNeutralLossNtermSeries(ref count, ntermInds, masses, annotations, dependents, calcNeighbors, left, right,
                    sequence, varMods, cMasses, secondLoss, includeWater, ntermWaterLossInd, includeAmmonia, ntermNh3LossInd, dependentLosses, FragmentSeries.cSeriesLoss,
                    FragmentSeries.cSeriesWater, FragmentSeries.cSeriesAmmonia, FragmentSeries.cSeriesLoss2);
            }
            // Doubly charged c ions. They take their masses from cMasses and their annotations
            // from c2SeriesAnnot.
            if (charge > 2 & higherCharges && ntermStart >= 0) {
                for (int j = ntermStart; j < aMasses.Length; j++) {
                    double mh = cMasses[j];
                    double m = (mh + Molecule.massProton) / 2.0;
                    masses[count] = m;
                    annotations[count] = (j < 200) ? FragmentSeries.c2SeriesAnnot[ntermInds != null ? ntermInds[j] : j] : null;
                    dependents[count] = -1;
                    if (calcNeighbors) {
                        left[count] = (j > ntermStart) ? (short)(count - 1) : (short)(-1);
                        right[count] = (j < cMasses.Length - 1) ? (short)(count + 1) : (short)(-1);
                    }
                    count++;
                }
            }
            #endregion
	
            // Number of slots written. The public method copies only this many entries before
            // appending the diagnostic ions.
            return count;
        }		
    }
}
