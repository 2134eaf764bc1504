/*
 * Hands every MS1 spectrum of a raw layer to a deconvolution plugin: FullXml plugins get the raw
 * file name and all scan times in one call, others get one Spectrum per scan with a time window
 * around its scan time.
 */
using System;
using MsLib.Raw;
using DeconPluginLib;

namespace DorleRaLibS.Domains.TopDown.Deconvolution {
    public static class DeconvolveRawLayerWithPlugin {
        public static void DeconvolveAllSpectra(RawLayerMs1 rawFile, IDeconvolutionPlugin deconvolutionPlugin,
            string rawFileName) {
            if (deconvolutionPlugin.Type == DeconvolutionPluginType.FullXml) {
                var scanTimes = new double[rawFile.Count];
                for (var i = 0; i < rawFile.Count; i++)
                    scanTimes[i] = rawFile.GetTime(i);

                deconvolutionPlugin.DeconvolveFullMzxmlFile(rawFileName, scanTimes);
                return;
            }

            for (var i = 0; i < rawFile.Count; i++) {
                var spec = rawFile.GetSpectrum(i, true);
                // Window length comes from the neighbouring gaps; e.g. times 1.0, 1.2, 1.6 give
                // scan 1 length 0.3 and window 1.05 to 1.35. The first and last scans use their
                // single gap, so at least two scans are needed.
                var len = i == 0 ? rawFile.GetTime(i + 1) - rawFile.GetTime(i)
                    : i == rawFile.Count - 1 ? rawFile.GetTime(i) - rawFile.GetTime(i - 1)
                    : (rawFile.GetTime(i + 1) - rawFile.GetTime(i - 1)) / 2;

                var tStart = rawFile.GetTime(i) - len / 2;
                var tEnd = tStart + len;
                var s = new Spectrum(i, tStart, tEnd, spec.Masses, spec.Intensities, rawFileName);
                deconvolutionPlugin.DeconvolveSingleSpectrum(s);
            }
        }
    }
}
