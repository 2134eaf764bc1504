using System.Linq;
using BaseLibS.Ms;

namespace MsLib.Instrument {
    /// <summary>
    /// The known instrument types. Each one's Index is its position in GetAllInstruments(true);
    /// the list without the experimental types is a prefix of it, so indices agree in both.
    /// </summary>
    public static class MsInstruments {
        public static readonly MsInstrument thermoOrbi = new ThermoOrbitrap(0);
        public static readonly MsInstrument brukerTof = new BrukerQtof(1);
        public static readonly MsInstrument brukerTims = new BrukerTims(2);
        public static readonly MsInstrument agilentTof = new AgilentQtof(3);
        private static readonly MsInstrument[] publicInstruments = { thermoOrbi, brukerTof, brukerTims };
        private static readonly MsInstrument[] allInstruments = { thermoOrbi, brukerTof, brukerTims, agilentTof };

        /// <summary>With includeExperimental, also the types not released in the public build.</summary>
        public static MsInstrument[] GetAllInstruments(bool includeExperimental) {
            return (includeExperimental ? allInstruments : publicInstruments).ToArray();
        }

        public static string[] GetAllInstrumentsString(bool includeExperimental) {
            return GetAllInstruments(includeExperimental).Select(i => i.Name).ToArray();
        }
    }
}
