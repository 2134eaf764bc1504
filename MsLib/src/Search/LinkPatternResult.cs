using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using MsLib.Data.Peptide;

namespace MsLib.Search {
    /// <summary>
    /// One placement of cross-links on a peptide pair: inter-links between the peptides,
    /// intra-links within each, and unsaturated (hydrolyzed, one-ended) links. Positions are
    /// residue indices once TransformBack has mapped them from linkable-site indices.
    /// CalcFragmentation then derives which fragments exist and what linker mass they carry.
    /// </summary>
    public class LinkPatternResult {
        private readonly Tuple<int, int>[] interLinks;
        private readonly Tuple<int, int>[] intraLinks1;
        private readonly Tuple<int, int>[] intraLinks2;
        private readonly int[] unsat1;
        private readonly int[] unsat2;
        /// <summary>For an MS-cleavable linker split in MS2: peptide-1 sites carrying a linker arm.</summary>
        private readonly int[] cleavedSites;
        private readonly MsCleavableSymmetry mscls;

        public int[] ntermFragInds1, ctermFragInds1, ntermFragInds2, ctermFragInds2;
        public double[] ntermFragMass1, ctermFragMass1, ntermFragMass2, ctermFragMass2;
        /// <summary>True for fragments that hold an inter-link site and so carry the other peptide.</summary>
        public bool[] ntermFragP1, ctermFragP1, ntermFragP2, ctermFragP2;

        public LinkPatternResult(Tuple<int, int>[] interLinks, Tuple<int, int>[] intraLinks1,
            Tuple<int, int>[] intraLinks2, int[] unsat1, int[] unsat2, MsCleavableSymmetry mscls) {
            this.interLinks = interLinks ?? new Tuple<int, int>[0];
            this.intraLinks1 = intraLinks1 ?? new Tuple<int, int>[0];
            this.intraLinks2 = intraLinks2 ?? new Tuple<int, int>[0];
            this.unsat1 = unsat1 ?? new int[0];
            this.unsat2 = unsat2 ?? new int[0];
            cleavedSites = new int[0];
            this.mscls = mscls;
        }

        public LinkPatternResult(int[] cleavedSites, Tuple<int, int>[] intraLinks1, int[] unsat1, MsCleavableSymmetry mscls)
            : this(null, intraLinks1, null, unsat1, null, mscls) {
            this.cleavedSites = cleavedSites ?? new int[0];
        }

        /// <summary>Maps linkable-site indices to residue indices.</summary>
        public LinkPatternResult TransformBack(int[] inds1, int[] inds2, MsCleavableSymmetry symmetry) {
            return new LinkPatternResult(Map(interLinks, inds1, inds2), Map(intraLinks1, inds1, inds1),
                Map(intraLinks2, inds2, inds2), unsat1.Select(i => inds1[i]).ToArray(),
                unsat2.Select(i => inds2[i]).ToArray(), symmetry);
        }

        public LinkPatternResult TransformBackMs3Cleavable(int[] inds1, MsCleavableSymmetry symmetry) {
            return new LinkPatternResult(cleavedSites.Select(i => inds1[i]).ToArray(), Map(intraLinks1, inds1, inds1),
                unsat1.Select(i => inds1[i]).ToArray(), symmetry);
        }

        private static Tuple<int, int>[] Map(Tuple<int, int>[] links, int[] a, int[] b) {
            return links.Select(t => new Tuple<int, int>(a[t.Item1], b[t.Item2])).ToArray();
        }

        /// <summary>
        /// Linker mass that peptide 1 carries as a whole: the linker of every inter-link (or the
        /// linker arm left by an MS-cleavable linker), intra-links and hydrolyzed links.
        /// </summary>
        public double GetDeltaMass1(CrossLinker linker, bool isMs3Cleavable) {
            return (interLinks.Length + intraLinks1.Length) * linker.LinkedMass + unsat1.Length * linker.HydrolyzedMass +
                   cleavedSites.Length * ArmMass(linker);
        }

        public double GetDeltaMass2(CrossLinker linker) {
            return intraLinks2.Length * linker.LinkedMass + unsat2.Length * linker.HydrolyzedMass;
        }

        private double ArmMass(CrossLinker linker) {
            return mscls == MsCleavableSymmetry.LongerArmCrosslinker ? linker.CrossFragmentLongMass : linker.CrossFragmentShortMass;
        }

        /// <summary>
        /// Determines the fragments of both peptides. A fragment that holds one end of an
        /// intra-link but not the other does not come apart and is left out; the others carry the
        /// linker masses of their sites, and those holding an inter-link site are flagged.
        /// </summary>
        public void CalcFragmentation(int len1, int len2, CrossLinker linker, bool isMs3Cleavable) {
            var inter1 = interLinks.Select(t => t.Item1).ToArray();
            var inter2 = interLinks.Select(t => t.Item2).ToArray();
            var sites1 = Sites(inter1, linker.LinkedMass).Concat(Sites(unsat1, linker.HydrolyzedMass))
                .Concat(Sites(cleavedSites, ArmMass(linker))).Concat(intraLinks1.Select(t => Tuple.Create(t.Item1, linker.LinkedMass))).ToArray();
            var sites2 = Sites(unsat2, linker.HydrolyzedMass).Concat(intraLinks2.Select(t => Tuple.Create(t.Item1, linker.LinkedMass))).ToArray();
            Fragment(len1, intraLinks1, sites1, inter1, true, out ntermFragInds1, out ntermFragMass1, out ntermFragP1);
            Fragment(len1, intraLinks1, sites1, inter1, false, out ctermFragInds1, out ctermFragMass1, out ctermFragP1);
            Fragment(len2, intraLinks2, sites2, inter2, true, out ntermFragInds2, out ntermFragMass2, out ntermFragP2);
            Fragment(len2, intraLinks2, sites2, inter2, false, out ctermFragInds2, out ctermFragMass2, out ctermFragP2);
        }

        private static IEnumerable<Tuple<int, double>> Sites(int[] positions, double mass) {
            return positions.Select(p => Tuple.Create(p, mass));
        }

        private static void Fragment(int len, Tuple<int, int>[] intra, Tuple<int, double>[] sites, int[] interSites,
            bool nterm, out int[] inds, out double[] masses, out bool[] carriesPartner) {
            var i1 = new List<int>();
            var m1 = new List<double>();
            var p1 = new List<bool>();
            for (int k = 0; k < len - 1; k++) {
                int from = nterm ? 0 : len - 1 - k;
                int to = nterm ? k : len - 1;
                bool Inside(int p) => p >= from && p <= to;
                if (intra.Any(t => Inside(t.Item1) != Inside(t.Item2))) {
                    continue;
                }
                i1.Add(k);
                m1.Add(sites.Where(s => Inside(s.Item1)).Sum(s => s.Item2));
                p1.Add(interSites.Any(Inside));
            }
            inds = i1.ToArray();
            masses = m1.ToArray();
            carriesPartner = p1.ToArray();
        }

        public string GetInterLinks() => Pairs(interLinks.Length > 0 ? interLinks : cleavedSites.Select(s => Tuple.Create(s, -1)).ToArray());
        public string GetIntraLinks1() => Pairs(intraLinks1);
        public string GetIntraLinks2() => Pairs(intraLinks2);
        public string GetUnsatLinks1() => Singles(unsat1);
        public string GetUnsatLinks2() => Singles(unsat2);

        /// <summary>"a:b;" per link, "-" if there is none.</summary>
        private static string Pairs(Tuple<int, int>[] links) {
            return links.Length == 0 ? "-" : string.Concat(links.Select(t => t.Item1 + ":" + t.Item2 + ";"));
        }

        private static string Singles(int[] sites) {
            return sites.Length == 0 ? "-" : string.Concat(sites.Select(s => s + ";"));
        }
    }
}
