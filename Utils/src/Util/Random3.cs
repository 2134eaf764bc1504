using System;

namespace Utils.Util
{
	/// <summary>
	/// A random source that may be shared by several threads: every draw is taken under a lock.
	/// </summary>
	public class Random3
	{
		private readonly Random random;

		public Random3() : this(Environment.TickCount) { }

		public Random3(int seed)
		{
			random = new Random(seed);
		}

		public int Next()
		{
			lock (random) return random.Next();
		}
	}
}
