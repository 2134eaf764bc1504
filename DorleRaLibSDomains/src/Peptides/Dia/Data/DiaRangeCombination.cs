/*
 * Holds the isolation windows of one DIA acquisition step as parallel lists: m/z bounds and, for
 * TIMS, scan-index bounds. It answers whether a precursor m/z, and optionally a TIMS profile's
 * mobility range, falls into any window, with a tolerance that depends on the check. Static
 * helpers build one instance per window group of a TIMS run, or one per m/z range of another run.
 * Instances are written to and read from binary streams in a fixed order.
 */
using BaseLibS.Ms;
using BaseLibS.Util;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Dia.Activities;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Dia.DataSimple;
using DorleRaLibS.Domains.Peptides.Dia.DataTims;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;

namespace DorleRaLibS.Domains.Peptides.Dia.Data
{
    [Serializable()]
    public class DiaRangeCombination
    {
        /// <summary>
        /// All four lists share an index per window; the m/z-only constructor leaves both
        /// scan-index lists empty, so the overloads that take a PeakProfileTims need an instance
        /// built from a window group or reader.
        /// </summary>
        private readonly List<double> mzMins = new List<double>();
        private readonly List<double> mzMaxs = new List<double>();
        private readonly List<int> imIndexMins = new List<int>();
        private readonly List<int> imIndexMaxs = new List<int>();

        public DiaRangeCombination(double mzMin, double mzMax)
        {
            mzMins.Add(mzMin);
            mzMaxs.Add(mzMax);
        }

        private DiaRangeCombination(DiaWindowGroup diaWindowGroup)
        {
            foreach (var window in diaWindowGroup.diaWindows)
            {
                // Window centre plus or minus half the width; a centre of 500 and width 25 give
                // 487.5 to 512.5.
                mzMins.Add(window.isolationMz - window.isolationWidth / 2);
                mzMaxs.Add(window.isolationMz + window.isolationWidth / 2);
                imIndexMins.Add(window.scanNumBegin);
                imIndexMaxs.Add(window.scanNumEnd);
            }
        }

        public DiaRangeCombination(BinaryReader reader)
        {
            // The read order must match the order used by Write.
            mzMins = FileUtils.ReadDoubleList(reader);
            mzMaxs = FileUtils.ReadDoubleList(reader);
            imIndexMins = FileUtils.ReadInt32List(reader);
            imIndexMaxs = FileUtils.ReadInt32List(reader);
        }

        /// <summary>
        /// Min and Max throw on empty lists, so an instance read with no windows has no bounds.
        /// </summary>
        public double MzMin => mzMins.Min();
        public double MzMax => mzMaxs.Max();

        public void Write(BinaryWriter writer)
        {
            FileUtils.Write(mzMins, writer);
            FileUtils.Write(mzMaxs, writer);
            FileUtils.Write(imIndexMins, writer);
            FileUtils.Write(imIndexMaxs, writer);
        }

        public bool ContainsPrecursorIso(double mz, PeakProfileTims pp, int timsStep)
        {
            for (var i = 0; i < mzMins.Count; i++)
            {
                // The window is widened by 0.55 below and 0.05 above; for a window of 400 to 425,
                // m/z 399.5 passes here but not in ContainsPrecursorPeak.
                if (mz >= mzMins[i] - 0.55 && mz <= mzMaxs[i] + 0.05)
                {
                    // The profile's mobility indices are scaled by timsStep into scan numbers;
                    // MinImsInd 10, length 5 and step 2 give 20 to 28, with end inclusive.
                    var start = pp.MinImsInd * timsStep;
                    var end = (pp.MinImsInd + pp.GetProfileLength(1) - 1) * timsStep;
                    // Overlap is inclusive at the window's first scan and exclusive at its last.
                    if (end >= imIndexMins[i] && start < imIndexMaxs[i])
                        return true;
                }
            }
            return false;
        }

        public bool ContainsPrecursorPeak(double mz, PeakProfileTims pp, int timsStep)
        {
            for (var i = 0; i < mzMins.Count; i++)
            {
                // Same test as above but with 0.05 tolerance on both sides.
                if (mz >= mzMins[i] - 0.05 && mz <= mzMaxs[i] + 0.05)
                {
                    var start = pp.MinImsInd * timsStep;
                    var end = (pp.MinImsInd + pp.GetProfileLength(1) - 1) * timsStep;
                    if (end >= imIndexMins[i] && start < imIndexMaxs[i])
                        return true;
                }
            }
            return false;
        }

        public bool ContainsPrecursorIso(double mz)
        {
            for (var i = 0; i < mzMins.Count; i++)
            {
                if (mz >= mzMins[i] - 0.55 && mz <= mzMaxs[i] + 0.05)
                    return true;
            }
            return false;
        }

        public bool ContainsPrecursorPeak(double mz)
        {
            for (var i = 0; i < mzMins.Count; i++)
            {
                if (mz >= mzMins[i] - 0.05 && mz <= mzMaxs[i] + 0.05)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Any run that is not a Run is cast to TimsRun, so other run types throw
        /// InvalidCastException.
        /// </summary>
        public static int GetCount(GenericRun run) {
            return run is Run ? GetCount((Run)run) : GetCount((TimsRun)run);
        }

        public static DiaRangeCombination[] Get(GenericRun run) {
            return run is Run ? Get((Run)run) : Get((TimsRun)run);
        }

        private static DiaRangeCombination[] Get(TimsRun run) {
            var layer = run.RawFile;
            var diaWindowGroups = layer.GetDiaWindowGroups();
            // Sizes the array by the largest group key and fills slot i from key i+1, so the
            // groups are expected to be keyed 1 through that maximum.
            var maxDiaWindowGroupInd = diaWindowGroups.Keys.Max();
            var ranges = new DiaRangeCombination[maxDiaWindowGroupInd];
            for (var i = 0; i < ranges.Length; i++)
                ranges[i] = new DiaRangeCombination(diaWindowGroups[i + 1]);
            return ranges;
        }

        private static DiaRangeCombination[] Get(Run run)
        {
            var layer = run.GetLayer(true);
            double[] mzMins, mzMaxs;
            // When the raw file needs isolation windows, they are read from a ".windows" file
            // beside the pos-layer base path; otherwise they come from the raw file layer.
            if (run.RawFile.NeedsIsolationWindow)
            {
                string posBasePath = DorleRaTasks.GetPosLayerBasePath(run.RawFilePath);
                (mzMins, mzMaxs) = DiaPreparation.ReadWindows(posBasePath + ".windows");
            }
            else
            {
                layer.RawFileLayer.GetDiaRanges(out mzMins, out mzMaxs);
            }

            var ranges = new DiaRangeCombination[mzMins.Length];
            for (var i = 0; i < ranges.Length; i++)
                ranges[i] = new DiaRangeCombination(mzMins[i], mzMaxs[i]);
            return ranges;
        }

        private static int GetCount(TimsRun run) {
            var layer = run.RawFile;
            var diaWindowGroups = layer.GetDiaWindowGroups();
            var maxDiaWindowGroupInd = diaWindowGroups.Keys.Max();
            return maxDiaWindowGroupInd;
        }

        /// <summary>
        /// Counts only the layer's DIA ranges, without the ".windows" branch used by Get.
        /// </summary>
        private static int GetCount(Run run) {
            var layer = run.GetLayer(true);
            layer.RawFileLayer.GetDiaRanges(out double[] mzMins, out double[] mzMaxs);
            return mzMins.Length;
        }

        public bool ContainsLibraryItem(double mz, int charge)
        {
            for (var i = 0; i < mzMins.Count; i++)
            {
                // Only the lower edge is widened, by 2/charge; at charge 2 a window of 400 to 425
                // accepts 399.0 but not 425.01.
                if (mz >= mzMins[i] - 2.0 / charge && mz <= mzMaxs[i])
                    return true;
            }
            return false;
        }
    }
}
