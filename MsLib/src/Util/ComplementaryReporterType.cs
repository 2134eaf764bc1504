/*
 * Complementary reporter modes; None has value zero and is the default.
 */
namespace MsLib.Util;

public enum ComplementaryReporterType
{
    None,
    ChargedLoss,
    NeutralLoss,
    NeutralLoss2
}
