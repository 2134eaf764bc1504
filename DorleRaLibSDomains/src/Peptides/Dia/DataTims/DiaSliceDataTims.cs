/*
 * Holds the precursor and fragment peak profiles of one DIA slice, each spanning retention-time
 * and ion-mobility indices, and exposes them for serialization, mass lookup and library matching.
 * Instances come from the array constructor, or from a reader that mirrors Write field for field.
 * CreateMap takes the profile indices chosen by GetMassMatches and stamps each profile's RT×IMS
 * rectangle into a cell-keyed dictionary, keeping the closest-mass profile per cell. The mass,
 * intensity and distance methods feed matching, while MatchFromLibrary1/2 read profile values at
 * one RT/IMS index for library-supplied index pairs. The Reset methods forward to every profile,
 * and Dispose releases both arrays.
 */
using BaseLibS.Num;
using BaseLibS.Util;
using DorleRaLibS.Domains.Peptides.Dia.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DorleRaLibS.Domains.Peptides.Dia.DataTims
{
    /// <summary>
    /// A timsTOF-style slice in which every peak profile is a two-dimensional grid over retention
    /// time and ion mobility.
    /// </summary>
    public class DiaSliceDataTims : DiaSliceData
    {
        /// <summary>
        /// Array positions are the profile indices used throughout: map values, GetMassMatches
        /// results and the profileInds passed to the matching methods all index into these arrays.
        /// </summary>
        public PeakProfileTims[] Precursors { get; set; }
        public PeakProfileTims[] Fragments { get; set; }

        /// <summary>
        /// The base class receives only the array lengths, so the arrays should not be replaced
        /// later with arrays of different length.
        /// </summary>
        public DiaSliceDataTims(PeakProfileTims[] precursors, PeakProfileTims[] fragments, DiaRangeCombination range, bool useProfileCorrelation) : base(range, precursors.Length, fragments.Length, useProfileCorrelation)
        {
            Precursors = precursors;
            Fragments = fragments;
        }

        /// <summary>
        /// The read order is base data, then precursor count and profiles, then fragment count and
        /// profiles; Write produces exactly this layout, so both must change together.
        /// </summary>
        public DiaSliceDataTims(BinaryReader reader) : base(reader, isTims: true)
        {
            int precNum = reader.ReadInt32();
            Precursors = new PeakProfileTims[precNum];

            for (int i = 0; i < precNum; i++)
            {
                Precursors[i] = new PeakProfileTims(reader);
            }

            int fragNum = reader.ReadInt32();
            Fragments = new PeakProfileTims[fragNum];

            for (int i = 0; i < fragNum; i++)
            {
                Fragments[i] = new PeakProfileTims(reader);
            }
        }

        public override void Write(BinaryWriter writer)
        {
            // The base part goes first so that the base(reader, isTims: true) constructor consumes
            // it before the profile counts.
            Write1(writer);
            writer.Write(Precursors.Length);
            foreach (var precursor in Precursors)
            {
                precursor.Write(writer);
            }

            writer.Write(Fragments.Length);
            foreach (var fragment in Fragments)
            {
                fragment.Write(writer);
            }
        }

        /// <summary>
        /// Produces a single map whose precursor part covers precursorMass and whose fragment part
        /// holds one dictionary per entry of msmsMass, in the same order.
        /// </summary>
        public override IMap CreateMap(LinearRecalibration rtRecalData, double deltaRt, RecalRegion rtRegion, LinearRecalibration imsRecalData, double deltaK0Inv,
            RecalRegion imsRegion,
            double deltaMzPpmPrec, double deltaMzPpmFrag, double[] rts, Func<int, double> ind2K0Inv, double precursorMass, double calRt, double calK0Inv,
            double[] msmsMass, double[] precMasses, double[] precLogIntensities, double[] fragMasses, double[] fragLogIntensities, bool lastRound,
            LinearInterpolator precMassAccuracy,
            LinearInterpolator fragMassAccuracy)
        {
            var precMap = CreatePrecMap(rtRecalData, deltaRt, rtRegion, imsRecalData, deltaK0Inv, imsRegion, deltaMzPpmPrec,
                rts, ind2K0Inv, precursorMass, calRt, calK0Inv, precMasses, precLogIntensities, lastRound, precMassAccuracy);

            var fragMaps = CreateFragMaps(rtRecalData, deltaRt, rtRegion, imsRecalData, deltaK0Inv, imsRegion, deltaMzPpmFrag, rts, ind2K0Inv, calRt, calK0Inv, msmsMass, fragMasses, fragLogIntensities, lastRound, fragMassAccuracy);

            return new MapTims(precMap, fragMaps);
        }

        private Dictionary<int, int>[] CreateFragMaps(LinearRecalibration rtRecalData, double deltaRt, RecalRegion rtRegion, LinearRecalibration imsRecalData,
            double deltaK0Inv, RecalRegion imsRegion, double deltaMzPpmFrag, double[] rts, Func<int, double> ind2K0Inv, double calRt, double calK0Inv, double[] msmsMass,
            double[] fragMasses, double[] fragLogIntensities, bool lastRound, LinearInterpolator fragMassAccuracy)
        {
            // Slot i corresponds to msmsMass[i]; a library fragment with no matching profiles gets
            // an empty dictionary, not null.
            var result = new Dictionary<int, int>[msmsMass.Length];

            for (int i = 0; i < msmsMass.Length; i++)
            {
                result[i] = CreateFragMap(rtRecalData, deltaRt, rtRegion, imsRecalData, deltaK0Inv, imsRegion, deltaMzPpmFrag, rts, ind2K0Inv, calRt, calK0Inv, msmsMass[i],
                    fragMasses, fragLogIntensities, lastRound, fragMassAccuracy);
            }

            return result;
        }

        private Dictionary<int, int> CreateFragMap(LinearRecalibration rtRecalData, double deltaRt, RecalRegion rtRegion, LinearRecalibration imsRecalData,
            double deltaK0Inv, RecalRegion imsRegion, double deltaMzPpmFrag, double[] rts, Func<int, double> ind2K0Inv, double calRt, double calK0Inv, double msmsMass,
            double[] fragMasses, double[] fragLogIntensities, bool lastRound, LinearInterpolator fragMassAccuracy)
        {
            var result = new Dictionary<int, int>();
            // The returned indices point into Fragments, and fragMasses is indexed the same way,
            // so fragMasses must be parallel to Fragments, as produced by GetFragMasses.
            var matches = GetMassMatches(rtRecalData, Fragments, msmsMass, calRt, calK0Inv, deltaMzPpmFrag, deltaRt, rtRegion,
                imsRecalData, deltaK0Inv, imsRegion, rts, ind2K0Inv, fragMasses, fragLogIntensities, true, lastRound, fragMassAccuracy);

            foreach (int match in matches)
            {
                var profile = Fragments[match];
                int min0 = profile.MinRtInd;
                int len0 = profile.GetProfileLength(0);
                int min1 = profile.MinImsInd;
                int len1 = profile.GetProfileLength(1);

                // The loops use absolute indices: MinRtInd/MinImsInd are the profile's lower
                // corner and GetProfileLength(0)/(1) its extent along RT and IMS.
                for (int i = min0; i < min0 + len0; i++)
                {
                    for (int j = min1; j < min1 + len1; j++)
                    {
                        // Packs the RT index and IMS index into one key. For example, i = 3, j = 5
                        // gives 3 * 32767 + 5 = 98306; keys stay distinct only while j lies in
                        // 0..32766.
                        int key = i * 32767 + j;

                        if (!result.ContainsKey(key))
                        {
                            result.Add(key, match);
                        }
                        else
                        {
                            // When two matched profiles cover the same cell, the one whose mass is
                            // nearer the target wins. On an exact tie the earlier match is kept,
                            // because only a strictly smaller difference replaces it.
                            double diff1 = Math.Abs(fragMasses[result[key]] - msmsMass);
                            double diff2 = Math.Abs(fragMasses[match] - msmsMass);
                            if (diff2 < diff1)
                            {
                                result[key] = match;
                            }
                        }
                    }
                }
            }

            return result;
        }

        private Dictionary<int, int> CreatePrecMap(LinearRecalibration rtRecalData, double deltaRt, RecalRegion rtRegion, LinearRecalibration imsRecalData,
            double deltaK0Inv, RecalRegion imsRegion, double deltaMzPpmPrec, double[] rts, Func<int, double> ind2K0Inv, double precursorMass, double calRt,
            double calK0Inv, double[] precMasses, double[] precLogIntensities, bool lastRound, LinearInterpolator precMassAccuracy)
        {
            // Same procedure as for fragments but against Precursors and a single target mass;
            // precMasses must be parallel to Precursors.
            var matches = GetMassMatches(rtRecalData, Precursors, precursorMass, calRt, calK0Inv, deltaMzPpmPrec, deltaRt, rtRegion,
                imsRecalData, deltaK0Inv, imsRegion, rts, ind2K0Inv, precMasses, precLogIntensities, true, lastRound, precMassAccuracy);

            var result = new Dictionary<int, int>();

            foreach (int match in matches)
            {
                var profile = Precursors[match];
                int min0 = profile.MinRtInd;
                int len0 = profile.GetProfileLength(0);
                int min1 = profile.MinImsInd;
                int len1 = profile.GetProfileLength(1);

                for (int i = min0; i < min0 + len0; i++)
                {
                    for (int j = min1; j < min1 + len1; j++)
                    {
                        // Same RT/IMS key packing as the fragment maps, so both parts of the map
                        // share one cell addressing scheme.
                        int key = i * 32767 + j;

                        if (!result.ContainsKey(key))
                        {
                            result.Add(key, match);
                        }
                        else
                        {
                            // The closest-mass rule resolves overlaps here too, with ties
                            // favouring the first profile added.
                            double diff1 = Math.Abs(precMasses[result[key]] - precursorMass);
                            double diff2 = Math.Abs(precMasses[match] - precursorMass);
                            if (diff2 < diff1)
                            {
                                result[key] = match;
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns recalibrated masses and the natural log of each profile's apex intensity, both
        /// parallel to Precursors. An apex value of zero gives negative infinity.
        /// </summary>
        public override (double[], double[]) GetPrecMasses(IDiaMzRecalibrationData precRecal)
        {
            var result = new double[Precursors.Length];
            var logIntensities = new double[Precursors.Length];

            for (int i = 0; i < result.Length; i++)
            {
                var pr = Precursors[i];
                result[i] = pr.GetMass(precRecal, 2);
                // ApexInd0/ApexInd1 are local to the profile grid, unlike the absolute
                // MinRtInd/MinImsInd.
                logIntensities[i] = Math.Log(pr.GetProfile()[pr.ApexInd0, pr.ApexInd1]);
            }

            return (result, logIntensities);
        }

        /// <summary>
        /// Fragment counterpart of GetPrecMasses; it passes 1 instead of 2 as the second GetMass
        /// argument.
        /// </summary>
        public override (double[], double[]) GetFragMasses(IDiaMzRecalibrationData fragRecal)
        {
            var result = new double[Fragments.Length];
            var logIntensities = new double[Fragments.Length];

            for (int i = 0; i < result.Length; i++)
            {
                var fr = Fragments[i];
                result[i] = fr.GetMass(fragRecal, 1);
                logIntensities[i] = Math.Log(fr.GetProfile()[fr.ApexInd0, fr.ApexInd1]);
            }

            return (result, logIntensities);
        }

        /// <summary>
        /// Both distance methods use 1 minus the cosine similarity of the two profiles, clamped at
        /// zero. For example, a cosine of 0.8 gives 0.2, and a cosine that rounds slightly above 1
        /// gives 0.
        /// </summary>
        public override double CalcDistPrecFrag(int profileInd1, int profileInd2)
        {
            var pr1 = Precursors[profileInd1];
            var pr2 = Fragments[profileInd2];
            return CalcDist(pr1, pr2);
        }

        public override double CalcDistFragFrag(int profileInd1, int profileInd2)
        {
            var pr1 = Fragments[profileInd1];
            var pr2 = Fragments[profileInd2];
            return CalcDist(pr1, pr2);
        }

        private static double CalcDist(PeakProfileTims pr1, PeakProfileTims pr2)
        {
            return Math.Max(0, 1.0 - DiaNodeUtils.Cosine(pr1, pr2));
        }

        /// <summary>
        /// Pairs fragInds[j] with profileInds[j]. A fragInds value of -1 marks the precursor, and
        /// any other value is the library fragment slot to fill. Fragments without a pair keep
        /// score 0 and false. If several -1 entries occur, the last one sets the precursor result.
        /// </summary>
        public override (float[], bool[], double, bool) MatchFromLibrary1(int rtInd, int imsInd, (int[] fragInds, int[] profileInds) m, double[] msmsMasses,
            double precMass, IDiaMzRecalibrationData precRecal, IDiaMzRecalibrationData fragRecal)
        {
            int nFrag = msmsMasses.Length;

            var fragScores = new float[nFrag];
            var fragHasIso = new bool[nFrag];
            double precScore = 0;
            bool precHasIso = false;

            for (int j = 0; j < m.fragInds.Length; j++)
            {
                int ind1 = m.fragInds[j];
                int ind2 = m.profileInds[j];

                if (ind1 == -1)
                {
                    var match = Precursors[ind2].CalcMatchScore(rtInd, imsInd);
                    precScore = match.score;
                    precHasIso = match.before;
                }
                else
                {
                    // The isotope flag returned per slot is the match's "before" field.
                    var match = Fragments[ind2].CalcMatchScore(rtInd, imsInd);
                    fragScores[ind1] = match.score;
                    fragHasIso[ind1] = match.before;
                }
            }

            return (fragScores, fragHasIso, precScore, precHasIso);
        }

        /// <summary>
        /// Collects per-fragment and precursor details at one RT/IMS cell. Slots with no pair keep
        /// the defaults set below, so callers can recognise them by -1 or NaN.
        /// </summary>
        public override (int[], double[], float[], float[], float[], double[], double[], (int[], bool[], int, double, double, double, int, (float, float, float, bool))) MatchFromLibrary2(int rtInd, int imsInd, int[] fragInds,
            int[] profileInds, double[] msmsMasses, double precMass, IDiaMzRecalibrationData precRecal, IDiaMzRecalibrationData fragRecal)
        {
            int nFrag = msmsMasses.Length;
            var fragmentMatchProfileInds = new int[nFrag];
            var fragPpm = new double[nFrag];
            var fragCoelutions = new float[nFrag];
            var fragApex = new float[nFrag];
            var fragSum = new float[nFrag];
            var fragMassAfterRecal = new double[nFrag];
            var fragMassBeforeRecal = new double[nFrag];
            var fragPrecApexDist = new int[nFrag];
            var fragHasIso = new bool[nFrag];
            for (int k = 0; k < nFrag; k++)
            {
                fragmentMatchProfileInds[k] = -1;
                // NaN marks "no match" for the mass-based arrays, while the coelution, apex and
                // sum arrays stay at 0.
                fragPpm[k] = double.NaN;
                fragMassAfterRecal[k] = double.NaN;
                fragMassBeforeRecal[k] = double.NaN;
                fragPrecApexDist[k] = -1;
            }

            int precIndex = -1;
            double precPpm = double.NaN;
            double precMassAfterRecal = double.NaN;
            double precMassBeforeRecal = double.NaN;
            int precProfileLen = -1;
            bool precHasIso = false;

            float precCoelutions = 0;
            float precApex = 0;
            float precSum = 0;

            for (int j = 0; j < fragInds.Length; j++)
            {
                int ind1 = fragInds[j];
                int ind2 = profileInds[j];

                if (ind1 == -1)
                {
                    var match = Precursors[ind2];
                    precIndex = ind2;
                    // A null recalibration yields the uncorrected mass, and precRecal yields the
                    // corrected one; both are returned so the effect of recalibration can be
                    // compared.
                    precMassBeforeRecal = match.GetMass(null, 2);
                    precMassAfterRecal = match.GetMass(precRecal, 2);
                    // Error in parts per million against the library mass. For example, 500.001
                    // against 500 gives (0.001 / 500) * 1e6 = 2 ppm.
                    precPpm = (precMassAfterRecal - precMass) / precMass * 1e6;
                    precProfileLen = match.GetProfileLength(0);
                    precHasIso = match.HasIso();

                    // Converts the absolute rtInd/imsInd into grid coordinates, so the requested
                    // cell must lie inside this profile or the array access throws.
                    precCoelutions = match.GetProfile()[rtInd - match.MinRtInd, imsInd - match.MinImsInd];
                    precApex = match.GetProfile()[match.ApexInd0, match.ApexInd1];
                    precSum = Sum(match.GetProfile());
                }
                else
                {
                    var match = Fragments[ind2];
                    fragmentMatchProfileInds[ind1] = ind2;
                    fragMassBeforeRecal[ind1] = match.GetMass(null, 1);
                    fragMassAfterRecal[ind1] = match.GetMass(fragRecal, 1);
                    fragPpm[ind1] = (fragMassAfterRecal[ind1] - msmsMasses[ind1]) / msmsMasses[ind1] * 1e6;
                    // The value stored in fragPrecApexDist is the fragment profile's RT extent.
                    fragPrecApexDist[ind1] = match.GetProfileLength(0);
                    fragHasIso[ind1] = match.HasIso();

                    // Same local-coordinate conversion as for the precursor, giving the fragment
                    // intensity at the queried cell.
                    fragCoelutions[ind1] = match.GetProfile()[rtInd - match.MinRtInd, imsInd - match.MinImsInd];
                    fragApex[ind1] = match.GetProfile()[match.ApexInd0, match.ApexInd1];
                    fragSum[ind1] = Sum(match.GetProfile());
                }
            }

            return (fragmentMatchProfileInds, fragPpm, fragCoelutions, fragApex, fragSum, fragMassAfterRecal, fragMassBeforeRecal,
                (fragPrecApexDist, fragHasIso, precIndex, precPpm, precMassAfterRecal, precMassBeforeRecal, precProfileLen, (precCoelutions, precApex, precSum, precHasIso)));
        }

        /// <summary>
        /// Adds up every cell of the grid in double precision and converts to float only once,
        /// which limits rounding error on large profiles.
        /// </summary>
        private float Sum(float[,] x)
        {
            double result = 0;

            for (int i = 0; i < x.GetLength(0); i++)
            {
                for (int j = 0; j < x.GetLength(1); j++)
                {
                    result += x[i, j];
                }
            }

            return (float)result;
        }

        /// <summary>
        /// Each Reset method forwards the same call to all precursor profiles first, then to all
        /// fragment profiles.
        /// </summary>
        public override void ResetRt()
        {
            foreach (var profile in Precursors)
            {
                profile.ResetRt();
            }
            foreach (var profile in Fragments)
            {
                profile.ResetRt();
            }
        }

        public override void ResetMz()
        {
            foreach (var profile in Precursors)
            {
                profile.ResetMass();
            }
            foreach (var profile in Fragments)
            {
                profile.ResetMass();
            }
        }

        public override void ResetIm()
        {
            foreach (var profile in Precursors)
            {
                profile.ResetIm();
            }
            foreach (var profile in Fragments)
            {
                profile.ResetIm();
            }
        }

        /// <summary>
        /// The base part is disposed first. Afterwards both arrays are null, so any later member
        /// that iterates them will fail.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            Precursors = null;
            Fragments = null;
        }

        /// <summary>
        /// Reads one byte block with ReadByteArray1, decompresses it, and parses the result with
        /// the reader constructor.
        /// </summary>
        public static DiaSliceDataTims ReadCompressed(BinaryReader reader)
        {
            var bytes = ReadByteArray1(reader);
            bytes = FileUtils.Decompress(bytes);
            return FromBytes(bytes);
        }

        private static DiaSliceDataTims FromBytes(byte[] bytes)
        {
            // Disposing the stream here is fine because the reader constructor reads every profile
            // eagerly before returning.
            using (var ms = new MemoryStream(bytes))
            using (var reader = new BinaryReader(ms))
            {
                return new DiaSliceDataTims(reader);
            }
        }
    }
}
