// Stand-in for the outside library's conversion of raw byte buffers to numbers.
using System;

namespace BaseLibS.Util {
    public static class ByteArray {
        public const bool endianLittle = true;
        public const bool endianBig = false;

        /// <summary>
        /// Reads the bytes as consecutive IEEE floating point values of bitlength bits (32 or 64) in the given byte order.
        /// </summary>
        public static double[] ToDoubleArray(this byte[] data, bool littleEndian, int bitlength) {
            int size = bitlength / 8;
            if (size != 4 && size != 8) throw new ArgumentException("Unsupported bit length: " + bitlength);
            double[] result = new double[data.Length / size];
            byte[] buf = new byte[size];
            for (int i = 0; i < result.Length; i++) {
                Array.Copy(data, i * size, buf, 0, size);
                if (littleEndian != BitConverter.IsLittleEndian) Array.Reverse(buf);
                result[i] = size == 4 ? BitConverter.ToSingle(buf, 0) : BitConverter.ToDouble(buf, 0);
            }
            return result;
        }
    }
}
