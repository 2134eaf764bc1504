using System;
using System.Collections.Generic;
using System.IO;
using BaseLibS.Util;
using DorleRaLibS.Masses;

namespace DorleRaLibS.Domains.Metabolites.Features
{
    public class IsotopePatternM
    {
        /// <summary>
        /// NaN marks "not set"; the Mass getter throws while it holds, and MassUnchecked returns it
        /// as is.
        /// </summary>
        private double mass = double.NaN;

        /// <summary>
        /// Key: mass combination type (0 = monoisotopic, 1 = mis1, 2 = mis2, 3 = mis3...)
        /// Value: Members of the cluster (indices of features) for this mass combination
        /// </summary>
        public Dictionary<IsotopeCombination, int[]> Members { get; set; }

        /// <summary>
        /// Molecular formula shared by all features
        /// </summary>
        public string BaseFormula { get; set; }

        /// <summary>
        /// Charge state
        /// </summary>
        public int Charge { get; set; }

        public int Npoints { get; set; }
        public int Niso { get; set; }
        public int Nscans { get; set; }

        /// <summary>
        /// Mass of the summed isotope pattern
        /// </summary>
        public double UncalibratedMass { get; set; }

        /// <summary>
        /// Saved intensity after feature detection. The intensity depends on the saved mass after mass recalibration. This intensity
        /// should be used by downstream processing.
        /// </summary>
        public double Intensity { get; set; }

        public double IntensityCorrection { get; set; }

        /// <summary>
        /// Retention time (apex)
        /// </summary>
        public double RetentionTime { get; set; }

        /// <summary>
        /// Start RetentionTime
        /// </summary>
        public double RetentionTimeMin { get; set; }

        /// <summary>
        /// End RetentionTime
        /// </summary>
        public double RetentionTimeMax { get; set; }

        /// <summary>
        /// Nominal resolution (M/dM where M is UncalibratedMass and dM the peak width at half maximum)
        /// </summary>
        public double Resolution { get; set; }

        /// <summary>
        /// Peak duration (FWHM)
        /// </summary>
        public double RetentionTimeFwhm { get; set; }



        /// <summary>
        ///   Initializes a new instance from the specified <see cref="BinaryReader" />.
        /// </summary>
        /// <param name="reader">The reader.</param>
        public IsotopePatternM(BinaryReader reader)
        {
            // The field order read here must match Write exactly, field for field and type for
            // type; changing one side without the other corrupts every later field.
            int isoCount = reader.ReadInt32();
            Members = new Dictionary<IsotopeCombination, int[]>();
            for (int i = 0; i < isoCount; i++)
            {
                int key = reader.ReadInt32();
                int[] members = FileUtils.ReadInt32Array(reader);
                // Add throws on a repeated key, so a stream with the same isotope combination
                // twice fails to load.
                Members.Add(IntToIsotopeCombination(key), members);
            }

            BaseFormula = reader.ReadString();
            Charge = reader.ReadInt32();
            Intensity = reader.ReadDouble();
            IntensityCorrection = reader.ReadDouble();
            mass = reader.ReadDouble();
            UncalibratedMass = reader.ReadDouble();
            RetentionTime = reader.ReadDouble();
            Npoints = reader.ReadInt32();
            Niso = reader.ReadInt32();
            Nscans = reader.ReadInt32();
            Resolution = reader.ReadDouble();
            RetentionTimeMin = reader.ReadDouble();
            RetentionTimeMax = reader.ReadDouble();
            RetentionTimeFwhm = reader.ReadDouble();
        }

        /// <summary>
        ///   Initializes a new instance of the <see cref="IsotopePatternM" /> class.
        /// </summary>
        public IsotopePatternM()
        {
        }


        public void SetRetentionTimeMinMax(double min, double max)
        {
            RetentionTimeMin = min;
            RetentionTimeMax = max;
        }

        /// <summary>
        /// Negative if the bounds were set in reverse; both default to 0, giving 0 when unset.
        /// </summary>
        public double RetentionTimeLength => RetentionTimeMax - RetentionTimeMin;

        public double Mass
        {
            get
            {
                if (double.IsNaN(mass))
                {
                    // Callers that may run before the mass is assigned should read MassUnchecked
                    // and test for NaN instead.
                    throw new Exception("Mass is not set.");
                }
                return mass;
            }
            set => mass = value;
        }

        public double MassUnchecked => mass;


        /// <summary>
        ///   Writes this instance to the specified writer.
        /// </summary>
        /// <param name="writer">The writer.</param>
        public void Write(BinaryWriter writer)
        {
            writer.Write(Members.Count);
            foreach (KeyValuePair<IsotopeCombination, int[]> pair in Members)
            {
                writer.Write(IsotopeCombinationToInt(pair.Key));
                FileUtils.Write(pair.Value, writer);
            }

            // BinaryWriter throws on a null string, so BaseFormula must be set before writing.
            writer.Write(BaseFormula);
            writer.Write(Charge);
            writer.Write(Intensity);
            writer.Write(IntensityCorrection);
            // Writes the raw field, so an unset mass is stored as NaN and reads back as NaN,
            // keeping Mass throwing until it is set.
            writer.Write(mass);
            writer.Write(UncalibratedMass);
            writer.Write(RetentionTime);
            writer.Write(Npoints);
            writer.Write(Niso);
            writer.Write(Nscans);
            writer.Write(Resolution);
            writer.Write(RetentionTimeMin);
            writer.Write(RetentionTimeMax);
            writer.Write(RetentionTimeFwhm);
        }

        /// <summary>
        ///   Converts the isotope combination to its integer value.
        /// </summary>
        /// <param name="key">The key.</param>
        private static int IsotopeCombinationToInt(IsotopeCombination key) => (int)key;

        /// <summary>
        ///   Converts to isotopecombination.
        /// </summary>
        /// <param name="key">The key.</param>
        private static IsotopeCombination IntToIsotopeCombination(int key) => (IsotopeCombination)key;

        /// <summary>
        ///   Gets the monoisotopic members.
        /// </summary>
        public int[] GetMonoisotopicMembers() => Members[IsotopeCombination.Monoisotope];

        /// <summary>
        ///   Gets the members.
        /// </summary>
        public int[] GetMembers()
        {
            List<int> combinedMembers = new List<int>();
            // Concatenates members of every isotope combination in dictionary enumeration order,
            // which is not guaranteed to follow the combination values; an index shared by two
            // combinations appears twice.
            foreach (int[] list in Members.Values)
            {
                combinedMembers.AddRange(list);
            }
            return combinedMembers.ToArray();
        }
    }
}
