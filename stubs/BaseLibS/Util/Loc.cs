// Stand-in for the outside library's base of localised texts: the language the texts are chosen by.
using System.Globalization;

namespace BaseLibS.Util {
    public class Loc {
        /// <summary>Two-letter ISO code of the current UI language, e.g. "en" or "de".</summary>
        public static string TwoLettName => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        public static string Session => "Session";
        public static string Version => "Version";
        public static string File => "File";
        public static string Exit => "Exit";
        public static string Tools => "Tools";
        public static string Window => "Window";
        public static string Help => "Help";
        public static string RenameSession => "Rename session";
        public static string DorleRa => "DorleRa";
        public static string DoYouReallyWantToExit => "Do you really want to exit?";
        public static string PleaseConfirm => "Please confirm";
        public static string PleaseSelectSomeRows => "Please select some rows.";
        public static string Start => "Start";
        public static string Stop => "Stop";
        public static string Cancel => "Cancel";
    }
}
