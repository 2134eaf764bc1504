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
    MsmsDia,
    // The viewer's names for the same views: MS1 over m/z and time, the mobility planes, the
    // MS/MS map over mobility and the DIA windows.
    Ms = MsRt, Ms1 = MsRt, NonMs2 = MsRt, None = MsRt, MsAndRt = MsRt, Targets = MsRt, All = MsRt,
    MsAndIm = MsIm, RtAndIm = RtIm, Msms = MsmsIm, AllPasef = MsmsDia, Ms2 = MsmsDia, MST = MsmsDia
  }
}
