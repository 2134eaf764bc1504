// Stand-in for BaseLibS.Mol.ModificationSite: a residue a modification can sit on ('-' means any residue at a terminus).
namespace BaseLibS.Mol {
	public class ModificationSite {
		public char Aa { get; }
		public ModificationSite(char aa) {
			Aa = aa;
		}
	}
}
