/*
 * An abstract TIMS peak profile that adds an ion-mobility start index and a two-dimensional
 * intensity profile to PeakProfile.
 */
using System;

namespace DorleRaLibS.Domains.Peptides.Dia.DataTims
{
    [Serializable]
    public abstract class AbstractPeakProfileTims : DorleRaLibS.Domains.Peptides.Dia.Data.PeakProfile
    {
        public abstract int MinImsInd { get; }

        public abstract float[,] GetProfile();

        protected AbstractPeakProfileTims(System.IO.BinaryReader reader) : base(reader)
        {
        }

        protected AbstractPeakProfileTims()
        {
        }

        /// <summary>
        /// Writes nothing beyond the base class, which matches the reader constructor that also
        /// reads only through the base.
        /// </summary>
        public override void Write(System.IO.BinaryWriter writer)
        {
            base.Write(writer);
        }
    }
}
