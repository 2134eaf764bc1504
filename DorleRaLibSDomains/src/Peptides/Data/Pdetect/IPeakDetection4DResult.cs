/*
 * Declares the result of four-dimensional peak detection, extending IDeisotopable4D's m/z and
 * intensity arrays with per-peak retention and mobility index bounds and long file positions.
 * Isotope clusters and multiplets are held as settable arrays and have their own Write methods.
 * GetPeaks and FillCache load peaks into caches keyed by int. Unlike IDeisotopable3D, it exposes
 * the cluster-by-charge table as a settable property alongside the charge-range query.
 */
using System.Collections.Generic;
using BaseLibS.Ms;
using BaseLibS.Num;
using DorleRaLibS.Base;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Features;
using MsLib.Raw;

namespace DorleRaLibS.Domains.Peptides.Data.Pdetect
{
  public interface IPeakDetection4DResult : IDeisotopable4D
  {    
    TimsPeak GetPeak(int i);
    int[] MinRtInds { get; }
    int[] MaxRtInds { get; }
    int[] MinImsInds { get; }
    int[] MaxImsInds { get; }
    void GetPeaks(HashSet<int> newIndices, BaseLibS.Data.Cache<int, DeisotopingTimsPeak> cache);
    int Count { get; }
    long[] FilePos { get; }
    IsotopeClusterTims[] IsotopeClusters { get; set; }
    int[] IsotopeClusterIndices { get; set; }
    Dictionary<int, TimsPeak> FillCache(int capacity, IList<IsotopeClusterTims> isotopeClusters, int istart);
    int IsotopeClusterCount { get; }
    int[][] IsoClusterIdsByCharge { get; set; }
    void WriteIsotopeClusters();
    IsotopeClusterTims GetIsotopeCluster(int index);
    void WriteMultiplets();
    Multiplet[] Multiplets { get; set; }
    double GetFullIsotopePatternMassEstimateNoBootstrapBothTims(IsotopeClusterTims ic, out double avMass);
    void RegisterMultiplets(BasicParams mqpar, RawFileLayer rawFile);
    int[][] GetIsoClusterIdsByCharge(int minCharge, int maxCharge);
    string FileSuffix { get; }
    Dictionary<int, LinearInterpolator> Medians10 { get; set; }
    Dictionary<int, LinearInterpolator> Medians20 { get; set; }
    Dictionary<int, LinearInterpolator> Medians21 { get; set; }

    RawLayer GetRawLayer(RawFileLayer rawFile);
    double GetIsotopeClusterMassEstimate(int isoClusterIndex);
    void WriteQuartiles();
  }
}
