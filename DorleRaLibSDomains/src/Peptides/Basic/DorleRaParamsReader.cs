using BaseLibS.Mol;
using BaseLibS.Util;
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace DorleRaLibS.Domains.Peptides.Basic {
    /// <summary>
    /// Base of the parameter file readers. The static setters put text read from the file into the
    /// member named by an InputParameter: a public field if there is one, else a public property.
    /// </summary>
    public abstract class DorleRaParamsReader {
        public abstract void Read(string filePath);

        /// <summary>
        /// Empty text gives the parameter's default for anything but strings.
        /// </summary>
        public static void SetScalar(string s, InputParameter item, object o) {
            object value = s.Length == 0 && item.ValueType != typeof(string) ? item.DefaultValue : Parse(s, item.ValueType);
            SetMember(o, item.VariableName, value);
        }

        /// <summary>
        /// Older files list sequence files by path and isobaric labels by name; nested string
        /// arrays hold one ';'-joined entry per inner array.
        /// </summary>
        public static void SetArray(string[] s, InputParameter item, object o) {
            Type e = item.ValueType.GetElementType();
            Array a = Array.CreateInstance(e, s.Length);
            for (int i = 0; i < s.Length; i++) {
                a.SetValue(ParseItem(s[i], e), i);
            }
            SetMember(o, item.VariableName, a);
        }

        private static object ParseItem(string s, Type e) {
            if (e == typeof(FastaFileInfo)) {
                return new FastaFileInfo { fastaFilePath = s };
            }
            if (e == typeof(IsobaricLabelInfo)) {
                return new IsobaricLabelInfo { internalLabel = s };
            }
            if (e == typeof(string[])) {
                return s.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            }
            return Parse(s, e);
        }

        private static object Parse(string s, Type t) {
            if (t == typeof(string)) {
                return s;
            }
            if (t.IsEnum) {
                return Enum.Parse(t, s.Trim(), true);
            }
            return Convert.ChangeType(s.Trim(), t, CultureInfo.InvariantCulture);
        }

        private static void SetMember(object o, string name, object value) {
            FieldInfo field = o.GetType().GetField(name);
            if (field != null) {
                field.SetValue(o, value);
            } else {
                o.GetType().GetProperty(name).SetValue(o, value);
            }
        }
    }
}
