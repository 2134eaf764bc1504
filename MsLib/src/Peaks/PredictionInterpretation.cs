/*
 * Converts normalized model predictions from tab-separated feature files back into per-element
 * atom counts and pairs each count with a prediction interval. GetPredictionInterpretation
 * unnormalizes the center mass and prediction columns of each data row. It turns them into a count
 * with PredictionToAtomCount, writes an extended copy of the row, and finally stores the interval
 * table under fileFolder. GetPredictionInterval reads that table back, so it needs an earlier
 * GetPredictionInterpretation run for the same charge, element and resolution.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using BaseLibS.Num;
using BaseLibS.Num.Vector;
using BaseLibS.Param;
using BaseLibS.Util;

namespace MsLib.Peaks
{
	public static class PredictionInterpretation
	{

		/// <summary>
		/// Both the interval writer and the reader build the file name
		/// charge{charge}_{element}_{resolution}_PredInterval.txt inside this folder, so the two
		/// name patterns must stay identical.
		/// </summary>
		private static readonly string fileFolder = Path.Combine(FileUtils.GetConfigPath(), "isotopicFineStructure");

		/// <summary>
		/// This Method reads from a features.txt file and  returns a list of all the values of a feature given in that file
		/// </summary>
		public static List<double> GetAllValuesForOneFeature(string featureName, string featureFilePath)
		{
			var featureValues = new List<double>();
			// Any line containing '#' anywhere counts as a header and re-selects the column; if
			// the name appears in several columns, the last one wins.
			Regex r = new Regex(".*#.*");
			// Stays -1 until a header line is seen, so a data line before the first header makes
			// the lookup at index -1 throw.
			int index = -1;
			string word;
			var file = new System.IO.StreamReader(featureFilePath);
			while ((word = file.ReadLine()) != null)
			{
				Match headerMatch = r.Match(word);
				word = word.Replace("\n", "");
				var arr = word.Split('\t');

				if (headerMatch.Success)
				{
					for (int i = 0; i < arr.Length; i++)
					{
						if (arr[i].Equals(featureName))
						{
							index = i;
						}
					}
				}
				else
				{
					featureValues.Add(Convert.ToDouble(arr[index]));
				}

			}
			file.Close();
			return featureValues;
		}

		/// <summary>
		/// Finds the peptide's center mass in the per-raw-file features file and multiplies it by
		/// the unnormalized prediction. Only S, O and H select a column. If no row matches
		/// peptideSeq, centerMass stays -1, so a positive prediction gives a negative product,
		/// which is clamped to 0.
		/// </summary>
		public static int GetElementCount(string peptideSeq, string identifiedInRawFile, float prediction, int charge, string element, int resolution)
		{
			double centerMass = -1;
			int index = -1;
			// This is the same key that RegressionFeatures.DenormalizeOutputS, O and H read, e.g.
			// "#S/mass center pm".
			string predictionFeature = "#" + element + "/mass center pm";

			if (element.Equals("S"))
			{
				index = ElementSpecificFeatures.feature2IndexForSulfur["mass center pm"];
			}
			if (element.Equals("O"))
			{
				index = ElementSpecificFeatures.feature2IndexForOxygen["mass center pm"];
			}
			if (element.Equals("H"))
			{
				index = ElementSpecificFeatures.feature2IndexForHydrogen["mass center pm"];
			}

			var featuresMinMax = Normalization.GetFeaturesMinMaxDict(charge, element, resolution);
			var reader = new StreamReader(identifiedInRawFile + "_" + element + "_charge" + charge.ToString() + ".features.txt");
			// The header row starts with "seq" and data rows hold the sequence in column 0; the
			// loop stops at the first match, so a duplicated sequence resolves to its earliest
			// row.
			Regex firstLine = new Regex("^seq.*");
			string line;
			while ((line = reader.ReadLine()) != null)
			{
				line = line.Replace("\n", "");
				var matchFirstLine = firstLine.Match(line);
				if (!matchFirstLine.Success)
				{
					var arr = line.Split('\t');
					if (arr[0].Equals(peptideSeq))
					{
						centerMass = Convert.ToDouble(arr[index]);
						break;
					}
				}
			}
			reader.Close();

			var unnormalizedFeature = Normalization.UnnormalizeOneFeature(predictionFeature, Convert.ToDouble(prediction), featuresMinMax);
			return PredictionToAtomCount(centerMass, unnormalizedFeature);
		}

		/// <summary>
		/// This method returns a lower and upperbound for a certain number of atoms
		/// </summary>
		public static void GetPredictionInterval(int count, int charge, string element, int resolution, out int lowerBound, out int upperBound)
		{
			int lower = -1;
			int upper = -1;
			string path = Path.Combine(fileFolder, "charge" + charge.ToString() + "_" + element + "_" + resolution.ToString() + "_PredInterval.txt");
			var reader = new StreamReader(path);

			// Any line containing a letter is skipped, which drops the "Prediction\tLower
			// bound\tUpper bound" header written by GetPredictionInterpretation; data rows are
			// count, lower, upper. If count is not listed, both bounds stay -1.
			Regex firstLine = new Regex("[a-zA-Z].*");

			string line;
			while ((line = reader.ReadLine()) != null)
			{
				line = line.Replace("\n", "");
				var matchFirstLine = firstLine.Match(line);

				if (!matchFirstLine.Success)
				{
					var arr = line.Split('\t');
					if (Convert.ToInt32(arr[0]).CompareTo(count) == 0)
					{
						lower = Convert.ToInt32(arr[1]);
						upper = Convert.ToInt32(arr[2]);
						break;
					}
				}
			}
			reader.Close();

			lowerBound = lower;
			upperBound = upper;

			// With an extension of 0 the bounds are returned exactly as read.
			var intervalExtensionInt = 0;
			lowerBound -= intervalExtensionInt;
			upperBound += intervalExtensionInt;
		}

		private const double intervalExtensionFrac = 0.0;

		/// <summary>
		/// Drops lines starting with '#'. It rewrites each line starting with a letter as a header
		/// with twelve added column names, and each other line with twelve computed values.
		/// Intervals come from CreateFiles.PredictionIntervalCalculation, keyed by predicted atom
		/// count as (lower, upper, number of data points) tuples.
		/// </summary>
		public static void GetPredictionInterpretation(string inputFilename, string outputFilename,
			string predictionFeature, int minimalDataPointsForPi, int charge, string element, int resolution)
		{
			string word;
			int centerMassIndex = -1;
			int predictionIndex = -1;
			int pmIndex = -1;

			var file = new StreamReader(inputFilename);
			var outputFile = new StreamWriter(outputFilename);

			Regex firstLine = new Regex("^[a-z,A-Z]");
			Regex pmHeader = new Regex("^#");
			Regex centerMassFeature = new Regex("^mass center pm");
			Regex predictionFeatureRegex = new Regex("^Prediction");

			// Group 1 is '#' plus the first word character, e.g. "#S/mass center pm" gives "#S";
			// the column named exactly that fills pmIndex and supplies the count compared with the
			// prediction.
			Regex predictionRegex = new Regex("(^#\\w).*");
			Match matchPrediction = predictionRegex.Match(predictionFeature);

			Dictionary<string, int> features2Index = new Dictionary<string, int>();
			var features = new List<string>();

			Dictionary<string, Tuple<double, double>> featuresMinMax = Normalization.GetFeaturesMinMaxDict(charge, element, resolution);
			var predIntervalDic = CreateFiles.PredictionIntervalCalculation(inputFilename, predictionFeature, minimalDataPointsForPi, featuresMinMax);

			while ((word = file.ReadLine()) != null)
			{
				word = word.Replace("\n", "");
				Match matchFirstLine = firstLine.Match(word);
				Match matchPmHeader = pmHeader.Match(word);
				string[] arr = word.Split('\t');

				if (!matchPmHeader.Success)
				{
					if (matchFirstLine.Success)
					{
						for (int i = 0; i < arr.Length; i++)
						{
							if (centerMassFeature.Match(arr[i]).Success)
							{
								centerMassIndex = i;
							}

							if (predictionFeatureRegex.Match(arr[i]).Success)
							{
								predictionIndex = i;
							}

							if (matchPrediction.Groups[1].ToString().Equals(arr[i]))
							{
								pmIndex = i;
							}

							// Since "mass center pm" is a substring of "#S/mass center pm", it is
							// excluded here along with charge.
							if (ElementSpecificFeatures.featureList.Contains(arr[i]) && !arr[i].Equals("charge") && !predictionFeature.Contains(arr[i]))
							{
								features.Add(arr[i]);
							}
						}

						outputFile.Write(word + "\tunnorm mass center pm\tunnorm prediction\t#pred\t|#-#pred|"
							+ "\tlower bound\tupper bound\tinterval\tinterval width\tin sample pred.\t# within interval"
							+ "\tpred within interval\t# for interval\n");

						// Dictionary.Add throws if a column name before "Prediction" repeats.
						for (int i = 0; i < arr.Length; i++)
						{
							if (arr[i].Equals("Prediction"))
							{
								break;
							}

							if (!arr[i].Equals("charge"))
							{
								features2Index.Add(arr[i], i);
							}
						}
					}
					else
					{
						// Rounding happens before multiplying: center mass 1523.46 and prediction
						// 0.0019842 give 3.0228, which becomes 3 atoms.
						double unnormCenterMass = Math.Round(Normalization.UnnormalizeOneFeature("mass center pm", Convert.ToDouble(arr[centerMassIndex]), featuresMinMax), 2);
						double unnormPredictionFeature = Math.Round(Normalization.UnnormalizeOneFeature(predictionFeature, Convert.ToDouble(arr[predictionIndex]), featuresMinMax), 7);
						int numAtoms = PredictionToAtomCount(unnormCenterMass, unnormPredictionFeature);
						if (numAtoms < 0)
						{
							numAtoms = 0;
						}

						int numAtomsFromRawFile = Convert.ToInt32(arr[pmIndex]);
						// Throws KeyNotFoundException if the interval calculation produced no
						// entry for this count.
						var predInter = predIntervalDic[numAtoms];
						var lowerBound = predInter.Item1;
						var upperBound = predInter.Item2;
						var numDataPoints = predInter.Item3;

						// Clamping happens before the width and both containment tests, so none of
						// them sees a negative bound.
						if (lowerBound < 0)
						{
							lowerBound = 0;
						}

						if (upperBound < 0)
						{
							upperBound = 0;
						}

						var interval = "[" + lowerBound.ToString() + "," + upperBound.ToString() + "]";

						var intervalWidth = upperBound - lowerBound;

						var numAtomsFromRawFileWithinInterval = (numAtomsFromRawFile >= lowerBound && numAtomsFromRawFile <= upperBound);

						var inSamplePred = InSamplePrediction(arr, features2Index, features, featuresMinMax);

						var numAtomsDiff = Math.Abs(numAtomsFromRawFile - numAtoms);
						var predictionWithinInterval = (numAtoms >= lowerBound && numAtoms <= upperBound);

						outputFile.Write(word + "\t" + unnormCenterMass.ToString() + "\t"
							+ unnormPredictionFeature.ToString() + "\t" + numAtoms.ToString() + "\t" + numAtomsDiff.ToString()
							+ "\t" + lowerBound.ToString() + "\t" + upperBound.ToString() + "\t" + interval + "\t" + intervalWidth.ToString() + "\t" + inSamplePred.ToString() + "\t"
							+ numAtomsFromRawFileWithinInterval.ToString() + "\t" + predictionWithinInterval.ToString()
							+ "\t" + numDataPoints.ToString());
						outputFile.Write("\n");
					}
				}
			}
			file.Close();
			outputFile.Close();

			// This file is overwritten on every run.
			var piFile = new StreamWriter(Path.Combine(fileFolder,
				 "charge" + charge.ToString() + "_" + element + "_" + resolution.ToString() + "_PredInterval.txt"));
			piFile.WriteLine("Prediction\tLower bound\tUpper bound");
			foreach (int pred in predIntervalDic.Keys)
			{
				piFile.WriteLine(pred.ToString() + "\t" + predIntervalDic[pred].Item1.ToString() + "\t" + predIntervalDic[pred].Item2.ToString());
			}
			piFile.Close();
		}

		/// <summary>
		/// Checks whether all given features of an instance lie within the min-max range of the training data.
		/// </summary>
		/// <param name="instanceArray">Values of one line of a features.txt file</param>
		/// <param name="features2Index">Maps a feature name to its column index</param>
		/// <param name="features">Names of the features to check</param>
		public static bool InSamplePrediction(string[] instanceArray, Dictionary<string, int> features2Index, List<string> features, Dictionary<string, Tuple<double, double>> minMaxDict)
		{

			// Value, min and max are all rounded to 5 decimals, so a value beyond the range only
			// in the sixth decimal still counts as inside. An empty feature list returns true, and
			// a feature missing from either dictionary throws.
			foreach (string feature in features)
			{
				int featureIndex = features2Index[feature];
				double min = minMaxDict[feature].Item1;
				double max = minMaxDict[feature].Item2;
				var unnormalizedFeatureDouble = Normalization.UnnormalizeOneFeature(feature, Convert.ToDouble(instanceArray[featureIndex]), minMaxDict);
				var unnormalizedFeatureRoundedDouble = Math.Round(unnormalizedFeatureDouble, 5);//unnormalized pms and pms+1 values
				var minRounded = Math.Round(min, 5);//min pm or pm+1 values
				var maxRounded = Math.Round(max, 5);//max pm or pm+1 values
				if (unnormalizedFeatureRoundedDouble.CompareTo(minRounded) < 0 || unnormalizedFeatureRoundedDouble.CompareTo(maxRounded) > 0)
					return false;
			}

			return true;
		}

		public static int PredictionToAtomCount(double unnormCenterMass, double unnormPredictionFeature)
		{
			// Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4.
			int numAtoms = Convert.ToInt32(Math.Round(unnormPredictionFeature * unnormCenterMass));
			if (numAtoms < 0)
				numAtoms = 0;
			return numAtoms;
		}
	}
}
