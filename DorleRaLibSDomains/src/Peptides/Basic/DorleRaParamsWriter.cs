/*
 * Serialises one member of a parameter object as XML-like text lines, reading the member by
 * reflection, field first, then property. Scalars become a single element. Arrays become a wrapper
 * element with one typed child per entry. FastaFileInfo and IsobaricLabelInfo entries are expanded
 * into their own InputParameter lists only when the matching verbose flag is set. Values are
 * escaped and culture-invariant, and string[] entries are joined with ';', so the reader's parsing
 * can read them back.
 */
using BaseLibS.Mol;
using BaseLibS.Util;
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security;

namespace DorleRaLibS.Domains.Peptides.Basic {
    /// <summary>
    /// Base of the parameter file writers. Write puts one InputParameter of an object as an
    /// element: a scalar as its text, an array as one child element per entry.
    /// </summary>
    public abstract class DorleRaParamsWriter {
        /// <summary>
        /// Added once per nesting level, so children sit three spaces deeper than their parent.
        /// </summary>
        public const string indent = "   ";

        /// <summary>
        /// Sequence files as FastaFileInfo elements with their parse rules instead of bare paths.
        /// </summary>
        protected bool verboseFasta;
        /// <summary>
        /// Isobaric labels as IsobaricLabelInfo elements with their corrections instead of names.
        /// </summary>
        protected bool verboseIsobaricLabels;

        public abstract void Write(string filePath);

        /// <summary>
        /// For example, with baseIndent "" and an int[] {3, 4} under the name x, the output is
        /// "&lt;x&gt;", "   &lt;int&gt;3&lt;/int&gt;", "   &lt;int&gt;4&lt;/int&gt;", "&lt;/x&gt;".
        /// </summary>
        public static void Write(TextWriter writer, InputParameter ip, object o, string baseIndent, bool verboseFasta, bool verboseIsobaricLabels) {
            object value = GetMember(o, ip.VariableName);
            if (!ip.IsArray) {
                writer.WriteLine(baseIndent + "<" + ip.Name + ">" + Format(value) + "</" + ip.Name + ">");
                return;
            }
            // Null and empty arrays both produce an empty element, so the two cannot be told apart
            // in the output.
            if (value == null || ((Array)value).Length == 0) {
                writer.WriteLine(baseIndent + "<" + ip.Name + "></" + ip.Name + ">");
                return;
            }
            writer.WriteLine(baseIndent + "<" + ip.Name + ">");
            foreach (object x in (Array)value) {
                // Without the verbose flag, these entries fall through to the plain item line,
                // which holds only the path or label name under the tag "string".
                if (x is FastaFileInfo f && verboseFasta) {
                    WriteObject(writer, "FastaFileInfo", f.vals, f, baseIndent + indent);
                } else if (x is IsobaricLabelInfo l && verboseIsobaricLabels) {
                    WriteObject(writer, "IsobaricLabelInfo", l.vals, l, baseIndent + indent);
                } else {
                    writer.WriteLine(baseIndent + indent + "<" + ItemTag(x) + ">" + FormatItem(x) + "</" + ItemTag(x) + ">");
                }
            }
            writer.WriteLine(baseIndent + "</" + ip.Name + ">");
        }

        private static void WriteObject(TextWriter writer, string tag, System.Collections.Generic.List<InputParameter> vals, object o, string baseIndent) {
            writer.WriteLine(baseIndent + "<" + tag + ">");
            foreach (InputParameter ip in vals) {
                // Nested members are always written with both flags false, so arrays inside these
                // objects are never expanded further.
                Write(writer, ip, o, baseIndent + indent, false, false);
            }
            writer.WriteLine(baseIndent + "</" + tag + ">");
        }

        /// <summary>
        /// Tag names follow XML Schema type names. Any other type, including string[],
        /// FastaFileInfo and IsobaricLabelInfo, is tagged "string".
        /// </summary>
        private static string ItemTag(object x) {
            switch (x) {
                case bool _: return "boolean";
                case int _: return "int";
                case short _: return "short";
                case double _: return "double";
                case byte _: return "unsignedByte";
                default: return "string";
            }
        }

        private static string FormatItem(object x) {
            switch (x) {
                case FastaFileInfo f: return Format(f.fastaFilePath);
                case IsobaricLabelInfo l: return Format(l.internalLabel);
                // Inner arrays come back through a ';' split that drops empty entries. For
                // example, {"a", "", "b"} is written as "a;;b" and reads back as {"a", "b"}.
                case string[] a: return Format(string.Join(";", a));
                default: return Format(x);
            }
        }

        private static string Format(object x) {
            switch (x) {
                // Null gives empty text, which the reader turns into the parameter's default for
                // non-string types.
                case null: return "";
                // The "R" format with the invariant culture keeps full precision and a '.'
                // separator, which matches the reader's invariant Convert.ChangeType.
                case double d: return SecurityElement.Escape(d.ToString("R", CultureInfo.InvariantCulture));
                // Enums are written by name without escaping. The reader parses them back by name,
                // ignoring case.
                case Enum e: return e.ToString();
                default: return SecurityElement.Escape(Convert.ToString(x, CultureInfo.InvariantCulture));
            }
        }

        private static object GetMember(object o, string name) {
            FieldInfo field = o.GetType().GetField(name);
            // Looks up the member the same way the reader's SetMember does. A name that matches
            // neither a field nor a property fails, because GetProperty returns null.
            return field != null ? field.GetValue(o) : o.GetType().GetProperty(name).GetValue(o);
        }
    }
}
