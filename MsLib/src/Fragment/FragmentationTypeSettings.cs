/*
 * Holds the scoring settings of one fragmentation type as plain properties and also describes them
 * for a parameter file. vals lists one InputParameter per property, pairing an element name with
 * the property name. map indexes those same entries by their Name. The parameterless constructor
 * builds map, and the full constructor chains to it before assigning every property, so map exists
 * whichever constructor is used.
 */
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Util;

namespace MsLib.Fragment {
    /// <summary>
    /// Scoring settings of one fragmentation type: connected-ladder scoring and internal fragments.
    /// </summary>
    [System.Serializable]
    public class FragmentationTypeSettings {
        public string Name { get; set; }
        public bool Connected { get; set; }
        public double ConnectedScore0 { get; set; }
        public double ConnectedScore1 { get; set; }
        public double ConnectedScore2 { get; set; }
        public bool InternalFragments { get; set; }
        public double InternalFragmentWeight { get; set; }
        public string InternalFragmentAas { get; set; }

        /// <summary>The settings as elements of a parameter file, in file order.</summary>
        public readonly List<InputParameter> vals = new List<InputParameter> {
            new InputParameter<string>("name", "Name"), new InputParameter<bool>("connected", "Connected"),
            new InputParameter<double>("connectedScore0", "ConnectedScore0"), new InputParameter<double>("connectedScore1", "ConnectedScore1"),
            new InputParameter<double>("connectedScore2", "ConnectedScore2"), new InputParameter<bool>("internalFragments", "InternalFragments"),
            new InputParameter<double>("internalFragmentWeight", "InternalFragmentWeight"),
            new InputParameter<string>("internalFragmentAas", "InternalFragmentAas")
        };
        /// <summary>
        /// Built in the constructor from vals, so it holds the very same InputParameter objects.
        /// ToDictionary throws if two entries share a Name, so each entry in vals needs a distinct
        /// Name.
        /// </summary>
        public readonly Dictionary<string, InputParameter> map;

        public FragmentationTypeSettings() {
            map = vals.ToDictionary(v => v.Name);
        }

        public FragmentationTypeSettings(string name, bool connected, double connectedScore0, double connectedScore1,
            double connectedScore2, bool internalFragments, double internalFragmentWeight, string internalFragmentAas) : this() {
            Name = name;
            Connected = connected;
            ConnectedScore0 = connectedScore0;
            ConnectedScore1 = connectedScore1;
            ConnectedScore2 = connectedScore2;
            InternalFragments = internalFragments;
            InternalFragmentWeight = internalFragmentWeight;
            InternalFragmentAas = internalFragmentAas;
        }
    }
}
