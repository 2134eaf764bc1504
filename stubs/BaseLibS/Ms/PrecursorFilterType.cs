// Stand-in for BaseLibS.Ms.PrecursorFilterType: how DIA matches are filtered on their precursors; values equal the parameter indices.
namespace BaseLibS.Ms {
	public enum PrecursorFilterType {
		Basic, Multiplexed, LibraryMs1,
		// The DIA search's names for the parameter choices "Or" and "And".
		Or = Multiplexed, And = LibraryMs1
	}
}
