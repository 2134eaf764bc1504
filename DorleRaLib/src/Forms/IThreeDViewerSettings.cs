/*
 * Merges heat map, raw file and top-down settings into one ThreeD viewer contract, and declares
 * the zoomable plane's mouse modes.
 */
using DorleRaLibS.Data;
using DorleRaLibS.Graph;
namespace DorleRaLib.Forms
{
    public interface IThreeDViewerSettings : IHeatMapSettings, IRawFileSettings, ITopDownViewerSettings
    {
        bool ThreeDFromMainView { get; set; }
    }
}
namespace DorleRaLib.Forms.HeatMap
{
    public enum ZoomablePlaneMouseMode { Zoom, Move, Select, DefineWindow }

}
