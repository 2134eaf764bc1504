using System.Collections.Generic;
using BaseLibS.Num;
using DorleRaLibS.Data;

namespace DorleRaLibS.Domains.Peptides.Data.Pdetect
{
  /// <summary>
  /// The peaks of one layer with what was built on them: isotope clusters, multiplets and the
  /// ratio quartiles, as the label assembly and the viewer read them.
  /// </summary>
  public interface IPeakDetection3DResult : IDeisotopable3D
  {
    double GetCalibratedRtFromRt(double t);
    int GetIsotopeClusterIndex(int i);
    int GetCustomPeakColorIndex(int i);
    Multiplet[] Multiplets { set; }
    int MultipletCount { get; }
    Dictionary<int, LinearInterpolator> Medians10 { get; set; }
    Dictionary<int, LinearInterpolator> Medians20 { get; set; }
    Dictionary<int, LinearInterpolator> Medians21 { get; set; }
    double GetIsotopeClusterIntensity(int i);
    Multiplet GetMultiplet(int i);
    double GetMultipletIntensity(int i);
    void WriteQuartiles();
    int[] GetPeaksInRectangle(double mzRangeMin, double mzRangeMax, double rtRangeMin, double rtRangeMax, bool recalTimes);
    int GetMultipletCharge(int index);
    double GetCalibratedMultipletMass(int i);
    double GetIsotopeClusterMassEstimate(int isoClusterIndex);
    Dictionary<int, int> GetMultiplet2ChargePair();
  }
}
