/*
 * Three annotation kinds, Y, B and A; Y has value zero, so it is the default.
 */
namespace MsLib.Search.Crosslink;

internal enum AndromedaAnnotationType
{
    Y,
    B,
    A,
}
