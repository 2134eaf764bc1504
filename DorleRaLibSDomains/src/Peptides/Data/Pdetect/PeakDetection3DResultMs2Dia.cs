/*
 * Presents one DIA window of a 3D peak list as a standalone peak detection result, so deisotoping
 * and multiplet code can work on that window alone. Every data member passes the stored window
 * index to the matching window-keyed accessor on the shared peak list, so reads and writes land in
 * that window's slot. MS/MS matching, custom colouring, quartiles and the median interpolators are
 * not kept here: they return null, false, -1 or an empty dictionary, or do nothing. Charge-sorted
 * cluster ids are computed once per window and then served from the peak list's dictionary.
 */
using System.Collections.Generic;
using BaseLibS.Num;
using DorleRaLibS.Base;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Data.PlistData;
using DorleRaLibS.Domains.Peptides.Features;
using MsLib.Raw;

namespace DorleRaLibS.Domains.Peptides.Data.Pdetect
{
    public class PeakDetection3DResultMs2Dia : IPeakDetection3DResult, IDeisotopable3D
    {
        /// <summary>
        /// Holds all the state; this class keeps no peak data of its own.
        /// </summary>
        private readonly PeakListLayerData peakList;
        /// <summary>
        /// Window key passed to every window-keyed call on the peak list.
        /// </summary>
        private readonly int diaInd;

        public PeakDetection3DResultMs2Dia(PeakListLayerData peakList, int diaInd)
        {
            this.peakList = peakList;
            this.diaInd = diaInd;
        }

        public double GetCalibratedRtFromRt(double t)
        {
            return peakList.GetCalibratedRtFromRt(t);
        }

        public bool[] HasMsms
        {
            // Null means callers get no per-peak MS/MS flags for DIA fragment peaks.
            get { return null; }
        }

        public bool UseMsms
        {
            get { return false; }
        }

        public int Count
        {
            get { return peakList.GetPeakCountDia(diaInd); }
        }

        public int[] IsotopeClusterIndices
        {
            // Write-only here; single entries are read back through GetIsotopeClusterIndex.
            set { peakList.SetIsotopeClusterIndicesDia(diaInd, value); }
        }

        public int GetIsotopeClusterIndex(int i)
        {
            // Fetches the whole window array on each call and then indexes it, so i must be within
            // the array's bounds.
            return peakList.GetIsotopeClusterIndicesDia(diaInd)[i];
        }

        public int GetCustomPeakColorIndex(int i)
        {
            // -1 for every peak, meaning no custom colour is assigned.
            return -1;
        }

        /// <summary>
        /// The first call fixes the result for this window: after a call with charges 1 to 4, a
        /// later call with 2 to 3 still returns the 1 to 4 grouping from the dictionary.
        /// </summary>
        public int[][] GetIsoClusterIdsByCharge(int minCharge, int maxCharge)
        {
            if (!peakList.isotopeClusterIdsByChargeDia.ContainsKey(diaInd))
            {
                // Passes this adapter, so the sort reads clusters and peaks of this window only.
                peakList.isotopeClusterIdsByChargeDia.Add(diaInd, Deisotoping.SortIsotopeClusterIndicesByCharge(minCharge, maxCharge, this));
            }
            return peakList.isotopeClusterIdsByChargeDia[diaInd];
        }

        public void SetIsoClusterIdsByCharge(int[][] value)
        {
            peakList.SetIsotopeClusterIdsByChargeDia(diaInd, value);
        }

        public Peak GetPeak(int i)
        {
            return peakList.GetPeakDia(diaInd, i);
        }

        public int IsotopeClusterCount
        {
            get { return peakList.GetIsotopeClusterCountDia(diaInd); }
        }

        public double[] CenterMz
        {
            get { return peakList.GetCenterMzDia(diaInd); }
            set { peakList.SetCenterMzDia(diaInd, value); }
        }

        public double[] Intensities
        {
            get { return peakList.GetIntensitiesDia(diaInd); }
            set { peakList.SetIntensitiesDia(diaInd, value); }
        }
        public Multiplet[] Multiplets
        {
            set { peakList.SetMultipletsDia(diaInd, value); }
        }
        public double[] MinTimes
        {
            get { return peakList.GetMinTimesDia(diaInd); }
            set { peakList.SetMinTimesDia(diaInd, value); }
        }
        public double[] MaxTimes
        {
            get { return peakList.GetMaxTimesDia(diaInd); }
            set { peakList.SetMaxTimesDia(diaInd, value); }
        }
        public int[] MinRtIndsTmp
        {
            get { return peakList.GetMinRtIndsDia(diaInd); }
            set { peakList.SetMinRtIndsDia(diaInd, value); }
        }
        public int[] MaxRtIndsTmp
        {
            get { return peakList.GetMaxRtIndsDia(diaInd); }
            set { peakList.SetMaxRtIndsDia(diaInd, value); }
        }
        public int MultipletCount
        {
            get { return peakList.GetMultipletCountDia(diaInd); }
        }
        public Dictionary<int, LinearInterpolator> Medians10
        {
            // Always null, and the setter discards values, so medians never persist for this
            // window.
            get { return null; }
            set { }
        }

        public Dictionary<int, LinearInterpolator> Medians20
        {
            get { return null; }
            set { }
        }

        public Dictionary<int, LinearInterpolator> Medians21
        {
            get { return null; }
            set { }
        }

        public double GetIsotopeClusterIntensity(int i)
        {
            // Hands over GetPeak as a delegate so the summed intensity is built from this window's
            // peaks.
            return peakList.GetIsotopeClusterIntensityDia(i, GetPeak, diaInd);
        }

        public IsotopeCluster GetIsotopeCluster(int i)
        {
            return peakList.GetIsotopeClusterDia(i, diaInd);
        }
        public Multiplet GetMultiplet(int i)
        {
            return peakList.GetMultipletDia(i, diaInd);
        }

        public double GetMultipletIntensity(int i)
        {
            // Passes this adapter so the multiplet's clusters resolve within the same window.
            return peakList.GetMultipletClusterIntensityDia(i, this, diaInd);
        }

        public void WriteQuartiles()
        {
        }

        public int[] GetPeaksInRectangle(double xMin, double xMax, double yMin, double yMax, bool recalTimes)
        {
            return peakList.GetPeaksInRectangleDia(xMin, xMax, yMin, yMax, recalTimes, diaInd);
        }

        public int GetMultipletCharge(int i)
        {
            return peakList.GetMultipletChargeDia(i, diaInd);
        }

        public double GetCalibratedMultipletMass(int i)
        {
            return peakList.GetCalibratedMultipletMassDia(i, diaInd);
        }

        public void SetMsmsPeakMatches(int[][] matches, byte[][] matchesPrecursors, RawLayer file)
        {
        }

        public Dictionary<int, int> GetMultiplet2ChargePair()
        {
            // Returns a new empty dictionary on each call, so no multiplet has a charge pair.
            return new Dictionary<int, int>();
        }

        public void PrecalcIntensities() { }

        public void CreateIsotopeClusters(IList<int[]> clusterInd, IList<byte> clusterCharges)
        {
            // Uses this window's CenterMz, so centroid m/z values must be set before this call;
            // the result replaces whatever cluster set this window already held.
            peakList.isotopeClustersDia[diaInd] =
                FeatureDetectionUtil.CreateIsotopeClusters(clusterInd, clusterCharges, CenterMz);
        }
        public double GetIsotopeClusterMassEstimate(int isoClusterIndex)
        {
            return peakList.GetIsotopeClusterMassEstimateDia(isoClusterIndex, diaInd);
        }
    }
}
