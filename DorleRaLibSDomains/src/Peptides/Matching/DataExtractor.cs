/*
 * Reads the positive-layer peak list of one run into an ExtractedData. For each multiplet it takes
 * the mass, charge, mass error, retention time and ion mobility, and it also takes the run's MS1
 * retention times; retention times can optionally be calibrated. All per-feature arrays are sorted
 * together by mass and may be thinned before the layer is disposed.
 */
using System.Linq;
using BaseLibS.Num;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Data.PlistData;

namespace DorleRaLibS.Domains.Peptides.Matching {
    public class DataExtractor {
        private readonly bool calibrateRetentionTime;
        /// <summary>
        /// When greater than 1, only every nReduce-th feature is kept after sorting; a value of 1
        /// or less keeps all features.
        /// </summary>
        private readonly int nReduce;

        public DataExtractor(bool calibrateRetentionTime, int nReduce) {
            this.calibrateRetentionTime = calibrateRetentionTime;
            this.nReduce = nReduce;
        }

        public ExtractedData ExtractData(RunFactoryBase runFactoryBase) {
            GenericRun run = runFactoryBase.CreateRun();
            GenericRunLayer layer = run.GetPosLayerGeneric();
            GenericPeakListLayerData data = layer.GenericPeakListLayer;

            double[] ms1Rt = layer.Ms1Rt;
            if (calibrateRetentionTime) {
                ms1Rt = ms1Rt.Select(data.GetCalibratedRtFromRt).ToArray();
            }

            int multipletCount = data.MultipletCount;
            var masses = new double[multipletCount];
            var charges = new int[multipletCount];
            var massErrors = new double[multipletCount];
            var rtimes = new double[multipletCount];
            var imsInds = new double[multipletCount];
            var imsIndSet = new System.Collections.Generic.HashSet<double>();

            for (int mi = 0; mi < multipletCount; mi++) {
                DorleRaLibS.Data.Multiplet multiplet = data.GetMultiplet(mi);
                masses[mi] = multiplet.Mass;
                charges[mi] = data.GetMultipletCharge(mi);
                double multipletMassError = data.GetMultipletMassError(mi);
                massErrors[mi] = multipletMassError;
                rtimes[mi] = multiplet.RetentionTime;
                if (calibrateRetentionTime) {
                    rtimes[mi] = data.GetCalibratedRtFromRt(rtimes[mi]);
                }
                // Only TIMS peak lists supply an ion mobility; in every other case the value is
                // NaN.
                imsInds[mi] = (data as PeakListLayerDataTims)?.GetIsotopeCluster(mi).K0InvMean ?? double.NaN;
                // Stores distinct values only. HashSet treats NaN as equal to itself, so non-TIMS
                // data adds a single NaN entry.
                imsIndSet.Add(imsInds[mi]);
            }

            // One mass order is applied to all five arrays so that they stay parallel.
            int[] order = masses.Order();
            masses = masses.SubArray(order);
            charges = charges.SubArray(order);
            massErrors = massErrors.SubArray(order);
            rtimes = rtimes.SubArray(order);
            imsInds = imsInds.SubArray(order);

            if (nReduce > 1) {
                masses = masses.EveryNth(nReduce);
                charges = charges.EveryNth(nReduce);
                massErrors = massErrors.EveryNth(nReduce);
                rtimes = rtimes.EveryNth(nReduce);
                imsInds = imsInds.EveryNth(nReduce);
            }

            layer.Dispose();

            double[] ms1Ims = imsIndSet.ToArray();
            // Array.Sort places a NaN entry first.
            System.Array.Sort(ms1Ims);

            return new ExtractedData {
                Masses = masses,
                Charges = charges,
                MassErrors = massErrors,
                Times = rtimes,
                IonMobilities = imsInds,
                Ms1Times = ms1Rt,
                Ms1IonMobilities = ms1Ims,
            };
        }
    }
}
