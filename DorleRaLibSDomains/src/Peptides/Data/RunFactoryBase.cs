namespace DorleRaLibS.Domains.Peptides.Data {
    /// <summary>
    /// Makes the run of one raw file when it is needed, so that a list of runs holds no open
    /// files.
    /// </summary>
    public abstract class RunFactoryBase {
        protected RunFactoryBase(string rawFilePath) {
            RawFilePath = rawFilePath;
        }

        public string RawFilePath { get; }

        public abstract GenericRun CreateRun();
    }

    public class RunFactory : RunFactoryBase {
        public RunFactory(string rawFilePath) : base(rawFilePath) { }

        public override GenericRun CreateRun() {
            return new Run(RawFilePath);
        }
    }

    public class TimsRunFactory : RunFactoryBase {
        public TimsRunFactory(string rawFilePath) : base(rawFilePath) { }

        public override GenericRun CreateRun() {
            return new TimsRun(RawFilePath);
        }
    }
}
