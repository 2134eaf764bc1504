using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BaseLibS.Param;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Metabolites.Basic
{
    /// <summary>
    /// Forms of parameter objects that list their settings as InputParameters (their vals): one
    /// form field per setting of type bool, int, double or string, named as in the parameter file.
    /// </summary>
    public static class ParameterForms
    {
        public static Parameters GetParameters(IEnumerable<InputParameter> vals, object source)
        {
            List<Parameter> list = new List<Parameter>();
            foreach (InputParameter ip in Scalars(vals))
            {
                object value = GetMember(source, ip.VariableName);
                list.Add(value is bool b ? new BoolParam(ip.Name, b) : value is int i ? new IntParam(ip.Name, i) :
                    value is double d ? new DoubleParam(ip.Name, d) : (Parameter)new StringParam(ip.Name, (string)value ?? ""));
            }
            return new Parameters(list);
        }

        /// <summary>
        /// Puts the values of source into the fields of the form that are named after its settings.
        /// </summary>
        public static void SetInGui(Parameters parameters, IEnumerable<InputParameter> vals, object source)
        {
            foreach (InputParameter ip in Scalars(vals))
            {
                Parameter p = parameters.FindParameter(ip.Name);
                p?.GetType().GetProperty("Value").SetValue(p, GetMember(source, ip.VariableName) ?? (p is StringParam ? "" : null));
            }
        }

        /// <summary>
        /// Takes the values of the form's fields into the settings of target they are named after.
        /// </summary>
        public static void SetValues(Parameters parameters, IEnumerable<InputParameter> vals, object target)
        {
            foreach (InputParameter ip in Scalars(vals))
            {
                Parameter p = parameters.FindParameter(ip.Name);
                if (p == null)
                {
                    continue;
                }
                object value = p.GetType().GetProperty("Value").GetValue(p);
                FieldInfo field = target.GetType().GetField(ip.VariableName);
                if (field != null)
                {
                    field.SetValue(target, value);
                }
                else
                {
                    target.GetType().GetProperty(ip.VariableName).SetValue(target, value);
                }
            }
        }

        private static IEnumerable<InputParameter> Scalars(IEnumerable<InputParameter> vals)
        {
            return vals.Where(ip => ip.ValueType == typeof(bool) || ip.ValueType == typeof(int) || ip.ValueType == typeof(double) || ip.ValueType == typeof(string));
        }

        private static object GetMember(object o, string name)
        {
            FieldInfo field = o.GetType().GetField(name);
            return field != null ? field.GetValue(o) : o.GetType().GetProperty(name).GetValue(o);
        }
    }
}
