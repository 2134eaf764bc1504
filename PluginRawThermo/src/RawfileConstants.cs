namespace PluginRawThermo
{
    using System;
    using System.Collections.Generic;

    /// <summary> Constants. </summary>
    public static class RawfileConstants
    {
        /// <summary> No controller device. </summary>
        public static readonly int CONTROLLER_NO_DEVICE = -1;

        /// <summary> Controller ms. </summary>
        public static readonly int CONTROLLER_MS = 0;

        /// <summary> Controller analog. </summary>
        public static readonly int CONTROLLER_ANALOG = 1;

        /// <summary> Controller ad card. </summary>
        public static readonly int CONTROLLER_AD_CARD = 2;

        /// <summary> Controller pda. </summary>
        public static readonly int CONTROLLER_PDA = 3;

        /// <summary> Controller uv. </summary>
        public static readonly int CONTROLLER_UV = 4;

        /// <summary> Label for FTMS full agc target. </summary>
        public static readonly string TUNE_LBL_FTMS_FULL_AGCTARGET = "FTMS Full AGC Target:";

        /// <summary> Label for FTMS full maximum ion time. </summary>
        public static readonly string TUNE_LBL_FTMS_FULL_MAXIONTIME = "FTMS Full Max Ion Time (ms):";

        /// <summary> Label for FTMS msn agc target. </summary>
        public static readonly string TUNE_LBL_FTMS_MSN_AGCTARGET = "FTMS MSn AGC Target:";

        /// <summary> Label for FTMS msn maximum ion time. </summary>
        public static readonly string TUNE_LBL_FTMS_MSN_MAXIONTIME = "FTMS MSn Max Ion Time (ms):";

        /// <summary> Label for ion trap full agc target. </summary>
        public static readonly string TUNE_LBL_IONTRAP_FULL_AGCTARGET = "Ion Trap Full AGC Target:";

        /// <summary> Label for ion trap full maximum ion time. </summary>
        public static readonly string TUNE_LBL_IONTRAP_FULL_MAXIONTIME = "Ion Trap Full Max Ion Time (ms):";

        /// <summary> Label for ion trap msn agc target. </summary>
        public static readonly string TUNE_LBL_IONTRAP_MSN_AGCTARGET = "Ion Trap MSn AGC Target:";

        /// <summary> Label for ion trap msn maximum ion time. </summary>
        public static readonly string TUNE_LBL_IONTRAP_MSN_MAXIONTIME = "Ion Trap MSn Max Ion Time (ms):";

        /// <summary> Label for the capillary temperature. </summary>
        public static readonly string TUNE_LBL_CAPILLARY_TEMP = "Capillary Temp (C):";

        /// <summary> Label for the voltage. </summary>
        public static readonly string TUNE_LBL_VOLTAGE = "Source Voltage (kV):";

        /// <summary> Label for the electrical current. </summary>
        public static readonly string TUNE_LBL_CURRENT = "Source Current (uA):";

        /// <summary> Label for the status retention time. </summary>
        public static readonly string STATUS_LBL_RETENTIONTIME = "RT";

        /// <summary> Label for the status capillary temperature. </summary>
        public static readonly string STATUS_LBL_CAPILLARY_TEMP = "Capillary Temp (C):";

        /// <summary> Label for the status voltage. </summary>
        public static readonly string STATUS_LBL_VOLTAGE = "Source Voltage (kV):";

        /// <summary> Label for the status current. </summary>
        public static readonly string STATUS_LBL_CURRENT = "Source Current (uA):";

        /// <summary> Label for the status vaccum ok. </summary>
        public static readonly string STATUS_LBL_VACCUM_OK = "Vacuum OK:";

        
        /// <summary> Label for the trailer base peak intensity. </summary>
        public static readonly string TRAILER_LBL_BASE_PEAK_INTENSITY = "Base Peak Intensity:";

        /// <summary> Label for the trailer ioninjecttime. </summary>
        public static readonly string TRAILER_LBL_IONINJECTTIME = "Ion Injection Time (ms):";

        /// <summary> Label for the trailer monomz. </summary>
        public static readonly string TRAILER_LBL_MONOMZ = "Monoisotopic M/Z:";

        /// <summary> Label for the trailer charge states. </summary>
        public static readonly string TRAILER_LBL_CHARGE = "Charge State:";

        /// <summary> Label for the trailer ft analyzer setting. </summary>
        public static readonly string TRAILER_LBL_FT_ANALYZER_SETTING = "FT Analyzer Settings:";

        /// <summary> Label for the trailer scan event. </summary>
        public static readonly string TRAILER_LBL_SCAN_EVENT = "Scan Event:";

        /// <summary> Label for the trailer resolution. </summary>
        public static readonly string TRAILER_LBL_RESOLUTION = "FT Resolution:";

        /// <summary> Label for the trailer multiple. </summary>
        public static readonly string TRAILER_LBL_MULTIPLE = "Multiple Injection:";

        /// <summary> Label for the trailer agc. </summary>
        public static readonly string TRAILER_LBL_AGC = "AGC:";

        /// <summary> Label for the trailer intensity compensation factor. </summary>
        public static readonly string TRAILER_LBL_INTENSE_COMP_FACTOR = "Intens Comp Factor:";

        /// <summary> Label for the trailer em intense comp. </summary>
        public static readonly string TRAILER_LBL_EM_INTENSE_COMP = "EM Intens Comp:";

        /// <summary> Label for the trailer ctcd compensation. </summary>
        public static readonly string TRAILER_LBL_CTCD_COMP = "CTCD Comp:";

        /// <summary> Label for the trailer raw ov ft t. </summary>
        public static readonly string TRAILER_LBL_RAW_OV_FT_T = "RawOvFtT:";

        /// <summary> Label for the trailer agc fill. </summary>
        public static readonly string TRAILER_LBL_AGC_FILL = "AGC Fill:";


        /// <summary>
        /// Gets a value from a dictionary. If the key does not exist, tries again after removing suspicious characters.
        /// If it does not exist, return NaN (doubles and floats) or int.MinValue (integers).
        /// </summary>
        /// <param name="dictionary">   The dictionary to query <see cref="Dictionary{TKey,TValue}"/>. </param>
        /// <param name="key">          The key to get the value for. </param>
        /// <param name="type">         The type these values need to be converted into. E.g., typeof(double). </param>
        /// <returns>
        /// The value belonging to the key, or NaN(double) or int, if the key does not exist.
        /// </returns>
        public static object GetValue(Dictionary<string, string> dictionary, string key, Type type)
        {
            // An exact match on the label wins. Labels in the trailer dictionary are trimmed, so
            // the colon-bearing constant is tried as given first.
            if (dictionary.ContainsKey(key))
            {
                return Convert.ChangeType(dictionary[key], type);
            }

            // The fallback strips every colon, not just a trailing one, and trims. So "FT
            // Resolution:" is retried as "FT Resolution".
            key = key.Replace(":", "").Trim();
            if (dictionary.ContainsKey(key))
            {
                return Convert.ChangeType(dictionary[key], type);
            }

            // A missing key gives a sentinel rather than an exception. Callers must test double
            // and float results with double.IsNaN or float.IsNaN, since NaN never equals NaN.
            if (type == typeof(double))
            {
                return double.NaN;
            }

            if (type == typeof(float))
            {
                return float.NaN;
            }

            // int.MinValue marks a missing int, so a stored value equal to int.MinValue cannot be
            // told apart from an absent one.
            if (type == typeof(int))
            {
                return int.MinValue;
            }

            // Any other type falls to Convert.ChangeType with null, which gives null for reference
            // types and throws for value types such as long or bool.
            return Convert.ChangeType(null, type);
        }
    }
}
