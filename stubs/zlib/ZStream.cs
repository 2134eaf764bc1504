// Stand-in for the zlib stream of the zlib port: inflates zlib data through System.IO.Compression.
using System;
using System.IO;
using System.IO.Compression;

namespace zlib
{
	public static class zlibConst
	{
		public const int Z_OK = 0;
		public const int Z_STREAM_END = 1;
		public const int Z_DATA_ERROR = -3;
	}

	public class ZStreamException : IOException
	{
		public ZStreamException(string message) : base(message) { }
	}

	/// <summary>
	/// Inflates the zlib data in next_in (from next_in_index, avail_in bytes): a 2-byte header, the
	/// deflate data and the Adler-32 sum of the output in its last 4 bytes. Each inflate call fills
	/// next_out from next_out_index by up to avail_out bytes.
	/// </summary>
	public class ZStream
	{
		public byte[] next_in;
		public int next_in_index;
		public int avail_in;
		public byte[] next_out;
		public int next_out_index;
		public int avail_out;
		public long total_out;
		public string msg;
		private DeflateStream inflater;
		private uint adlerA = 1, adlerB;

		public int inflateInit()
		{
			inflater = null;
			adlerA = 1;
			adlerB = 0;
			total_out = 0;
			msg = null;
			return zlibConst.Z_OK;
		}

		public int inflate(int flush)
		{
			try
			{
				if (inflater == null)
				{
					if (avail_in < 6 || (next_in[next_in_index] & 0x0f) != 8 ||
						(next_in[next_in_index] * 256 + next_in[next_in_index + 1]) % 31 != 0)
					{
						return Error("incorrect header check");
					}
					inflater = new DeflateStream(new MemoryStream(next_in, next_in_index + 2, avail_in - 6), CompressionMode.Decompress);
				}
				while (avail_out > 0)
				{
					var n = inflater.Read(next_out, next_out_index, avail_out);
					if (n == 0) return Finish();
					for (var i = next_out_index; i < next_out_index + n; i++)
					{
						adlerA = (adlerA + next_out[i]) % 65521;
						adlerB = (adlerB + adlerA) % 65521;
					}
					next_out_index += n;
					avail_out -= n;
					total_out += n;
				}
				return zlibConst.Z_OK;
			}
			catch (InvalidDataException e)
			{
				return Error(e.Message);
			}
		}

		public int inflateEnd()
		{
			inflater?.Dispose();
			inflater = null;
			return zlibConst.Z_OK;
		}

		private int Finish()
		{
			var t = next_in_index + avail_in - 4;
			var sum = (uint)(next_in[t] << 24 | next_in[t + 1] << 16 | next_in[t + 2] << 8 | next_in[t + 3]);
			if (sum != (adlerB << 16 | adlerA)) return Error("incorrect data check");
			next_in_index += avail_in;
			avail_in = 0;
			return zlibConst.Z_STREAM_END;
		}

		private int Error(string message)
		{
			msg = message;
			return zlibConst.Z_DATA_ERROR;
		}
	}
}
