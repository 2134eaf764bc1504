/*
 * Holds one shared constant, minCharge = 5; as a const, it is copied into calling code at compile
 * time.
 */
namespace DorleRaLibS.Domains.TopDown.Basic
{
    public static class DorleRaTdConstants
    {
        public const int minCharge = 5;
    }
}
