/*
 * Tests whether one mass list matches at a given time and ion mobility.
 */
using MsLib.Util;

namespace DorleRaLibS.Domains.Peptides.Matching
{
    internal interface IMatcher
    {
        bool IsMatch(MassList massList, double time, double ionMobility);
    }
}
