/*
 * Holds measured modifications as parallel arrays, where ModTypes[i] occurs at position ModPos[i].
 */
namespace MsLib.Sequence {
    public class MeasuredModsTrackInfo {
        public string[] ModTypes { get; set; }
        public int[] ModPos { get; set; }

        /// <summary>
        /// Count follows ModTypes, and ModPos is read at the same indices.
        /// </summary>
        public int Count { get { return ModTypes.Length; } }

        public MeasuredModsTrackInfo(string[] modTypes, int[] modPos) {
            this.ModTypes = modTypes;
            this.ModPos = modPos;
        }
    }
}
