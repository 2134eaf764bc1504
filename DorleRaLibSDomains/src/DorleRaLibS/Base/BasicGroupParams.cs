/*
 * Declares the peak detection settings that a parameter group must supply, as abstract get-only
 * properties of a serializable base class. Each subclass decides where the values come from, and
 * since nothing can be set through this type, readers see them as fixed.
 */
using BaseLibS.Ms;
using System;

namespace DorleRaLibS.Base
{
    /// <summary>
    /// The peak detection settings of one parameter group that the feature detection reads,
    /// whatever kind of analysis the group belongs to.
    /// </summary>
    [Serializable]
    public abstract class BasicGroupParams
    {
        public abstract CentroidPosition CentroidPosition1 { get; }
        /// <summary>
        /// Read each tolerance with the flag that follows it: CentroidMatchTolInPpm tells whether
        /// this value is in ppm, and CentroidHalfWidthInPpm does the same for CentroidHalfWidth.
        /// </summary>
        public abstract double CentroidMatchTol { get; }
        public abstract bool CentroidMatchTolInPpm { get; }
        public abstract double CentroidHalfWidth { get; }
        public abstract bool CentroidHalfWidthInPpm { get; }
        public abstract double ValleyFactor { get; }
        public abstract bool AdvancedPeakSplitting { get; }
        public abstract bool CutPeaks { get; }
        public abstract MsInstrument MsInstrument1 { get; }
        public abstract double MinTime { get; }
        public abstract double MaxTime { get; }
        public abstract bool UseMs1Centroids { get; }
        public abstract double IntensityThresholdMs1 { get; }
        public abstract double IntensityThresholdMs2 { get; }
        public abstract IntensityDetermination IntensityDetermination1 { get; }
        public abstract int GapScans { get; }
        public abstract int MinPeakLen { get; }
        public abstract int DiaMinPeakLen { get; }
        public abstract int MaxCharge { get; }
    }
}
