namespace DorleRaLibS.Graph
{
    /// <summary>
    /// None is member 0, so the default is None.
    /// </summary>
    public enum ShowPeakMode { None, All, Multiplet, ChargePair, Isotope, TopDown,
        // The viewer's names for the same modes.
        Multiplets = Multiplet, ChargePairs = ChargePair, IsotopePatterns = Isotope, FeatureDetection = TopDown }
}
