namespace DorleRaLibS.Graph
{
    /// <summary>
    /// ByIsotopeCluster is member 0 and so is the default colouring.
    /// </summary>
    public enum PeakColorMode { ByIsotopeCluster, ByMultiplet, ByCharge, ByChargePair, ByPeak, ByRefined,
        // The viewer's names for the same colourings.
        IsotopePatterns = ByIsotopeCluster, Multiplets = ByMultiplet, Charge = ByCharge, ChargePairs = ByChargePair, Legacy = ByPeak, Refined = ByRefined}
}
