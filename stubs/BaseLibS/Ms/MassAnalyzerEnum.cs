// Stands in for BaseLibS's MassAnalyzerEnum: the analyzer that recorded a scan.
namespace BaseLibS.Ms {
    public enum MassAnalyzerEnum { Unknown, FTMS, ITMS, Tof, TIMS, DS, SQ, TQ }
}
