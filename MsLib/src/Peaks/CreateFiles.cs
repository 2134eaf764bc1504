/*
 * Produces and reads the per charge, element and resolution files kept in the
 * isotopicFineStructure config folder, all named "charge{charge}_{element}_{resolution}_" plus a
 * suffix. CreateMinMaxFeaturesFiles scans a tab-separated feature table for each declared
 * feature's range. GetTrainData and PredictionIntervalCalculation normalize or unnormalize values
 * with ranges fetched from Normalization.GetFeaturesMinMaxDict under the same three keys.
 * CreateRegressionModels trains a support vector regression on the rows from GetTrainData and
 * writes it where GetRegressionModel reads it back. CreatePredictionIntervalFiles groups real atom
 * counts under predicted ones from a prediction table and writes an empirical lower and upper
 * bound per predicted count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Api;
using NumPluginSvm;
using BaseLibS.Num.Vector;
using BaseLibS.Param;
using NumPluginBase.Regression;
using System.IO;
using System.Text.RegularExpressions;


namespace MsLib.Peaks
{
    public static class CreateFiles
    {
        /// <summary>
        /// Every file this class reads or writes lives in this folder under the config path,
        /// computed once when the type is initialized.
        /// </summary>
        private static readonly string fileFolder = Path.Combine(BaseLibS.Util.FileUtils.GetConfigPath(), "isotopicFineStructure");

        /// <summary>
        /// Returns SVR model for given charge, resolution and element.
        /// </summary>
        public static RegressionModel GetRegressionModel(int charge, string element, int resolution)
        {
            SvmRegressionModel rm = new SvmRegressionModel();
            // The name must match the one CreateRegressionModels writes, e.g. charge 2, element
            // "S" and resolution 60000 give "charge2_S_60000_SVRmodel".
            rm.Read(Path.Combine(fileFolder, "charge" + charge + "_" + element + "_" + resolution + "_SVRmodel"));
            return rm;
        }

        /// <summary>
        /// Creates the SVR model for the given element, charge and resolution and saves it in the isotopic fine structure folder.
        /// </summary>
        public static void CreateRegressionModels(string inputFile, int charge, int resolution, string element, double sigma, double c)
        {

            #region Parameter

            // Only the selected branches of this parameter tree reach training: the algorithm
            // choice below is 0 (Support vector machine) and its kernel choice is 1 (rbf), so the
            // given sigma and C are used while the distance, polynomial, sigmoid and KNN settings
            // stay unselected.
            Parameters empty = new Parameters();
            Parameters param1 = new Parameters(new Parameter[] { new IntParam("p", 2) });


            Parameters sigmaSV = new Parameters(new Parameter[] { new DoubleParam("Sigma", sigma) });
            Parameters Csv = new Parameters(new Parameter[] { new DoubleParam("C", c) });

            Parameters kernel1Param = new Parameters(new Parameter[] { new DoubleParam("Degree", 3), new DoubleParam("Gamma", 0.01), new DoubleParam("Offset", 0) });

            var param2 = new SingleChoiceWithSubParams("Distance")
            {
                Values = new[] { "Euclidean", "L1", "Maximum", "Lp", "Pearson Correlation", "Spearman correlation", "Cosine", "Canberra" },
                SubParams = new[] { empty, empty, empty, param1, empty, empty, empty, empty },
                Value = 0
            };

            var kernelParamOffsetZero = new Parameters(new Parameter[] { new DoubleParam("Gamma", 0.01), new DoubleParam("Offset", 0) });
            var param3 = new SingleChoiceWithSubParams("Kernel")
            {
                Values = new[] { "linear", "rbf", "polynomial", "sigmoid" },
                SubParams = new[] { empty, sigmaSV, kernel1Param, kernelParamOffsetZero },
                Value = 1
            };

            var kernelParamEmpty = new Parameters(new Parameter[] { });
            var param4 = new SingleChoiceWithSubParams("Regression algorithm")
            {
                Values = new[] { "Support vector machine", "Linear regression", "KNN" },
                SubParams = new[] {new Parameters(new Parameter[] { param3, Csv.GetParam("C") }), kernelParamEmpty, new Parameters(new Parameter[] { param2, new IntParam("Number of neighbours", 5) })},
                Value = 0
            };

            var methodParam = new Parameters(new Parameter[] { param4 });

            var sub = methodParam.GetParamWithSubParams<int>("Regression algorithm");
            // The method is looked up by the selected index, and its sub-parameters, the kernel
            // choice plus C, are what Train receives.
            var method = RegressionMethods.Get(sub.Value);
            Parameters methodSub = sub.GetSubParameters();

            #endregion


            #region modelGeneration

            BaseVector[] independentFeatures;
            double[] dependentFeature;


            // The features come back already normalized with the stored min/max ranges, so the
            // model is trained and later applied in normalized units.
            GetTrainData(inputFile, charge, element, resolution, out independentFeatures, out dependentFeature);

            RegressionModel newMethod = method.Train(independentFeatures, dependentFeature, methodSub, 8);

            newMethod.Write(Path.Combine(fileFolder, "charge" + charge + "_" + element + "_" + resolution + "_SVRmodel"));

            #endregion 
        }

        /// <summary>
        /// Returns dependentFeature array (isotopologue mass center mass*precursor charge) and 
        /// independentFeatures 2d BaseVector array (ElementCount features).
        /// </summary>
        public static void GetTrainData(string inputFile, int charge, string element, int resolution, out BaseVector[] indepFeat, out double[] depFeat)
        {

            StreamReader inputReader = new StreamReader(inputFile);
            // Column names come from the declared header for the element, not from the file, so
            // data columns must appear in this order. The last name is replaced so the target
            // column is normalized with the "#element/mass center pm" range.
            string[] headerArray = ElementSpecificFeatures.element2IndependentFeatureHeader[element].Split('\t');
            headerArray[headerArray.Length - 1] = "#" + element + "/mass center pm";

            // Any line containing '#' is treated as a header and skipped; every other line is a
            // data row.
            Regex header = new Regex(".*#.*");
            Dictionary<string, Tuple<double, double>> minMaxDict = Normalization.GetFeaturesMinMaxDict(charge, element, resolution);
            List<BaseVector> independentF = new List<BaseVector>();
            List<double> dependentF = new List<double>();

            while (true)
            {
                string line = inputReader.ReadLine();

                #region End of file?
                if (line == null)
                {
                    break;
                }
                #endregion

                Match matchHeader = header.Match(line);
                line = line.Replace("\n", "");
                string[] words = line.Split('\t');

                #region Create independent and dependent features
                if (!matchHeader.Success)
                {
                    // Columns 0 to 3 are ignored, the last column is the target and the ones
                    // between are features. With 10 header names, columns 4 to 8 fill this
                    // 5-element array and column 9 becomes the dependent value.
                    double[] indepFeatArray = new double[headerArray.Length - 4 - 1];
                    double depFeatValue = -1;
                    for (int i = 4; i < headerArray.Length; i++)
                    {
                        string header0 = headerArray[i];

                        double newDouble = Normalization.NormalizeOneFeature(header0, Convert.ToDouble(words[i]), minMaxDict);

                        if (i - 4 < indepFeatArray.Length)
                        {
                            indepFeatArray[i - 4] = newDouble;
                        }
                        else
                        {
                            depFeatValue = newDouble;
                        }
                    }
                    independentF.Add(new DoubleArrayVector(indepFeatArray));
                    // The cast rounds the target to single precision before it is stored back as a
                    // double.
                    dependentF.Add((float)depFeatValue);
                }
                #endregion
            }
            inputReader.Close();

            indepFeat = independentF.ToArray();
            depFeat = dependentF.ToArray();

        }

        /// <summary>
        /// Creates file in the isotopic fine structure folder which contains the minimal and maximal values for every feature. 
        /// </summary>
        public static void CreateMinMaxFeaturesFiles(string inputFilePath, int charge, string element, int resolution)
        {

            string outputFilePath = Path.Combine(fileFolder, "charge" + charge + "_" + element + "_" + resolution + "_FeaturesMinMax.txt");

            StreamReader inputReader = new StreamReader(inputFilePath);
            StreamWriter outputWriter = new StreamWriter(outputFilePath);
            Dictionary<string, Tuple<double, double>> featureMinMaxDic = new Dictionary<string, Tuple<double, double>>();

            Regex header = new Regex(".*#.*");

            //Matches NaN with tab in front and behind
            Regex nan = new Regex(".*\tNaN\t.*");

            List<string> declaredFeatures = ElementSpecificFeatures.element2Feature[element];
            Dictionary<string, int> declaredFeaturesIndex = new Dictionary<string, int>();
           
            while (true)
            {
                string line = inputReader.ReadLine();

                if (line != null)
                {
                    line = line.Replace("\n", "");
                    Match matchHeader = header.Match(line);
                    // Because the pattern needs a tab on both sides, a NaN in the first or last
                    // column does not match and its line is not skipped here.
                    Match matchNan = nan.Match(line);

                    if (matchNan.Success) //exclude nans
                    {
                        continue;
                    }

                    if (matchHeader.Success) //header reading 
                    {
                        // Each declared feature present in the header is mapped to its column
                        // index. A second header line would add the same keys again and throw, and
                        // a declared feature missing from the header makes the lookup in the data
                        // loop throw KeyNotFoundException.
                        string[] headerS = line.Split('\t');
                        List<string> headerList = headerS.ToList();
                        foreach (string feature in declaredFeatures)
                        {
                            if (headerList.Contains(feature))
                            {
                                declaredFeaturesIndex.Add(feature, headerList.IndexOf(feature));
                            }
                        }
                        continue;
                    }

                    string[] words = line.Split('\t');

                    foreach (string feature in declaredFeatures)
                    {
                        int index = declaredFeaturesIndex[feature];
                        double value = Convert.ToDouble(words[index]);
                        
                        if (!featureMinMaxDic.ContainsKey(feature))//first entry
                        {
                            featureMinMaxDic.Add(feature, new Tuple<double, double>(value, value));
                        }
                        else //updating of minMax entries
                        {
                            // Despite the local names, Item1 tracks the running minimum and Item2
                            // the running maximum, matching the Min then Max order written below.
                            // For example, values 5, 3 and 8 give (5,5), then (3,5), then (3,8).
                            // Tuples are immutable, so each update replaces the entry.
                            double max = featureMinMaxDic[feature].Item1;
                            double min = featureMinMaxDic[feature].Item2;

                            if (value.CompareTo(max) < 0)
                            {
                                featureMinMaxDic.Remove(feature);
                                featureMinMaxDic.Add(feature, new Tuple<double, double>(value, min));
                            }
                            if (value.CompareTo(min) > 0)
                            {
                                featureMinMaxDic.Remove(feature);
                                featureMinMaxDic.Add(feature, new Tuple<double, double>(max, value));
                            }
                        }
                    }
                }
                else
                {
                    break;
                }
            }

            // If no data row was read, the file holds only this header line.
            outputWriter.WriteLine("Feature\tMin\tMax");
            foreach (string key in featureMinMaxDic.Keys)
            {
                outputWriter.WriteLine(key + "\t" + featureMinMaxDic[key].Item1 + "\t" + featureMinMaxDic[key].Item2);
            }

            inputReader.Close();
            outputWriter.Close();
        }

        /// <summary>
        /// Creates txt file in the isotopic fine structure folder which contains the lower and upper prediction bound for every prediction.
        /// </summary>
        public static void CreatePredictionIntervalFiles(string inputFilename, string predictionFeature, int minimalDataPointsForPi, int charge, int resolution, string element)
        {
            // The ranges are fetched for the same charge, element and resolution that name the
            // output file, and turn the table's normalized masses and predictions back into real
            // units.
            Dictionary<string, Tuple<double, double>> minMaxDict = Normalization.GetFeaturesMinMaxDict(charge, element, resolution);
            Dictionary<int, Tuple<int, int, int>> simulatedCenterToPrediction = PredictionIntervalCalculation(inputFilename, predictionFeature, minimalDataPointsForPi, minMaxDict);

            StreamWriter outputWriter =
                new StreamWriter(Path.Combine(fileFolder, "charge" + charge + "_" + element + "_" +
                                                          resolution + "_PredInterval.txt"));
            outputWriter.WriteLine("Prediction\tLower bound\tUpper bound");
            // Each predicted atom count gets one row with its lower and upper bound; the data
            // point count in Item3 is not written.
            foreach (int atom in simulatedCenterToPrediction.Keys)
            {
                outputWriter.WriteLine(atom + "\t" + simulatedCenterToPrediction[atom].Item1 + "\t" + simulatedCenterToPrediction[atom].Item2);
            }
            outputWriter.Close();
        }

        /// <summary>
        /// Returns a dictionary with the atom count as key and a tuple with the lower and upper prediction interval for this specific atom count. 
        /// </summary>
        public static Dictionary<int, Tuple<int, int, int>> PredictionIntervalCalculation(string fileName, string predictionFeature, int minimalDataPointsForPi, Dictionary<string, Tuple<double, double>> minMaxDict)
        {
            Dictionary<int, Tuple<int, int, int>> piDic = new Dictionary<int, Tuple<int, int, int>>();
            Dictionary<int, List<int>> atomCountToRealAtomCount = new Dictionary<int, List<int>>();

            // Only '#' plus the next single word character is captured, e.g. "#S/mass center pm"
            // gives "#S", the column holding the real atom counts.
            Regex atomCount = new Regex(@"(#\w).*");
            Match matchCount = atomCount.Match(predictionFeature);
            string atomFeature = matchCount.Groups[1].ToString();

            // The three lists are read from the same table and paired by row index, so they must
            // have equal length. Predictions come from the "Prediction" column but are
            // unnormalized with the range of predictionFeature.
            List <double> precursorMasses = Normalization.UnnormalizeList("mass center pm", PredictionInterpretation.GetAllValuesForOneFeature("mass center pm", fileName), minMaxDict);
            List<double> predictedFeatures = Normalization.UnnormalizeList(predictionFeature, PredictionInterpretation.GetAllValuesForOneFeature("Prediction", fileName), minMaxDict);
            List<double> realAtomCount = PredictionInterpretation.GetAllValuesForOneFeature(atomFeature, fileName);

            int minimalDataPoints = minimalDataPointsForPi;


            for (int i = 0; i < predictedFeatures.Count; i++)
            {
                // The unnormalized mass (2 decimals) and prediction (7 decimals) become a
                // simulated atom count, with negatives clamped to 0. Each real count is then
                // grouped under that simulated count.
                int simulatedAtomCount = PredictionInterpretation.PredictionToAtomCount(Math.Round(precursorMasses[i], 2), Math.Round(predictedFeatures[i],7));
                simulatedAtomCount = simulatedAtomCount < 0 ? 0 : simulatedAtomCount;
                int realCount = Convert.ToInt32(realAtomCount[i]);

                var realAtomCounts = new List<int>();
                if (!atomCountToRealAtomCount.ContainsKey(simulatedAtomCount))
                {
                    realAtomCounts.Add(realCount);
                    atomCountToRealAtomCount.Add(simulatedAtomCount, realAtomCounts);
                }
                else
                {
                    realAtomCounts = atomCountToRealAtomCount[simulatedAtomCount];
                    realAtomCounts.Add(realCount);
                    atomCountToRealAtomCount.Remove(simulatedAtomCount);
                    atomCountToRealAtomCount.Add(simulatedAtomCount, realAtomCounts);
                }
            }

            // Sorting makes neighbouring indices neighbouring simulated counts, which the
            // borrowing below relies on.
            List<int> centers = atomCountToRealAtomCount.Keys.ToList();
            centers.Sort();

            for (int i = 0; i < centers.Count; i++)
            {

                int center = centers[i];
                List<int> atomCounts = atomCountToRealAtomCount[center];
                int numberOfDatapoints;

                // Buckets that are too small borrow neighbour buckets, first upward through higher
                // centers and then downward once the top is reached. If all data together are
                // still fewer than the minimum, all of them are used.
                if (atomCounts.Count >= minimalDataPoints)
                {
                    numberOfDatapoints = atomCounts.Count;
                }
                else
                {
                    List<int> newAtomCounts = new List<int>(atomCounts);
                    int up = i;
                    int down = i;
                    // Example: with minimalDataPoints 10 and centers [2,3,5] holding 4, 3 and 2
                    // points, take i = 1. It starts with 3 points, and up reaches center 5 (5
                    // points). Up then runs past the end, so down moves to center 2 (9 points).
                    // The loop stops because both directions are exhausted, leaving 9.
                    while (newAtomCounts.Count < minimalDataPoints && (up + 1 < centers.Count || down > 0))
                    {
                        up++;
                        if (up < centers.Count)
                        {
                            newAtomCounts = new List<int>(newAtomCounts.Concat(atomCountToRealAtomCount[centers[up]]));
                        }
                        else
                        {
                            down--;
                            newAtomCounts = new List<int>(newAtomCounts.Concat(atomCountToRealAtomCount[centers[down]]));
                        }
                    }
                    atomCounts = new List<int>(newAtomCounts);
                    numberOfDatapoints = newAtomCounts.Count;
                }

                atomCounts.Sort();
                // Trimming 2.5% of the sorted counts from each end gives a central 95% range. 100
                // points give number 2, so lower is atomCounts[2] and upper is atomCounts[97].
                // Fewer than 40 points give number 0, so the bounds are the minimum and maximum.
                int number = (int)Math.Floor(atomCounts.Count * 0.025);
                int lower = atomCounts[number];
                int upper = atomCounts[atomCounts.Count - 1 - number];

                // Item3 records how many real counts, own or borrowed, went into the bounds.
                piDic.Add(center, new Tuple<int, int, int>(lower, upper, numberOfDatapoints));
            }
            return piDic;
        }
    }
}
