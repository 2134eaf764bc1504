/*
 * Builds, per charge, lists of mass paired with calibrated retention time and calibrated inverse
 * ion mobility from library entries, with one row per cluster. It then samples a random (retention
 * time, 1/K0) pair from rows whose mass is near a requested value. Finish sorts each charge's rows
 * by mass, which keeps the sampling window contiguous in mass, so it must run before GetValues.
 * The constructor does this for every charge it creates.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Mol;
using BaseLibS.Num;
using DorleRaLibS.Domains.Peptides.Dia.Library;

namespace DorleRaLibS.Domains.Peptides.Dia.Data
{
    public class ValueDistribution
    {
        /// <summary>
        /// Keyed by charge, and filled only with charges seen in the entries.
        /// </summary>
        private readonly Dictionary<int, ValueDistributionByCharge> map =
            new Dictionary<int, ValueDistributionByCharge>();

        public ValueDistribution(LibraryEntry[] entries, Modification[] fixedMods)
        {
            foreach (var entry in entries)
            {
                // Computed once per entry and shared by all of its clusters, which each add their
                // own retention time and 1/K0.
                var mz = entry.GetMass(fixedMods);
                if (!map.ContainsKey(entry.Charge))
                {
                    map.Add(entry.Charge, new ValueDistributionByCharge());
                }

                var vd = map[entry.Charge];
                foreach (var entry1 in entry.clusters)
                {
                    vd.Add(mz, entry1.GetCalibratedRetentionTime(), entry1.GetCalibratedK0Inv());
                }
            }

            foreach (var vdByCharge in map.Values)
            {
                vdByCharge.Finish();
            }
        }

        public (double, double) GetValues(double mass, int charge, Random2 rand)
        {
            // The dictionary indexer throws KeyNotFoundException for a charge that had no library
            // entries.
            return map[charge].GetValues(mass, rand);
        }
    }

    public class ValueDistributionByCharge
    {
        /// <summary>
        /// Half-width of the mass window around the requested value, in the same units as the added
        /// mass values.
        /// </summary>
        private const double dm = 50;
        private List<double> mzs = new List<double>();
        private List<double> rts = new List<double>();
        private List<double> k0Invs = new List<double>();

        public void Add(double mz, double rt, double k0Inv)
        {
            mzs.Add(mz);
            rts.Add(rt);
            k0Invs.Add(k0Inv);
        }

        public void Finish()
        {
            // One index order is applied to all three lists, so each row's mass, retention time
            // and 1/K0 stay aligned.
            var order = ArrayUtils.Order(mzs);
            mzs = BaseLibS.Num.ArrayUtils.SubList(mzs, order);
            rts = BaseLibS.Num.ArrayUtils.SubList(rts, order);
            k0Invs = BaseLibS.Num.ArrayUtils.SubList(k0Invs, order);
        }

        public (double, double) GetValues(double mzD, Random2 rand)
        {
            var mid1 = ArrayUtils.ClosestIndex(mzs, mzD);
            var lo = ArrayUtils.ClosestIndex(mzs, mzD - ValueDistributionByCharge.dm);
            // The window reaches at least 30 rows below the closest row, even when the mass window
            // is narrower, and is then clipped at the first row.
            lo = Math.Min(lo, mid1 - 30);
            lo = Math.Max(lo, 0);
            var hi = ArrayUtils.ClosestIndex(mzs, mzD + ValueDistributionByCharge.dm);
            // Same on the upper side: at least 30 rows above the closest row, clipped to the last
            // row. Example: with 1000 rows, closest row 500, row 480 at mzD - 50 and row 560 at
            // mzD + 50, lo = min(480, 470) = 470 and hi = max(560, 530) = 560.
            hi = Math.Max(hi, mid1 + 30);
            hi = Math.Min(hi, mzs.Count - 1);
            // hi + 1 is passed as the upper bound so that the draw range runs through hi.
            var ind = rand.Next(lo, hi + 1);
            return (rts[ind], k0Invs[ind]);
        }
    }
}
