/*
 * Holds the settings of one fragment-spectrum scoring run as public, mutable fields, which one
 * constructor fills by copying each argument unchanged.
 */
namespace MsLib.Search {
    /// <summary>Settings of one fragment-spectrum scoring run.</summary>
    public class ScoreArgs {
        /// <summary>
        /// Its unit follows the isPpm flag stored beside it; the constructor does no range or sign
        /// check on it.
        /// </summary>
        public double tolerance;
        public bool isPpm;
        public bool higherCharges;
        public bool includeWater;
        public bool includeAmmonia;
        public bool dependentLosses;
        public int ncombinations;
        public int topx;
        public bool connected;
        /// <summary>
        /// The three connected scores are kept as separate fields in argument order, whether or not
        /// connected is set.
        /// </summary>
        public float connectedScore0;
        public float connectedScore1;
        public float connectedScore2;
        public bool isMs3Cleavable;

        /// <summary>
        /// isMs3Cleavable is optional and defaults to false, so callers that pass only the first
        /// twelve arguments leave it off.
        /// </summary>
        public ScoreArgs(double tolerance, bool isPpm, bool higherCharges, bool includeWater, bool includeAmmonia,
            bool dependentLosses, int ncombinations, int topx, bool connected, float connectedScore0,
            float connectedScore1, float connectedScore2, bool isMs3Cleavable = false) {
            this.tolerance = tolerance;
            this.isPpm = isPpm;
            this.higherCharges = higherCharges;
            this.includeWater = includeWater;
            this.includeAmmonia = includeAmmonia;
            this.dependentLosses = dependentLosses;
            this.ncombinations = ncombinations;
            this.topx = topx;
            this.connected = connected;
            this.connectedScore0 = connectedScore0;
            this.connectedScore1 = connectedScore1;
            this.connectedScore2 = connectedScore2;
            this.isMs3Cleavable = isMs3Cleavable;
        }
    }
}
