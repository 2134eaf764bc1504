namespace DorleRaLibS.Graph
{
    /// <summary>
    /// ByIsotopeCluster is member 0 and so is the default colouring.
    /// </summary>
    public enum PeakColorMode { ByIsotopeCluster, ByMultiplet, ByCharge, ByChargePair, ByPeak, ByRefined}
}
