/*
 * Finds crosslink signature peaks in a fragment mass list and removes matched peaks from that
 * list. Both IsMs2SpectrumTarget methods look for pairs of peaks spaced by the difference between
 * the long and short crosslink arm masses. The delta-mass variant joins two such pairs and keeps
 * the combinations whose masses add up to the precursor; each kept combination is stored as a
 * SignaturePeaks object. The other variant returns one neutral mass and one remnant per pair. The
 * Remove and Indices methods locate given signature masses by their closest peak and drop or
 * report the peaks that lie within tolerance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BaseLibS.Mol;

namespace MsLib.Search.Crosslink
{
    public class AndromedaAnalysisCrossUtil
    {
        /// <summary>
        /// Returns SignaturePeaks built from two short/long peak pairs i and j, with i &lt; j,
        /// whose combined mass matches the precursor within precTol ppm. Pair j fills alpha and
        /// pair i fills beta. A peak position already used by a stored signature blocks a new
        /// signature, but a later, closer pair can replace one half of an existing one. With fewer
        /// than two masses no pair is tried and the list is empty.
        /// </summary>
        public static IList IsMs2SpectrumTargetDeltMassBased(double[] masses, double precMass, double type2MassCrosslink, double longMassCrosslink, double shortMassCrosslink, double delta, double precTol)
        {
            IList peakdeltaMasses = new List<SignaturePeaks>();
            // Expected gap between the short and long forms of one arm, e.g. long 100 and short 70
            // give 30.
            double deltaLink = longMassCrosslink - shortMassCrosslink;
            // Part of type2MassCrosslink beyond the two arm masses, e.g. type2 200, long 100 and
            // short 70 give 30; it is added back when the precursor is rebuilt below.
            double lightRemnant = type2MassCrosslink - longMassCrosslink - shortMassCrosslink;
            // Marks peak positions taken by a stored signature, so that one peak is not shared by
            // two new signatures.
            bool[] chosen = new bool[masses.Length];
            // Stops one short of the end because the inner loop needs a later peak j.
            for (int i = 0; i < masses.Length - 1; i++)
            {
                double shortPepMass1 = masses[i];
                // Treats peak i as the short form and predicts where its long form should lie,
                // e.g. 500.00 + 30 = 530.00.
                double longPepMass1 = shortPepMass1 + longMassCrosslink - shortMassCrosslink;

                // The closest peak must lie strictly within delta of the prediction: with delta
                // 0.01 a peak at 530.004 passes and one at 530.02 does not.
                int indexLong1 = AndromedaScore.ClosestIndexM(masses, masses.Length, longPepMass1);
                double deltLong1 = Math.Abs(longPepMass1 - masses[indexLong1]);
                if (!(deltLong1 < delta))
                {
                    continue;
                }
                // From here on the measured peak replaces the predicted mass, so every stored mass
                // is a real peak.
                longPepMass1 = masses[indexLong1];

                // This is the same offset as deltLong1 up to rounding, but this check lets
                // equality pass; the value is kept as the beta error of any signature built from
                // pair i.
                double delt1 = Math.Abs(longPepMass1 - shortPepMass1 - deltaLink);
                if (delt1 > delta)
                {
                    continue;
                }

                // Only peaks after i are tried as the second short peak, so each pair i, j is
                // visited once, with i always ending up as beta.
                for (int j = i + 1; j < masses.Length; j++)
                {
                    double shortPepMass2 = masses[j];
                    double longPepMass2 = shortPepMass2 + longMassCrosslink - shortMassCrosslink;

                    int indexLong2 = AndromedaScore.ClosestIndexM(masses, masses.Length, longPepMass2);
                    double deltLong2 = Math.Abs(longPepMass2 - masses[indexLong2]);
                    if (!(deltLong2 < delta))
                    {
                        continue;
                    }
                    longPepMass2 = masses[indexLong2];
                    double delt2 = Math.Abs(longPepMass2 - shortPepMass2 - deltaLink);
                    if (delt2 > delta)
                    {
                        continue;
                    }
                    // Rebuilds the precursor from the long peak of pair j, the short peak of pair
                    // i and the remnant, minus twice Molecule.massProton, e.g. 830 + 500 + 30 - 2
                    // × 1.007 ≈ 1357.985.
                    double sumPrecursor = longPepMass2 + shortPepMass1 + lightRemnant - 2 * Molecule.massProton;
                    // precTol is in parts per million of precMass: 10 ppm at 3000 gives a window
                    // of 0.03.
                    double precMassDelta = precTol * precMass * 1e-6;
                    double tr1 = Math.Abs(sumPrecursor - precMass);
                    // A new signature is stored only when the sum fits the window and none of the
                    // four positions is marked yet; the non-short-circuit | reads all four flags.
                    if (tr1 <= precMassDelta && !(chosen[i] | chosen[indexLong1] | chosen[j] | chosen[indexLong2]))
                    {
                        // The arguments follow the ten-value constructor: pair j fills the alpha
                        // fields and pair i the beta fields, each with its own spacing error.
                        SignaturePeaks match = new SignaturePeaks(shortPepMass2, longPepMass2, shortPepMass1, longPepMass1, delt2, delt1, j, indexLong2, i, indexLong1);
                        peakdeltaMasses.Add(match);
                        chosen[i] = true;
                        chosen[indexLong1] = true;
                        chosen[j] = true;
                        chosen[indexLong2] = true;
                    }else if (tr1 <= precMassDelta)
                    {
                        // This runs when the sum fits but a peak is already taken, and looks for a
                        // stored signature that shares one of the current pairs exactly.
                        for (int index = 0; index < peakdeltaMasses.Count; index++)
                        {
                            SignaturePeaks signature = (SignaturePeaks)peakdeltaMasses[index];
                            // The stored beta must be pair i exactly, with the same indices and
                            // the same error, and its alpha must have a larger error than pair j;
                            // it must also share one index with pair j before alpha is swapped.
                            if (signature.AlphaDiff > delt2 && signature.BetaLongIndex == indexLong1 && signature.BetaShortIndex == i && signature.BetaDiff == delt1)
                            {
                                if (signature.AlphaLongIndex == indexLong2 || signature.AlphaShortIndex == j)
                                {
                                    // Update changes the signature in place, so the object already
                                    // in peakdeltaMasses changes; the peaks it drops stay marked
                                    // in chosen.
                                    Update(signature, j, indexLong2, shortPepMass2, longPepMass2, chosen, true);
                                }
                            }
                            // This is the mirror case: alpha must equal pair j exactly, and beta
                            // is swapped for pair i when pair i is closer and shares one index
                            // with the stored beta.
                            if (signature.AlphaLongIndex == indexLong2 && signature.AlphaShortIndex == j && signature.AlphaDiff == delt2 && signature.BetaDiff > delt1)
                            {
                                if (signature.BetaLongIndex == indexLong1 || signature.BetaShortIndex == i)
                                {
                                    Update(signature, i, indexLong1, shortPepMass1, longPepMass1, chosen, false);
                                }

                            }
                        }
                    }
                }
            }
            return peakdeltaMasses;
        }

        /// <summary>
        /// Overwrites either the alpha or the beta short/long masses and positions of signature
        /// with the given pair, and marks the new positions in chosen.
        /// </summary>
        private static void Update(SignaturePeaks signature, int indexShort, int indexLong, double massShort, double massLong, bool[] chosen, bool isAlpha)
        {
            if (isAlpha)
            {
                signature.AlphaShortIndex = indexShort;
                signature.AlphaLongIndex = indexLong;
                signature.AlphaShort = massShort;
                signature.AlphaLong = massLong;
            }
            else
            {
                signature.BetaShortIndex = indexShort;
                signature.BetaLongIndex = indexLong;
                signature.BetaShort = massShort;
                signature.BetaLong = massLong;
            }
            chosen[indexShort] = true;
            chosen[indexLong] = true;
            chosen[isAlpha ? signature.AlphaShortIndex : signature.BetaShortIndex] = true;
            chosen[isAlpha ? signature.AlphaLongIndex : signature.BetaLongIndex] = true;
        }

        /// <summary>
        /// Returns a copy of masses, in the original order, without the peaks closest to the four
        /// masses of signaturePeak. Removal is all or nothing: if any of the four has no peak
        /// within tolerance, all of masses is copied.
        /// </summary>
        public static double[] RemoveSignaturePeaks(double[] masses, SignaturePeaks signaturePeak, double tolerance)
        {
            HashSet<int> indices = new HashSet<int>();
            bool isMatchSuccessful;
            bool isMatchLongSuccessful;
            bool isMatchBetaSuccessful;
            bool isMatchBetaLongSuccessful;
            int indexAlphaShort = GetIndex(masses, tolerance, signaturePeak.AlphaShort, out isMatchSuccessful);
            int indexAlphaLong = GetIndex(masses, tolerance, signaturePeak.AlphaLong, out isMatchLongSuccessful);
            int indexBetaShort = GetIndex(masses, tolerance, signaturePeak.BetaShort, out isMatchBetaSuccessful);
            int indexBetaLong = GetIndex(masses, tolerance, signaturePeak.BetaLong, out isMatchBetaLongSuccessful);
            if (isMatchSuccessful & isMatchLongSuccessful & isMatchBetaSuccessful & isMatchBetaLongSuccessful)
            {
                indices.Add(indexAlphaLong);
                indices.Add(indexAlphaShort);
                indices.Add(indexBetaLong);
                indices.Add(indexBetaShort);
            }
            // The HashSet merges positions hit by more than one mass, e.g. two masses landing on
            // one peak remove it only once, so the result shrinks by the number of distinct
            // positions.
            double[] mz = new double[masses.Length - indices.Count];
            int count = 0;
            for (int i = 0; i < masses.Length; i++)
            {
                if (!indices.Contains(i))
                {
                    mz[count] = masses[i];
                    count++;
                }
            }
            return mz;
        }

        /// <summary>
        /// Returns the position of the peak closest to signaturePair whether or not it is close
        /// enough; isFound tells the caller whether the distance lies within tolerance, bound
        /// included.
        /// </summary>
        private static int GetIndex(double[] masses, double tolerance, double signaturePair, out bool isFound)
        {
            int index = AndromedaScore.ClosestIndexM(masses, masses.Length, signaturePair);
            double distance = Math.Abs(masses[index] - signaturePair);
            isFound = false;
            if (distance <= tolerance)
            {
                isFound = true;
            }
            return index;

        }

        /// <summary>
        /// For each two-mass entry t, finds the closest peak positions of t[0] and t[1] and adds
        /// both only when both lie within tolerance. Each entry must have at least two values. The
        /// positions are boxed ints in entry order, and a position can appear more than once when
        /// entries share peaks.
        /// </summary>
        public static ArrayList IndicesToRemoveSignaturePeaks(double[] masses, List<double[]> signaturePeaksMz , double tolerance)
        {
            ArrayList indices = new ArrayList();
            foreach (double[] t in signaturePeaksMz)
            {
                int index = AndromedaScore.ClosestIndexM(masses, masses.Length, t[0]);
                double distance = Math.Abs(masses[index] - t[0]);
                bool isMatchSuccessful = false;
                bool isMatchBetaSuccessful = false;
                if (distance <= tolerance)
                {
                    isMatchSuccessful = true;
                }
                int indexBeta = AndromedaScore.ClosestIndexM(masses, masses.Length, t[1]);
                distance = Math.Abs(masses[indexBeta] - t[1]);
                if (distance <= tolerance)
                {
                    isMatchBetaSuccessful = true;
                }
                if (isMatchSuccessful & isMatchBetaSuccessful)
                {
                    indices.Add(index);
                    indices.Add(indexBeta);
                }
            }
            return indices;
        }

        /// <summary>
        /// Returns masses without the single peak closest to signaturePeakMz when it lies within
        /// tolerance, bound included, and an unchanged copy otherwise, e.g. {100, 200.005, 300}
        /// with 200 and tolerance 0.01 gives {100, 300}.
        /// </summary>
        public static double[] RemoveSignaturePeak(double[] masses, double signaturePeakMz, double tolerance)
        {
            int count = 0;
            int index = AndromedaScore.ClosestIndexM(masses, masses.Length, signaturePeakMz);
            double distance = Math.Abs(masses[index] - signaturePeakMz);
            bool isMatchSuccessful = !(distance > tolerance);
            // The length must agree with the skip condition in the loop: the result is one shorter
            // only on a match.
            int length = isMatchSuccessful ? masses.Length - 1 : masses.Length;
            double[] mz = new double[length];
            for (int i = 0; i < masses.Length; i++)
            {
                if (i == index & isMatchSuccessful)
                {
                    continue;
                }
                mz[count] = masses[i];
                count++;
            }
            return mz;
        }

        /// <summary>
        /// Returns one two-value array for each peak i whose long form lies within delta: the
        /// neutral mass of the short-form peak and the precursor remnant. The method reads only
        /// mass values and applies no precursor tolerance. The last peak is never tried as a short
        /// form.
        /// </summary>
        public static IList IsMs2SpectrumTargetIntensityBased(double[] masses, double precMass, double type2MassCrosslink, double longMassCrosslink, double shortMassCrosslink, double delta)
        {
            IList imList = new List<double[]>();
            double deltaLink = longMassCrosslink - shortMassCrosslink;
            for (int i = 0; i < masses.Length - 1; i++)
            {
                double shortPepMass1 = masses[i];
                double longPepMass1 = shortPepMass1 - (shortMassCrosslink) + longMassCrosslink;
                int indexLong1 = AndromedaScore.ClosestIndexM(masses, masses.Length, longPepMass1);
                double deltLong1 = Math.Abs(longPepMass1 - masses[indexLong1]);
                if (!(deltLong1 < delta))
                {
                    continue;
                }
                longPepMass1 = masses[indexLong1];
                double temp = Math.Abs(longPepMass1 - shortPepMass1 - deltaLink);
                if (!(temp < delta))
                {
                    continue;
                }
                // Removes the short arm mass and one proton, e.g. peak 500, short arm 70 and
                // proton ≈1.007 give ≈428.993.
                double neutralShortPepPairIon1 = shortPepMass1 - (shortMassCrosslink) - Molecule.massProton;
                // What the precursor leaves after this peptide and the whole crosslinker, e.g.
                // precMass 1357.985 and type2 200 give ≈728.992.
                double remnant = precMass - neutralShortPepPairIon1 - type2MassCrosslink;
                imList.Add(new[] { neutralShortPepPairIon1, remnant });
            }
            return imList;
        }
    }

    /// <summary>
    /// Holds two short/long peak pairs, alpha and beta, with their measured masses, their positions
    /// in the mass array and their spacing errors. All fields are public and mutable, and Update
    /// changes them in place.
    /// </summary>
    public class SignaturePeaks
    {
        public double AlphaShort;
        public double AlphaLong;
        public double BetaShort;
        public double BetaLong;
        public double Diff;
        public double AlphaDiff;
        public double BetaDiff;
        public int AlphaShortIndex;
        public int AlphaLongIndex;
        public int BetaShortIndex;
        public int BetaLongIndex;

        /// <summary>
        /// Sets the single Diff error and leaves AlphaDiff and BetaDiff at zero.
        /// </summary>
        public SignaturePeaks(double alphaShort, double alphaLong, double betaShort, double betaLong, double diff, int alphaShortIndex, int alphaLongIndex, int betaShortIndex, int betaLongIndex)
        {
            AlphaShort = alphaShort;
            AlphaLong = alphaLong;
            BetaShort = betaShort;
            BetaLong = betaLong;
            Diff = diff;
            AlphaShortIndex = alphaShortIndex;
            AlphaLongIndex = alphaLongIndex;
            BetaShortIndex = betaShortIndex;
            BetaLongIndex = betaLongIndex;
        }

        /// <summary>
        /// Sets separate alpha and beta errors and leaves Diff at zero; the delta-mass search uses
        /// this form and compares AlphaDiff and BetaDiff.
        /// </summary>
        public SignaturePeaks(double alphaShort, double alphaLong, double betaShort, double betaLong, double alphaDiff, double betaDiff, int alphaShortIndex, int alphaLongIndex, int betaShortIndex, int betaLongIndex)
        {
            AlphaShort = alphaShort;
            AlphaLong = alphaLong;
            BetaShort = betaShort;
            BetaLong = betaLong;
            AlphaDiff = alphaDiff;
            BetaDiff = betaDiff;
            AlphaShortIndex = alphaShortIndex;
            AlphaLongIndex = alphaLongIndex;
            BetaShortIndex = betaShortIndex;
            BetaLongIndex = betaLongIndex;
        }
    }

    /// <summary>
    /// Holds the overall score and per-peptide data of a result with one or two peptides; members
    /// ending in 1 belong to the first peptide and those ending in 2 to the second.
    /// </summary>
    public class AndromedaAnalysisScoreInfo
    {
        public double Score { get; set; }
        public double Score1 { get; set; }
        public double Score2 { get; set; }
        public int NMatch1 { get; set; }
        public int NMatch2 { get; set; }
        public int FragOverlap1 { get; set; }
        public int FragOverlap2 { get; set; }
        public string Sequence1 { get; set; }
        public string Sequence2 { get; set; }
        public bool Proteogenomic1 { get; set; }
        public bool Proteogenomic2 { get; set; }
        public double TheorMasses { get; set; }
        public PeptideModificationState Mod1 { get; set; }
        public PeptideModificationState Mod2 { get; set; }
        public LinkPatternResult LinkPatternResult { get; set; }
        public string[] ProtNames1 { get; set; }
        public string[] ProtNames2 { get; set; }
        public byte[] IsMutated1 { get; set; }
        public byte[] IsMutated2 { get; set; }
        public string[] BasePeptides1 { get; set; }
        public string[] BasePeptides2 { get; set; }

        public AndromedaAnalysisScoreInfo(double score, double score1, double score2, int nMatch1, int nMatch2, int fragOverlap1, int fragOverlap2, string sequence1, string sequence2, bool proteogenomic1, bool proteogenomic2, double theorMasses, PeptideModificationState mod1, PeptideModificationState mod2, LinkPatternResult linkPatternResult, string[] protNames1, string[] protNames2, byte[] isMutated1, byte[] isMutated2, string[] basePeptides1, string[] basePeptides2)
        {
            Score = score;
            Score1 = score1;
            Score2 = score2;
            NMatch1 = nMatch1;
            NMatch2 = nMatch2;
            FragOverlap1 = fragOverlap1;
            FragOverlap2 = fragOverlap2;
            Sequence1 = sequence1;
            Sequence2 = sequence2;
            Proteogenomic1 = proteogenomic1;
            Proteogenomic2 = proteogenomic2;
            TheorMasses = theorMasses;
            Mod1 = mod1;
            Mod2 = mod2;
            LinkPatternResult = linkPatternResult;
            ProtNames1 = protNames1;
            ProtNames2 = protNames2;
            IsMutated1 = isMutated1;
            IsMutated2 = isMutated2;
            BasePeptides1 = basePeptides1;
            BasePeptides2 = basePeptides2;
        }

        /// <summary>
        /// Builds a single-peptide result: the second-peptide references and LinkPatternResult are
        /// null and Proteogenomic2 is false. Score1, Score2, the match counts and the overlaps get
        /// their type's MinValue, which sets them apart from real zero values.
        /// </summary>
        public AndromedaAnalysisScoreInfo(double score, string sequence1, bool proteogenomic1, double theorMasses, PeptideModificationState mod1, string[] protNames1, byte[] isMutated1, string[] basePeptides1)
        {
            Score = score;
            Score1 = double.MinValue;
            Score2 = double.MinValue;
            NMatch1 = int.MinValue;
            NMatch2 = int.MinValue;
            FragOverlap1 = int.MinValue;
            FragOverlap2 = int.MinValue;
            Sequence1 = sequence1;
            Sequence2 = null;
            Proteogenomic1 = proteogenomic1;
            Proteogenomic2 = false;
            TheorMasses = theorMasses;
            Mod1 = mod1;
            Mod2 = null;
            LinkPatternResult = null;
            ProtNames1 = protNames1;
            ProtNames2 = null;
            IsMutated1 = isMutated1;
            IsMutated2 = null;
            BasePeptides1 = basePeptides1;
            BasePeptides2 = null;
        }
    }
}
