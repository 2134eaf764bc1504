/*
 * Holds one DIA slice as two arrays of peak profiles, MS1 precursors and MS2 fragments, and
 * answers DiaSliceData's queries from them. In this class precursor masses are taken at charge 2
 * and fragment masses at charge 1. CreateMap turns a target precursor mass and a set of fragment
 * masses into arrays indexed by retention-time position. GetPrecMasses and GetFragMasses produce
 * mass and log-intensity arrays aligned with the profile arrays. The MatchFromLibrary methods read
 * values off profiles for given index pairs, where a fragment slot of -1 denotes the precursor. On
 * disk the base part comes first, then the precursor count and profiles, then the fragment count
 * and profiles.
 */
using System;
using System.IO;
using System.Linq;
using BaseLibS.Num;
using DorleRaLibS.Domains.Peptides.Dia.Data;

namespace DorleRaLibS.Domains.Peptides.Dia.DataSimple
{
    public class DiaSliceDataSimple : DiaSliceData
    {
        /// <summary>
        /// Profile indices used by the map, distance and match methods refer to positions in these
        /// arrays. The factory fills Precursors sorted by charge-2 mass and Fragments sorted by
        /// charge-1 mass.
        /// </summary>
        public PeakProfileSimple[] Precursors { get; set; }
        public PeakProfileSimple[] Fragments { get; set; }

        /// <summary>
        /// The counts handed to the base are taken from the arrays given here.
        /// </summary>
        public DiaSliceDataSimple(PeakProfileSimple[] precursors, PeakProfileSimple[] fragments, DiaRangeCombination range, bool useProfileCorrelation)
            : base(range, precursors.Length, fragments.Length, useProfileCorrelation)
        {
            Precursors = precursors;
            Fragments = fragments;
        }

        /// <summary>
        /// Reads in the same order that Write emits: the base part, then the precursor count and
        /// items, then the fragment count and items.
        /// </summary>
        public DiaSliceDataSimple(BinaryReader reader) : base(reader, false)
        {
            var len = reader.ReadInt32();
            Precursors = new PeakProfileSimple[len];
            for (var i = 0; i < len; i++)
            {
                Precursors[i] = new PeakProfileSimple(reader);
            }
            len = reader.ReadInt32();
            Fragments = new PeakProfileSimple[len];
            for (var i = 0; i < len; i++)
            {
                Fragments[i] = new PeakProfileSimple(reader);
            }
        }

        /// <summary>
        /// Write1 writes the base part first, so the reading constructor can hand that part to the
        /// base constructor before it reads the profile arrays.
        /// </summary>
        public override void Write(BinaryWriter writer)
        {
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
        /// precMasses and fragMasses have to be aligned with Precursors and Fragments, as
        /// GetPrecMasses and GetFragMasses return them, because the maps index them by profile
        /// index.
        /// </summary>
        public override IMap CreateMap(LinearRecalibration rtRecalData, double deltaRt, RecalRegion rtRegion,
            LinearRecalibration imsRecalData, double deltaK0Inv, RecalRegion imsRegion,
            double deltaMzPpmPrec, double deltaMzPpmFrag, double[] rts,
            Func<int, double> ind2K0Inv, double precursorMass, double calRt, double calK0Inv,
            double[] msmsMass, double[] precMasses, double[] precLogIntensities, double[] fragMasses,
            double[] fragLogIntensities, bool lastRound, LinearInterpolator precMassAccuracy,
            LinearInterpolator fragMassAccuracy)
        {
            var precMap = CreatePrecMap(rtRecalData, deltaRt, rtRegion, deltaMzPpmPrec, rts, precursorMass, calRt,
                precMasses, precLogIntensities, lastRound, precMassAccuracy);
            var fragMaps = CreateFragMaps(rtRecalData, deltaRt, rtRegion, deltaMzPpmFrag, rts, calRt, msmsMass,
                fragMasses, fragLogIntensities, lastRound, fragMassAccuracy);
            return new MapSimple(precMap, fragMaps);
        }

        /// <summary>
        /// Builds one row per library fragment mass, and each row is as long as rts.
        /// </summary>
        private int[][] CreateFragMaps(LinearRecalibration rtRecalData, double deltaRt, RecalRegion rtRegion,
            double deltaMzPpmFrag, double[] rts, double calRt, double[] msmsMass, double[] fragMasses,
            double[] fragLogIntensities, bool lastRound, LinearInterpolator fragMassAccuracy)
        {
            var frag2Maps = new int[msmsMass.Length][];
            for (var i = 0; i < msmsMass.Length; i++)
            {
                frag2Maps[i] = CreateFragMap(rtRecalData, deltaRt, rtRegion, deltaMzPpmFrag, rts, calRt, msmsMass[i],
                    fragMasses, fragLogIntensities, lastRound, fragMassAccuracy);
            }
            return frag2Maps;
        }

        private int[] CreateFragMap(LinearRecalibration rtRecalData, double deltaRt, RecalRegion rtRegion,
            double deltaMzPpmFrag, double[] rts, double calRt, double msmsMass, double[] fragMasses,
            double[] fragLogIntensities, bool lastRound, LinearInterpolator fragMassAccuracy)
        {
            // An entry of -1 means that no matching fragment profile covers that retention-time
            // index.
            var frag2Map = ArrayUtils.FillArray(-1, rts.Length);
            var fragMatches = GetMassMatches(rtRecalData, Fragments, msmsMass, calRt, double.NaN, deltaMzPpmFrag, deltaRt,
                rtRegion, null, double.MaxValue, null, rts, null, fragMasses, fragLogIntensities, false,
                lastRound, fragMassAccuracy);
            foreach (var fragMatch in fragMatches)
            {
                var fragp = Fragments[fragMatch];
                var minRt = fragp.MinRtInd;
                var length = fragp.GetProfileLength();
                // Claims every index the profile spans, from MinRtInd through MinRtInd plus length
                // minus 1, so the span has to fit inside rts.
                for (var j = minRt; j < minRt + length; j++)
                {
                    var f2j = frag2Map[j];
                    if (f2j < 0)
                    {
                        frag2Map[j] = fragMatch;
                        continue;
                    }
                    // On overlap, the fragment whose mass is closer to the target wins. Example:
                    // target 500.0, held 500.003 and new 499.998 give 0.002 < 0.003, so the new
                    // fragment replaces the held one. On a tie the earlier one stays.
                    var mOld = Math.Abs(fragMasses[f2j] - msmsMass);
                    var mNew = Math.Abs(fragMasses[fragMatch] - msmsMass);
                    if (mNew < mOld) frag2Map[j] = fragMatch;
                }
            }

            return frag2Map;
        }

        /// <summary>
        /// Same as CreateFragMap, but for the single precursor mass against Precursors and
        /// precMasses.
        /// </summary>
        private int[] CreatePrecMap(LinearRecalibration rtRecalData, double deltaRt, RecalRegion rtRegion,
            double deltaMzPpmPrec, double[] rts, double precursorMass, double calRt, double[] precMasses,
            double[] precLogIntensities, bool lastRound, LinearInterpolator precMassAccuracy)
        {
            var precIndex = GetMassMatches(rtRecalData, Precursors, precursorMass, calRt, double.NaN, deltaMzPpmPrec, deltaRt,
                    rtRegion, null, double.MaxValue, null, rts, null, precMasses, precLogIntensities, false,
                    lastRound, precMassAccuracy);
            var prec2Map = ArrayUtils.FillArray(-1, rts.Length);
            foreach (var pInd in precIndex)
            {
                var precp = Precursors[pInd];
                var minpRt = precp.MinRtInd;
                var length = precp.GetProfileLength();
                for (var j = minpRt; j < minpRt + length; j++)
                {
                    var p2j = prec2Map[j];
                    if (p2j < 0)
                    {
                        prec2Map[j] = pInd;
                        continue;
                    }
                    var mOld = Math.Abs(precMasses[p2j] - precursorMass);
                    var mNew = Math.Abs(precMasses[pInd] - precursorMass);
                    if (mNew < mOld) prec2Map[j] = pInd;
                }
            }
            return prec2Map;
        }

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

        /// <summary>
        /// Turns cosine similarity into a distance clamped at zero. A cosine of 0.8 gives 0.2, and
        /// a cosine at or above 1 gives 0.
        /// </summary>
        private static double CalcDist(AbstractPeakProfileSimple pr1, AbstractPeakProfileSimple pr2)
        {
            return Math.Max(0, 1 - DiaNodeUtils.Cosine(pr1, pr2));
        }

        /// <summary>
        /// ApexInd indexes the profile array directly, that is, relative to the profile's start. A
        /// zero apex intensity makes Math.Log return negative infinity.
        /// </summary>
        public override (double[], double[]) GetPrecMasses(IDiaMzRecalibrationData precRecal)
        {
            var precMasses = new double[Precursors.Length];
            var precLogIntensities = new double[Precursors.Length];
            for (var i = 0; i < precMasses.Length; i++)
            {
                var precursor = Precursors[i];
                precMasses[i] = precursor.GetMass(precRecal, 2);
                precLogIntensities[i] = Math.Log(precursor.GetProfile()[precursor.ApexInd]);
            }
            return (precMasses, precLogIntensities);
        }

        /// <summary>
        /// Same as GetPrecMasses, but over Fragments with masses at charge 1.
        /// </summary>
        public override (double[], double[]) GetFragMasses(IDiaMzRecalibrationData fragRecal)
        {
            var fragMasses = new double[Fragments.Length];
            var fragLogIntensities = new double[Fragments.Length];
            for (var i = 0; i < fragMasses.Length; i++)
            {
                var fragment = Fragments[i];
                fragMasses[i] = fragment.GetMass(fragRecal, 1);
                fragLogIntensities[i] = Math.Log(fragment.GetProfile()[fragment.ApexInd]);
            }
            return (fragMasses, fragLogIntensities);
        }

        /// <summary>
        /// Each pair in m links a library fragment slot to a profile index, and a slot of -1 means
        /// the profile is a precursor. If several precursor pairs appear, the last one wins.
        /// Fragment slots not named in m stay at 0 and false.
        /// </summary>
        public override (float[], bool[], double, bool) MatchFromLibrary1(int rtInd, int imsInd,
            (int[] fragInds, int[] profileInds) m, double[] msmsMasses, double precMass, IDiaMzRecalibrationData precRecal, IDiaMzRecalibrationData fragRecal)
        {
            var numFrags = msmsMasses.Length;
            var fragIntensities = new float[numFrags];
            var fragIsNotMiss = new bool[numFrags];
            var precIntensity = 0.0;
            var precIsNotMiss = false;
            for (var i = 0; i < m.Item1.Length; i++)
            {
                var fragInd = m.Item1[i];
                var profileInd = m.Item2[i];
                if (fragInd == -1)
                {
                    var prec = Precursors[profileInd];
                    (precIntensity, precIsNotMiss) = prec.CalcMatchScore(rtInd);
                } else
                {
                    var frag = Fragments[profileInd];
                    (fragIntensities[fragInd], fragIsNotMiss[fragInd]) = frag.CalcMatchScore(rtInd);
                }
            }
            return (fragIntensities, fragIsNotMiss, precIntensity, precIsNotMiss);
        }

        /// <summary>
        /// Returns per-fragment arrays indexed by library fragment slot, followed by a nested tuple
        /// with fragment lengths, isotope flags and the precursor's index, ppm error, masses,
        /// length and intensities.
        /// </summary>
        public override (int[], double[], float[], float[], float[], double[], double[], (int[], bool[], int, double, double, double, int, (float, float, float, bool)))
            MatchFromLibrary2(int rtInd, int imsInd, int[] fragInds, int[] profileInds, double[] msmsMasses, double precMass, IDiaMzRecalibrationData precRecal, IDiaMzRecalibrationData fragRecal)
        {
            var numFrags = msmsMasses.Length;
            var indsFrag = new int[numFrags];
            var massesDiffsHaveFrag = new double[numFrags];
            var fragIntensities = new float[numFrags];
            var fragApexIntensities = new float[numFrags];
            var fragIntensitiesTotal = new float[numFrags];
            var fragMasses = new double[numFrags];
            var fragRawMasses = new double[numFrags];
            var fragLens = new int[numFrags];
            var fragCorrectedCorrs = new bool[numFrags];
            // Unmatched fragment slots keep -1 for the profile index and length and NaN for the
            // masses. Intensities stay 0 and the isotope flag stays false.
            for (var i = 0; i < numFrags; i++)
            {
                indsFrag[i] = -1;
                massesDiffsHaveFrag[i] = double.NaN;
                fragRawMasses[i] = double.NaN;
                fragMasses[i] = double.NaN;
                fragLens[i] = -1;
            }
            var prec = -1;
            var precMass1 = double.NaN;
            var precMassReal = double.NaN;
            var precMassRaw = double.NaN;
            var precLen = -1;
            var precCorrectedCorr = false;
            var precIntensity = 0f;
            var precApexIntensity = 0f;
            var precIntensityTotal = 0f;
            for (var index = 0; index < fragInds.Length; index++)
            {
                var fragInd = fragInds[index];
                var profileInd = profileInds[index];
                if (fragInd == -1)
                {
                    var precp = Precursors[profileInd];
                    prec = profileInd;
                    precMassRaw = precp.GetMass(null, 2);
                    precMass1 = precp.GetMass(precRecal, 2);
                    // Mass error in ppm of the recalibrated mass against the expected one.
                    // Example: 1000.002 against 1000 gives 2 ppm.
                    precMassReal = (precMass1 - precMass) / precMass * 1e6;
                    precLen = precp.GetProfileLength();
                    precCorrectedCorr = precp.HasIso();
                    // The profile is indexed relative to MinRtInd, so rtInd has to lie within the
                    // precursor's span.
                    precIntensity = precp.GetProfile()[rtInd - precp.MinRtInd];
                    precApexIntensity = precp.GetProfile()[precp.ApexInd];
                    precIntensityTotal = precp.GetProfile().Sum();
                    continue;
                }
                var fragp = Fragments[profileInd];
                indsFrag[fragInd] = profileInd;
                fragRawMasses[fragInd] = fragp.GetMass(null, 1);
                fragMasses[fragInd] = fragp.GetMass(fragRecal, 1);
                // Same ppm formula as for the precursor, measured against this slot's library
                // mass.
                massesDiffsHaveFrag[fragInd] = (fragMasses[fragInd] - msmsMasses[fragInd]) / msmsMasses[fragInd] * 1e6;
                fragLens[fragInd] = fragp.GetProfileLength();
                fragCorrectedCorrs[fragInd] = fragp.HasIso();
                // As for the precursor, rtInd has to fall within this fragment's span.
                fragIntensities[fragInd] = fragp.GetProfile()[rtInd - fragp.MinRtInd];
                fragApexIntensities[fragInd] = fragp.GetProfile()[fragp.ApexInd];
                fragIntensitiesTotal[fragInd] = fragp.GetProfile().Sum();
            }

            return (indsFrag, massesDiffsHaveFrag, fragIntensities, fragApexIntensities, fragIntensitiesTotal, fragMasses, fragRawMasses, (fragLens, fragCorrectedCorrs, prec, precMassReal, precMass1, precMassRaw, precLen, (precIntensity, precApexIntensity, precIntensityTotal, precCorrectedCorr)));
        }

        /// <summary>
        /// Forwards the reset to every profile, precursors first and then fragments.
        /// </summary>
        public override void ResetRt()
        {
            foreach (var precursor in Precursors)
            {
                precursor.ResetRt();
            }
            foreach (var fragment in Fragments)
            {
                fragment.ResetRt();
            }
        }

        /// <summary>
        /// Forwards the mass reset to every precursor and fragment profile.
        /// </summary>
        public override void ResetMz()
        {
            foreach (var precursor in Precursors)
            {
                precursor.ResetMass();
            }
            foreach (var fragment in Fragments)
            {
                fragment.ResetMass();
            }
        }

        public override void ResetIm()
        {
        }

        /// <summary>
        /// The base is disposed first, and then the profile arrays are released.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            Precursors = null;
            Fragments = null;
        }

        /// <summary>
        /// The stored block is a byte array that is decompressed and then parsed with the same
        /// layout as the uncompressed reading constructor.
        /// </summary>
        public static DiaSliceDataSimple ReadCompressed(BinaryReader reader)
        {
            var bytes = ReadByteArray1(reader);
            bytes = BaseLibS.Util.FileUtils.Decompress(bytes);
            return FromBytes(bytes);
        }

        /// <summary>
        /// The stream and reader exist only while the object is being read.
        /// </summary>
        private static DiaSliceDataSimple FromBytes(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes))
            {
                using (var reader = new BinaryReader(stream))
                {
                    return new DiaSliceDataSimple(reader);
                }
            }
        }
    }
}
