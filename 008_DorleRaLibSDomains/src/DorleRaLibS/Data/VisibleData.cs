namespace DorleRaLibS.Data
{
  /// <summary>
  /// MsRt is 0, the default for an unset VisibleData value.
  /// </summary>
  public enum VisibleData
  {
    MsRt,
    MsIm,
    RtIm,
    MsmsIm,
    MsmsDia
  }
}
