/*
 * Matches library entries against the multiplets of one run's peak list by m/z and retention time,
 * and stores the matches in a binary file. Entries are added with Add, and then Process runs
 * FindMatches. FindMatches does one pass per charge. Each pass builds m/z-sorted arrays of that
 * charge's multiplets, and SearchFor narrows them by a ppm window and a time tolerance.
 * GetBestCandidate keeps the candidate closest in time. A second search near the match looks for
 * the label partner. Write stores every field, and Read restores them, either when called directly
 * or through Count when the match arrays are still null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Util;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Data.PlistData;
using Suffix = MsLib.Util.Suffix;

namespace DorleRaLibS.Domains.Peptides.Matching
{
    /// <summary>
    /// Library entries (m/z, retention time, charge, label mass shift) and, per entry, the matched
    /// multiplet and its label partner. -1 marks no match. All lists and arrays are indexed alike.
    /// </summary>
    public class LibraryMatchData
    {
        /// <summary>
        /// Filled either by Add before matching or by Read from a written file. Read appends here
        /// rather than replacing the contents.
        /// </summary>
        public readonly List<double> mzs = new List<double>();
        public readonly List<double> rts = new List<double>();
        public readonly List<int> chs = new List<int>();
        public readonly List<double> labelMassDiffs = new List<double>();
        /// <summary>
        /// Picks the run path in Process. Read overwrites it with the value stored in the file
        /// header.
        /// </summary>
        private int fileIndex;
        /// <summary>
        /// Set by the internal constructor for reading, or by Process to the run base path plus the
        /// library match suffix just before Write.
        /// </summary>
        internal string FilePath { get; set; }

        public int Count
        {
            get
            {
                // Reading is lazy: the first Count call loads the file if matches are not yet
                // present.
                if (multipletMatchInd == null) Read();
                return mzs.Count;
            }
        }

        /// <summary>
        /// Null until FindMatches or Read fills it; Count uses that null as its signal to load. It
        /// holds peak-list multiplet indices, not positions in the sorted search arrays.
        /// </summary>
        public int[] multipletMatchInd;
        public double[] multipletMatchRt;
        public double[] multipletMatchMz;
        public double[] multipletMatchIntensities;
        /// <summary>
        /// Stays -1 when there is no main match or no partner. The partner Rt, Mz and Intensities
        /// arrays then keep their default 0.
        /// </summary>
        public int[] labelPartnerMultipletInd;
        public double[] labelPartnerMultipletRt;
        public double[] labelPartnerMultipletMz;
        public double[] labelPartnerMultipletIntensities;

        /// <summary>
        /// FilePath stays null here. File.Exists(null) returns false, so a Count call before
        /// Process returns the number of added entries without reading anything.
        /// </summary>
        public LibraryMatchData(int fileIndex)
        {
            this.fileIndex = fileIndex;
        }

        public void Read()
        {
            // A missing file leaves the object as it is, without error.
            if (!File.Exists(FilePath)) return;
            BinaryReader reader = FileUtils.GetBinaryReader(FilePath);
            // Field order must match Write exactly.
            fileIndex = reader.ReadInt32();
            // Entry count as written by Write. The match arrays are allocated fresh with this
            // size.
            int n = reader.ReadInt32();
            multipletMatchInd = new int[n];
            multipletMatchRt = new double[n];
            multipletMatchMz = new double[n];
            multipletMatchIntensities = new double[n];
            labelPartnerMultipletInd = new int[n];
            labelPartnerMultipletRt = new double[n];
            labelPartnerMultipletMz = new double[n];
            labelPartnerMultipletIntensities = new double[n];
            for (int i = 0; i < n; i++)
            {
                mzs.Add(reader.ReadDouble());
                rts.Add(reader.ReadDouble());
                chs.Add(reader.ReadInt32());
                labelMassDiffs.Add(reader.ReadDouble());
                multipletMatchInd[i] = reader.ReadInt32();
                multipletMatchRt[i] = reader.ReadDouble();
                multipletMatchMz[i] = reader.ReadDouble();
                multipletMatchIntensities[i] = reader.ReadDouble();
                labelPartnerMultipletInd[i] = reader.ReadInt32();
                labelPartnerMultipletRt[i] = reader.ReadDouble();
                labelPartnerMultipletMz[i] = reader.ReadDouble();
                labelPartnerMultipletIntensities[i] = reader.ReadDouble();
            }
            reader.Close();
        }

        /// <summary>
        /// Used to read an existing file. fileIndex stays 0 until Read replaces it.
        /// </summary>
        internal LibraryMatchData(string filePath)
        {
            FilePath = filePath;
        }

        internal void Write()
        {
            // Requires the match arrays to exist with one entry per library entry, as FindMatches
            // creates them.
            BinaryWriter writer = FileUtils.GetBinaryWriter(FilePath);
            // Layout is the file index, then the entry count, then twelve fields per entry: four
            // library values, four match values and four partner values. Read depends on this
            // exact order.
            writer.Write(fileIndex);
            writer.Write(mzs.Count);
            for (int i = 0; i < mzs.Count; i++)
            {
                writer.Write(mzs[i]);
                writer.Write(rts[i]);
                writer.Write(chs[i]);
                writer.Write(labelMassDiffs[i]);
                writer.Write(multipletMatchInd[i]);
                writer.Write(multipletMatchRt[i]);
                writer.Write(multipletMatchMz[i]);
                writer.Write(multipletMatchIntensities[i]);
                writer.Write(labelPartnerMultipletInd[i]);
                writer.Write(labelPartnerMultipletRt[i]);
                writer.Write(labelPartnerMultipletMz[i]);
                writer.Write(labelPartnerMultipletIntensities[i]);
            }
            writer.Close();
        }

        /// <summary>
        /// Entries must be added before Process, because FindMatches sizes every match array from
        /// mzs.Count.
        /// </summary>
        public void Add(double mz, double rt, int ch, double labelMassDiff)
        {
            mzs.Add(mz);
            rts.Add(rt);
            chs.Add(ch);
            labelMassDiffs.Add(labelMassDiff);
        }

        private void FindMatches(PeakListLayerData pll, int maxCharge, double matchMassTolPpm, double matchTimeTolMin, double matchTimeTolLabelMin)
        {
            multipletMatchInd = new int[mzs.Count];
            multipletMatchRt = new double[mzs.Count];
            multipletMatchMz = new double[mzs.Count];
            multipletMatchIntensities = new double[mzs.Count];
            labelPartnerMultipletInd = new int[mzs.Count];
            labelPartnerMultipletRt = new double[mzs.Count];
            labelPartnerMultipletMz = new double[mzs.Count];
            labelPartnerMultipletIntensities = new double[mzs.Count];
            // Starts every entry as unmatched; entries whose charge lies outside 1..maxCharge stay
            // unmatched.
            for (int i = 0; i < multipletMatchInd.Length; i++)
            {
                multipletMatchInd[i] = -1;
                labelPartnerMultipletInd[i] = -1;
            }
            // Each pass only touches entries of its own charge, so every entry with a charge in
            // range is searched exactly once.
            for (int ch = 1; ch <= maxCharge; ch++) FindMatchesCh(ch, pll, matchMassTolPpm, matchTimeTolMin, matchTimeTolLabelMin);
        }

        public void Process(DorleRaParams mqpar, int maxCharge, double matchMassTolPpm, double matchTimeTolMin, double matchTimeTolLabelMin)
        {
            // The run is loaded here and released by DeepDispose only after the result is written.
            Run run = new Run(mqpar.FilePaths[fileIndex]);
            RunLayer runLayer = run.GetPosLayer();
            PeakListLayerData pll = runLayer.PeakListLayer;
            // Matching uses the peak list of the run before FilePath is set and the result is
            // written.
            FindMatches(pll, maxCharge, matchMassTolPpm, matchTimeTolMin, matchTimeTolLabelMin);
            FilePath = runLayer.BasePath + Suffix.libMatch;
            Write();
            run.DeepDispose();
        }

        private void FindMatchesCh(int ch, PeakListLayerData pll, double matchMassTolPpm, double matchTimeTolMin, double matchTimeTolLabelMin)
        {
            double[] mz, rt, intensities;
            int[] inds;
            // The sorted multiplet arrays are rebuilt for each charge, so only multiplets of that
            // charge can be matched.
            GetMultipletMzRt(ch, pll, out mz, out rt, out intensities, out inds);
            for (int i = 0; i < mzs.Count; i++)
            {
                if (chs[i] != ch) continue;
                double mzi = mzs[i];
                double rti = rts[i];
                // The returned value is a position in the sorted arrays; inds maps it back to the
                // peak-list multiplet index.
                int index = SearchFor(mzi, rti, mz, rt, matchMassTolPpm, matchTimeTolMin);
                if (index < 0) continue;
                multipletMatchInd[i] = inds[index];
                multipletMatchRt[i] = rt[index];
                multipletMatchMz[i] = mz[index];
                multipletMatchIntensities[i] = intensities[index];
                // The partner is sought at the matched m/z shifted by the label mass over charge
                // (mass difference 8, charge 2 gives +4), near the matched time with the label
                // time tolerance.
                int indexLabelPartner = SearchFor(multipletMatchMz[i] + labelMassDiffs[i] / chs[i], multipletMatchRt[i], mz, rt, matchMassTolPpm, matchTimeTolLabelMin);
                // A missing partner leaves the main match already stored above in place.
                if (indexLabelPartner < 0) continue;
                labelPartnerMultipletInd[i] = inds[indexLabelPartner];
                labelPartnerMultipletRt[i] = rt[indexLabelPartner];
                labelPartnerMultipletMz[i] = mz[indexLabelPartner];
                labelPartnerMultipletIntensities[i] = intensities[indexLabelPartner];
            }
        }

        private static int SearchFor(double mz1, double rt1, double[] mz, double[] rt, double matchMassTolPpm, double matchTimeTolMin)
        {
            // schraenke ein in m/z
            double dmz = matchMassTolPpm * mz1 * 1e-6;
            // Example: 10 ppm at m/z 500 gives dmz 0.005, so the window runs from 499.995 to
            // 500.005.
            double mz1Lower = mz1 - dmz;
            double mz1Upper = mz1 + dmz;
            // Range search requires mz sorted ascending, as GetMultipletMzRt returns it.
            int startSearchInd = ArrayUtils.CeilIndex(mz, mz1Lower);
            int endSearchInd = ArrayUtils.FloorIndex(mz, mz1Upper);
            if (startSearchInd < 0 || endSearchInd < 0) return -1;
            // schraenke ein in rt
            var candidates = new List<int>();
            // If the start lies past the end, this loop runs zero times and the search reports no
            // match.
            for (int i = startSearchInd; i <= endSearchInd; i++)
                if (Math.Abs(rt1 - rt[i]) < matchTimeTolMin)
                    candidates.Add(i);
            // A candidate must lie strictly inside the time tolerance; a difference exactly equal
            // to it is rejected.
            if (candidates.Count == 0) return -1;
            return GetBestCandidate(candidates, rt1, rt);
        }

        /// <summary>
        /// Returns the candidate with the smallest absolute time difference. Example: rt1 30 with
        /// candidates at 29.6 and 30.3 picks 30.3, since 0.3 is less than 0.4.
        /// </summary>
        private static int GetBestCandidate(IList<int> candidates, double rt1, double[] rt)
        {
            if (candidates.Count == 1) return candidates[0];
            double[] distances = new double[candidates.Count];
            for (int j = 0; j < distances.Length; j++)
                distances[j] = Math.Abs(rt1 - rt[candidates[j]]);
            int minInd = ArrayUtils.MinInd(distances);
            return candidates[minInd];
        }

        /// <summary>
        /// The four outputs are parallel arrays over the multiplets whose charge equals ch, sorted
        /// by m/z.
        /// </summary>
        private static void GetMultipletMzRt(int ch, PeakListLayerData pll, out double[] mz, out double[] rt, out double[] intensities, out int[] inds)
        {
            var mzL = new List<double>();
            var rtL = new List<double>();
            var intL = new List<double>();
            var indL = new List<int>();
            // The whole peak list is scanned once for each charge.
            for (int i = 0; i < pll.MultipletCount; i++)
            {
                int chM = pll.GetMultipletCharge(i);
                if (ch != chM) continue;
                // Example: neutral mass 1000 at charge 2 gives 500 plus one proton mass, about
                // 501.007.
                Multiplet m = pll.Multiplets[i];
                // Converts neutral mass to m/z at this charge by adding one proton mass.
                mzL.Add(m.Mass / chM + Molecule.massProton);
                rtL.Add(m.RetentionTime);
                // The stored intensity is the sum over all of the multiplet's intensities.
                intL.Add(ArrayUtils.Sum(m.Intensities));
                indL.Add(i);
            }
            // All four outputs are reordered together; inds maps sorted positions back to peak
            // list multiplet indices.
            int[] order = ArrayUtils.Order(mzL);
            mz = ArrayUtils.SubArray(mzL, order);
            rt = ArrayUtils.SubArray(rtL, order);
            intensities = ArrayUtils.SubArray(intL, order);
            inds = ArrayUtils.SubArray(indL, order);
        }
    }
}
