namespace DorleRaLibS.Data
{
  public interface IDeisotopable4D
  {
    double[] CenterMz { get; set; }
    double[] Intensities { get; set; }
  }

  /// <summary>
  /// Returns a RawFile on invocation, so creation is deferred until the delegate is called.
  /// </summary>
  public delegate BaseLibS.Ms.RawFile RawFileInitializer();
}
