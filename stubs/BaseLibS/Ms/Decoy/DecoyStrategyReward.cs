// Stand-in for BaseLibS.Ms.Decoy.DecoyStrategyReward: reversed decoys whose cleavage residues keep their target positions.
namespace BaseLibS.Ms.Decoy {
	public class DecoyStrategyReward : DecoyStrategy {
		public DecoyStrategyReward(string specialAas) : base(specialAas) { }
		public override DecoyMode DecoyMode => DecoyMode.reward;
		public override string ProcessProtein(string sequence) => ReverseKeepingSpecial(sequence);
	}
}
