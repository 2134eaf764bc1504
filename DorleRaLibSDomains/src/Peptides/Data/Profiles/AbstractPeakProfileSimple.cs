using System;
using System.IO;
using DorleRaLibS.Domains.Peptides.Dia.Data;

namespace DorleRaLibS.Domains.Peptides.Dia.DataSimple {
    /// <summary>
    /// A profile over retention time only: one intensity per retention-time index from MinRtInd
    /// on.
    /// </summary>
    [Serializable]
    public abstract class AbstractPeakProfileSimple : PeakProfile {
        protected AbstractPeakProfileSimple(BinaryReader reader) : base(reader) { }

        protected AbstractPeakProfileSimple() { }

        public abstract float[] GetProfile();
    }
}
