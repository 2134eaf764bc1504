/*
 * Defines a fixed set of fragmentation methods as shared singleton objects, each with an
 * upper-case name, an index and default settings for connected scoring and internal fragments.
 * Subclasses build the theoretical spectrum of one peptide. The base class builds a linked pair's
 * spectrum by calling that once per peptide and joining the results, and the no-annotation
 * variants also go through it. FromName and FromEnum resolve a type from text and fall back to
 * UNKNOWN, while internal fragment masses are summed directly from per-residue masses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Ms;
using MsLib.Analyzer;
using MsLib.Annot;
using MsLib.Predict.Rank;
using MsLib.Search;
using MsLib.Search.Score;

namespace MsLib.Fragment {
    /// <summary>
    /// A fragmentation method and how its theoretical fragment spectra are built. Names are the
    /// upper-case enum names, which is how settings dictionaries are keyed.
    /// </summary>
    public abstract class FragmentationType {
        /// <summary>
        /// CID, HCD, PQD and UNKNOWN all use FragmentationTypeCid, so here they differ only in name
        /// and index; indices run 0 to 7 in the same order as AllTypes.
        /// </summary>
        public static readonly FragmentationType cid = new FragmentationTypeCid("CID", 0);
        public static readonly FragmentationType hcd = new FragmentationTypeCid("HCD", 1);
        public static readonly FragmentationType etd = new FragmentationTypeEtd("ETD", 2);
        public static readonly FragmentationType pqd = new FragmentationTypeCid("PQD", 3);
        public static readonly FragmentationType ethcd = new FragmentationTypeEthcd("ETHCD", 4);
        public static readonly FragmentationType etcid = new FragmentationTypeEtcid("ETCID", 5);
        public static readonly FragmentationType uvpd = new FragmentationTypeUvpd("UVPD", 6);
        public static readonly FragmentationType unknown = new FragmentationTypeCid("UNKNOWN", 7);
        /// <summary>
        /// FromName searches this array in order, so each name must appear here to be found; the
        /// position of each entry equals its Index.
        /// </summary>
        public static readonly FragmentationType[] AllTypes = { cid, hcd, etd, pqd, ethcd, etcid, uvpd, unknown };

        public string Name { get; }
        public int Index { get; }
        /// <summary>
        /// Base defaults that subclasses may override: connected scoring is off with all three
        /// weights at 1, and internal fragments are off with weight 1 and start residues "KRH".
        /// </summary>
        public virtual bool ConnectedDefault => false;
        public virtual double ConnectedScore0Default => 1;
        public virtual double ConnectedScore1Default => 1;
        public virtual double ConnectedScore2Default => 1;
        public virtual bool InternalFragmentsDefault => false;
        public virtual double InternalFragmentWeightDefault => 1;
        public virtual string InternalFragmentAasDefault => "KRH";

        protected FragmentationType(string name, int index) {
            Name = name;
            Index = index;
        }

        /// <summary>Case-insensitive; an unknown name gives the UNKNOWN type.</summary>
        public static FragmentationType FromName(string name) {
            // The match is ordinal and ignores case, so "hcd" gives HCD; a null or unmatched name
            // matches nothing and gives unknown, so callers never get null.
            return AllTypes.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)) ?? unknown;
        }

        public static FragmentationType FromEnum(FragmentationTypeEnum e) {
            // Works only because enum member names equal the Name strings up to case; an enum
            // member with no matching name resolves to UNKNOWN.
            return FromName(e.ToString());
        }

        public override string ToString() => Name;

        /// <summary>
        /// Theoretical fragment masses with one annotation, dependent-peak index, rank and
        /// neighbour pair per mass.
        /// </summary>
        public abstract double[] GetQueryMasses(ScoreArgs args, RankPredictionModel ipm, string sequence, int[] ntermInds,
            int[] ctermInds, double[] ntermMass, double[] ctermMass, PeptideModificationInfo fixedMods,
            PeptideModificationState varMods, FragmentationType fragType, int charge, bool calcNeighbors,
            bool includeNeutralLoss, bool secondLoss, double[] fixedMasses, char[] fixedMassesAa,
            Modification fixedNtermMod, Modification fixedCtermMod, Dictionary<ushort, Modification2> specialMods,
            out PeakAnnotation[] annotation, out short[] dependent, out short[] ranks, out short[] left,
            out short[] right, MsmsMassAnalyzer ma);

        /// <summary>
        /// The theoretical fragments of a linked pair: those of each peptide with its own
        /// link-shifted terminal fragments, the second peptide's after the first's.
        /// isFromSecondSequence tells for each mass which peptide it belongs to.
        /// </summary>
        public double[] GetQueryMasses(ScoreArgs args, RankPredictionModel ipm, string sequence1, string sequence2,
            int[] ntermInds1, int[] ntermInds2, int[] ctermInds1, int[] ctermInds2, double[] ntermMass1, double[] ntermMass2,
            double[] ctermMass1, double[] ctermMass2, PeptideModificationInfo fixedMods1, PeptideModificationInfo fixedMods2,
            PeptideModificationState varMods1, PeptideModificationState varMods2, FragmentationType fragType, int charge,
            bool calcNeighbors, bool includeNeutralLoss, bool secondLoss, double[] fixedMasses, char[] fixedMassesAa,
            Modification fixedNtermMod, Modification fixedCtermMod, Dictionary<ushort, Modification2> specialMods,
            out PeakAnnotation[] annotation, out short[] dependent, out short[] ranks, out short[] left, out short[] right,
            out bool[] isFromSecondSequence, MsmsMassAnalyzer ma) {
            // The first peptide is computed first so that its masses and per-mass arrays come
            // before the second peptide's in every joined output.
            double[] masses1 = GetQueryMasses(args, ipm, sequence1, ntermInds1, ctermInds1, ntermMass1, ctermMass1, fixedMods1,
                varMods1, fragType, charge, calcNeighbors, includeNeutralLoss, secondLoss, fixedMasses, fixedMassesAa,
                fixedNtermMod, fixedCtermMod, specialMods, out PeakAnnotation[] annotation1, out short[] dependent1,
                out short[] ranks1, out short[] left1, out short[] right1, ma);
            // Both calls share the fixed masses, fixed terminal modifications and special
            // modifications; only the sequence, terminal indices and masses, and modifications
            // differ per peptide.
            double[] masses2 = GetQueryMasses(args, ipm, sequence2, ntermInds2, ctermInds2, ntermMass2, ctermMass2, fixedMods2,
                varMods2, fragType, charge, calcNeighbors, includeNeutralLoss, secondLoss, fixedMasses, fixedMassesAa,
                fixedNtermMod, fixedCtermMod, specialMods, out PeakAnnotation[] annotation2, out short[] dependent2,
                out short[] ranks2, out short[] left2, out short[] right2, ma);
            // Arrays a fragment series leaves out (ranks, or neighbours without calcNeighbors) stay null.
            T[] Join<T>(T[] a, T[] b) => a == null || b == null ? null : a.Concat(b).ToArray();
            // If either peptide leaves an array null, the joined array is null as well, even when
            // the other peptide filled it.
            annotation = Join(annotation1, annotation2);
            dependent = Join(dependent1, dependent2);
            ranks = Join(ranks1, ranks2);
            left = Join(left1, left2);
            right = Join(right1, right2);
            // Each mass maps to a flag, false for the first peptide and true for the second, so
            // the length always equals the joined mass array; for example, 10 and 8 masses give 18
            // flags, and the last 8 are true.
            isFromSecondSequence = masses1.Select(_ => false).Concat(masses2.Select(_ => true)).ToArray();
            return masses1.Concat(masses2).ToArray();
        }

        /// <summary>
        /// As GetQueryMasses without annotations; returns the number of valid entries, which may be
        /// less than the array lengths.
        /// </summary>
        public virtual int GetQueryMassesNoAnnot(ScoreArgs args, RankPredictionModel ipm, string sequence, int[] ntermInds,
            int[] ctermInds, double[] ntermMass, double[] ctermMass, PeptideModificationInfo fixedMods,
            PeptideModificationState varMods, FragmentationType fragType, int charge, bool calcNeighbors,
            bool includeNeutralLoss, bool secondLoss, double[] fixedMasses, char[] fixedMassesAa,
            Modification fixedNtermMod, Modification fixedCtermMod, Dictionary<ushort, Modification2> specialMods,
            out double[] masses, out short[] dependent, out short[] ranks, out short[] left, out short[] right,
            MsmsMassAnalyzer ma) {
            // The base version drops the annotations and reports the full array length as the
            // count; callers should still use the returned count, because overrides may return
            // fewer valid entries than the arrays hold.
            masses = GetQueryMasses(args, ipm, sequence, ntermInds, ctermInds, ntermMass, ctermMass, fixedMods, varMods,
                fragType, charge, calcNeighbors, includeNeutralLoss, secondLoss, fixedMasses, fixedMassesAa,
                fixedNtermMod, fixedCtermMod, specialMods, out _, out dependent, out ranks, out left, out right, ma);
            return masses.Length;
        }

        /// <summary>
        /// Passes null for the terminal indices and masses, so how these are derived is left to the
        /// GetQueryMasses implementation of the subclass.
        /// </summary>
        public int GetQueryMassesNoAnnot(ScoreArgs args, RankPredictionModel ipm, string sequence,
            PeptideModificationInfo fixedMods, PeptideModificationState varMods, FragmentationType fragType, int charge,
            bool calcNeighbors, bool includeNeutralLoss, bool secondLoss, double[] fixedMasses, char[] fixedMassesAa,
            Modification fixedNtermMod, Modification fixedCtermMod, Dictionary<ushort, Modification2> specialMods,
            out double[] masses, out short[] dependent, out short[] ranks, out short[] left, out short[] right,
            MsmsMassAnalyzer ma) {
            // Calls the virtual overload, so a subclass override of the no-annotation path also
            // applies here.
            return GetQueryMassesNoAnnot(args, ipm, sequence, null, null, null, null, fixedMods, varMods, fragType, charge,
                calcNeighbors, includeNeutralLoss, secondLoss, fixedMasses, fixedMassesAa, fixedNtermMod, fixedCtermMod,
                specialMods, out masses, out dependent, out ranks, out left, out right, ma);
        }

        /// <summary>
        /// Singly charged masses of all internal fragments (neither terminus included, at least two
        /// residues) that start with one of the given residues. series is a FragSer value: b-type,
        /// or b-type minus water. starts and ends hold the first and last residue index of each.
        /// </summary>
        public double[] GetInternalFragmentMasses(string sequence, HashSet<char> aas, int series,
            PeptideModificationInfo fixedMods, PeptideModificationState varMods, double[] fixedMasses,
            char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod,
            Dictionary<ushort, Modification2> specialMods, out int[] starts, out int[] ends) {
            // Gets one mass per sequence position, with fixed, variable and special modifications
            // taken into account; these are summed below.
            double[] residues = FragmentSeries.GetResidueMasses(sequence, fixedMods, varMods, fixedMasses, fixedMassesAas,
                null, null, specialMods);
            // Adds a proton for the singly charged ion and, for the b minus water series, also
            // subtracts water; any other series value gets only the proton.
            double offset = Molecule.massProton - (series == (int) FragSer.bMinusH2O ? Molecule.massWater : 0);
            var masses = new List<double>();
            var s = new List<int>();
            var e = new List<int>();
            // i starts at 1 and j stops at Length-2, so the first and last residues are never part
            // of a fragment; j starts at i+1, so each fragment has at least two residues. For a
            // six-residue sequence this gives (1,2), (1,3), (1,4), (2,3), (2,4) and (3,4), six
            // fragments, and sequences shorter than four residues give none.
            for (int i = 1; i < sequence.Length - 2; i++) {
                // A null or empty set applies no filter, so every residue may start a fragment;
                // only the start residue is checked, not the end.
                if (aas != null && aas.Count > 0 && !aas.Contains(sequence[i])) {
                    continue;
                }
                double m = residues[i];
                // m keeps growing across j, so each fragment is the previous one extended by one
                // residue, which avoids summing each range again.
                for (int j = i + 1; j < sequence.Length - 1; j++) {
                    m += residues[j];
                    masses.Add(m + offset);
                    s.Add(i);
                    e.Add(j);
                }
            }
            // masses, starts and ends are parallel, with one entry per fragment in the same order,
            // grouped by start and then by increasing end.
            starts = s.ToArray();
            ends = e.ToArray();
            return masses.ToArray();
        }
    }
}
