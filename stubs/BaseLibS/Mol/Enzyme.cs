// Stand-in for BaseLibS.Mol.Enzyme: a protease with the residues it cleaves after (C-terminal side) or before (N-terminal side).
using System.Linq;

namespace BaseLibS.Mol {
	public class Enzyme : StorableItem {
		private readonly string after, before, notBefore;
		/// <param name="after">residues the enzyme cleaves after</param>
		/// <param name="before">residues the enzyme cleaves before</param>
		/// <param name="notBefore">residues that block a cleavage after <paramref name="after"/> when they follow it</param>
		public Enzyme(string name, string after, string before = "", string notBefore = "") {
			Name = name;
			this.after = after;
			this.before = before;
			this.notBefore = notBefore;
		}

		/// <summary>True if the enzyme cuts the bond between left and right.</summary>
		public bool Cleaves(char left, char right) =>
			after.IndexOf(left) >= 0 && notBefore.IndexOf(right) < 0 || before.IndexOf(right) >= 0;

		/// <summary>The residues at the cleavage sites, sorted.</summary>
		public string GetSpecialAas() => new string((after + before).Distinct().OrderBy(c => c).ToArray());
	}
}
