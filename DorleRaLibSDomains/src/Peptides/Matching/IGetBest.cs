/*
 * Picks one entry from a list of candidate indices, given mass lists, time and ion mobility.
 */
using System.Collections.Generic;
using MsLib.Util;

namespace DorleRaLibS.Domains.Peptides.Matching
{
    internal interface IGetBest
    {
        int GetBest(IList<int> candidates, MassListSet massLists, double time, double ionMobility);
    }
}
