// Stand-in for the outside library's base of localised texts: the language the texts are chosen by.
using System.Globalization;

namespace BaseLibS.Util {
    public class Loc {
        /// <summary>Two-letter ISO code of the current UI language, e.g. "en" or "de".</summary>
        public static string TwoLettName => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
    }
}
