// Stand-in for BaseLibS.Mol.StorableItem: a named entry of a configuration table.
namespace BaseLibS.Mol {
	public abstract class StorableItem {
		public string Name { get; protected set; }
		public override string ToString() => Name;
	}
}
