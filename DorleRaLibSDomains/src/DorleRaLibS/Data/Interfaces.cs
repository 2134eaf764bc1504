using System.Collections.Generic;
using BaseLibS.Num;

namespace DorleRaLibS.Data
{
  public interface IDeisotopable4D
  {
    double[] CenterMz { get; set; }
    double[] Intensities { get; set; }
  }

  /// <summary>
  /// The peaks of one layer as the de-isotoping reads them: center m/z, intensity and scan range
  /// of every peak, the peaks themselves, and where the isotope clusters found go.
  /// </summary>
  public interface IDeisotopable3D
  {
    int Count { get; }
    double[] CenterMz { get; set; }
    double[] Intensities { get; set; }
    double[] MinTimes { get; set; }
    double[] MaxTimes { get; set; }
    int[] MinRtIndsTmp { get; set; }
    int[] MaxRtIndsTmp { get; set; }
    bool[] HasMsms { get; }
    bool UseMsms { get; }
    Peak GetPeak(int i);
    int[] IsotopeClusterIndices { set; }
    int IsotopeClusterCount { get; }
    IsotopeCluster GetIsotopeCluster(int i);
    void CreateIsotopeClusters(IList<int[]> clusterInd, IList<byte> clusterCharges);
    void PrecalcIntensities();
    int[][] GetIsoClusterIdsByCharge(int minCharge, int maxCharge);
    void SetIsoClusterIdsByCharge(int[][] value);
  }

  /// <summary>
  /// The calibration of a peak list: the m/z splines, one per MS1 mass range, whether their
  /// corrections are in ppm, and the retention-time alignment.
  /// </summary>
  public interface IRecalibrationData
  {
    CubicSpline[] MzDependentCalibration { get; }
    bool MassRecalibrationInPpm { get; }
    void ReadCalibration();
    /// <summary>The retention time after the run's time alignment.</summary>
    double GetCalibratedRtFromRt(double time);
    /// <summary>The recorded retention time of an aligned one.</summary>
    double GetDecalibratedRt(double time);
  }

  /// <summary>
  /// Returns a RawFile on invocation, so creation is deferred until the delegate is called.
  /// </summary>
  public delegate BaseLibS.Ms.RawFile RawFileInitializer();
}
