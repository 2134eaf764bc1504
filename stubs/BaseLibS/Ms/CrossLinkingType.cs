// Stand-in for BaseLibS.Ms.CrossLinkingType: whether and how cross-links are searched.
namespace BaseLibS.Ms {
	public enum CrossLinkingType { None, NotCleavable, MS2cleavable, MS3cleavable }
}
