// Stand-in for BaseLibS.Ms.Decoy.DecoyMode: how decoy sequences are made.
namespace BaseLibS.Ms.Decoy {
	public enum DecoyMode { none, revert, randomize, reward }
}
