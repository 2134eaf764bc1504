/*
 * Decides whether a mass list matches a feature, using an inclusive window on calibrated time
 * alone or on both time and ion mobility.
 */
using System;
using MsLib.Util;

namespace DorleRaLibS.Domains.Peptides.Matching
{
    internal class RtOnlyMatcher : IMatcher
    {
        private readonly double timeWindow;

        public RtOnlyMatcher(double timeWindow)
        {
            this.timeWindow = timeWindow;
        }


        public bool IsMatch(MassList massList, double time, double ionMobility)
        {
            return System.Math.Abs(time - massList.AvCalibTime) <= timeWindow;
        }
    }

    internal class RtIonMobMatcher : IMatcher
    {
        public readonly double timeWindow;
        public readonly double ionMobilityWindow;

        public RtIonMobMatcher(double timeWindow, double ionMobilityWindow)
        {
            this.timeWindow = timeWindow;
            this.ionMobilityWindow = ionMobilityWindow;
        }

        public bool IsMatch(MassList massList, double time, double ionMobility)
        {
            // Both distances must be within their windows; a distance exactly equal to the window
            // still matches.
            return (System.Math.Abs(time - massList.AvCalibTime) <= timeWindow)
                   && (System.Math.Abs(ionMobility - massList.AvIonMob) <= ionMobilityWindow);
        }
    }
}
