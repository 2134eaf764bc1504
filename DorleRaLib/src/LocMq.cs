/*
 * Holds the fixed English texts of the desktop window as static properties, each an
 * expression-bodied getter that returns a string literal, so there is no state to set up and no
 * order in which to read them.
 */
namespace DorleRaLib
{
    /// <summary>
    /// Texts of the desktop program's window: tab captions, buttons and their descriptions.
    /// </summary>
    public static class LocMq
    {
        public static string RawData => "Raw data";
        public static string GroupSpecificParameters => "Group-specific parameters";
        public static string GlobalParameters => "Global parameters";
        public static string Performance => "Performance";
        /// <summary>
        /// The caption of the visualization tab reads "Viewer", not the property's name, so look
        /// for this property when changing that label.
        /// </summary>
        public static string Visualization => "Viewer";
        public static string Configuration => "Configuration";
        public static string LoadParameters => "Load parameters";
        public static string SaveParameters => "Save parameters";
        public static string NumberOfProcessors => "Number of processors";
        public static string PartialProcessing => "Partial processing";
        public static string AminoAcids => "Amino acids";
        public static string StartDescription =>
            "Starts the analysis of the raw files in the table with the parameters specified in the group-specific and global parameter tabs.";
        /// <summary>
        /// This text names the Start button, which StartDescription describes; keep the two in step
        /// when either changes.
        /// </summary>
        public static string PartialProcessingDescription =>
            "Starts the analysis like the Start button, but first lets you choose the first and the last processing step to run. Steps before the first one must have been run before.";
    }
}
