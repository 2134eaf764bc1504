/*
 * Wraps the raw uint buffer from one native scan read and slices out each scan's TOF indices and
 * intensities.
 */
using BaseLibS.Num;

namespace PluginRawBrukerTdf
{
    public class FrameProxy
    {
        readonly uint[] pData;
        readonly uint[] scanOffsets;
        internal readonly uint numScans;

        /// <summary>
        /// The buffer starts with numScans peak counts, followed for each scan by its indices and
        /// then its intensities. scanOffsets holds running peak totals.
        /// </summary>
        public FrameProxy(uint numScans, uint[] pData)
        {
            this.numScans = numScans;
            scanOffsets = new uint[numScans + 1];
            for (int i = 1; i < numScans + 1; i++)
            {
                scanOffsets[i] = scanOffsets[i - 1] + pData[i - 1];
            }
            this.pData = pData;
        }

        public uint[] MakeRange(uint scanNum, uint offset)
        {
            // Example with counts 3 and 2: scanOffsets is 0,3,5, so scan 1's indices start at
            // 2+2·3 = 8 and its intensities at 8+2 = 10.
            int s = (int)numScans + 2 * (int)scanOffsets[(int)scanNum] + (int)offset;
            int e = (int)pData[(int)scanNum];
            return ArrayUtils.SubArray((System.Collections.Generic.IList<uint>)pData, s, s + e);
        }

        public uint[] GetScanX(uint scanNum)
        {
            return MakeRange(scanNum, 0);
        }

        public uint[] GetScanY(uint scanNum)
        {
            return MakeRange(scanNum, pData[scanNum]);
        }




    }
    
}
