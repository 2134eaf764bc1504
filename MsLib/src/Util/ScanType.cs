/*
 * Scan kinds FullScan, Sim and Ms2, plus Unknown; FullScan is the default.
 */
namespace MsLib.Util;

public enum ScanType
{
    FullScan,
    Sim,
    Ms2,
    Unknown
}
