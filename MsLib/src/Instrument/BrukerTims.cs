using System;

namespace MsLib.Instrument {
    /// <summary>Bruker timsTOF: a Q-TOF with trapped ion mobility, sharing the Q-TOF defaults.</summary>
    [Serializable]
    public class BrukerTims : BrukerQtof {
        public BrukerTims(int index) : base(index) {
        }
        public override string Name => "Bruker TIMS";
    }
}
