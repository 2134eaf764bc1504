// Stands in for the Thermo RawFileReader's scan-filter enums: only the values the Thermo plug-in reads.
namespace ThermoFisher.CommonCore.Data.FilterEnums
{
    public enum MSOrderType { Ms, Ms2, Ms3 }
    public enum PolarityType { Positive, Negative }
    public enum ScanDataType { Centroid, Profile }
    public enum ScanModeType { Full, Sim }
    public enum TriState { Off, On }
    public enum MassAnalyzerType { MassAnalyzerITMS, MassAnalyzerTQMS, MassAnalyzerSQMS, MassAnalyzerTOFMS, MassAnalyzerFTMS, MassAnalyzerSector }
    public enum ActivationType
    {
        CollisionInducedDissociation, MultiPhotonDissociation, ElectronCaptureDissociation, PQD, ElectronTransferDissociation,
        HigherEnergyCollisionalDissociation, UltraVioletPhotoDissociation
    }
}
