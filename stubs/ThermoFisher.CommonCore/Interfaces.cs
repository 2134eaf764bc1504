// Stands in for the Thermo RawFileReader's interfaces: only the members the Thermo plug-in calls.
using System;
using ThermoFisher.CommonCore.Data.Business;
using ThermoFisher.CommonCore.Data.FilterEnums;

namespace ThermoFisher.CommonCore.Data.Interfaces
{
    public interface IReaction
    {
        double PrecursorMass { get; }
        ActivationType ActivationType { get; }
    }

    public interface IScanEvent
    {
        IReaction GetReaction(int index);
    }

    public interface IScanFilter
    {
        MSOrderType MSOrder { get; }
        ScanDataType ScanData { get; }
        PolarityType Polarity { get; }
        MassAnalyzerType MassAnalyzer { get; }
        ScanModeType ScanMode { get; }
        TriState Multiplex { get; }
        IReaction GetReaction(int index);
        double GetEnergy(int index);
    }

    public interface IRawDataPlus : IDisposable
    {
        RunHeader RunHeaderEx { get; }
        void SelectInstrument(Device type, int index);
        ScanStatistics GetScanStatsForScanNumber(int scanNumber);
        LogEntry GetTrailerExtraInformation(int scanNumber);
        double RetentionTimeFromScanNumber(int scanNumber);
        CentroidStream GetCentroidStream(int scanNumber, bool includeReferenceAndExceptionPeaks);
        SegmentedScan GetSegmentedScanFromScanNumber(int scanNumber, ScanStatistics stats);
        IScanFilter GetFilterForScanNumber(int scanNumber);
        IScanEvent GetScanEventForScanNumber(int scanNumber);
    }
}
