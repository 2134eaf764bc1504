/*
 * Operations a 3D view offers: axis-angle rotation, invalidation, refresh, image saving and
 * settings loading. PixelCount can only be set, not read.
 */
namespace DorleRaLibS.Graph
{
    public interface IThreeDRenderer
    {
        void SetRotateTransform(double axisX, double axisY, double axisZ, double angle);
        
        void Invalidate(bool b);

        int PixelCount { set; }

        void SaveImage();

        void RefreshMe();

        void LoadSettingsData(object data, object settings);
    }
}
