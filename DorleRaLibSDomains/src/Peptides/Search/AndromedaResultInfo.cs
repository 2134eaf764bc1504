/*
 * Holds two read-only flags fixed at construction; the parameterless constructor sets both to
 * false.
 */
namespace DorleRaLibS.Domains.Peptides.Search {
	public class AndromedaResultInfo	{
		public bool IsCrosslink { get; }
		public bool IsM3Cleavable { get; }
		public AndromedaResultInfo(bool isCrosslink, bool isM3Cleavable) {
			IsCrosslink = isCrosslink;
			IsM3Cleavable = isM3Cleavable;
		}
		public AndromedaResultInfo() {
			IsCrosslink = false;
			IsM3Cleavable = false;
		}
	}
}
