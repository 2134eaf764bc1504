// Stand-in for BaseLibS.Ms.IntensityDetermination: how a peak's intensity is taken from its profile.
namespace BaseLibS.Ms {
	public enum IntensityDetermination { Sum, Unused, Maximum, MaximumNonCentroided, Monoisotopic }
}
