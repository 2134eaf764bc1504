// Stand-in for BaseLibS.Mol.AllModifications: the variable modifications a sequence model encodes.
namespace BaseLibS.Mol {
	public class AllModifications {
		public Modification[] Modifications { get; }
		public AllModifications(string[] names) {
			Modifications = Tables.FromStrings(names);
		}
	}
}
