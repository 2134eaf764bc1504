/*
 * Holds the outcome of matching one library entry against a single run, along with what is needed
 * to quantify that match and to write it in binary form. The matching constructor copies the apex
 * scan index, the mobility index and the match scores from BestValues. It then makes one call to
 * DiaSliceData.MatchFromLibrary2 at that same scan and mobility index and deconstructs the result
 * into the fragment and precursor intensities, mass errors and masses. GetIntensity and
 * GetIntensities turn the stored values into numbers for a quant method, and both use
 * GetFragIntensitiesForQuant and GetPrecIntensityForQuant to pick the Local, Apex or Sum variant.
 * The BinaryReader constructor and Write must go through the same fixed field order.
 */
using System;
using System.Linq;
using System.IO;
using BaseLibS.Graph;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Ms;
using BaseLibS.Util;
using DorleRaLibS.Domains.Peptides.Dia.Data;

namespace DorleRaLibS.Domains.Peptides.Dia.Library
{
    /// <summary>
    /// Holds one library entry's best match in a single run, along with what is needed to quantify
    /// it and to save it in binary form.
    /// </summary>
    [Serializable]
    public class DiaLibraryMatch
    {
        /// <summary>
        /// Set from best.maxScore, which is cast to float.
        /// </summary>
        public float Score
        {
            get;set;
        }

        /// <summary>
        /// The matching constructor does not set this, so it stays 0 until it is assigned. It is
        /// still written and read in binary form.
        /// </summary>
        public float SecondScore
        {
            get; set;
        }

        public float IntensityCorr
        {
            get; set;
        }

        /// <summary>
        /// This is the array that GetFragIntensitiesForQuant returns for Local, and it comes from
        /// MatchFromLibrary2.
        /// </summary>
        public float[] FragIntensities
        {
            get; set;
        }

        /// <summary>
        /// Returned for Apex by GetFragIntensitiesForQuant.
        /// </summary>
        public float[] ApexFragIntensities
        {
            get; set;
        }

        /// <summary>
        /// Returned for Sum by GetFragIntensitiesForQuant.
        /// </summary>
        public float[] SumFragIntensities
        {
            get; set;
        }

        public float SpearmanIntensityCorr
        {
            get; set;
        }

        /// <summary>
        /// MlScore, Qvalue and Pep are not set by the matching constructor and remain 0 until
        /// assigned.
        /// </summary>
        public float MlScore
        {
            get; set;
        }

        public float Qvalue
        {
            get; set;
        }

        public float Pep
        {
            get; set;
        }   

        /// <summary>
        /// Equal to best.maxScanInd, and also used as the index into the rts array that sets Rt.
        /// </summary>
        public int ScanInd
        {
            get; set;
        }

        /// <summary>
        /// Equal to best.maxImsInd, and passed to ind2K0Inv to get K0Inv.
        /// </summary>
        public int ImsInd
        {
            get; set;
        }     
        
        public int PrecMatchProfileInd
        {
            get; set;
        }

        /// <summary>
        /// Comes from MatchFromLibrary2, which is given fragInds and profileInds. These arrays line
        /// up index by index with calcFragMasses.
        /// </summary>
        public int[] FragMatchProfileInds
        {
            get; set;
        }

        /// <summary>
        /// The array from BestValues is stored by reference, so both objects share the same array.
        /// </summary>
        public float[] FragMatchScores
        {
            get; set;
        }

        public bool[] FragMatchBefore
        {
            get; set;
        }

        public float PrecMatchScore
        {
            get;set;
        }

        public bool PrecMatchBefore
        {
            get;set;
        }

        /// <summary>
        /// Stored as the caller passed it, and not copied.
        /// </summary>
        public float[] LibFragIntensities
        {
            get; set;
        }

        public bool IsDecoy
        {
            get; set;
        }

        /// <summary>
        /// Taken from rts at ScanInd. An rts array shorter than best.maxScanInd + 1 throws
        /// IndexOutOfRangeException in the constructor.
        /// </summary>
        public float Rt
        {
            get; set;
        }

        public float LibraryRt
        {
            get; set;
        }        
        
        public float K0Inv
        {
            get; set;
        }

        public float LibraryK0Inv
        {
            get; set;
        }

        /// <summary>
        /// The same value is passed to MatchFromLibrary2 as the reference for the precursor mass
        /// error.
        /// </summary>
        public double CalcPrecMass
        {
            get; set;
        }
        
        public double[] CalcFragMasses
        {
            get; set;
        }

        /// <summary>
        /// Filled from MatchFromLibrary2 together with the calibrated and uncalibrated precursor
        /// masses.
        /// </summary>
        public double PrecMassErrorPpm
        {
            get; set; 
        }

        public double CalibratedPrecMass
        {
            get; set;
        }

        public double UncalibratedPrecMass
        {
            get; set;
        }

        public double[] UncalibratedFragMasses
        {
            get; set;
        }

        public double[] CalibratedFragMasses
        {
            get; set;
        }

        public double[] FragMassErrorsPpm
        {
            get; set;
        }

        public int PrecursorPeakLen
        {
            get; set;
        }

        public int[] FragPeakLen
        {
            get; set;
        }

        public bool PrecursorIso
        {
            get; set;
        }

        public bool[] FragIso
        {
            get; set;
        }

        public string Sequence 
        { 
            get;set;
        }
        
        /// <summary>
        /// Parsed from the modification string. The first element of the tuple that FromString
        /// returns is discarded.
        /// </summary>
        public PeptideModificationState Modifications 
        { 
            get;set;
        }

        public string[] Proteins
        {
            get;set;
        }

        public string[] FragAnnot
        {
            get;set;
        }

        public int Charge
        {
            get; set;
        }

        /// <summary>
        /// Narrowed from the double that the constructor receives.
        /// </summary>
        public float LibraryScore 
        { 
            get;set;
        }

        public int LibraryFragmentOverlap
        {
            get; set;
        }
        
        public int SampleFragmentOverlap
        {
            get; set;
        }

        public int LibraryInd
        {
            get; set;
        }

        public int MissedCleavages
        {
            get; set;
        }

        public float PrecIntensity
        {
            get; set;
        }
        public float ApexPrecIntensity
        {
            get; set;
        }
        public float SumPrecIntensity
        {
            get; set;
        }

        /// <summary>
        /// Non-imputed fragment values. GetIntensities uses these for SummedMs2Intensities,
        /// Ms2Intensities4, Ms1AreaMs2Intensities and Ms1AreaMs2Intensities3.
        /// </summary>
        public float[] QuantFragIntensities
        {
            get; set;
        }

        /// <summary>
        /// GetIntensity sums this array for every Ms2-based method, and GetIntensities uses it for
        /// Ms2Intensities3, Ms2Intensities3imputed and Ms1AreaMs2Intensities4.
        /// </summary>
        public float[] QuantFragIntensitiesImputed
        {
            get; set;
        }

        /// <summary>
        /// No method here reads this array. It is only stored and serialized.
        /// </summary>
        public string[] QuantFragIntensityAnnots
        {
            get; set;
        }

        /// <summary>
        /// The match is taken at best.maxScanInd and best.maxImsInd, so rts must be indexed by the
        /// same scan numbering, and fragInds, profileInds and calcFragMasses should line up index
        /// by index.
        /// </summary>
        public DiaLibraryMatch(BestValues best, DiaSliceData sliceData, LibraryEntry e, float[] libFragIntensities, string[] fragAnnot, double libraryRt, Func<int, double> ind2K0Inv, double libraryK0Inv, double calcPrecMass, double[] calcFragMasses, string sequence, string modifications, int charge, int libraryInd, double libraryScore, int libraryFragmentOverlap, int sampleFragmentOverlap, int[] fragInds, int[] profileInds, IDiaMzRecalibrationData precMzRecalData, IDiaMzRecalibrationData fragMzRecalData, double[] rts)
        {
            // The apex fields are assigned first, and the deconstruction below is evaluated at the
            // same best.maxScanInd and best.maxImsInd, so every per-match intensity refers to one
            // point.
            this.Score = (float)best.maxScore;
            this.ScanInd = best.maxScanInd;
            this.ImsInd = best.maxImsInd;
            // FragMatchScores and FragMatchBefore share the arrays held by best rather than
            // copying them.
            this.FragMatchScores = best.fragMatchScores;
            this.FragMatchBefore = best.fragMatchBefore;
            this.PrecMatchScore = (float)best.precMatchScore;
            this.PrecMatchBefore = best.precMatchBefore;

            (this.FragMatchProfileInds, this.FragMassErrorsPpm, this.FragIntensities, this.ApexFragIntensities, this.SumFragIntensities, this.CalibratedFragMasses, this.UncalibratedFragMasses, (this.FragPeakLen, this.FragIso, this.PrecMatchProfileInd, this.PrecMassErrorPpm, this.CalibratedPrecMass, this.UncalibratedPrecMass, this.PrecursorPeakLen, (this.PrecIntensity, this.ApexPrecIntensity, this.SumPrecIntensity, this.PrecursorIso))) = sliceData.MatchFromLibrary2(best.maxScanInd, best.maxImsInd, fragInds, profileInds, calcFragMasses, calcPrecMass, precMzRecalData, fragMzRecalData);

            // Assigned after MatchFromLibrary2. That call does not receive the library
            // intensities.
            this.LibFragIntensities = libFragIntensities;

            // IsDecoy, Proteins and MissedCleavages come from the library entry e. All other
            // identity fields come from separate arguments.
            this.IsDecoy = e.IsDecoy;
            // rts must be indexed by the same scan numbering as best.maxScanInd.
            this.Rt = (float)rts[best.maxScanInd];
            this.LibraryRt = (float)libraryRt;
            // Without a mobility mapping, K0Inv is stored as 0.
            this.K0Inv = (float)(ind2K0Inv != null ? ind2K0Inv(best.maxImsInd) : 0);
            this.LibraryK0Inv = (float)libraryK0Inv;
            this.CalcPrecMass = calcPrecMass;
            this.CalcFragMasses = calcFragMasses;
            this.Sequence = sequence;
            (_, this.Modifications) = PeptideModificationState.FromString(modifications);            
            // The entry's protein array is shared by reference.
            this.Proteins = e.Proteins;
            this.Charge = charge;
            this.LibraryInd = libraryInd;
            this.LibraryScore = (float)libraryScore;
            this.LibraryFragmentOverlap = libraryFragmentOverlap;
            // Note the singular property name MissedCleavage on the entry.
            this.MissedCleavages = e.MissedCleavage;
            this.FragAnnot = fragAnnot;
            // The quantification arrays start out empty and are not filled here, so the Ms2
            // methods in GetIntensity and GetIntensities give 0 or empty results until they are
            // set.
            this.QuantFragIntensities = new float[0];
            this.QuantFragIntensitiesImputed = new float[0];
            this.QuantFragIntensityAnnots = new string[0];
            // Assigned last. The order of these simple assignments does not matter, because none
            // of them reads another.
            this.SampleFragmentOverlap = sampleFragmentOverlap;
        }

        /// <summary>
        /// Reduces the match to one number for the chosen quant method, and throws for any method
        /// not listed.
        /// </summary>
        public double GetIntensity(DiaQuantMethod diaQuantMethod, int diaTopNForQuant, DiaFeatureQuantMethod featureQuantMethod)
        {
            // Any diaQuantMethod value not listed falls to the default branch and throws.
            switch (diaQuantMethod)
            {
                case DiaQuantMethod.Ms1Area:
                    // The float precursor value is widened to double on return.
                    return this.GetPrecIntensityForQuant(featureQuantMethod);
                case DiaQuantMethod.SummedMs2IntensitiesTopNMatched:
                    {
                        // An unlisted featureQuantMethod throws here, inside
                        // GetFragIntensitiesForQuant.
                        var arr = this.GetFragIntensitiesForQuant(featureQuantMethod);
                        // Sums the first diaTopNForQuant entries of the chosen fragment array as
                        // it is ordered, not sorted by size. For example, with five intensities
                        // and diaTopNForQuant 3, only elements 0 to 2 count. A shorter array is
                        // summed whole.
                        return (arr.Length > diaTopNForQuant ? arr.SubArray(diaTopNForQuant) : arr).Sum();
                    }
                case DiaQuantMethod.SummedMs2Intensities:
                case DiaQuantMethod.Ms2Intensities3:
                case DiaQuantMethod.Ms2Intensities4:
                case DiaQuantMethod.Ms2Intensities3imputed:
                    // All four of these methods sum the imputed values, even though GetIntensities
                    // uses the non-imputed array for some of them.
                    return this.QuantFragIntensitiesImputed.Sum();
                // Adds the imputed fragment sum to the chosen precursor value. For example,
                // imputed {2, 3} with a precursor of 10 gives 15.
                case DiaQuantMethod.Ms1AreaMs2Intensities:
                case DiaQuantMethod.Ms1AreaMs2Intensities3:
                case DiaQuantMethod.Ms1AreaMs2Intensities4:
                    return this.QuantFragIntensitiesImputed.Sum() + this.GetPrecIntensityForQuant(featureQuantMethod);
                default:
                    // The exception message gives no hint of which value caused it.
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Returns a vector of values for the chosen quant method, so its length depends on the
        /// method. Ms2Intensities4 and Ms2Intensities3imputed hand back the stored arrays
        /// themselves, not copies.
        /// </summary>
        public float[] GetIntensities(DiaQuantMethod diaQuantMethod, int diaTopNForQuant, DiaFeatureQuantMethod featureQuantMethod)
        {
            switch (diaQuantMethod)
            {
                case DiaQuantMethod.Ms1Area:
                    // A single-element vector holding the chosen precursor value.
                    return new float[] { this.GetPrecIntensityForQuant(featureQuantMethod) };
                case DiaQuantMethod.SummedMs2IntensitiesTopNMatched:
                    {
                        var arr = this.GetFragIntensitiesForQuant(featureQuantMethod);
                        // The same top-N prefix sum as in GetIntensity, returned as a one-element
                        // array.
                        return new float[] { (arr.Length > diaTopNForQuant ? arr.SubArray(diaTopNForQuant) : arr).Sum() };
                    }
                case DiaQuantMethod.SummedMs2Intensities:
                    // Sum of an empty array is 0, so before the quant arrays are filled this
                    // returns {0}.
                    return new float[] { this.QuantFragIntensities.Sum() };
                case DiaQuantMethod.Ms2Intensities3:
                    return new float[] { this.QuantFragIntensitiesImputed.Sum() };
                case DiaQuantMethod.Ms2Intensities4:
                    // A caller that edits the returned array changes this match's stored values.
                    return this.QuantFragIntensities;
                case DiaQuantMethod.Ms2Intensities3imputed:
                    return this.QuantFragIntensitiesImputed;
                case DiaQuantMethod.Ms1AreaMs2Intensities:
                    // Two elements, with the precursor first and the fragment sum second. For
                    // example, precursor 10 and fragments {2, 3} give {10, 5}.
                    return new float[] { this.GetPrecIntensityForQuant(featureQuantMethod), this.QuantFragIntensities.Sum() };
                case DiaQuantMethod.Ms1AreaMs2Intensities3:
                    // Fragment values come first and the precursor value goes last.
                    return ArrayUtils.Concat(this.QuantFragIntensities, this.GetPrecIntensityForQuant(featureQuantMethod));
                case DiaQuantMethod.Ms1AreaMs2Intensities4:
                    // The length is the imputed array length plus one. For example, imputed {2, 3}
                    // with precursor 10 gives {2, 3, 10}.
                    return ArrayUtils.Concat(this.QuantFragIntensitiesImputed, this.GetPrecIntensityForQuant(featureQuantMethod));
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Local, Apex and Sum choose which stored fragment array to use. Any other value throws.
        /// </summary>
        public float[] GetFragIntensitiesForQuant(DiaFeatureQuantMethod method)
        {
            // Returns the stored array itself, so changes to the result show up in this match.
            switch (method)
            {
                case DiaFeatureQuantMethod.Local:
                    return this.FragIntensities;
                case DiaFeatureQuantMethod.Apex:
                    return this.ApexFragIntensities;
                case DiaFeatureQuantMethod.Sum:
                    return this.SumFragIntensities;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Same Local, Apex and Sum choice as for fragments, applied to the precursor.
        /// </summary>
        public float GetPrecIntensityForQuant(DiaFeatureQuantMethod method)
        {
            // Returns one scalar, so unlike the fragment version it shares no state with the
            // caller.
            switch (method)
            {
                case DiaFeatureQuantMethod.Local:
                    return this.PrecIntensity;
                case DiaFeatureQuantMethod.Apex:
                    return this.ApexPrecIntensity;
                case DiaFeatureQuantMethod.Sum:
                    return this.SumPrecIntensity;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Reads fields in exactly the order Write puts them out. Adding or reordering a field in
        /// one method without the other corrupts every value read after it.
        /// </summary>
        public DiaLibraryMatch(BinaryReader reader)
        {
            // Scalars are read with BinaryReader primitives of the same width Write used, which is
            // float for Score. A float read where Write put a double would shift every later
            // field.
            this.Score = reader.ReadSingle();
            this.SecondScore = reader.ReadSingle();
            this.IntensityCorr = reader.ReadSingle();
            // Arrays go through FileUtils read helpers, which must match the FileUtils.Write
            // overloads used for the same fields in Write.
            this.FragIntensities = FileUtils.ReadSingleArray(reader);
            this.ApexFragIntensities = FileUtils.ReadSingleArray(reader);
            this.SumFragIntensities = FileUtils.ReadSingleArray(reader);
            this.SpearmanIntensityCorr = reader.ReadSingle();
            this.MlScore = reader.ReadSingle();
            this.Qvalue = reader.ReadSingle();
            this.Pep = reader.ReadSingle();
            this.ScanInd = reader.ReadInt32();
            this.ImsInd = reader.ReadInt32();
            this.PrecMatchProfileInd = reader.ReadInt32();
            this.FragMatchProfileInds = FileUtils.ReadInt32Array(reader);
            this.FragMatchScores = FileUtils.ReadSingleArray(reader);
            this.FragMatchBefore = FileUtils.ReadBooleanArray(reader);
            this.PrecMatchScore = reader.ReadSingle();
            this.PrecMatchBefore = reader.ReadBoolean();
            this.LibFragIntensities = FileUtils.ReadSingleArray(reader);
            this.IsDecoy = reader.ReadBoolean();
            this.Rt = reader.ReadSingle();
            this.LibraryRt = reader.ReadSingle();
            this.K0Inv = reader.ReadSingle();
            this.LibraryK0Inv = reader.ReadSingle();
            this.CalcPrecMass = reader.ReadDouble();
            this.CalcFragMasses = FileUtils.ReadDoubleArray(reader);
            this.PrecMassErrorPpm = reader.ReadDouble();
            this.CalibratedPrecMass = reader.ReadDouble();
            this.UncalibratedPrecMass = reader.ReadDouble();
            this.FragMassErrorsPpm = FileUtils.ReadDoubleArray(reader);
            this.CalibratedFragMasses = FileUtils.ReadDoubleArray(reader);
            this.UncalibratedFragMasses = FileUtils.ReadDoubleArray(reader);
            // BinaryReader.ReadString reads the length-prefixed string that
            // BinaryWriter.Write(string) produces.
            this.Sequence = reader.ReadString();
            // Modifications must not be null when Write is called, because Write calls its Write
            // method directly.
            this.Modifications = PeptideModificationState.Read(reader);
            this.Proteins = FileUtils.ReadStringArray(reader);
            this.FragAnnot = FileUtils.ReadStringArray(reader);
            this.Charge = reader.ReadInt32();
            this.LibraryInd = reader.ReadInt32();
            // The stream order differs from the declaration order, so follow Write and not the
            // property list when adding fields.
            this.PrecursorPeakLen = reader.ReadInt32();
            this.FragPeakLen = FileUtils.ReadInt32Array(reader);
            this.PrecursorIso = reader.ReadBoolean();
            this.FragIso = FileUtils.ReadBooleanArray(reader);
            this.PrecIntensity = reader.ReadSingle();
            this.ApexPrecIntensity = reader.ReadSingle();
            this.SumPrecIntensity = reader.ReadSingle();
            // Written with FileUtils.Write, read back with ReadFloatArray. Both must agree on the
            // float array layout.
            this.QuantFragIntensities = FileUtils.ReadFloatArray(reader);
            this.QuantFragIntensitiesImputed = FileUtils.ReadFloatArray(reader);
            this.QuantFragIntensityAnnots = FileUtils.ReadStringArray(reader);
            // LibraryScore, the two overlap counts and MissedCleavages sit at the end of each
            // record, in that order.
            this.LibraryScore = reader.ReadSingle();
            this.LibraryFragmentOverlap = reader.ReadInt32();
            this.SampleFragmentOverlap = reader.ReadInt32();
            this.MissedCleavages = reader.ReadInt32();
        }

        /// <summary>
        /// Mirror of the BinaryReader constructor; keep the two orders the same.
        /// </summary>
        public void Write(BinaryWriter writer)
        {
            // Every property is written, including the scores that the matching constructor leaves
            // at 0.
            writer.Write(this.Score);
            writer.Write(this.SecondScore);
            writer.Write(this.IntensityCorr);
            // Each array must use the FileUtils overload that the reader's matching Read helper
            // expects for its element type.
            FileUtils.Write(this.FragIntensities, writer);
            FileUtils.Write(this.ApexFragIntensities, writer);
            FileUtils.Write(this.SumFragIntensities, writer);
            writer.Write(this.SpearmanIntensityCorr);
            writer.Write(this.MlScore);
            writer.Write(this.Qvalue);
            writer.Write(this.Pep);
            writer.Write(this.ScanInd);
            writer.Write(this.ImsInd);
            writer.Write(this.PrecMatchProfileInd);
            FileUtils.Write(this.FragMatchProfileInds, writer);
            FileUtils.Write(this.FragMatchScores, writer);
            FileUtils.Write(this.FragMatchBefore, writer);
            writer.Write(this.PrecMatchScore);
            writer.Write(this.PrecMatchBefore);
            FileUtils.Write(this.LibFragIntensities, writer);
            writer.Write(this.IsDecoy);
            writer.Write(this.Rt);
            writer.Write(this.LibraryRt);
            writer.Write(this.K0Inv);
            writer.Write(this.LibraryK0Inv);
            // CalcPrecMass and the precursor mass fields are doubles, unlike the float scores
            // before them.
            writer.Write(this.CalcPrecMass);
            FileUtils.Write(this.CalcFragMasses, writer);
            writer.Write(this.PrecMassErrorPpm);
            writer.Write(this.CalibratedPrecMass);
            writer.Write(this.UncalibratedPrecMass);
            FileUtils.Write(this.FragMassErrorsPpm, writer);
            FileUtils.Write(this.CalibratedFragMasses, writer);
            FileUtils.Write(this.UncalibratedFragMasses, writer);
            // Sequence must not be null, because BinaryWriter.Write(string) throws on null.
            writer.Write(Sequence);
            this.Modifications.Write(writer);
            FileUtils.Write(this.Proteins, writer);
            FileUtils.Write(this.FragAnnot, writer);
            writer.Write(this.Charge);
            writer.Write(this.LibraryInd);
            writer.Write(this.PrecursorPeakLen);
            FileUtils.Write(this.FragPeakLen, writer);
            writer.Write(this.PrecursorIso);
            FileUtils.Write(this.FragIso, writer);
            writer.Write(this.PrecIntensity);
            writer.Write(this.ApexPrecIntensity);
            writer.Write(this.SumPrecIntensity);
            // For a match made by the matching constructor and never filled, these write out as
            // empty arrays.
            FileUtils.Write(this.QuantFragIntensities, writer);
            FileUtils.Write(this.QuantFragIntensitiesImputed, writer);
            FileUtils.Write(this.QuantFragIntensityAnnots, writer);
            writer.Write(this.LibraryScore);
            writer.Write(this.LibraryFragmentOverlap);
            writer.Write(this.SampleFragmentOverlap);
            // Last field of the record. A reader that stops earlier leaves the stream misaligned
            // for the next record.
            writer.Write(this.MissedCleavages);
        }
    }
}
