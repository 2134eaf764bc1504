/*
 * Holds the feature-detection and search settings of one parameter group and hands them to the
 * base class through read-only overrides. vals declares each serialized setting with its default,
 * the constructor indexes the descriptors by Name into map, and a public field with the same
 * default holds the live value. Two settings are objects in memory but are exposed as integers for
 * xml: the instrument through its Index and the intensity mode through its enum value. The match
 * mode is kept as text and converted to and from MatchType by a pair of switch methods.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Util;
using BaseLibS.Ms;
using DorleRaLibS.Base;
using MsLib.Instrument;
using DorleRaLibS.Domains.Peptides.Basic;

namespace DorleRaLibS.Domains.Metabolites.Basic {
    /// <summary>
    /// Settings for one parameter group; each input file points at a group through
    /// ParamGroupIndices in DorleRaMParams.
    /// </summary>
    public class GroupParamsM : BasicGroupParams {
        /// <summary>
        /// Descriptor lookup by Name, built from vals in the constructor; a repeated Name would
        /// make Dictionary.Add throw there.
        /// </summary>
        internal readonly Dictionary<string, InputParameter> map;
        /// <summary>
        /// Has no descriptor in vals, and neither has centroidPosition below.
        /// </summary>
        public int imsStep;
        /// <summary>
        /// Defaults here match the field initializers below, e.g. mainSearchTol 4.5, maxCharge 7
        /// and matchType MatchFromAndTo, so a change on one side needs the same change on the
        /// other.
        /// </summary>
        internal readonly List<InputParameter> vals = new() {
            new InputParameter<bool>("doMassFiltering", "doMassFiltering", true),
            new InputParameter<double>("firstSearchTol", "firstSearchTol", 20),
            new InputParameter<double>("mainSearchTol", "mainSearchTol", 4.5),
            new InputParameter<bool>("searchTolInPpm", "searchTolInPpm", true),
            new InputParameter<double>("isotopeMatchTol", "isotopeMatchTol", 2),
            new InputParameter<bool>("isotopeMatchTolInPpm", "isotopeMatchTolInPpm", true),
            new InputParameter<double>("isotopeTimeCorrelation", "isotopeTimeCorrelation", 0.6),
            new InputParameter<double>("theorIsotopeCorrelation", "theorIsotopeCorrelation", 0.6),
            new InputParameter<bool>("recalibrationInPpm", "recalibrationInPpm", true),
            new InputParameter<bool>("intensityDependentCalibration", "intensityDependentCalibration", true),
            new InputParameter<int>("msInstrument", "MsInstrument"),
            new InputParameter<int>("maxCharge", "maxCharge", 7),
            new InputParameter<int>("minPeakLen", "minPeakLen", 2),
            new InputParameter<bool>("useMs1Centroids", "useMs1Centroids", true),
            new InputParameter<bool>("useMs2Centroids", "useMs2Centroids", true),
            new InputParameter<bool>("cutPeaks", "cutPeaks", true),
            new InputParameter<int>("gapScans", "gapScans", 1),
            new InputParameter<double>("minTime", "minTime", double.NaN),
            new InputParameter<double>("maxTime", "maxTime", double.NaN),
            new InputParameter<string>("matchType", "matchType", "MatchFromAndTo"),
            new InputParameter<int>("intensityDetermination", "IntensityDetermination"),
            new InputParameter<double>("centroidMatchTol", "centroidMatchTol", 7.5),
            new InputParameter<bool>("centroidMatchTolInPpm", "centroidMatchTolInPpm", true),
            new InputParameter<double>("centroidHalfWidth", "centroidHalfWidth", 7.5),
            new InputParameter<bool>("centroidHalfWidthInPpm", "centroidHalfWidthInPpm", true),
            new InputParameter<double>("valleyFactor", "valleyFactor", 1.4),
            new InputParameter<double>("isotopeValleyFactor", "isotopeValleyFactor", 1.4),
            new InputParameter<bool>("advancedPeakSplitting", "advancedPeakSplitting", true),
            new InputParameter<double>("intensityThreshold", "intensityThreshold", 500),
          };
        public bool doMassFiltering = true;
        public double firstSearchTol = 20;
        public double mainSearchTol = 4.5;
        public bool searchTolInPpm = true;
        public double isotopeMatchTol = 2;
        public bool isotopeMatchTolInPpm = true;
        public double isotopeTimeCorrelation = 0.6;
        public double theorIsotopeCorrelation = 0.6;
        public bool recalibrationInPpm = true;
        public bool intensityDependentCalibration = true;
        public int maxCharge = 7;
        public int minPeakLen = 2;
        public bool useMs1Centroids = true;
        public bool useMs2Centroids = true;
        public bool cutPeaks = true;
        public int gapScans = 1;
        /// <summary>
        /// NaN by default for both ends; MinTime and MaxTime pass these values on unchanged.
        /// </summary>
        public double minTime = double.NaN;
        public double maxTime = double.NaN;
        public string matchType = "MatchFromAndTo";

        public double centroidMatchTol = 7.5;
        public bool centroidMatchTolInPpm = true;
        public double centroidHalfWidth = 7.5;
        public bool centroidHalfWidthInPpm = true;
        public double valleyFactor = 1.4;
        public double isotopeValleyFactor = 1.4;
        public bool advancedPeakSplitting = true;
        public double intensityThreshold = 500;
        /// <summary>
        /// The enum default is its member with value 0.
        /// </summary>
        public BaseLibS.Ms.IntensityDetermination intensityDetermination = default;
        /// <summary>
        /// A preset instrument until the MsInstrument setter replaces it by index.
        /// </summary>
        public BaseLibS.Ms.MsInstrument msInstrument = MsInstruments.thermoOrbi;
        public CentroidPosition centroidPosition = default;

        public GroupParamsM() {
            map = new Dictionary<string, InputParameter>();
            foreach (InputParameter p in vals) {
                 map.Add(p.Name, p);
             }
         }

        // for xml writing
        public int MsInstrument {
            get {
                return msInstrument.Index;
            }
            set {
                msInstrument = MsLib.Instrument.MsInstruments.GetAllInstruments(true)[value];
            }
        }
        // for xml writing
        public int IntensityDetermination {
            // The cast has no range check, so an integer without a named member is stored as is.
            get {
                return (int)intensityDetermination;
            }
            set {
                intensityDetermination = (BaseLibS.Ms.IntensityDetermination)value;
            }
        }

        public MatchType GetMatchType() {
            // Exact, case-sensitive text; any other value, null included, matches no case and
            // reaches the exception.
            switch(matchType) {
                case "NoMatching": return MatchType.NoMatching;
                case "MatchFrom": return MatchType.MatchFrom;
                case "MatchTo": return MatchType.MatchTo;
                case "MatchFromAndTo": return MatchType.MatchFromAndTo;
            }
            throw new Exception("Never get here.");
        }
        public void SetMatchType(MatchType type) {
            // Inverse of GetMatchType: each member is stored as its own name, so reading the text
            // back returns the same member; a value outside the four members throws.
            switch(type) {
                case MatchType.NoMatching: matchType = "NoMatching"; break;
                case MatchType.MatchFrom: matchType = "MatchFrom"; break;
                case MatchType.MatchTo: matchType = "MatchTo"; break;
                case MatchType.MatchFromAndTo: matchType = "MatchFromAndTo"; break;
                default: throw new Exception("Never get here.");
            }
        }

        // Implementing abstract methods:

        public override double CentroidMatchTol => centroidMatchTol;
        public override bool CentroidMatchTolInPpm => centroidMatchTolInPpm;
        public override double CentroidHalfWidth => centroidHalfWidth;
        public override bool CentroidHalfWidthInPpm => centroidHalfWidthInPpm;
        public override double ValleyFactor => valleyFactor;
        public override bool AdvancedPeakSplitting => advancedPeakSplitting;
        public override bool CutPeaks => cutPeaks;
        public override BaseLibS.Ms.MsInstrument MsInstrument1 => msInstrument;
        public override double MinTime => minTime;
        public override double MaxTime => maxTime;
        public override bool UseMs1Centroids => useMs1Centroids;
        /// <summary>
        /// MS1 and MS2 share the single intensityThreshold, 500 by default.
        /// </summary>
        public override double IntensityThresholdMs1 => intensityThreshold;
        public override double IntensityThresholdMs2 => intensityThreshold;
        public override BaseLibS.Ms.IntensityDetermination IntensityDetermination1 => intensityDetermination;
        public override int GapScans => gapScans;
        public override int MinPeakLen => minPeakLen;
        /// <summary>
        /// DIA peaks use the same minimum length as other peaks, minPeakLen.
        /// </summary>
        public override int DiaMinPeakLen => minPeakLen;
        public override int MaxCharge => maxCharge;
        public override CentroidPosition CentroidPosition1 => centroidPosition;
    }
}
