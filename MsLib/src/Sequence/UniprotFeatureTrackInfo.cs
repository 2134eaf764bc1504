/*
 * Wraps the UniProt features of one type for one protein, which the feature track reads by index.
 */
using BaseLibS.Parse.Uniprot;

namespace MsLib.Sequence {
    public class UniprotFeatureTrackInfo {
        public UniprotFeature[] UpFeatures { get; set; }

        /// <summary>
        /// Count is simply the number of features in the array.
        /// </summary>
        public int Count { get { return UpFeatures.Length; } }

        public UniprotFeatureTrackInfo(UniprotFeature[] upFeatures) {
            this.UpFeatures = upFeatures;
        }
    }
}
