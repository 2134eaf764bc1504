/*
 * Renders a plugin's isotopic features as binned mass spectra. Features are ordered by spectrum
 * index, and each run of equal indices is summed onto one fixed mass grid through AddPeakToRange,
 * written as one spectrum, and the writer is closed after the last one.
 */
using System;
using System.Linq;
using BaseLibS.Ms;
using BaseLibS.Num;
using DeconPluginLib;
using DorleRaLibS.Domains.TopDown.Data;

namespace DorleRaLibS.Domains.TopDown.Deconvolution {
    public static class DeconvolutionDataConversion {
        public static void IsotopicClustersToMassSpectrum(IDeconvolutionPlugin deconvolutionPlugin, string directory, 
            double binSize = 0.05) {
            var features =
                from i in    DeconvolutionData.ReadIsotopicFeatures(directory, deconvolutionPlugin.Name)
                orderby i.SpectrumIndex
                select i;

            if (!features.Any())
                return;
            var spectrumWriter = new DeconvolutionData.SpectrumWriter(directory, features.First().RtStart, features.Last().RtEnd);      
            
            // The grid holds the lower edge of each bin; e.g. masses 1000 to 1010 with binSize
            // 0.05 give 200 bins, 1000.00 to 1009.95.
            var numOfBinsPerSpectrum = (int)((deconvolutionPlugin.UpperMass - deconvolutionPlugin.LowerMass) / binSize);
            var massToCharges = new double[numOfBinsPerSpectrum];
            for (var i = 0; i < numOfBinsPerSpectrum; i++)
                massToCharges[i] = deconvolutionPlugin.LowerMass + i * binSize;
            // scanNum starts at -1, so the first feature only opens spectrum 0; each later index
            // change writes the finished spectrum and starts zeroed bins, with rt taken from that
            // spectrum's first feature.
            var spectrumIndex = -1;
            var scanNum = -1;
            var rt = 0.0;
            var intensities = new double[numOfBinsPerSpectrum];
            foreach (var feature in features) {
                if (spectrumIndex != feature.SpectrumIndex) {
                    if(scanNum >= 0)
                        spectrumWriter.WriteSpectrum(deconvolutionPlugin.Name, scanNum, rt, massToCharges, intensities, "mass");
                    scanNum++;
                    rt = (feature.RtStart + feature.RtEnd) / 2;
                    spectrumIndex = feature.SpectrumIndex;
                    intensities = new double[numOfBinsPerSpectrum];
                }
                // Isotope i is placed 1.00235 × i above the feature mass, with its own intensity
                // and the feature's Fwhm as width.
                for (var i = 0; i < feature.IsotopeIntensities.Count(); i++) {
                    AddPeakToRange(deconvolutionPlugin.LowerMass, deconvolutionPlugin.UpperMass, numOfBinsPerSpectrum,
                        binSize, intensities, feature.Mass + i * 1.00235, feature.Fwhm, feature.IsotopeIntensities[i]);
                }
            }

            // The last spectrum is never written inside the loop; features is non-empty here, so
            // scanNum is at least 0.
            spectrumWriter.WriteSpectrum(deconvolutionPlugin.Name, scanNum, rt, massToCharges, intensities, "mass");

            spectrumWriter.Close();
        }

        private static void AddPeakToRange(double lowerMass, double upperMass, int numOfBins, double binSize, double[] intensities,
            double mean, double std, double intensity) {
            var startBin = (int)((mean - lowerMass) / binSize);
            // The peak spans at least 5 bins on each side; e.g. mean 1000.5, lowerMass 1000,
            // binSize 0.05 and std 0.1 give startBin 10, halfwidth 10 and bins 0 to 19.
            var halfwidth = Math.Max(5, (int)(5 * std / binSize));
            var startIndex = Math.Max(0, startBin - halfwidth);
            var endIndex = Math.Min(numOfBins, startBin + halfwidth);
            // Peaks whose window lies wholly off the grid add nothing.
            if(endIndex < 0 || startIndex >= numOfBins)
                return;
            for (var i = startIndex; i < endIndex; i++) {
                var curMass = mean - lowerMass - i * binSize;
                intensities[i] += intensity * Math.Exp(-curMass * curMass / std / std);
            }
        }
    }
}
