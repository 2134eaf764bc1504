/*
 * Estimates deuterium enrichment for identified, unmodified peptides in one raw file by comparing
 * the measured mass spacing and intensity ratio of the first two isotope peaks against theoretical
 * curves computed over a grid of enrichments. The public method reads the parameters, walks each
 * multiplet of the positive-mode peak list, picks the best peptide and extracts its monoisotopic
 * and next isotope peak. The private overload builds the theoretical curves, and CalcDeut inverts
 * them by interpolation. Results are collected per MS/MS id, sorted by that id and written through
 * the run's IsotopeCalculationResult.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Mol;
using BaseLibS.Num;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Data.PlistData;
using DorleRaLibS.Domains.Peptides.Data.RunTypes;
using MsLib.Search;
using MsLib.Util;

namespace DorleRaLibS.Domains.Peptides.Features
{
    public static class IsotopeCalculations
    {
        /// <summary>
        /// Computes and writes nothing unless the file's group uses the standard LC-MS run type
        /// with multiplicity one.
        /// </summary>
        public static void CalcDeuteriumContent(int fileIndex, string mqparFile)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            GroupParams group = mqpar.GetGroupParamsForFile(fileIndex);
            if (!group.lcmsRunType.Equals(LcmsRunTypes.standard) || group.multiplicity != 1)
            {
                return;
            }
            string fileName = mqpar.FilePaths[fileIndex];
            RunLayer posRun = new Run(fileName).GetPosLayer();
            PeakListLayerData peakList = posRun.PeakListLayer;
            List<int> msmsIdx = new List<int>();
            List<double> massDiffVector = new List<double>();
            List<double> isotopeRatioVector = new List<double>();
            for (int multipletIdx = 0; multipletIdx < peakList.MultipletCount; multipletIdx++)
            {
                Multiplet multiplet = peakList.GetMultiplet(multipletIdx);
                int[] isotopeClusterIndices = multiplet.IsotopeClusterIndices;
                int[] msmsIds = peakList.GetMsmsIdsForMultiplet(multipletIdx);
                // Multiplets without MS/MS spectra have no identification and are skipped.
                if (msmsIds.Length == 0)
                {
                    continue;
                }
                int msmsId;
                AndromedaPeptide apep = posRun.GetBestPeptide(msmsIds, out msmsId);
                if (apep == null)
                {
                    continue;
                }
                var mods = apep.GetTrueModifications();
                // Peptides carrying any true modification are skipped, so the molecule built below
                // from the bare sequence matches what was measured.
                if (mods.Count > 0)
                {
                    continue;
                }
                int base0Index = isotopeClusterIndices[0];
                IsotopeCluster ic0 = peakList.GetIsotopeCluster(base0Index);
                // IsotopePatternStart locates the monoisotopic peak relative to member 0: an
                // offset of -2 gives idx0 = 2 and idx1 = 3, while a positive offset makes idx0
                // negative and the cluster is skipped.
                int offset = ic0.IsotopePatternStart;
                int idx0 = -offset;
                int idx1 = 1 - offset;
                if (idx0 < 0)
                {
                    continue;
                }
                // Both the monoisotopic peak and the peak after it must exist among the cluster
                // members.
                if (idx1 >= ic0.Members.Length)
                {
                    continue;
                }
                int ch = ic0.Charge;
                int ref0 = ic0.Members[idx0];
                int ref1 = ic0.Members[idx1];
                double int0 = peakList.Intensities[ref0];
                double int1 = peakList.Intensities[ref1];
                double mz0 = peakList.GetMz(ref0, int0);
                double mz1 = peakList.GetMz(ref1, int1);
                double mass0 = (mz0 * ch) - Molecule.massProton;
                double mass1 = (mz1 * ch) - Molecule.massProton;
                double mdiff = mass1 - mass0;
                double isotopeRatio = int1/ int0;
                Molecule mol = AminoAcids.GetPeptideMolecule(apep.Peptide1.Sequence);
                CalcDeuteriumContent(mol, mdiff, isotopeRatio, out var deutMass, out var deutRatio);
                msmsIdx.Add(msmsId);
                massDiffVector.Add(deutMass);
                isotopeRatioVector.Add(deutRatio);
            }
            // Sorting by MS/MS id applies one permutation to all three lists, so their entries
            // stay aligned.
            int[] order = ArrayUtils.Order(msmsIdx);
            posRun.IsotopeCalculationResult.Set(ArrayUtils.SubArray(msmsIdx, order), 
                ArrayUtils.SubArray(massDiffVector, order), ArrayUtils.SubArray(isotopeRatioVector, order));
            posRun.IsotopeCalculationResult.Write();
        }

        /// <summary>
        /// Builds the theoretical first-to-second isotope mass spacing and intensity ratio at each
        /// grid enrichment, then maps each measured value back to an enrichment.
        /// </summary>
        private static void CalcDeuteriumContent(Molecule mol, double mdiff, double isotopeRatio, out double deutMass, out double deutRatio)
        {
            int count = 51;
            double[] enrVector = new double[count];
            double[] massDiffVector = new double[count];
            double[] isotopeRatioVector = new double[count];
            for (int i = 0; i < count; i++) 
            {
                // The grid starts at -0.000115 and has 51 equally spaced points.
                double enrichment = -0.000115 + i*0.00020630000000000003;
                var isoRes = mol.GetIsotopeDistributionAlteredDeuterium(enrichment, 0.1);
                var massIsotopes = isoRes[0];
                var percIsotopes = isoRes[1];
                enrVector[i] = enrichment;
                massDiffVector[i] = massIsotopes[1] - massIsotopes[0];
                isotopeRatioVector[i] = percIsotopes[1]/percIsotopes[0];
            }
            // Adding 0.000115 shifts the result so that the grid's first point maps to zero.
            deutMass = 0.000115 + CalcDeut(enrVector, massDiffVector, mdiff);
            deutRatio = 0.000115 + CalcDeut(enrVector, isotopeRatioVector, isotopeRatio);
        }

        private static double CalcDeut(double[] x, double[] y, double y1)
        {
            // Interpolation needs ascending y; a falling curve is negated in place together with
            // the target, which makes it ascending without changing the matching x.
            if (y[0] < y[y.Length - 1])
            {
                return CalcDeutIncreasing(x, y, y1);
            }
            Minus(y);
            return CalcDeutIncreasing(x, y, -y1);
        }

        private static void Minus(double[] a)
        {
            for (int i = 0; i < a.Length; i++)
            {
                a[i] = -a[i];
            }
        }

        private static double CalcDeutIncreasing(double[] x, double[] y, double yw)
        {
            // Targets beyond either end of the curve are clamped to that end's x value rather than
            // extrapolated.
            if (yw <= y[0])
            {
                return x[0];
            }
            if (yw >= y[y.Length - 1])
            {
                return x[y.Length - 1];
            }
            int index = Array.BinarySearch(y, yw);
            if (index >= 0)
            {
                return x[index];
            }
            // BinarySearch returns the complement of the insertion point when there is no exact
            // match; for example, -3 gives index 2, so the target lies between entries 1 and 2,
            // both guaranteed by the clamps above.
            index = -1 - index;
            double xw0 = x[index - 1];
            double xw1 = x[index];
            double yw0 = y[index - 1];
            double yw1 = y[index];
            // Linear interpolation: with x from 0.1 to 0.2, y from 1.0 to 2.0 and yw = 1.5, yRatio
            // is 0.1 and xw is 0.15.
            double yRatio = (xw1 - xw0)/(yw1 - yw0);
            double xw = xw0 + (yw - yw0)*yRatio;
            return xw;
        }
    }
}
