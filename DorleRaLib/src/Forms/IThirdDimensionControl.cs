/*
 * Declares a control for a third value range: it steps left or right, sets minimum and maximum
 * values, and reports read-only z-index bounds.
 */
namespace DorleRaLib.Forms
{
    public interface IThirdDimensionControl
    {
        void MoveLeft();
        void MoveRight();
        double MinVal { get; set; }
        double MaxVal { get; set; }
        double ZIndMin { get; }
        double ZIndMax { get; }
        void SetMinMax();
    }
}
