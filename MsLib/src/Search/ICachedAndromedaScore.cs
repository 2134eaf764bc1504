/*
 * Exposes TopxWindow and ScoreFunc overloads taking n, k and topx, or a k array and precursor
 * mass.
 */
namespace MsLib.Search
{
    public interface ICachedAndromedaScore
    {
        double TopxWindow { get; }
        double ScoreFunc(int n, int k, int topx);
        double ScoreFunc(int n, int[] k, double precursorMass);
    }
}
