namespace MsLib.Fragment {
    /// <summary>
    /// Scoring settings of one fragmentation type: connected-ladder scoring and internal fragments.
    /// </summary>
    public class FragmentationTypeSettings {
        public string Name { get; set; }
        public bool Connected { get; set; }
        public double ConnectedScore0 { get; set; }
        public double ConnectedScore1 { get; set; }
        public double ConnectedScore2 { get; set; }
        public bool InternalFragments { get; set; }
        public double InternalFragmentWeight { get; set; }
        public string InternalFragmentAas { get; set; }

        public FragmentationTypeSettings() { }

        public FragmentationTypeSettings(string name, bool connected, double connectedScore0, double connectedScore1,
            double connectedScore2, bool internalFragments, double internalFragmentWeight, string internalFragmentAas) {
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
