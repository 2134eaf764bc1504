/*
 * Builds the m/z range table of metabolite runs. FillTableLayer counts peaks, isotope patterns and
 * MS/MS precursors of one ion mode layer in 1 Th bins, starting at the layer's lowest MS1 mass,
 * then writes one row per bin. Bin maps each m/z to its bin, or to -1 so that the value is
 * skipped.
 */
using System;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Ms;
using BaseLibS.Num;
using BaseLibS.Table;
using DorleRaLibS.Domains.Metabolites.Data;
using DorleRaLibS.Domains.Metabolites.Features;

namespace DorleRaLibS.Domains.Metabolites.Table
{
    public partial class MzRangeTableM
    {
        /// <summary>
        /// One row per 1 Th step over the MS1 mass range of the layer: how many peaks, peaks outside
        /// isotope patterns, isotope patterns and one-peak patterns lie in it, and, with MS/MS, how
        /// many precursors and how many of them were matched to a pattern. There are no SILAC
        /// pairs in metabolite data, so those cells stay empty.
        /// </summary>
        private static void FillTableLayer(RunLayerM runLayer, IDataTable table)
        {
            PeakListLayerM peakList = runLayer.PeakListLayer;
            RawFileLayer rawFileLayer = runLayer.RawFileLayer;
            // A layer without MS1 scans adds no rows and returns before any peak data is read.
            if (rawFileLayer.Ms1Count == 0)
            {
                return;
            }
            peakList.ReadCenterMz();
            peakList.ReadIsotopeClusterIndices();
            double minMass = rawFileLayer.Ms1MassMin;
            // There is one bin per whole unit between the MS1 limits, plus one: min 100.3 and max
            // 1000.0 give (int)899.7 + 1 = 900 bins, covering 100.3 to 1000.3.
            int bins = (int)(rawFileLayer.Ms1MassMax - minMass) + 1;
            int[] peaks = new int[bins], singlePeaks = new int[bins], patterns = new int[bins], singlePatterns = new int[bins], msms = new int[bins], matchedMsms = new int[bins];
            for (int i = 0; i < peakList.PeakCount; i++)
            {
                int bin = Bin(peakList.CenterMz[i], minMass, bins);
                if (bin < 0)
                {
                    continue;
                }
                peaks[bin]++;
                // A negative cluster index marks a peak that belongs to no isotope cluster.
                if (peakList.IsotopeClusterIndices[i] < 0)
                {
                    singlePeaks[bin]++;
                }
            }
            foreach (IsotopePatternM ip in peakList.IsotopePatterns)
            {
                // The pattern mass becomes an m/z by dividing by the charge, then adding the
                // proton mass in positive mode or subtracting it in negative mode; 300 at charge 2
                // in positive mode gives about 151.007.
                int bin = Bin(ip.MassUnchecked / ip.Charge + (runLayer.Positive ? Molecule.massProton : -Molecule.massProton), minMass, bins);
                if (bin < 0)
                {
                    continue;
                }
                patterns[bin]++;
                if (ip.GetMembers().Length == 1)
                {
                    singlePatterns[bin]++;
                }
            }
            for (int i = 0; i < rawFileLayer.Ms2Count; i++)
            {
                int bin = Bin(rawFileLayer.Ms2Mz[i], minMass, bins);
                if (bin < 0)
                {
                    continue;
                }
                msms[bin]++;
                // A precursor counts as matched when its scan number maps to a pattern index of 0
                // or more.
                if (peakList.GetIsotopeIndexForMsmsScanNumber(rawFileLayer.Ms2ScanNumbers[i]) >= 0)
                {
                    matchedMsms[bin]++;
                }
            }
            bool hasMsms = table.Columns.Any(c => c.Name == "MS/MS / Da");
            for (int b = 0; b < bins; b++)
            {
                DataRow2 row = table.NewRow();
                row["Raw file"] = runLayer.RawFileName;
                row["m/z"] = minMass + b;
                row["Peaks / Da"] = (double)peaks[b];
                row["Single peaks / Da"] = (double)singlePeaks[b];
                row["Isotope patterns / Da"] = (double)patterns[b];
                row["Single isotope patterns / Da"] = (double)singlePatterns[b];
                if (hasMsms)
                {
                    row["MS/MS / Da"] = (double)msms[b];
                    row["Identified MS/MS / Da"] = (double)matchedMsms[b];
                    // With no precursors in the bin the rate cell stays empty, so nothing is
                    // divided by zero; 2 of 3 matched gives 66.67 at four significant digits.
                    if (msms[b] > 0)
                    {
                        row["Identification rate [%]"] = NumUtils.RoundSignificantDigits(100.0 * matchedMsms[b] / msms[b], 4);
                    }
                }
                table.AddRow(row);
            }
            runLayer.Dispose();
        }

        /// <summary>
        /// Floors the offset from minMass, so 250.9 with minMass 100.3 lands in bin 150; values
        /// below minMass or past the last bin return -1.
        /// </summary>
        private static int Bin(double mz, double minMass, int bins)
        {
            int bin = (int)Math.Floor(mz - minMass);
            return bin >= 0 && bin < bins ? bin : -1;
        }
    }
}
