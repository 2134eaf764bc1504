/*
 * Holds one shared instance of each LC-MS run type and builds the registry allTypes. The order of
 * that registry drives name lookup, the name list and the parameter list. Six core types are
 * always registered. The DIA library, DIA no-library and FAIMS groups join only when their
 * DorleRaConstants switches are on, and each BoxCar DIA variant also needs a second switch inside
 * its group. Quantification-only joins only in non-public builds.
 */
using System.Collections.Generic;
using DorleRaLibS.Base;

namespace DorleRaLibS.Domains.Peptides.Data.RunTypes
{
    public static class LcmsRunTypes
    {
        public const bool hasXlinkLibrary = false;

        /// <summary>
        /// The order built here is the order GetNames shows and the order GetTypeFromName searches.
        /// With every switch on and a non-public build, the list holds 16 types.
        /// </summary>
        private static LcmsRunType[] InitTypes()
        {
            List<LcmsRunType> arr = new List<LcmsRunType>()
            {
                standard,
                reporterIonMs2,
                reporterIonMs3,
                neuCode,
                boxCar,
                timsDda,
            };
            if (DorleRaConstants.hasLibraryDia)
            {
                arr.Add(diaLibrary);
                arr.Add(diaTimsLibrary);
                if (DorleRaConstants.hasLibraryBoxcarDia)
                    arr.Add(diaBoxcarLibrary);
            }

            if (DorleRaConstants.hasNoLibraryDia)
            {
                arr.Add(diaNoLibrary);
                arr.Add(diaTimsNoLibrary);
                if (DorleRaConstants.hasNoLibraryBoxcarDia)
                    arr.Add(diaBoxcarNoLibrary);
            }

            if (DorleRaConstants.hasFaims)
            {
                arr.Add(faimsStandard);
                arr.Add(faimsReporterIonMs2);
                arr.Add(faimsReporterIonMs3);
            }

            if (!Utils.BuildType.publicVersion)
            {
                arr.Add(quantificationOnly);
            }

            return arr.ToArray();
        }

        /// <summary>
        /// The match ignores case, and surrounding whitespace is trimmed from the argument only, so
        /// " boxcar " finds the BoxCar type. Null, empty or all-space input returns null, as does
        /// any name not among the types in allTypes.
        /// </summary>
        public static LcmsRunType GetTypeFromName(string name)
        {
            if (name == null) return null;
            name = name.Trim();
            if (string.IsNullOrEmpty(name)) return null;
            foreach (LcmsRunType type in allTypes)
            {
                if (type.Name.ToLower().Equals(name.ToLower())) return type;
            }

            return null;
        }

        public static List<string> GetNames()
        {
            List<string> names = new List<string>();
            foreach (LcmsRunType type in allTypes)
            {
                names.Add(type.Name);
            }

            return names;
        }

        /// <summary>
        /// Returns one parameter set per registered type in allTypes order, so entry i belongs to
        /// the name at index i of GetNames.
        /// </summary>
        public static List<BaseLibS.Param.Parameters> GetParameters()
        {
            List<BaseLibS.Param.Parameters> parameters = new List<BaseLibS.Param.Parameters>();
            foreach (LcmsRunType type in allTypes)
            {
                parameters.Add(type.GetParameters());
            }

            return parameters;
        }

        public static readonly LcmsRunType standard = new Standard();
        public static readonly LcmsRunType quantificationOnly = new QuantificationOnly();
        public static readonly LcmsRunType reporterIonMs2 = new ReporterIonMs2();
        public static readonly LcmsRunType reporterIonMs3 = new ReporterIonMs3();
        public static readonly LcmsRunType quantificationOnlyNoCalib = new QuantificationOnlyNoCalib();
        public static readonly LcmsRunType timsDda = new TimsDda();
        public static readonly LcmsRunType neuCode = new NeuCode();
        public static readonly LcmsRunType boxCar = new Boxcar();
        public static readonly LcmsRunType diaLibrary = new DiaLibrary();
        public static readonly LcmsRunType diaNoLibrary = new DiaNoLibrary();
        public static readonly LcmsRunType diaTimsLibrary = new DiaTimsLibrary();
        public static readonly LcmsRunType diaTimsNoLibrary = new DiaTimsNoLibrary();
        public static readonly LcmsRunType diaBoxcarLibrary = new DiaBoxcarLibrary();
        public static readonly LcmsRunType diaBoxcarNoLibrary = new DiaBoxcarNoLibrary();

        public static readonly LcmsRunType faimsStandard = new FaimsStandard();
        public static readonly LcmsRunType faimsReporterIonMs2 = new FaimsReporterIonMs2();
        public static readonly LcmsRunType faimsReporterIonMs3 = new FaimsReporterIonMs3();

        /// <summary>
        /// This field must stay declared after every field InitTypes reads. Static initializers run
        /// in textual order, so moving it higher would fill the registry with nulls.
        /// </summary>
        public static readonly LcmsRunType[] allTypes = InitTypes();
    }
}
