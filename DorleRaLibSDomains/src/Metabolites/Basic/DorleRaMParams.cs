/*
 * Holds the top-level settings of a metabolite analysis run and derives from them the folders and
 * file lookups that other code asks for. Most stored settings are declared twice. One declaration
 * is a descriptor with a default in vals, which the constructor indexes by name into map. The
 * other is a public field or property that holds the live value. Loading runs the constructor,
 * reads the version and fills this instance through a reader bound to it, while saving goes
 * through a writer bound to it, so both work on the live fields. The per-file arrays FilePaths,
 * Experiments, Fractions, Ptms and ParamGroupIndices line up by file index, and the lookups below
 * index them with the same number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BaseLibS.Num;
using BaseLibS.Ms;
using DorleRaLibS.Base;
using MsLib.Fragment;
using BaseLibS.Util;
using MsLib.Search;
using MsLib.Util;
using DorleRaLibS.Domains.Peptides.Basic;

namespace DorleRaLibS.Domains.Metabolites.Basic {
    public class DorleRaMParams : BasicParams, IFileIndexProvider {
        /// <summary>
        /// Lookup from each descriptor's Name to the descriptor in vals, filled by the
        /// parameterless constructor; a Name repeated in vals would make Dictionary.Add throw
        /// ArgumentException during construction.
        /// </summary>
        internal readonly Dictionary<string, InputParameter> map;
        /// <summary>
        /// Per-group settings, indexed by the values stored in ParamGroupIndices rather than by
        /// file index; see GetGroupParamsForFile.
        /// </summary>
        public GroupParamsM[] groups;
        public bool msmsConnection;
        public bool msmsRecalibration;
        public double matchingTimeWindow;
        public double alignmentTimeWindow;
        /// <summary>
        /// Fragment spectrum settings keyed by their Name; GetFragmentSpectrumSettings looks
        /// entries up here and MsmsParamsArray exposes them as an array.
        /// </summary>
        public Dictionary<string, FragmentSpectrumSettings> msmsParams = new();
        /// <summary>
        /// Where a default is given here it matches the initializer of the field below (topxWindow
        /// 100, numThreads 1, fullMinMz double.MinValue, fullMaxMz double.MaxValue), so edits to
        /// one side need the same edit on the other.
        /// </summary>
        internal readonly List<InputParameter> vals = new() {
            new InputParameter<double>("topxWindow", "topxWindow", 100),
            new InputParameter<bool>("msmsConnection", "msmsConnection"),
            new InputParameter<bool>("msmsRecalibration", "msmsRecalibration"),
            new InputParameter<double>("matchingTimeWindow", "matchingTimeWindow"),
            new InputParameter<double>("alignmentTimeWindow", "alignmentTimeWindow"),
            new InputParameter<string[]>("filePaths", "FilePaths"),
            new InputParameter<string[]>("experiments", "Experiments"),
            new InputParameter<short[]>("fractions", "Fractions"),
            new InputParameter<bool[]>("ptms", "Ptms"),
            new InputParameter<int[]>("paramGroupIndices", "ParamGroupIndices"),
            new InputParameter<string>("name", "name"),
            new InputParameter<string>("dorleRaVersion", "dorleRaVersion"),
            new InputParameter<string>("pluginFolder", "pluginFolder"),
            new InputParameter<int>("numThreads", "numThreads", 1),
            new InputParameter<bool>("sendEmail", "sendEmail"),
            new InputParameter<string>("emailAddress", "emailAddress"),
            new InputParameter<string>("smtpHost", "smtpHost"),
            new InputParameter<string>("emailFromAddress", "emailFromAddress"),

            new InputParameter<string>("fixedCombinedFolder", "fixedCombinedFolder"),
            new InputParameter<bool>("ionCountIntensities", "ionCountIntensities"),
            new InputParameter<bool>("verboseColumnHeaders", "verboseColumnHeaders"),
            new InputParameter<double>("fullMinMz", "fullMinMz", double.MinValue),
            new InputParameter<double>("fullMaxMz", "fullMaxMz", double.MaxValue),
            new InputParameter<bool>("calcPeakProperties", "calcPeakProperties"),
            new InputParameter<bool>("showCentroidMassDifferences", "showCentroidMassDifferences"),
            new InputParameter<bool>("showIsotopeMassDifferences", "showIsotopeMassDifferences"),
            new InputParameter<bool>("useDotNetCore", "useDotNetCore"),
        };

        // only in xml
        public double topxWindow = 100;
        public int numThreads = 1;
        public string name;
        public string dorleRaVersion;
        public string pluginFolder;
        public bool sendEmail;
        public string emailAddress;
        public string smtpHost;
        public string emailFromAddress;
        public string fixedCombinedFolder;
        public bool ionCountIntensities;
        public bool verboseColumnHeaders;
        /// <summary>
        /// Together with fullMaxMz this defaults to the widest range a double can hold.
        /// </summary>
        public double fullMinMz = double.MinValue;
        public double fullMaxMz = double.MaxValue;
        public bool calcPeakProperties;
        public bool showCentroidMassDifferences;
        public bool showIsotopeMassDifferences;
        public bool useDotNetCore;

        /// <summary>
        /// Resolved under GlobalBaseFolder, so it follows the folder of the first input file; with
        /// no files GlobalBaseFolder is null and Path.Combine throws ArgumentNullException.
        /// </summary>
        public override string ParameterFilename => Path.Combine(GlobalBaseFolder, "mqpar.xml");

        /// <summary>
        /// The file-reading constructor chains here first, so map exists before a reader fills the
        /// instance.
        /// </summary>
        public DorleRaMParams() {
            map = new Dictionary<string, InputParameter>();
            foreach (InputParameter p in vals) {
                map.Add(p.Name, p);
            }
        }

        public DorleRaMParams(string filePath): this() {
            // The version is read from the file before anything else, then a reader bound to this
            // instance fills it from the same file.
            Version v = DorleRaParams.ReadVersion(filePath);
            var reader = GetReader(v);
            reader.Read(filePath);
        }

        /// <summary>
        /// The version argument is not used; every call returns a new reader that writes into this
        /// instance.
        /// </summary>
        public DorleRaMParamsReader GetReader(Version version) {
            return new DorleRaMParamsReader(this);
        }

        /// <summary>
        /// A non-null version is stamped into dorleRaVersion before writing, so the file records
        /// it; with null, any earlier value is kept.
        /// </summary>
        public void Write(string filename, Version version) {
            if (version != null) {
                dorleRaVersion = version.ToString();
            }
            var writer = GetCurrentWriter();
            writer.Write(filename);
        }

        public FragmentSpectrumSettings[] MsmsParamsArray {
            get {
                // Copies the values into a new array on each call, in the dictionary's enumeration
                // order; replacing slots of the returned array does not change msmsParams.
                List<FragmentSpectrumSettings> list = new(msmsParams.Values);
                return list.ToArray();
            }
            set {
                // Adds to the current entries instead of replacing them; a Name already present or
                // repeated within value makes Dictionary.Add throw ArgumentException.
                foreach (FragmentSpectrumSettings fss in value) {
                    msmsParams.Add(fss.Name, fss);
                }
            }
        }

        public override string[] FilePaths { get; set; }

        public override string[] Experiments { get; set; }

        public override short[] Fractions { get; set; }

        public override bool[] Ptms { get; set; }

        public override string[] ReferenceChannel { get; set; }

        public override int[] ParamGroupIndices { get; set; }

        public DorleRaMParamsWriter GetCurrentWriter() {
            return new DorleRaMParamsWriter(this);
        }

        public static DorleRaMParams Read(string filename) {
            return new DorleRaMParams(filename);
        }

        public FragmentSpectrumSettings GetFragmentSpectrumSettings(string name1) {
            // A null name yields null instead of throwing; a non-null name with no entry throws
            // KeyNotFoundException from the dictionary indexer.
            if (name1 == null) {
                return null;
            }
            return msmsParams[name1];
        }

        public FragmentSpectrumSettings GetFragmentSpectrumSettings(MassAnalyzerEnum e) {
            // Looks up by the enum member's name in upper case, so only entries whose Name is
            // exactly that upper-case text are found.
            return GetFragmentSpectrumSettings(e.ToString().ToUpper());
        }

        public GroupParamsM GetGroupParamsForFile(int fileIndex) {
            // Two-step lookup: file index to group index, then group. Example: ParamGroupIndices
            // {0, 1, 0} sends file 2 to groups[0].
            return groups[ParamGroupIndices[fileIndex]];
        }

        // Only in memory:

        public override CalculationType CalculationType => Utils.BuildType.calculationType;

        // Derived:

        public override string GlobalBaseFolder {
            get {
                // FilePaths must be set; the folder comes from the first file only, e.g.
                // X/run1.raw gives X, and null when the list is empty.
                if (FilePaths.Length == 0) {
                    return null;
                }
                return Path.GetDirectoryName(FilePaths[0]);
            }
            // Assignments are discarded; the value is always derived from FilePaths.
            set { }
        }

        public override string CombinedFolder {
            get {
                // A non-empty fixedCombinedFolder takes priority even with no files, so D gives
                // D/combined; otherwise a first file X/run1.raw gives X/combined.
                if (!string.IsNullOrEmpty(fixedCombinedFolder)) {
                    return Path.Combine(fixedCombinedFolder, "combined");
                }
                if (FilePaths.Length == 0) {
                    return null;
                }
                return Path.Combine(GlobalBaseFolder, "combined");
            }
        }

        public override string ProcessFolder {
            get {
                // Returns null with no files even when fixedCombinedFolder would yield a
                // CombinedFolder; TxtFolder and SerFolder follow the same rule.
                if (FilePaths.Length == 0) {
                    return null;
                }
                return Path.Combine(CombinedFolder, "proc");
            }
        }

        public override string TxtFolder {
            get {
                if (FilePaths.Length == 0) {
                    return null;
                }
                return Path.Combine(CombinedFolder, "txt");
            }
        }

        public string SerFolder {
            get {
                if (FilePaths.Length == 0) {
                    return null;
                }
                return Path.Combine(CombinedFolder, "ser");
            }
        }

        public string RawFilePath(int fileIndex) {
            return FilePaths[fileIndex];
        }

        public string BaseFolder(int fileIndex) {
            // Removes only the extension, e.g. X/run1.raw gives X/run1, a path beside the input
            // file.
            return Path.ChangeExtension(FilePaths[fileIndex], null);
        }

        public override string IndexFilePath(int fileIndex) {
            // Replaces the input file's extension with Suffix.index, so the index file sits in the
            // same folder under the same base name.
            return Path.ChangeExtension(FilePaths[fileIndex], Suffix.index);
        }

        public override string GetFileNameWithoutExtension(int index) {
            return Path.GetFileNameWithoutExtension(FilePaths[index]);
        }

        public string GetFileNameWithExtension(int index) {
            return Path.GetFileName(FilePaths[index]);
        }

        public override bool CalcPeakProperties => calcPeakProperties;

        public string[] GetAllFileNames() {
            string[] result = new string[FilePaths.Length];
            for (int i = 0; i < result.Length; i++) {
                result[i] = Path.GetFileNameWithoutExtension(FilePaths[i]);
            }
            return result;
        }

        public Dictionary<string, int> GetFileName2Index() {
            // Keys are names without folder or extension, so inputs such as A/s1.raw and B/s1.d
            // collide and Add throws ArgumentException.
            string[] names = GetAllFileNames();
            Dictionary<string, int> result = new();
            for (int i = 0; i < names.Length; i++) {
                result.Add(names[i], i);
            }
            return result;
        }

        public override bool HasFractions {
            get {
                // short.MaxValue marks a file without a fraction; any other value in any file
                // counts as a fraction. An empty array gives false.
                foreach (short fraction in Fractions) {
                    if (fraction != short.MaxValue) {
                        return true;
                    }
                }
                return false;
            }
        }

        public override bool HasExperiments {
            get {
                // True as soon as one file has a non-null, non-empty experiment name; an empty
                // array gives false.
                foreach (string exp in Experiments) {
                    if (!string.IsNullOrEmpty(exp)) {
                        return true;
                    }
                }
                return false;
            }
        }

        public override string[] AllExperimentValues => ArrayUtils.UniqueValues(Experiments);

        public short[] AllFractionValues {
            get {
                short[] a = ArrayUtils.UniqueValues(Fractions);
                // Drops the short.MaxValue marker so only real fraction numbers remain.
                return ArrayUtils.Remove(a, short.MaxValue);
            }
        }

        public override int FileCount => FilePaths.Length;

        public override HashSet<int> GetFileIndices(string exp) {
            HashSet<int> result = new();
            for (int i = 0; i < Experiments.Length; i++) {
                // Case-sensitive ordinal comparison; every Experiments entry must be non-null
                // because Equals is called on it.
                if (Experiments[i].Equals(exp)) {
                    result.Add(i);
                }
            }
            return result;
        }

        public HashSet<int> GetFileIndicesNoPtm(string exp) {
            // Without a Ptms array no file is excluded; otherwise Ptms must be at least as long as
            // Experiments, and files flagged true are skipped.
            if (Ptms == null) {
                return GetFileIndices(exp);
            }
            HashSet<int> result = new();
            for (int i = 0; i < Experiments.Length; i++) {
                if (!Ptms[i] && Experiments[i].Equals(exp)) {
                    result.Add(i);
                }
            }
            return result;
        }

        public override int GetRawFileIndex(string rawFileName) {
            // Linear scan over names without extension, case-sensitive; the first match wins and
            // -1 means no file has that name.
            for (int i = 0; i < FilePaths.Length; i++) {
                if (GetFileNameWithoutExtension(i).Equals(rawFileName)) {
                    return i;
                }
            }
            return -1;
        }

        public string[] GetExperimentValues(int[] fileIndices) {
            // Takes the experiment names of the given files, then collapses repeats.
            return ArrayUtils.UniqueValues(ArrayUtils.SubArray(Experiments, fileIndices));
        }

        /// <summary>
        /// These wrappers expose the xml fields through the base class; UseDotNetCore alone has no
        /// setter here.
        /// </summary>
        public override bool UseDotNetCore { get => useDotNetCore; }

        public override string SmtpHost { get => smtpHost; set => smtpHost = value; }

        public override string EmailFromAddress { get => emailFromAddress; set => emailFromAddress = value; }

        public override string EmailAddress { get => emailAddress; set => emailAddress = value; }

        public override bool SendEmail { get => sendEmail; set => sendEmail = value; }

        public override string Name { get => name; set => name = value; }

        public override int NumThreads { get => numThreads; set => numThreads = value; }

        public override string DorleRaVersion { get => dorleRaVersion; set => dorleRaVersion = value; }
    }
}
