// Stands in for BaseLibS's MsLevel: the MS order of a scan.
namespace BaseLibS.Ms {
    public enum MsLevel { MS1, MS2, MS3 }
}
