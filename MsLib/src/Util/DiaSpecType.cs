/*
 * DIA spectrum kinds, with or without precursor, or Monti; WithPrecursor is the default.
 */
namespace MsLib.Util;

public enum DiaSpecType
{
    WithPrecursor,
    WithoutPrecursor,
    Monti
}
