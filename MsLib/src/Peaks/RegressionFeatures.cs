/*
 * Holds one measurement's isotope-peak shape features, both raw and min-max normalized, and turns
 * them into tab-separated rows and SVM input vectors for the S, O, H or combined feature sets.
 * Callers fill the unnormalized fields, call NormalizeMinMax with a name-to-(min, max) dictionary
 * to fill the matching Norm fields, then build input with a GetSvmInput method. The
 * DenormalizeOutput methods map a model output back using the range stored under "#S/", "#O/" or
 * "#H/mass center pm". Each IsValid method checks exactly the fields that the GetString method
 * with the same suffix writes.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Num.Matrix;
using BaseLibS.Num.Vector;
using BaseLibS.Num;
using BaseLibS.Param;

namespace MsLib.Peaks
{
	public class RegressionFeatures
	{
		/// <summary>
		/// These strings are the keys looked up in the min-max dictionary and also the case labels
		/// of the private NormalizeMinMax, so both places must change together.
		/// </summary>
		private const string mass_center_pm = "mass center pm";
		private const string stddev_pm = "stddev pm";
		private const string height_pm = "height pm";
		private const string skewness_pm = "skewness pm";
		private const string kurtosis_pm = "kurtosis pm";

		private const string mass_center_pmp1 = "mass center pm+1";
		private const string stddev_pmp1 = "stddev pm+1";
		private const string height_pmp1 = "height pm+1";
		private const string skewness_pmp1 = "skewness pm+1";
		private const string kurtosis_pmp1 = "kurtosis pm+1";

		private const string d_mass_center_pmp1 = "D mass center pmpm+1";
		private const string d_stddev_pmp1 = "D stddev pmpm+1";
		private const string d_height_pmp1 = "D height pmpm+1";
		private const string d_skewness_pmp1 = "D skewness pmpm+1";
		private const string d_kurtosis_pmp1 = "D kurtosis pmpm+1";

		private const string mass_center_pmp2 = "mass center pm+2";
		private const string stddev_pmp2 = "stddev pm+2";
		private const string height_pmp2 = "height pm+2";
		private const string skewness_pmp2 = "skewness pm+2";
		private const string kurtosis_pmp2 = "kurtosis pm+2";

		private const string d_mass_center_pmp2 = "D mass center pmpm+2";
		private const string d_stddev_pmp2 = "D stddev pmpm+2";
		private const string d_height_pmp2 = "D height pmpm+2";
		private const string d_skewness_pmp2 = "D skewness pmpm+2";
		private const string d_kurtosis_pmp2 = "D kurtosis pmpm+2";

		private const string mdf = "MDF";
		private const string x2x1 = "X+2/X+1";

		/// <summary>
		/// These are the 27 names NormalizeMinMax walks through; each has a switch case, so the
		/// default branch throws only if a name is added here without a case.
		/// </summary>
		private readonly HashSet<string> featureNames = new HashSet<string>
		{
			mass_center_pm,
			stddev_pm,
			height_pm,
			skewness_pm,
			kurtosis_pm,

			mass_center_pmp1,
			stddev_pmp1,
			height_pmp1,
			skewness_pmp1,
			kurtosis_pmp1,

			d_mass_center_pmp1,
			d_stddev_pmp1,
			d_height_pmp1,
			d_skewness_pmp1,
			d_kurtosis_pmp1,

			mass_center_pmp2,
			stddev_pmp2,
			height_pmp2,
			skewness_pmp2,
			kurtosis_pmp2,

			d_mass_center_pmp2,
			d_stddev_pmp2,
			d_height_pmp2,
			d_skewness_pmp2,
			d_kurtosis_pmp2,

			mdf,
			x2x1
		};

		/// <summary>
		/// Unnormalized S Features
		/// </summary>
		public double centerMassPm;
		/// <summary>
		/// The IsValid, GetString and GetSvmInput methods use this rounded value rather than
		/// centerMassPm, which is only normalized.
		/// </summary>
		public double centerMassPmRounded;
		public double stddevPm;
		public double heightPm;
		public double skewnessPm;
		public double kurtosisPm;
		public double massDeficitFeature;
		public int centerIndPm2;
		public int maxIndPm2;
		public int npointsPm2;
		public double centerMassPm2;
		public double stddevPm2;
		public double heightPm2;
		public double skewnessPm2;
		public double kurtosisPm2;
		public double factorProportion;
		public double dMassPm2;
		public double dStddevPm2;
		public double dHeightPm2;
		public double dSkewnessPm2;
		public double dKurtosisPm2;

		/// <summary>
		/// Unnormalized O Features
		/// </summary>
		public double centerMassPm1;
		public double stddevPm1;
		public double heightPm1;
		public double skewnessPm1;
		public double kurtosisPm1;
		public double dMassPm1;
		public double dStddevPm1;
		public double dHeightPm1;
		public double dSkewnessPm1;
		public double dKurtosisPm1;

		/// <summary>
		/// Normalized S Features
		/// </summary>
		public double centerMassPmNorm;
		/// <summary>
		/// Normalized with the "mass center pm" range, the same min and max as centerMassPmNorm.
		/// </summary>
		public double centerMassPmRoundedNorm;
		public double stddevPmNorm;
		public double heightPmNorm;
		public double skewnessPmNorm;
		public double kurtosisPmNorm;
		public double massDeficitFeatureNorm;
		public int centerIndPm2Norm;
		public int maxIndPm2Norm;
		public int npointsPm2Norm;
		public double centerMassPm2Norm;
		public double stddevPm2Norm;
		/// <summary>
		/// The normalized height and D height fields for pm+1 and pm+2 are float, so these values
		/// drop to single precision before entering the double SVM vector.
		/// </summary>
		public float heightPm2Norm;
		public double skewnessPm2Norm;
		public double kurtosisPm2Norm;
		public double factorProportionNorm;
		public double dMassPm2Norm;
		public double dStddevPm2Norm;
		public float dHeightPm2Norm;
		public double dSkewnessPm2Norm;
		public double dKurtosisPm2Norm;

		/// <summary>
		/// Normalized O Features
		/// </summary>
		public double centerMassPm1Norm;
		public double stddevPm1Norm;
		public float heightPm1Norm;
		public double skewnessPm1Norm;
		public double kurtosisPm1Norm;
		public double dMassPm1Norm;
		public double dStddevPm1Norm;
		public float dHeightPm1Norm;
		public double dSkewnessPm1Norm;
		public double dKurtosisPm1Norm;

		/// <summary>
		/// True when none of the 17 fields written by GetStringS is NaN; centerMassPm and the pm+1
		/// group are not checked.
		/// </summary>
		public bool IsValidS()
		{
			return !double.IsNaN(centerMassPmRounded) &&
				!double.IsNaN(stddevPm) &&
				!double.IsNaN(heightPm) &&
				!double.IsNaN(skewnessPm) &&
				!double.IsNaN(kurtosisPm) &&
				!double.IsNaN(centerMassPm2) &&
				!double.IsNaN(stddevPm2) &&
				!double.IsNaN(heightPm2) &&
				!double.IsNaN(skewnessPm2) &&
				!double.IsNaN(kurtosisPm2) &&
				!double.IsNaN(dMassPm2) &&
				!double.IsNaN(dStddevPm2) &&
				!double.IsNaN(dHeightPm2) &&
				!double.IsNaN(dSkewnessPm2) &&
				!double.IsNaN(dKurtosisPm2) &&
				!double.IsNaN(massDeficitFeature) &&
				!double.IsNaN(factorProportion);
		}

		/// <summary>
		/// Checks the 22 fields GetStringO writes; for the pm+1 group these are center mass, stddev
		/// and the D height, D skewness and D kurtosis values.
		/// </summary>
		public bool IsValidO()
		{
			return !double.IsNaN(centerMassPmRounded) &&
				!double.IsNaN(stddevPm) &&
				!double.IsNaN(heightPm) &&
				!double.IsNaN(skewnessPm) &&
				!double.IsNaN(kurtosisPm) &&
				!double.IsNaN(centerMassPm1) &&
				!double.IsNaN(stddevPm1) &&
				!double.IsNaN(dHeightPm1) &&
				!double.IsNaN(dSkewnessPm1) &&
				!double.IsNaN(dKurtosisPm1) &&
				!double.IsNaN(centerMassPm2) &&
				!double.IsNaN(stddevPm2) &&
				!double.IsNaN(heightPm2) &&
				!double.IsNaN(skewnessPm2) &&
				!double.IsNaN(kurtosisPm2) &&
				!double.IsNaN(dMassPm2) &&
				!double.IsNaN(dStddevPm2) &&
				!double.IsNaN(dHeightPm2) &&
				!double.IsNaN(dSkewnessPm2) &&
				!double.IsNaN(dKurtosisPm2) &&
				!double.IsNaN(massDeficitFeature) &&
				!double.IsNaN(factorProportion);
		}

		/// <summary>
		/// Checks only the rounded center mass and the MDF value, the two fields GetStringH and
		/// GetSvmInputH use.
		/// </summary>
		public bool IsValidH()
		{
			return !double.IsNaN(centerMassPmRounded) &&
				!double.IsNaN(massDeficitFeature);
		}

		/// <summary>
		/// Checks all 27 unnormalized features in the set written by GetStringAll.
		/// </summary>
		public bool IsValidAll()
		{
			return !double.IsNaN(centerMassPmRounded) &&
				!double.IsNaN(stddevPm) &&
				!double.IsNaN(heightPm) &&
				!double.IsNaN(skewnessPm) &&
				!double.IsNaN(kurtosisPm) &&
				!double.IsNaN(centerMassPm1) &&
				!double.IsNaN(stddevPm1) &&
				!double.IsNaN(heightPm1) &&
				!double.IsNaN(skewnessPm1) &&
				!double.IsNaN(kurtosisPm1) &&
				!double.IsNaN(dMassPm1) &&
				!double.IsNaN(dStddevPm1) &&
				!double.IsNaN(dHeightPm1) &&
				!double.IsNaN(dSkewnessPm1) &&
				!double.IsNaN(dKurtosisPm1) &&
				!double.IsNaN(centerMassPm2) &&
				!double.IsNaN(stddevPm2) &&
				!double.IsNaN(heightPm2) &&
				!double.IsNaN(skewnessPm2) &&
				!double.IsNaN(kurtosisPm2) &&
				!double.IsNaN(dMassPm2) &&
				!double.IsNaN(dStddevPm2) &&
				!double.IsNaN(dHeightPm2) &&
				!double.IsNaN(dSkewnessPm2) &&
				!double.IsNaN(dKurtosisPm2) &&
				!double.IsNaN(massDeficitFeature) &&
				!double.IsNaN(factorProportion);
		}

		/// <summary>
		/// Writes sequence, composition, charge and scan number, then the 17 S features in IsValidS
		/// order. Numbers use ToString() under the current culture. The row ends with a tab so the
		/// caller can append columns.
		/// </summary>
		public string GetStringS(string sequence, string atomicComposition, int charge, int scanNumber)
		{
			return sequence + "\t" + atomicComposition + "\t" + charge.ToString() + "\t"
				+ scanNumber.ToString() + "\t"
				+ centerMassPmRounded.ToString() + "\t" + stddevPm.ToString() + "\t" + heightPm.ToString() + "\t" + skewnessPm.ToString() + "\t" + kurtosisPm.ToString() + "\t" +
				centerMassPm2.ToString() + "\t" + stddevPm2.ToString() + "\t" + heightPm2.ToString() + "\t" + skewnessPm2.ToString() + "\t" + kurtosisPm2.ToString()
				+ "\t" + dMassPm2.ToString() + "\t" + dStddevPm2.ToString() + "\t" + dHeightPm2.ToString() +
				"\t" + dSkewnessPm2.ToString() + "\t" + dKurtosisPm2.ToString() + "\t" + massDeficitFeature.ToString() + "\t" + factorProportion.ToString() + "\t";
		}

		/// <summary>
		/// Same layout with 22 fields; unlike GetSvmInputO, the pm+1 group here uses the D height,
		/// D skewness and D kurtosis values instead of height, skewness and kurtosis.
		/// </summary>
		public string GetStringO(string sequence, string atomicComposition, int charge, int scanNumber)
		{
			return sequence + "\t" + atomicComposition + "\t" + charge.ToString() + "\t"
				+ scanNumber.ToString() + "\t"
				+ centerMassPmRounded.ToString() + "\t" + stddevPm.ToString() + "\t" + heightPm.ToString() +
				"\t" + skewnessPm.ToString() + "\t" + kurtosisPm.ToString() + "\t" +
				centerMassPm1.ToString() + "\t" + stddevPm1.ToString() + "\t" + dHeightPm1.ToString() +
				"\t" + dSkewnessPm1.ToString() + "\t" + dKurtosisPm1.ToString() + "\t" +
				centerMassPm2.ToString() + "\t" + stddevPm2.ToString() + "\t" + heightPm2.ToString() +
				"\t" + skewnessPm2.ToString() + "\t" + kurtosisPm2.ToString() + "\t" + dMassPm2.ToString() +
				"\t" + dStddevPm2.ToString() + "\t" + dHeightPm2.ToString() + "\t" + dSkewnessPm2.ToString() +
				"\t" + dKurtosisPm2.ToString() + "\t" + massDeficitFeature.ToString() + "\t" + factorProportion.ToString() + "\t";
		}

		public string GetStringH(string sequence, string atomicComposition, int charge, int scanNumber)
		{
			return sequence + "\t" + atomicComposition + "\t" + charge.ToString() + "\t"
				+ scanNumber.ToString() + "\t"
				+ centerMassPmRounded.ToString() + "\t" + massDeficitFeature.ToString() + "\t";
		}


		/// <summary>
		/// Order is the pm, pm+1, D pm+1, pm+2 and D pm+2 groups of five, then MDF and X+2/X+1.
		/// </summary>
		public string GetStringAll(string sequence, string atomicComposition, int charge, int scanNumber)
		{
			return sequence + "\t" + atomicComposition + "\t" + charge.ToString() + "\t"
				+ scanNumber.ToString() + "\t"
				+ centerMassPmRounded.ToString() + "\t" + stddevPm.ToString() + "\t" + heightPm.ToString() +
				"\t" + skewnessPm.ToString() + "\t" + kurtosisPm.ToString() + "\t" +
				centerMassPm1.ToString() + "\t" + stddevPm1.ToString() + "\t" +
				heightPm1.ToString() + "\t" + skewnessPm1.ToString() + "\t" + kurtosisPm1.ToString() + "\t"
				+ dMassPm1.ToString() + "\t" + dStddevPm1.ToString() + "\t" + dHeightPm1.ToString() +
				"\t" + dSkewnessPm1.ToString() + "\t" + dKurtosisPm1.ToString() + "\t" +
				centerMassPm2.ToString() + "\t" + stddevPm2.ToString() + "\t" + heightPm2.ToString() + "\t" +
				skewnessPm2.ToString() + "\t" + kurtosisPm2.ToString() + "\t" + dMassPm2.ToString() +
				"\t" + dStddevPm2.ToString() + "\t" + dHeightPm2.ToString() + "\t" + dSkewnessPm2.ToString() +
				"\t" + dKurtosisPm2.ToString() + "\t" + massDeficitFeature.ToString() + "\t" + factorProportion.ToString() + "\t";
		}

		/// <summary>
		/// Uses 17 normalized values in GetStringS order; only Norm fields are read, so without a
		/// prior NormalizeMinMax call they are still 0.
		/// </summary>
		public BaseVector GetSvmInputS()
		{
			return new DoubleArrayVector(new double[] {
				centerMassPmRoundedNorm, stddevPmNorm, heightPmNorm, skewnessPmNorm, kurtosisPmNorm,
				centerMassPm2Norm, stddevPm2Norm, heightPm2Norm, skewnessPm2Norm, kurtosisPm2Norm,
				dMassPm2Norm, dStddevPm2Norm, dHeightPm2Norm, dSkewnessPm2Norm, dKurtosisPm2Norm, massDeficitFeatureNorm, factorProportionNorm });
		}

		/// <summary>
		/// Uses 22 values: the pm group, the five pm+1 shape values, the pm+2 and D pm+2 groups,
		/// then MDF and X+2/X+1.
		/// </summary>
		public BaseVector GetSvmInputO()
		{
			return new DoubleArrayVector(new double[] {
				centerMassPmRoundedNorm, stddevPmNorm, heightPmNorm,
				skewnessPmNorm, kurtosisPmNorm,
				centerMassPm1Norm, stddevPm1Norm, heightPm1Norm,
				skewnessPm1Norm, kurtosisPm1Norm, centerMassPm2Norm, stddevPm2Norm, heightPm2Norm,
				skewnessPm2Norm, kurtosisPm2Norm, dMassPm2Norm, dStddevPm2Norm, dHeightPm2Norm,
				dSkewnessPm2Norm, dKurtosisPm2Norm, massDeficitFeatureNorm, factorProportionNorm });
		}

		public BaseVector GetSvmInputH()
		{
			return new DoubleArrayVector(new double[] {
				centerMassPmRoundedNorm, massDeficitFeatureNorm });
		}

		/// <summary>
		/// Only names present both in featureNames and in dict are normalized; Norm fields for
		/// absent names keep their previous value, which is 0 on a new object. Extra keys such as
		/// "#S/mass center pm" are ignored.
		/// </summary>
		public void NormalizeMinMax(Dictionary<string, Tuple<double, double>> dict)
		{
			foreach (string name in featureNames)
				if (dict.ContainsKey(name))
				{
					var dictValues = dict[name];
					var min = dictValues.Item1;
					var max = dictValues.Item2;
					NormalizeMinMax(min, max, name);
				}
		}

		/// <summary>
		/// Maps value v to (v - min) / (max - min), so min 500, max 2500 and a value of 1500 give
		/// 0.5. Values outside the range land below 0 or above 1. If max equals min, the double
		/// division yields NaN or infinity instead of throwing.
		/// </summary>
		private void NormalizeMinMax(double min, double max, string name)
		{
			switch (name)
			{
				// Both Norm fields share one scale because the rounded center mass uses the "mass
				// center pm" range as well.
				case mass_center_pm: { centerMassPmNorm = (centerMassPm - min) / (max - min); centerMassPmRoundedNorm = (centerMassPmRounded - min) / (max - min); break; }
				case stddev_pm: stddevPmNorm = (stddevPm - min) / (max - min); break;
				// The result passes through float; for heightPmNorm it is then widened back to
				// double.
				case height_pm: heightPmNorm = (float)((heightPm - min) / (max - min)); break;
				case skewness_pm: skewnessPmNorm = (skewnessPm - min) / (max - min); break;
				case kurtosis_pm: kurtosisPmNorm = (kurtosisPm - min) / (max - min); break;

				case mass_center_pmp1: centerMassPm1Norm = (centerMassPm1 - min) / (max - min); break;
				case stddev_pmp1: stddevPm1Norm = (stddevPm1 - min) / (max - min); break;
				case height_pmp1: heightPm1Norm = (float)((heightPm1 - min) / (max - min)); break;
				case skewness_pmp1: skewnessPm1Norm = (skewnessPm1 - min) / (max - min); break;
				case kurtosis_pmp1: kurtosisPm1Norm = (kurtosisPm1 - min) / (max - min); break;

				case d_mass_center_pmp1: dMassPm1Norm = (dMassPm1 - min) / (max - min); break;
				case d_stddev_pmp1: dStddevPm1Norm = (dStddevPm1 - min) / (max - min); break;
				case d_height_pmp1: dHeightPm1Norm = (float)((dHeightPm1 - min) / (max - min)); break;
				case d_skewness_pmp1: dSkewnessPm1Norm = (dSkewnessPm1 - min) / (max - min); break;
				case d_kurtosis_pmp1: dKurtosisPm1Norm = (dKurtosisPm1 - min) / (max - min); break;

				case mass_center_pmp2: centerMassPm2Norm = (centerMassPm2 - min) / (max - min); break;
				case stddev_pmp2: stddevPm2Norm = (stddevPm2 - min) / (max - min); break;
				case height_pmp2: heightPm2Norm = (float)((heightPm2 - min) / (max - min)); break;
				case skewness_pmp2: skewnessPm2Norm = (skewnessPm2 - min) / (max - min); break;
				case kurtosis_pmp2: kurtosisPm2Norm = (kurtosisPm2 - min) / (max - min); break;

				case d_mass_center_pmp2: dMassPm2Norm = (dMassPm2 - min) / (max - min); break;
				case d_stddev_pmp2: dStddevPm2Norm = (dStddevPm2 - min) / (max - min); break;
				case d_height_pmp2: dHeightPm2Norm = (float)((dHeightPm2 - min) / (max - min)); break;
				case d_skewness_pmp2: dSkewnessPm2Norm = (dSkewnessPm2 - min) / (max - min); break;
				case d_kurtosis_pmp2: dKurtosisPm2Norm = (dKurtosisPm2 - min) / (max - min); break;

				case mdf: massDeficitFeatureNorm = (massDeficitFeature - min) / (max - min); break;
				case x2x1: factorProportionNorm = (factorProportion - min) / (max - min); break;

				default: throw new Exception("Never get here: " + name);
			}
		}

		/// <summary>
		/// Inverts the min-max mapping: y * (max - min) + min, so y 0.5 with range 0 to 0.004 gives
		/// 0.002. The result is narrowed to float, and a missing key throws KeyNotFoundException.
		/// </summary>
		public float DenormalizeOutputS(double yS, Dictionary<string, Tuple<double, double>> dictionary)
		{
			var yVal = dictionary["#S/mass center pm"];
			var yMin = yVal.Item1;
			var yMax = yVal.Item2;
			return (float)(yS * (yMax - yMin) + yMin);
		}

		/// <summary>
		/// Same inverse mapping on the "#O/mass center pm" range.
		/// </summary>
		public float DenormalizeOutputO(double yS, Dictionary<string, Tuple<double, double>> dictionary)
		{
			var yVal = dictionary["#O/mass center pm"];
			var yMin = yVal.Item1;
			var yMax = yVal.Item2;
			return (float)(yS * (yMax - yMin) + yMin);
		}

		/// <summary>
		/// Same inverse mapping on the "#H/mass center pm" range.
		/// </summary>
		public float DenormalizeOutputH(double yS, Dictionary<string, Tuple<double, double>> dictionary)
		{
			var yVal = dictionary["#H/mass center pm"];
			var yMin = yVal.Item1;
			var yMax = yVal.Item2;
			return (float)(yS * (yMax - yMin) + yMin);
		}
	}
}
