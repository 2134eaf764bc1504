using System;
using System.Collections.Generic;
using BaseLibS.Param;

namespace DorleRaLibS.Domains.Peptides.Data.RunTypes
{
    /// <summary>
    /// One kind of LC-MS run a parameter group can hold. GetParameters gives the run type's own
    /// sub-parameters under the "Type" chooser; the helpers below build the parts that several
    /// run types share, under the names the group readers look them up by.
    /// </summary>
    [Serializable]
    public abstract class LcmsRunType
    {
        public abstract string Name { get; }
        public abstract bool UsesFasta { get; }
        public abstract bool UsesLibrary { get; }
        public abstract bool IsTims { get; }
        public abstract bool IsDia { get; }
        public abstract bool IsReporterQuant { get; }
        public abstract bool IsBoxcar { get; }
        public abstract bool IsFaims { get; }
        public abstract Parameters GetParameters();

        public override string ToString() => Name;

        /// <summary>
        /// "Multiplicity" index i stands for i + 1 channels, each with its labels. Only more than
        /// one channel offers "Max. labeled AAs".
        /// </summary>
        protected static Parameters CreateMultiplicityParam(IList<string> labelMods)
        {
            var subParams = new Parameters[3];
            for (int i = 0; i < subParams.Length; i++)
            {
                var labels = new Ms1LabelParam("Labels", i + 1) { Values = labelMods };
                subParams[i] = i == 0 ? new Parameters(labels) : new Parameters(labels, CreateMaxLabeledAasParam());
            }
            return new Parameters(new SingleChoiceWithSubParams("Multiplicity")
            {
                Values = new[] { "1", "2", "3" },
                SubParams = subParams,
                Help = "Select the number of labels (channels) in the sample, for example 1 for label-free and 2 or 3 for SILAC."
            });
        }

        protected static Parameter CreateMaxLabeledAasParam()
        {
            return new IntParam("Max. labeled AAs", 3)
            {
                Help = "The maximal number of labeled amino acids in a peptide."
            };
        }

        /// <summary>
        /// One row per label, in the column order that IsobaricLabelInfo(row) reads.
        /// </summary>
        protected static Parameter CreateIsobaricParam()
        {
            return new TableParam("Isobaric labels")
            {
                ColumnNames = new[] { "Internal label", "Terminal label", "Correction factor -2 [%]", "Correction factor -1 [%]",
                    "Correction factor +1 [%]", "Correction factor +2 [%]", "TMT like" },
                Help = "The isobaric labels of the channels with their isotope impurity corrections."
            };
        }

        /// <summary>
        /// "Library type" 0 takes DorleRa's peptide, evidence and msms files; 1 takes external
        /// library files.
        /// </summary>
        protected static Parameter[] GetDiaLibraryParameters()
        {
            return new Parameter[]
            {
                new SingleChoiceWithSubParams("Library type")
                {
                    Values = new[] { "DorleRa", "External" },
                    SubParams = new[]
                    {
                        new Parameters(new MultiFileParam("Peptide files"), new MultiFileParam("Evidence files"), new MultiFileParam("Msms files")),
                        new Parameters(new MultiFileParam("Libraries"))
                    },
                    Help = "The spectral library the DIA data are matched against."
                }
            };
        }
    }
}
