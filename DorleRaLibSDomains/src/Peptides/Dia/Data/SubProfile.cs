/*
 * Abstract base holding a charge, an isotope index, an isotope-pattern start and peak indices,
 * with binary reading and writing of those four values in a fixed order. It also offers a static
 * choice of which peak to prefer by mass.
 */
using System;
using System.IO;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Dia.Data
{
    [Serializable]
    public abstract class SubProfile
    {
        internal int Charge { get; set; }

        internal int IsoInd { get; set; }

        internal int IsotopePatternStart { get; set; }

        internal int[] PeakInds { get; set; }

        protected SubProfile(BinaryReader reader)
        {
            Charge = reader.ReadInt32();
            IsoInd = reader.ReadInt32();
            IsotopePatternStart = reader.ReadInt32();
            PeakInds = BaseLibS.Util.FileUtils.ReadInt32Array(reader);
        }

        protected SubProfile()
        {
        }

        /// <summary>
        /// Field order must match the BinaryReader constructor. Subclasses override this method,
        /// and the base fields come out in this order.
        /// </summary>
        public virtual void Write(BinaryWriter writer)
        {
            writer.Write(Charge);
            writer.Write(IsoInd);
            writer.Write(IsotopePatternStart);
            FileUtils.Write(PeakInds, writer);
        }

        // one of the following peaks will determine the mass
        public static int GetPreferredPeakIndex(double m)
        {
            // Mass thresholds map to peak index 0 through 3. Example: m = 2000 is not below 1800
            // but is below 3500, so it returns 1. Exactly 5200 or more returns 3.
            if (m < 1800)
            {
                return 0;
            }
            if (m < 3500)
            {
                return 1;
            }
            return m < 5200 ? 2 : 3;
        }
        
        /// <summary>
        /// A static, mutable value shared by every instance and subclass.
        /// </summary>
        public static double weightExponent = 0.5;
    }
}
