// Stand-in for BaseLibS.Mol.Enzyme: a protease with the residues it cleaves after (C-terminal side) or before (N-terminal side).
using System.Linq;

namespace BaseLibS.Mol {
	public class Enzyme : StorableItem {
		private string after = "", before = "", notBefore = "";
		public ushort Index { get; set; }

		/// <summary>An empty enzyme, filled through its properties (as when read from a configuration file).</summary>
		public Enzyme() { }

		/// <summary>
		/// The cleavage sites as residue pairs around the cut, 'X' for any residue: "KX" cuts after K, "XD" before D.
		/// </summary>
		public string[] Specificity {
			get => after.Select(c => c + "X").Concat(before.Select(c => "X" + c)).ToArray();
			set {
				string[] pairs = (value ?? new string[0]).Select(p => p.Trim()).Where(p => p.Length == 2).ToArray();
				after = new string(pairs.Where(p => p[1] == 'X' && p[0] != 'X').Select(p => p[0]).ToArray());
				before = new string(pairs.Where(p => p[0] == 'X' && p[1] != 'X').Select(p => p[1]).ToArray());
				notBefore = "";
			}
		}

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
