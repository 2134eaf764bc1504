/*
 * Measures NeuCode mass errors for one raw file named in a parameter file and writes two text
 * files next to the run. Recalibrate goes through the peak-list multiplets that have a best
 * peptide hit with a nonzero CountLys result and computes that peptide's monoisotopic mass. It
 * passes the mass down through CalcProfiles, GetProfiles and FillProfile. Those methods append to
 * three parallel lists: ppm error, m/z and scan index. The most frequent ppm value goes to the
 * .neucode.recal.txt file and the full list goes to the .neucode.recal2.txt file.
 */
using BaseLibS.Data;
using BaseLibS.Graph;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Util;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using MsLib.Search;
using MsLib.Util;
using System;
using System.Collections.Generic;

namespace DorleRaLibS.Domains.Peptides.Neucode {
    public static class NeucodeRecalibrate {
        /// <summary>
        /// fileIndex picks both the group parameters and the raw file path, so it must be a valid
        /// index into the parameter file.
        /// </summary>
        public static void Recalibrate(String mqparFile, int fileIndex) {
            DorleRaParams mp = DorleRaParams.Read(mqparFile);
            GroupParams gp = mp.GetGroupParamsForFile(fileIndex);
            // Runs of any other type return at once, and no output files are written.
            if (!gp.lcmsRunType.Equals(Data.RunTypes.LcmsRunTypes.neuCode)) {
                return;
            }
            String runPath = mp.FilePaths[fileIndex];
            Data.Run r = new Data.Run(runPath);
            RunLayer mr = r.GetPosLayer();
            Data.PlistData.PeakListLayerData plList = mr.PeakListLayer;
            int[][] clusterToIndex = plList.NeucodeClusters;
            // dm holds one row per isotope cluster position in a multiplet; CalcProfiles indexes
            // it by that position.
            double[][] dm = NeucodeQuant.GetDm(gp);
            List<double> mms = new List<double>();
            List<double> mzs = new List<double>();
            List<int> scanInds = new List<int>();
            for (int multipletInd = 0; multipletInd < plList.MultipletCount; multipletInd++) {
                AndromedaPeptide[] ps = mr.GetBestHitForMultiplet(multipletInd, out Object o, out int id);
                // Multiplets with no best hit are skipped, and only the first peptide of the hit
                // array is used.
                if (ps == null) {
                    continue;
                }
                AndromedaPeptide ap = ps[0];
                DorleRaLibS.Data.Multiplet mp2 = plList.GetMultiplet(multipletInd);
                int nlys = NeucodeQuant.CountLys(ap.Peptide1.Sequence);
                // Peptides with a zero count contribute nothing, because kcount is later used by
                // Scale.
                if (nlys == 0) {
                    continue;
                }
                Modification[] mods = NeucodeQuant.GetFixedModifications(o);
                Molecule mol = ap.CalcComposition(mods);
                double M0 = mol.MonoIsotopicMass;
                int charge = plList.GetMultipletCharge(multipletInd);
                // The mms, mzs and scanInds lists are filled in lockstep, so index i refers to the
                // same centroid in all three.
                CalcProfiles(mp2, plList, dm, M0, charge, clusterToIndex, nlys, mms, mzs, scanInds);
            }
            String dvo1 = mr.BasePath + ".neucode.recal.txt";
            System.IO.StreamWriter sw = new System.IO.StreamWriter(dvo1);
            double mostFreq = ArrayUtils.MostFrequentValue(mms);
            sw.WriteLine(mostFreq);
            sw.Close();
            String dvo2 = mr.BasePath + ".neucode.recal2.txt";
            sw = new System.IO.StreamWriter(dvo2);
            // The columns of the header row match the order of the values written in the loop
            // below.
            sw.WriteLine("m/z\tscan ind\tdm[ppm]");
            for (int i = 0; i < mms.Count; i++) {
                sw.WriteLine(Parser.ToString(mzs[i]) + "\t" + Parser.ToString(scanInds[i]) + "\t" + Parser.ToString(mms[i]));
            }
            sw.Close();
        }
        private static void CalcProfiles(DorleRaLibS.Data.Multiplet multiplet, Data.PlistData.PeakListLayerData peakList,
                                        double[][] dm, double m1, int charge, int[][] clInds, int kcount,
                                        List<double> ppms, List<double> mzs, List<int> scanInds) {
            // dm must have at least as many rows as the multiplet has isotope clusters.
            for (int j = 0; j < multiplet.IsotopeClusterIndices.Length; j++) {
                DorleRaLibS.Data.IsotopeCluster cl = peakList.GetIsotopeCluster(multiplet.IsotopeClusterIndices[j]);
                double[] dmx = dm[j];
                for (int l = 0; l < cl.Members.Length; l++) {
                    // Converts a member position to an isotope number. For example,
                    // IsotopePatternStart = -1 makes member 0 isotope -1, which is skipped, and
                    // member 1 isotope 0.
                    int isoInd = l + cl.IsotopePatternStart;
                    if (isoInd < 0) {
                        continue;
                    }
                    // The raw position l is passed, not isoInd; GetProfiles adds
                    // IsotopePatternStart back itself.
                    GetProfiles(m1, l, cl, dmx, charge, clInds, peakList, kcount, ppms, mzs, scanInds);
                }
            }
        }

        private static void GetProfiles(double m1, int j, DorleRaLibS.Data.IsotopeCluster c, double[] dmx, int charge, int[][] clInds, Data.PlistData.PeakListLayerData peakList,
                                            int kcount, List<double> ppms, List<double> mzs, List<int> scanInds) {
            // The mass of this isotope is m1 plus the average spacing for isotope j +
            // IsotopePatternStart; Scale turns it into the array m of expected m/z values, one per
            // entry of dmx.
            double d34 = MolUtil.GetAverageDifferenceToMonoisotope(m1, j + c.IsotopePatternStart);
            double[] m = NeucodeQuant.Scale(dmx, m1 + d34, charge, kcount);
            int ind = c.Members[j];
            // The member's peak-list index selects the NeuCode peak indices of that member from
            // clInds.
            int[] cind = clInds[ind];
            Dictionary<int, List<DorleRaLibS.Data.Peak>> pks = new Dictionary<int, List<DorleRaLibS.Data.Peak>>();
            foreach (int pi in cind) {
                DorleRaLibS.Data.Peak p = peakList.GetPeakNeucode(pi);
                // Each peak is assigned to the nearest expected m/z by its average centroid; a
                // negative index drops the peak.
                int rind = GetIndex(p, m);
                if (rind < 0) {
                    continue;
                }
                if (!pks.ContainsKey(rind)) {
                    pks.Add(rind, new List<DorleRaLibS.Data.Peak>());
                }
                pks[rind].Add(p);
            }
            // Every slot of m is visited; a slot with no assigned peaks gets an empty list, so
            // FillProfile adds nothing for it.
            for (int i = 0; i < m.Length; i++) {
                List<DorleRaLibS.Data.Peak> peaks;
                if (pks.ContainsKey(i)) {
                    peaks = pks[i];
                } else {
                    peaks = new List<DorleRaLibS.Data.Peak>();
                }
                FillProfile(peaks, m[i], ppms, mzs, scanInds);
            }
        }

        private static void FillProfile(List<DorleRaLibS.Data.Peak> p, double dm1, List<double> ppms, List<double> mzs, List<int> scanInds) {
            foreach (DorleRaLibS.Data.Peak pi in p) {
                for (int i = 0; i < pi.ScanIndices.Length; i++) {
                    // Gives the ppm error of each scan's centroid against the expected m/z. For
                    // example, a centroid of 500.002 against 500.000 gives 0.002/500.002*1e6 ≈ 4.0
                    // ppm, which is kept; errors of 10 ppm or more are discarded.
                    double dm = (pi.MzCentroid[i] - dm1) / pi.MzCentroid[i] * 1e6;
                    if (Math.Abs(dm) < 10) {
                        ppms.Add(dm);
                        mzs.Add(pi.MzCentroid[i]);
                        scanInds.Add(pi.ScanIndices[i]);
                    }
                }
            }
        }

        private static int GetIndex(DorleRaLibS.Data.Peak peak, double[] dm1) {
            // Returns the position in dm1 whose value is nearest the peak's average centroid m/z.
            return ArrayUtils.ClosestIndex(dm1, peak.MzCentroidAvg);
        }
    }
}
