/*
 * Loads the minimum and maximum of each feature for a given charge, element and resolution from a
 * config folder. It uses these values to scale feature values into and out of the 0-to-1 range.
 * GetSvmInput ties these steps together: it takes the feature names from the element's header,
 * loads the min-max table, and normalizes each value of the first row whose sequence matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BaseLibS.Num.Vector;
using BaseLibS.Util;

namespace MsLib.Peaks
{
    public static class Normalization
    {
        private static readonly string fileFolder = Path.Combine(FileUtils.GetConfigPath(), "isotopicFineStructure");

        /// <summary>
        /// File name example: charge 2, element "O" and resolution 100 give
        /// "charge2_O_100_FeaturesMinMax.txt" in that folder. Rows hold name, min and max separated
        /// by tabs, and the row starting with "Feature" is skipped as a header. A repeated feature
        /// name makes Dictionary.Add throw.
        /// </summary>
        public static Dictionary<string, Tuple<double, double>> GetFeaturesMinMaxDict(int charge,
            string element, int resolution)
        {
            var fileName = fileFolder + Path.DirectorySeparatorChar +
                "charge" + charge + "_" + element + "_" + resolution + "_" + "FeaturesMinMax.txt";

            var minMaxDict = new Dictionary<string, Tuple<double, double>>();

            var file = new StreamReader(fileName);
            string line;
            while ((line = file.ReadLine()) != null)
            {
                var cells = line.Split('\t');
                if (cells[0].Equals("Feature"))
                {
                    continue;
                }
                var feature = cells[0];
                var minValue = Convert.ToDouble(cells[1]);
                var maxValue = Convert.ToDouble(cells[2]);
                minMaxDict.Add(feature, new Tuple<double, double>(minValue, maxValue));
            }
            file.Close();
            return minMaxDict;
        }

        /// <summary>
        /// Min-max scaling: with min 10 and max 30, the value 25 gives 0.75, and values outside the
        /// range map outside 0 to 1. NaN or infinite input returns 0, and the result is rounded to
        /// eight decimals. A feature name missing from minMaxDict throws KeyNotFoundException.
        /// </summary>
        public static double NormalizeOneFeature(string featureName, double unnormalizedValue, Dictionary<string, Tuple<double, double>> minMaxDict)
        {
            var zeroToOneFeature = 0.0;
            var minValue = minMaxDict[featureName].Item1;
            var maxValue = minMaxDict[featureName].Item2;
            if (!(double.IsNaN(unnormalizedValue) || double.IsInfinity(unnormalizedValue)))
            {
                zeroToOneFeature = 0.0 + (1.0 / (maxValue - minValue) * (unnormalizedValue - minValue));
            }
            return Math.Round(zeroToOneFeature, 8);
        }

        public static double UnnormalizeOneFeature(string featureName, double normalizedValues, Dictionary<string, Tuple<double, double>> minMaxDict)
        {
            var minValue = minMaxDict[featureName].Item1;
            var maxValue = minMaxDict[featureName].Item2;
            // Inverts the scaling: 0.75 with min 10 and max 30 gives 0.75 × 20 + 10 = 25. A 0 that
            // came from a NaN input comes back as the minimum.
            return ((normalizedValues - 0.0) / (1.0 / (maxValue - minValue))) + minValue;
        }

        public static List<double> UnnormalizeList(string feature, List<double> allValuesForOneFeature, Dictionary<string, Tuple<double, double>> minMaxDict)
        {
            var unnormalizedList = new List<double>();
            foreach (var val in allValuesForOneFeature)
            {
                var val1 = UnnormalizeOneFeature(feature, val, minMaxDict);
                unnormalizedList.Add(val1);
            }
            return unnormalizedList;
        }

        /// <summary>
        /// Reads "&lt;identifiedInRawFile&gt;_&lt;element&gt;_charge&lt;charge&gt;.features.txt",
        /// e.g. "run_S_charge2.features.txt", whose columns line up with the element's header. It
        /// skips the first four columns and the last header entry, so a 20-entry header yields
        /// indices 4 to 18, which is 15 values. Only the first row with the sequence is used, and
        /// if no row matches, the vector is all zeros.
        /// </summary>
        public static BaseVector GetSvmInput(string peptideSeq, string identifiedInRawFile, int charge, string element, int resolution)
        {
            var file = new StreamReader((identifiedInRawFile + "_" + element + "_" +  "charge" + charge + ".features.txt"));

            var header = ElementSpecificFeatures.element2IndependentFeatureHeader[element].Split('\t');
            var minMaxDict = GetFeaturesMinMaxDict(charge, element, resolution);
            var valuesForOnePeptide = new double[header.Length - 4 - 1];
           
            string line;
            while ((line = file.ReadLine()) != null)
            {
                var cells = line.Split('\t');
                if (!cells[0].Equals(peptideSeq))
                {
                    continue;
                }
                for (var i = 4; i < header.Length - 1; i++)
                {
                    var feature = header[i];
                    var normValue = Normalization.NormalizeOneFeature(feature, Convert.ToDouble(cells[i]), minMaxDict);

                    valuesForOnePeptide[i - 4] = normValue;
                }
                break;
            }
            file.Close();

            var outValues = new DoubleArrayVector(valuesForOnePeptide);
            return outValues;
        }
    }
}
