// Stand-in for BaseLibS.Ms.Decoy.DecoyStrategy: turns target proteins into decoy proteins for false discovery rate estimation.
namespace BaseLibS.Ms.Decoy {
	public abstract class DecoyStrategy {
		/// <summary>Residues at the enzyme's cleavage sites, which decoys keep in place.</summary>
		public string SpecialAas { get; }
		public abstract DecoyMode DecoyMode { get; }
		protected DecoyStrategy(string specialAas) {
			SpecialAas = specialAas ?? "";
		}
		/// <summary>The decoy counterpart of a target protein sequence.</summary>
		public abstract string ProcessProtein(string sequence);
		/// <summary>Applied to each peptide digested from a decoy protein; unchanged unless a strategy says otherwise.</summary>
		public virtual string ProcessPeptide(string peptide) => peptide;

		protected bool IsSpecial(char c) => SpecialAas.IndexOf(c) >= 0;

		/// <summary>Reverses the residues between special residues, which stay where they are, so decoys cleave like targets.</summary>
		protected string ReverseKeepingSpecial(string sequence) {
			char[] r = sequence.ToCharArray();
			int start = 0;
			for (int i = 0; i <= r.Length; i++) {
				if (i < r.Length && !IsSpecial(r[i])) continue;
				System.Array.Reverse(r, start, i - start);
				start = i + 1;
			}
			return new string(r);
		}

		public override bool Equals(object obj) => obj is DecoyStrategy d && d.GetType() == GetType() && d.SpecialAas == SpecialAas;
		/// <summary>Deterministic across processes, since it is part of database cache keys.</summary>
		public override int GetHashCode() {
			int h = (int)DecoyMode * 31 + 17;
			foreach (char c in SpecialAas) h = h * 31 + c;
			return h;
		}
	}
}
