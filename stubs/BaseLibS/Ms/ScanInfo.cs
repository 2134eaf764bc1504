// Stands in for BaseLibS's ScanInfo: what a raw-file reader reports about one scan.
namespace BaseLibS.Ms {
    public class ScanInfo {
        public MsLevel msLevel;
        public bool positiveIonMode, hasProfile, hasCentroid, isSim, faimsVoltageOn;
        public double min, max, ms2ParentMz, ms3ParentMz, ms2MonoMz, ms2IsolationMin, ms2IsolationMax, rt, resolution, energy;
        public double intenseCompFactor, emIntenseComp, rawOvFtT, agcFill, faimsCv = double.NaN;
        public float tic, basepeakIntensity, ionInjectionTime, elapsedTime = float.NaN;
        public MassAnalyzerEnum analyzer;
        public FragmentationTypeEnum ms2FragType;
        public int summations = 1, nImsScans = 1, windowGroup = -1;
    }
}
