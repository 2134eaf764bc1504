// Stand-in for BaseLibS.Mol.StorableItem: a named entry of a configuration table.
namespace BaseLibS.Mol {
	public abstract class StorableItem {
		public string Name { get; set; }
		public string Description { get; set; } = "";
		public System.DateTime CreationDate { get; set; } = System.DateTime.Now;
		public System.DateTime ModifiedDate { get; set; } = System.DateTime.Now;
		/// <summary>Login name of whoever last changed the entry.</summary>
		public string User { get; set; } = System.Environment.UserName;
		public override string ToString() => Name;
	}
}
