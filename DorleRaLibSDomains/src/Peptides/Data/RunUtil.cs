using DorleRaLibS.Domains.Peptides.Data.RunTypes;

namespace DorleRaLibS.Domains.Peptides.Data {
    /// <summary>The run of a raw file for its run type: ion mobility runs are TimsRuns.</summary>
    public static class RunUtil {
        public static RunFactoryBase GetFactory(LcmsRunType lcmsRunType, string rawFilePath) {
            return lcmsRunType.IsTims ? (RunFactoryBase) new TimsRunFactory(rawFilePath) : new RunFactory(rawFilePath);
        }

        public static GenericRun CreateRun(LcmsRunType lcmsRunType, string rawFilePath) {
            return GetFactory(lcmsRunType, rawFilePath).CreateRun();
        }

        /// <summary>The positive layer of the run.</summary>
        public static GenericRunLayer CreateRunLayer(LcmsRunType lcmsRunType, string rawFilePath) {
            return CreateRun(lcmsRunType, rawFilePath).GetPosLayerGeneric();
        }
    }
}
