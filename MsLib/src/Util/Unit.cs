/*
 * Two unit choices, Ppm and Dalton; Ppm has value zero and is the default.
 */
namespace MsLib.Util;

public enum Unit
{
    Ppm,
    Dalton
}
