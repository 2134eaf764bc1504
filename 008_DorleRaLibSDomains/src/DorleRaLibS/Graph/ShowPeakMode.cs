namespace DorleRaLibS.Graph
{
    /// <summary>
    /// None is member 0, so the default is None.
    /// </summary>
    public enum ShowPeakMode { None, All, Multiplet, ChargePair, Isotope, TopDown }
}
