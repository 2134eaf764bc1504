/*
 * Holds the settings for top-down processing and saves and loads them as JSON. The outer
 * GroupParamsTd keeps per-group peak-detection and centroiding values as public fields and hands
 * them to its BasicGroupParams base through overrides; it also keeps a name-keyed map of the same
 * settings as InputParameter defaults. DorleRaTdParameters is the root object: it owns a default
 * group, a list of groups, global deconvolution flags and raw-file entries. Inside it, the name
 * GroupParamsTd refers to its nested class, which holds pre-processing settings and deconvolution
 * plugins. Plugins are stored in the JSON only as strings, so SaveToString calls SetPluginStrings
 * before it serializes, and LoadFromString calls SetPluginProperties and re-links each raw file to
 * its parent after it deserializes.
 */
using DorleRaLibS.Base;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace DorleRaLibS.Domains.TopDown.Basic
{
    public class GroupParamsTd : BasicGroupParams
    {
        /// <summary>
        /// Lookup of the entries of vals by their Name, filled in by the constructor; a repeated
        /// name in vals would make the constructor throw, because Dictionary.Add rejects duplicate
        /// keys.
        /// </summary>
        internal readonly Dictionary<string, BaseLibS.Util.InputParameter> map;
        /// <summary>
        /// Named settings with their defaults. The three entries with no default (lcmsRunType,
        /// msInstrument, intensityDetermination) take as their second argument the name of the
        /// matching string or int property below, not the setting's own name.
        /// </summary>
        internal readonly List<BaseLibS.Util.InputParameter> vals = new List<BaseLibS.Util.InputParameter>
        {
            new BaseLibS.Util.InputParameter<double>("isotopeMatchTol", "isotopeMatchTol", 2.0),
            new BaseLibS.Util.InputParameter<bool>("isotopeMatchTolInPpm", "isotopeMatchTolInPpm", true),
            new BaseLibS.Util.InputParameter<double>("isotopeTimeCorrelation", "isotopeTimeCorrelation", 0.6),
            new BaseLibS.Util.InputParameter<double>("theorIsotopeCorrelation", "theorIsotopeCorrelation", 0.6),
            new BaseLibS.Util.InputParameter<string>("lcmsRunType", "LcMsRunType"),
            new BaseLibS.Util.InputParameter<int>("msInstrument", "MsInstrument"),
            new BaseLibS.Util.InputParameter<int>("maxCharge", "maxCharge", 7),
            new BaseLibS.Util.InputParameter<int>("minPeakLen", "minPeakLen", 2),
            new BaseLibS.Util.InputParameter<bool>("useMs1Centroids", "useMs1Centroids", true),
            new BaseLibS.Util.InputParameter<bool>("useMs2Centroids", "useMs2Centroids", true),
            new BaseLibS.Util.InputParameter<bool>("cutPeaks", "cutPeaks", true),
            new BaseLibS.Util.InputParameter<int>("gapScans", "gapScans", 1),
            new BaseLibS.Util.InputParameter<double>("minTime", "minTime", double.NaN),
            new BaseLibS.Util.InputParameter<double>("maxTime", "maxTime", double.NaN),
            new BaseLibS.Util.InputParameter<string>("matchType", "matchType", DorleRaLibS.Base.MatchType.MatchFromAndTo.ToString()),
            new BaseLibS.Util.InputParameter<int>("intensityDetermination", "IntensityDetermination"),
            new BaseLibS.Util.InputParameter<double>("centroidMatchTol", "centroidMatchTol", 7.5),
            new BaseLibS.Util.InputParameter<bool>("centroidMatchTolInPpm", "centroidMatchTolInPpm", true),
            new BaseLibS.Util.InputParameter<double>("centroidHalfWidth", "centroidHalfWidth", 7.5),
            new BaseLibS.Util.InputParameter<bool>("centroidHalfWidthInPpm", "centroidHalfWidthInPpm", true),
            new BaseLibS.Util.InputParameter<double>("valleyFactor", "valleyFactor", 1.4),
            new BaseLibS.Util.InputParameter<double>("isotopeValleyFactor", "isotopeValleyFactor", 1.4),
            new BaseLibS.Util.InputParameter<bool>("advancedPeakSplitting", "advancedPeakSplitting", true),
            new BaseLibS.Util.InputParameter<double>("intensityThreshold", "intensityThreshold", 500.0),
        };

        /// <summary>
        /// These are the live values that the overrides at the end of the class read; where a
        /// setting also appears in vals, its default is repeated there, so changing a default means
        /// changing both places.
        /// </summary>
        public double isotopeMatchTol = 2.0;
        public bool isotopeMatchTolInPpm = true;
        public double isotopeTimeCorrelation = 0.6;
        public double theorIsotopeCorrelation = 0.6;
        public int imsStep;
        public int maxCharge = 7;
        public int minPeakLen = 2;
        public bool useMs1Centroids = true;
        public bool useMs2Centroids = true;
        public bool cutPeaks = true;
        public int gapScans = 1;
        public double minTime = double.NaN;
        public double maxTime = double.NaN;
        /// <summary>
        /// Stored as the enum member's name; GetMatchType accepts only the four names it lists, so
        /// any other text here makes it throw.
        /// </summary>
        public string matchType = MatchType.MatchFromAndTo.ToString();
        public double centroidMatchTol = 7.5;
        public bool centroidMatchTolInPpm = true;
        public double centroidHalfWidth = 7.5;
        public bool centroidHalfWidthInPpm = true;
        public double valleyFactor = 1.4;
        public double isotopeValleyFactor = 1.4;
        public bool advancedPeakSplitting = true;
        public double intensityThreshold = 500;
        /// <summary>
        /// These three objects are read and written by name or index through the LcMsRunType,
        /// MsInstrument and IntensityDetermination properties below.
        /// </summary>
        public Domains.Peptides.Data.RunTypes.LcmsRunType lcmsRunType = Domains.Peptides.Data.RunTypes.LcmsRunTypes.standard;
        public BaseLibS.Ms.IntensityDetermination intensityDetermination = default(BaseLibS.Ms.IntensityDetermination);
        public BaseLibS.Ms.MsInstrument msInstrument = MsLib.Instrument.MsInstruments.thermoOrbi;
        public BaseLibS.Ms.CentroidPosition centroidPosition = default(BaseLibS.Ms.CentroidPosition);

        /// <summary>
        /// Field initializers run before this body, so vals is already filled and map holds the
        /// same InputParameter instances as vals.
        /// </summary>
        public GroupParamsTd()
        {
            map = new Dictionary<string, BaseLibS.Util.InputParameter>();
            foreach (var param in vals)
            {
                map.Add(param.Name, param);
            }
        }

        public string LcMsRunType
        {
            get { return lcmsRunType.Name; }
            // When the name lookup returns null, the standard run type is used, so reading
            // LcMsRunType afterwards can give a different name than the one that was set.
            set { lcmsRunType = Domains.Peptides.Data.RunTypes.LcmsRunTypes.GetTypeFromName(value) ?? Domains.Peptides.Data.RunTypes.LcmsRunTypes.standard; }
        }

        public int MsInstrument
        {
            get { return msInstrument.Index; }
            // The int is a position in the list returned by GetAllInstruments(true), while the
            // getter returns msInstrument.Index, so a round trip depends on Index matching that
            // position; a value outside the list's range throws.
            set { msInstrument = MsLib.Instrument.MsInstruments.GetAllInstruments(true)[value]; }
        }

        public int IntensityDetermination
        {
            get { return (int)intensityDetermination; }
            // The cast succeeds for any int, even one that names no enum member.
            set { intensityDetermination = (BaseLibS.Ms.IntensityDetermination) value; }
        }

        /// <summary>
        /// Reverses SetMatchType: for example, "MatchTo" gives MatchType.MatchTo; the comparison is
        /// case-sensitive, and any other text, including null, falls to the default branch and
        /// throws.
        /// </summary>
        public DorleRaLibS.Base.MatchType GetMatchType()
        {
            switch (matchType)
            {
                case "NoMatching":
                    return MatchType.NoMatching;
                case "MatchFrom":
                    return MatchType.MatchFrom;
                case "MatchTo":
                    return MatchType.MatchTo;
                case "MatchFromAndTo":
                    return MatchType.MatchFromAndTo;
                default:
                    throw new Exception("Never get here.");
            }
        }
        /// <summary>
        /// Stores the member's name as text, in the exact spelling GetMatchType accepts; a value
        /// outside the four members throws.
        /// </summary>
        public void SetMatchType(DorleRaLibS.Base.MatchType type)
        {
            switch (type)
            {
                case DorleRaLibS.Base.MatchType.NoMatching:
                    matchType = "NoMatching";
                    break;
                case DorleRaLibS.Base.MatchType.MatchFrom:
                    matchType = "MatchFrom";
                    break;
                case DorleRaLibS.Base.MatchType.MatchTo:
                    matchType = "MatchTo";
                    break;
                case DorleRaLibS.Base.MatchType.MatchFromAndTo:
                    matchType = "MatchFromAndTo";
                    break;
                default:
                    throw new Exception("Never get here.");
            }
        }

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
        /// MS1 and MS2 share the single intensityThreshold setting, just as MinPeakLen and
        /// DiaMinPeakLen below share minPeakLen.
        /// </summary>
        public override double IntensityThresholdMs1 => intensityThreshold;

        public override double IntensityThresholdMs2 => intensityThreshold;
        public override BaseLibS.Ms.IntensityDetermination IntensityDetermination1 => intensityDetermination;

        public override int GapScans => gapScans;

        public override int MinPeakLen => minPeakLen;

        public override int DiaMinPeakLen => minPeakLen;

        public override int MaxCharge => maxCharge;

        public override BaseLibS.Ms.CentroidPosition CentroidPosition1 => centroidPosition;
    }

    public class DorleRaTdParameters : BasicParams
    {
        /// <summary>
        /// Reads the whole file into memory and leaves all parsing to LoadFromString.
        /// </summary>
        public static DorleRaTdParameters Load(string fileName)
        {
            string content = System.IO.File.ReadAllText(fileName);
            return LoadFromString(content);
        }

        /// <summary>
        /// After Newtonsoft.Json deserializes the text, this rebuilds the state the JSON does not
        /// hold: each group's plugin objects from their stored strings, and each raw file's
        /// MqParams back-reference.
        /// </summary>
        public static DorleRaTdParameters LoadFromString(string content)
        {
            var jsonData = JObject.Parse(content);
            var result = jsonData.ToObject(typeof(DorleRaTdParameters)) as DorleRaTdParameters;
            // This branch returns a fresh default instance instead of null and skips the plugin
            // and back-reference steps below.
            if (result == null) return new DorleRaTdParameters();
            // This must run after deserialization, because only DeconvolutionPluginJsonStrings is
            // in the JSON; it turns those strings back into JObjects and plugin instances.
            result.DefaultGroupParams.SetPluginProperties();
            foreach (var p in result.GroupParams) p.SetPluginProperties();
            // MqParams is JsonIgnore, so each entry comes back unlinked; without this loop, its
            // FilePath would leave out the base folder and its GroupParams would be null.
            foreach (RawFileParamsTd rp in result.RawFileParams)
            {
                rp.MqParams = result;
            }
            return result;
        }

        public string SaveToString()
        {
            // The edited plugin JObjects are copied into string form first, because
            // DeconvolutionPluginsJson is JsonIgnore and only the strings get written.
            DefaultGroupParams.SetPluginStrings();
            foreach (var p in GroupParams) p.SetPluginStrings();
            return JObject.FromObject(this).ToString();
        }

        public void Save(string fileName)
        {
            File.WriteAllText(fileName, SaveToString());
        }

        public void LoadRawFilesFromTable(BaseLibS.Table.DataTable2 fileTable)
        {
            // Replaces the whole list with one entry per table row, each parsed by the DataRow2
            // constructor of RawFileParamsTd.
            RawFileParams = (fileTable.Rows.Select(row => new RawFileParamsTd(row))).ToList();
        }

        public override string ParameterFilename
        {
            get
            {
                // With no raw files, there is no directory to build the path from.
                if (RawFileParams.Count == 0) return string.Empty;
                // Only the first raw file's directory is used: a FileName of C:\data\a.raw gives
                // C:\data\MqTd.xml, while a bare name such as a.raw gives an empty directory and
                // just MqTd.xml.
                string dir = System.IO.Path.GetDirectoryName(RawFileParams.First().FileName);
                return System.IO.Path.Combine(dir, "MqTd.xml");
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public override string GlobalBaseFolder { get; set; } = string.Empty;

        /// <summary>
        /// Inside this class, the name GroupParamsTd resolves to the nested class below, not the
        /// namespace-level class above.
        /// </summary>
        public GroupParamsTd DefaultGroupParams { get; set; } = new GroupParamsTd();
        public List<GroupParamsTd> GroupParams { get; set; } = new List<GroupParamsTd>();

        public GlobalParamsTd GlobalParams { get; set; } = new GlobalParamsTd();

        public List<RawFileParamsTd> RawFileParams { get; set; } = new List<RawFileParamsTd>();

        [System.Xml.Serialization.XmlIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public override string[] FilePaths { get => RawFileParams.Select(f => f.FilePath).ToArray(); set { } }

        public override int NumThreads { get; set; } = 1;
        public override string DorleRaVersion { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public override string CombinedFolder => System.IO.Path.Combine(GlobalBaseFolder, "combined");

        [System.Xml.Serialization.XmlIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public override string TxtFolder => System.IO.Path.Combine(CombinedFolder, "txt");

        [System.Xml.Serialization.XmlIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public override string ProcessFolder => System.IO.Path.Combine(CombinedFolder, "proc");

        [System.Xml.Serialization.XmlIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public string SerFolder => System.IO.Path.Combine(CombinedFolder, "ser");

        public override string Name { get; set; }
        public override bool[] Ptms { get; set; }
        public override short[] Fractions { get; set; }
        public override string[] Experiments { get; set; }
        public override string[] ReferenceChannel { get; set; }
        public override int[] ParamGroupIndices { get; set; }
        public override BaseLibS.Util.CalculationType CalculationType => Utils.BuildType.calculationType;
        public override bool HasFractions { get; }
        public override bool HasExperiments { get; }
        public override int FileCount { get; }
        public override string[] AllExperimentValues { get; }
        /// <summary>
        /// Shares its backing field with UseDotNetCore below, which reads the field directly, so an
        /// override of this property in a subclass does not change UseDotNetCore.
        /// </summary>
        public virtual bool useDotNetCore
        {
            get { return _useDotNetCore; }
            set { _useDotNetCore = value; }
        }

        private bool _useDotNetCore = true;

        public bool WriteIsotopicClustersTable { get; set; } = true;

        public override bool CalcPeakProperties { get; }

        public override bool UseDotNetCore => _useDotNetCore;

        public override string SmtpHost { get; set; }

        public override string EmailFromAddress { get; set; }

        public override string EmailAddress { get; set; }

        public override bool SendEmail { get; set; }

        [Serializable]
        public class RawFileParamsTd
        {
            /// <summary>
            /// Maps each column to the header text of the file table; the DataRow2 constructor and
            /// ToDataRow2 index rows with these names.
            /// </summary>
            [Newtonsoft.Json.JsonIgnore]
            [System.Xml.Serialization.XmlIgnore]
            private static readonly Dictionary<Columns, string> ColumnNames = new Dictionary<Columns, string>
            {
                {Columns.FileNameStr, "File" }, {Columns.ExperimentStr, "Experiment" }, { Columns.FractionStr, "Fraction" },
                {Columns.ParameterGroupStr, "Parameter group" }, { Columns.DataFormatStr, "Data format" } ,
                {Columns.SizeStr, "Size" }, {Columns.ExistsStr, "Exists" }
            };

            /// <summary>
            /// Together with SuffixPreprocessed, this forms the file name that PreProcessedFilePath
            /// points to.
            /// </summary>
            [System.Xml.Serialization.XmlIgnore]
            [Newtonsoft.Json.JsonIgnore]
            public const string PrefixPreprocessed = "01_m-z spectrum [pre-filtered]";
            [System.Xml.Serialization.XmlIgnore]
            [Newtonsoft.Json.JsonIgnore]
            public const string SuffixPreprocessed = ".mzXML";

            public RawFileParamsTd()
            {
            }

            public string FileName { get; set; }
            public string ExperimentName { get; set; }
            public short ParameterGroup { get; set; }
            public short Fraction { get; set; }

            [System.Xml.Serialization.XmlIgnore]
            [Newtonsoft.Json.JsonIgnore]
            public string GlobalBaseFolder => MqParams?.GlobalBaseFolder;

            [System.Xml.Serialization.XmlIgnore]
            [Newtonsoft.Json.JsonIgnore]
            public GroupParamsTd GroupParams => MqParams?.GroupParams[ParameterGroup];

            [System.Xml.Serialization.XmlIgnore]
            [Newtonsoft.Json.JsonIgnore]
            public string FilePath => System.IO.Path.Combine(GlobalBaseFolder ?? string.Empty, FileName);

            [System.Xml.Serialization.XmlIgnore]
            [Newtonsoft.Json.JsonIgnore]
            public string FileSubPath => System.IO.Path.Combine(System.IO.Path.GetDirectoryName(FilePath), System.IO.Path.GetFileNameWithoutExtension(FilePath));

            [System.Xml.Serialization.XmlIgnore]
            [Newtonsoft.Json.JsonIgnore]
            public string PreProcessedFilePath => System.IO.Path.Combine(FileSubPath, PrefixPreprocessed+SuffixPreprocessed);

            [System.Xml.Serialization.XmlIgnore]
            [Newtonsoft.Json.JsonIgnore]
            public DorleRaTdParameters MqParams { get; set; }

            /// <summary>
            /// Reads only the file, experiment and parameter-group columns; Fraction stays 0 and
            /// MqParams stays unset.
            /// </summary>
            public RawFileParamsTd(BaseLibS.Table.DataRow2 row)
            {
                FileName = row[ColumnNames[Columns.FileNameStr]] as string;
                ExperimentName = row[ColumnNames[Columns.ExperimentStr]] as string;
                // The cell holds text such as "Group 2", the form ToDataRow2 writes; removing the
                // prefix leaves "2", and text that is not a valid short makes short.Parse throw.
                string value = row[ColumnNames[Columns.ParameterGroupStr]].ToString();
                value = value.Replace("Group ", string.Empty);
                ParameterGroup = short.Parse(value);
            }

            public BaseLibS.Table.DataRow2 ToDataRow2(BaseLibS.Table.DataTable2 dataTable)
            {
                // Fills the same three columns the constructor reads, with the group in its "Group
                // n" form, so a row produced here can be read back by that constructor.
                var row = dataTable.NewRow();
                row[ColumnNames[Columns.FileNameStr]] = FileName;
                row[ColumnNames[Columns.ParameterGroupStr]] = $"Group {ParameterGroup}";
                row[ColumnNames[Columns.ExperimentStr]] = ExperimentName;

                return row;
            }

            private enum Columns
            {
                FileNameStr,
                ExperimentStr,
                FractionStr,
                ParameterGroupStr,
                DataFormatStr,
                SizeStr,
                ExistsStr
            }
        }

        [Serializable]
        [DisplayName("Global Parameters")]
        public class GlobalParamsTd
        {
            [Browsable(true)]
            public DeconvolutionDataCompletion DeconvDataCompletion { get; set; } = new DeconvolutionDataCompletion();

            [Serializable]
            [DisplayName("Deconvolution")]
            public class DeconvolutionDataCompletion
            {
                public bool GenerateMassSpectrum { get; set; } = true;
                public bool GenerateIsotopicClusters { get; set; } = true;
                public bool GenerateChargeStateClusters { get; set; } = true;
            }
        }

        [Serializable]
        [DisplayName]
        public class GroupParamsTd
        {
            public PreProcessingSettings PreProcessing { get; set; } = new PreProcessingSettings();

            /// <summary>
            /// Starts with every plugin from a new DeconvolutionAlgorithms instance and a JObject
            /// snapshot of each one; DeconvolutionPluginJsonStrings stays null until
            /// SetPluginStrings runs.
            /// </summary>
            public GroupParamsTd()
            {
                DeconvolutionPlugins = new DeconPluginLib.DeconvolutionAlgorithms().DeconvolutionPlugins.ToList();
                DeconvolutionPluginsJson = DeconvolutionPlugins.Select(p => JObject.FromObject(p)).ToList();
            }

            /// <summary>
            /// PreProcessing is copied field by field and the three lists are new, but the lists
            /// still hold the same plugin and JObject instances, so changing a plugin's settings
            /// through the clone also changes the original; only adding or removing entries is
            /// independent.
            /// </summary>
            public GroupParamsTd DeepClone()
            {
                GroupParamsTd deepClone = (GroupParamsTd)this.MemberwiseClone();
                deepClone.PreProcessing = this.PreProcessing.Clone();
                deepClone.DeconvolutionPlugins = new List<DeconPluginLib.IDeconvolutionPlugin>(this.DeconvolutionPlugins);
                deepClone.DeconvolutionPluginsJson = new List<JObject>(this.DeconvolutionPluginsJson);
                deepClone.DeconvolutionPluginJsonStrings = this.DeconvolutionPluginJsonStrings == null ? null : new List<string>(this.DeconvolutionPluginJsonStrings);
                return deepClone;
            }

            [Browsable(false)]
            public int Index { get; set; }

            /// <summary>
            /// For example, Index 3 gives "Group 3", the same form the raw-file table rows use.
            /// </summary>
            public override string ToString() => "Group " + Index;

            [Browsable(false)]
            [Newtonsoft.Json.JsonIgnore]
            [XmlIgnore]
            public List<DeconPluginLib.IDeconvolutionPlugin> DeconvolutionPlugins { get; set; }

            [Browsable(false)]
            [Newtonsoft.Json.JsonIgnore]
            [XmlIgnore]
            public List<DeconPluginLib.IDeconvolutionPlugin> ActiveDeconvolutionPlugins
            {
                // Builds a new list on each read, holding the plugins whose Active is true, in
                // DeconvolutionPlugins order.
                get { return DeconvolutionPlugins.FindAll(d => d.Active); }
            }

            /// <summary>
            /// The editable JSON form of the plugins; it is not serialized itself and reaches the
            /// output only through SetPluginStrings.
            /// </summary>
            [DisplayName("Deconvolution")]
            [MySpecial]
            [Newtonsoft.Json.JsonIgnore]
            [XmlIgnore]
            public List<JObject> DeconvolutionPluginsJson { get; set; }

            [Browsable(false)]
            public List<string> DeconvolutionPluginJsonStrings { get; set; }

            public void SetPluginStrings()
            {
                DeconvolutionPluginJsonStrings = DeconvolutionPluginsJson.Select(p => p.ToString()).ToList();
            }

            public void SetPluginProperties()
            {
                // Reads DeconvolutionPluginJsonStrings, so those strings must already be set,
                // either by deserialization or by SetPluginStrings.
                DeconvolutionPluginsJson = DeconvolutionPluginJsonStrings.Select(s => JObject.Parse(s)).ToList();
                // Each call asks a new DeconvolutionAlgorithms for the available plugins, and the
                // rebuilt list follows that order, not the stored order.
                List<DeconPluginLib.IDeconvolutionPlugin> allPlugins = new DeconPluginLib.DeconvolutionAlgorithms().DeconvolutionPlugins.ToList();
                DeconvolutionPlugins.Clear();
                foreach (var p in allPlugins)
                {
                    // Stored settings are matched to a plugin by their "Name" value; a plugin with
                    // no match keeps its defaults, and stored entries naming no available plugin
                    // are left out of DeconvolutionPlugins but stay in DeconvolutionPluginsJson.
                    var jObject = DeconvolutionPluginsJson.Find(j => j["Name"].ToString() == p.Name);
                    // Deserializes into the plugin's concrete runtime type, because the interface
                    // itself cannot be instantiated.
                    DeconvolutionPlugins.Add(jObject == null ? p : (DeconPluginLib.IDeconvolutionPlugin)jObject.ToObject(p.GetType()));
                }
            }

            [DisplayName("Pre-processing")]
            public class PreProcessingSettings
            {
                /// <summary>
                /// A memberwise copy is fully independent here, because every property is a value
                /// type.
                /// </summary>
                public PreProcessingSettings Clone() => this.MemberwiseClone() as PreProcessingSettings;
                public bool PreprocessSpectra { get; set; } = true;
                public double StartTimePercent { get; set; } = 0;
                public double StopTimePercent { get; set; } = 100;
                public double TimeBinSize { get; set; } = 10;
            }
        }
    }

    /// <summary>
    /// A marker attribute with no members; in this code it is applied to DeconvolutionPluginsJson.
    /// </summary>
    public class MySpecialAttribute : Attribute { }
}
