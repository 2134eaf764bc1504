// Stand-in for BaseLibS.Ms.Decoy.DecoyStrategyRevert: decoy proteins are the reversed target sequences.
namespace BaseLibS.Ms.Decoy {
	public class DecoyStrategyRevert : DecoyStrategy {
		public DecoyStrategyRevert(string specialAas) : base(specialAas) { }
		public override DecoyMode DecoyMode => DecoyMode.revert;
		public override string ProcessProtein(string sequence) {
			char[] r = sequence.ToCharArray();
			System.Array.Reverse(r);
			return new string(r);
		}
	}
}
