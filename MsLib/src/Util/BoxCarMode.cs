/*
 * Scan selection for BoxCar handling; All has value zero and is the default.
 */
namespace MsLib.Util;

public enum BoxCarMode
{
    All,
    FullScans,
    BoxCarScans,
}
