// Stands in for BaseLibS's SignalType: whether a spectrum is a profile or centroids.
namespace BaseLibS.Ms {
    public enum SignalType { Profile, Centroid, ProfileAvailable }
}
