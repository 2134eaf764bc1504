// Stand-in for BaseLibS.Ms.Decoy.DecoyStrategyRandomize: decoys shuffle the residues between cleavage residues with a fixed seed.
using System;

namespace BaseLibS.Ms.Decoy {
	public class DecoyStrategyRandomize : DecoyStrategy {
		private readonly int seed;
		public DecoyStrategyRandomize(string specialAas, int seed) : base(specialAas) {
			this.seed = seed;
		}
		public override DecoyMode DecoyMode => DecoyMode.randomize;
		/// <summary>Seeded per sequence, so a protein gets the same decoy in every process.</summary>
		public override string ProcessProtein(string sequence) {
			int h = seed;
			foreach (char c in sequence) h = h * 31 + c;
			var rand = new Random(h);
			char[] r = sequence.ToCharArray();
			int start = 0;
			for (int i = 0; i <= r.Length; i++) {
				if (i < r.Length && !IsSpecial(r[i])) continue;
				for (int j = i - 1; j > start; j--) {
					int k = start + rand.Next(j - start + 1);
					char t = r[j];
					r[j] = r[k];
					r[k] = t;
				}
				start = i + 1;
			}
			return new string(r);
		}
	}
}
