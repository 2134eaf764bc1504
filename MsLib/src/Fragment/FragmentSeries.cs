/*
 * Computes theoretical fragment-ion masses for a peptide and holds the static annotation tables
 * that label them. Residue masses with all modifications are summed from either terminus into
 * cumulative ladders. These ladders can be picked out at given positions, and the series methods
 * add a fixed offset per ion type. CreateAnnot fills the shared tables once under a lock, and Full
 * and the c+1, z and x methods call it before reading them. The neutral-loss and diagnostic adders
 * write into caller-owned arrays at a running index, and they set dependents and neighbour links
 * in step with the masses.
 */
using System.Collections.Generic;
using BaseLibS.Mol;
using MsLib.Annot;
using MsLib.Annot.Ions;
using MsLib.Search;

namespace MsLib.Fragment {
    /// <summary>
    /// Fragment ladders of a peptide and the shared annotation tables. N-terminal masses[i] is the
    /// singly protonated residue sum of the first i + 1 residues (the b ion), C-terminal masses[i]
    /// the plain residue sum of the last i + 1, both with all modifications; the series methods
    /// turn them into singly charged ion masses.
    /// Annotation table entry i belongs to ion number i + 1.
    /// </summary>
    public static class FragmentSeries {
        /// <summary>
        /// Each annotation table has this many entries, so ions numbered above 200 get a null
        /// annotation in Full, AddLosses and GetNeutralLossXSeries.
        /// </summary>
        private const int maxAnnot = 200;
        /// <summary>
        /// Monoisotopic mass of carbon monoxide. It is added for x ions and subtracted for immonium
        /// ions.
        /// </summary>
        private const double massCo = 27.99491461956;
        private static readonly object locker = new object();
        /// <summary>
        /// Read and written only inside the lock, so concurrent first calls fill the tables only
        /// once.
        /// </summary>
        private static bool created;
        /// <summary>
        /// Entry 1 of the a table, which by the index rule is the a2 ion.
        /// </summary>
        public static PeakAnnotation a2Annot;
        /// <summary>
        /// For each letter, Fill assigns these six tables in order: singly charged, doubly charged,
        /// water loss, ammonia loss, single modification loss and double modification loss.
        /// </summary>
        public static PeakAnnotation[] aSeriesAnnot, a2SeriesAnnot, aSeriesWater, aSeriesAmmonia, aSeriesLoss, aSeriesLoss2;
        public static PeakAnnotation[] bSeriesAnnot, b2SeriesAnnot, bSeriesWater, bSeriesAmmonia, bSeriesLoss, bSeriesLoss2;
        public static PeakAnnotation[] cSeriesAnnot, c2SeriesAnnot, cSeriesWater, cSeriesAmmonia, cSeriesLoss, cSeriesLoss2;
        public static PeakAnnotation[] xSeriesAnnot, x2SeriesAnnot, xSeriesWater, xSeriesAmmonia, xSeriesLoss, xSeriesLoss2;
        public static PeakAnnotation[] ySeriesAnnot, y2SeriesAnnot, ySeriesWater, ySeriesAmmonia, ySeriesLoss, ySeriesLoss2;
        public static PeakAnnotation[] zSeriesAnnot, z2SeriesAnnot, zSeriesWater, zSeriesAmmonia, zSeriesLoss, zSeriesLoss2;
        public static PeakAnnotation[] cmSeriesAnnot, cpSeriesAnnot, zDotSeriesAnnot, zPrimeSeriesAnnot;

        /// <summary>Fills the annotation tables once; later calls return at once.</summary>
        public static void CreateAnnot() {
            lock (locker) {
                if (created) {
                    return;
                }
                Fill("a", null, out aSeriesAnnot, out a2SeriesAnnot, out aSeriesWater, out aSeriesAmmonia, out aSeriesLoss, out aSeriesLoss2);
                Fill("b", null, out bSeriesAnnot, out b2SeriesAnnot, out bSeriesWater, out bSeriesAmmonia, out bSeriesLoss, out bSeriesLoss2);
                Fill("c", null, out cSeriesAnnot, out c2SeriesAnnot, out cSeriesWater, out cSeriesAmmonia, out cSeriesLoss, out cSeriesLoss2);
                // Only the x series is given an IonType; every other letter passes null.
                Fill("x", new XIon(), out xSeriesAnnot, out x2SeriesAnnot, out xSeriesWater, out xSeriesAmmonia, out xSeriesLoss, out xSeriesLoss2);
                Fill("y", null, out ySeriesAnnot, out y2SeriesAnnot, out ySeriesWater, out ySeriesAmmonia, out ySeriesLoss, out ySeriesLoss2);
                Fill("z", null, out zSeriesAnnot, out z2SeriesAnnot, out zSeriesWater, out zSeriesAmmonia, out zSeriesLoss, out zSeriesLoss2);
                cmSeriesAnnot = Series("c-1", null, 1, "");
                cpSeriesAnnot = Series("c+1", null, 1, "");
                zDotSeriesAnnot = Series("z°", new ZDotIon(), 1, "");
                zPrimeSeriesAnnot = Series("z'", new ZPrimeIon(), 1, "");
                // Must run after the a tables exist, since it reads from aSeriesAnnot.
                a2Annot = aSeriesAnnot[1];
                // Set last, so an exception while filling leaves the flag false and a later call
                // fills the tables again.
                created = true;
            }
        }

        /// <summary>
        /// Builds the six tables of one letter. The markers "-H2O", "-NH3", "*" and "**" yield
        /// LossPeakAnnotation entries, and the empty marker yields MsmsPeakAnnotation entries.
        /// </summary>
        private static void Fill(string letter, IonType ionType, out PeakAnnotation[] plain, out PeakAnnotation[] charge2,
            out PeakAnnotation[] water, out PeakAnnotation[] ammonia, out PeakAnnotation[] loss, out PeakAnnotation[] loss2) {
            plain = Series(letter, ionType, 1, "");
            charge2 = Series(letter, ionType, 2, "");
            water = Series(letter, ionType, 1, "-H2O");
            ammonia = Series(letter, ionType, 1, "-NH3");
            loss = Series(letter, ionType, 1, "*");
            loss2 = Series(letter, ionType, 1, "**");
        }

        private static PeakAnnotation[] Series(string letter, IonType ionType, int charge, string loss) {
            var result = new PeakAnnotation[maxAnnot];
            for (int i = 0; i < maxAnnot; i++) {
                // Entry i is labelled ion number i + 1, and an empty loss string chooses the plain
                // annotation type.
                result[i] = loss.Length == 0
                    ? new MsmsPeakAnnotation(letter, i + 1, charge, ionType)
                    : (PeakAnnotation) new LossPeakAnnotation(letter, i + 1, charge, ionType, loss);
            }
            return result;
        }

        /// <summary>
        /// Mass of each residue with its fixed, conflicting fixed and variable modifications; the
        /// terminal modifications are added to the first and last residue.
        /// </summary>
        internal static double[] GetResidueMasses(string sequence, PeptideModificationInfo fixedMods,
            PeptideModificationState varMods, double[] fixedMasses, char[] fixedMassesAa, Modification fixedNtermMod,
            Modification fixedCtermMod, Dictionary<ushort, Modification2> specialMods) {
            int n = sequence.Length;
            var result = new double[n];
            for (int i = 0; i < n; i++) {
                // Starts from the unmodified residue mass, looked up by the sequence character.
                result[i] = AminoAcids.AaMonoMasses[sequence[i]];
                if (fixedMods != null) {
                    result[i] += fixedMods.GetDeltaMassAt(i);
                }
                if (fixedMassesAa != null) {
                    // Only the first match in fixedMassesAa counts, and fixedMasses is read at the
                    // same index, so the two arrays run in parallel.
                    int k = System.Array.IndexOf(fixedMassesAa, sequence[i]);
                    if (k >= 0) {
                        result[i] += fixedMasses[k];
                    }
                }
                if (varMods != null) {
                    // ModMass turns the no-modification marker into 0, so unmodified sites add
                    // nothing.
                    result[i] += ModMass(varMods.GetModificationAt(i), specialMods);
                }
            }
            // An empty sequence has no first or last residue to receive the terminal shifts, so it
            // returns the empty array here.
            if (n == 0) {
                return result;
            }
            if (fixedMods != null) {
                result[0] += fixedMods.NtermDeltaMass;
                result[n - 1] += fixedMods.CtermDeltaMass;
            }
            if (varMods != null) {
                result[0] += ModMass(varMods.NTermModification, specialMods);
                result[n - 1] += ModMass(varMods.CTermModification, specialMods);
            }
            // With a one-residue sequence, both the N- and C-terminal shifts land on index 0.
            result[0] += fixedNtermMod?.DeltaMass ?? 0;
            result[n - 1] += fixedCtermMod?.DeltaMass ?? 0;
            return result;
        }

        /// <summary>
        /// Resolves a modification index to its mass shift. ushort.MaxValue means no modification,
        /// an entry in specialMods takes precedence over the global table, and an index past the
        /// table's end gives 0.
        /// </summary>
        private static double ModMass(ushort index, Dictionary<ushort, Modification2> specialMods) {
            if (index == ushort.MaxValue) {
                return 0;
            }
            if (specialMods != null && specialMods.TryGetValue(index, out Modification2 m)) {
                return m.DeltaMass;
            }
            return index < Tables.ModificationList.Length ? Tables.ModificationList[index].DeltaMass : 0;
        }

        /// <summary>
        /// Protonated N-terminal residue sums for the fragments 1 .. n-1 (or those listed in ntermInds, each
        /// shifted by ntermMass). charge2End is the first fragment holding a basic residue (K, R,
        /// H), from which on doubly charged ions are possible, or -1; aStart is the a2 position.
        /// </summary>
        public static double[] GetNtermMasses(string sequence, int[] ntermInds, double[] ntermMass, out int charge2End,
            out int aStart, PeptideModificationInfo fixedMods, PeptideModificationState varMods, double[] fixedMasses,
            char[] fixedMassesAa, Modification fixedNtermMod, Modification fixedCtermMod,
            Dictionary<ushort, Modification2> specialMods) {
            double[] res = GetResidueMasses(sequence, fixedMods, varMods, fixedMasses, fixedMassesAa, fixedNtermMod,
                fixedCtermMod, specialMods);
            // Holds n - 1 entries because the whole peptide is not a fragment, so an empty or
            // one-residue sequence gives an empty ladder. For "PEK": cum[0] = proton + P and
            // cum[1] = proton + P + E.
            var cum = new double[System.Math.Max(0, res.Length - 1)];
            // Starts from one proton, so each entry is already a singly protonated b-ion mass.
            double sum = Molecule.massProton;
            charge2End = -1;
            for (int i = 0; i < cum.Length; i++) {
                sum += res[i];
                cum[i] = sum;
                // Keeps only the first basic residue. Residues past the last fragment are not
                // checked, so in "PEK" the K at index 2 leaves charge2End at -1.
                if (charge2End < 0 && IsBasic(sequence[i])) {
                    charge2End = i;
                }
            }
            // The a2 ion is at index 1 and exists only with at least two fragments, which means
            // three or more residues.
            aStart = cum.Length > 1 ? 1 : -1;
            return Select(cum, ntermInds, ntermMass);
        }

        /// <summary>C-terminal counterpart of GetNtermMasses; index i covers the last i + 1 residues.</summary>
        public static double[] GetCtermMasses(string sequence, int[] ctermInds, double[] ctermMass, out int charge2Start,
            PeptideModificationInfo fixedMods, PeptideModificationState varMods, double[] fixedMasses,
            char[] fixedMassesAa, Modification fixedNtermMod, Modification fixedCtermMod,
            Dictionary<ushort, Modification2> specialMods) {
            double[] res = GetResidueMasses(sequence, fixedMods, varMods, fixedMasses, fixedMassesAa, fixedNtermMod,
                fixedCtermMod, specialMods);
            var cum = new double[System.Math.Max(0, res.Length - 1)];
            // No proton here; the y, x and z offsets add it later.
            double sum = 0;
            charge2Start = -1;
            for (int i = 0; i < cum.Length; i++) {
                // Walks from the C-terminus, so for "PEK" cum[0] = K and cum[1] = K + E, and
                // charge2Start becomes 0 because K is last.
                sum += res[res.Length - 1 - i];
                cum[i] = sum;
                if (charge2Start < 0 && IsBasic(sequence[res.Length - 1 - i])) {
                    charge2Start = i;
                }
            }
            return Select(cum, ctermInds, ctermMass);
        }

        private static bool IsBasic(char c) => c == 'K' || c == 'R' || c == 'H';

        /// <summary>
        /// Returns cum itself when inds is null. Otherwise it returns the entries at the listed
        /// positions, each plus shift[i] when shift is given. Every index in inds must lie inside
        /// cum, and shift must be at least as long as inds.
        /// </summary>
        private static double[] Select(double[] cum, int[] inds, double[] shift) {
            if (inds == null) {
                return cum;
            }
            var result = new double[inds.Length];
            for (int i = 0; i < inds.Length; i++) {
                result[i] = cum[inds[i]] + (shift != null ? shift[i] : 0);
            }
            return result;
        }

        /// <summary>
        /// Always returns a new array and leaves the input untouched, so even GetBSeries yields a
        /// copy.
        /// </summary>
        private static double[] Add(double[] x, double d) {
            var result = new double[x.Length];
            for (int i = 0; i < x.Length; i++) {
                result[i] = x[i] + d;
            }
            return result;
        }

        /// <summary>
        /// b ions equal the protonated N-terminal sums, so the offset is 0.
        /// </summary>
        public static double[] GetBSeries(double[] ntermMasses) => Add(ntermMasses, 0);
        public static double[] GetASeries(double[] ntermMasses) => Add(ntermMasses, AminoAcids.aIonMassOffset);
        public static double[] GetCSeries(double[] ntermMasses) => Add(ntermMasses, Molecule.massAmmonia);
        public static double[] GetCmSeries(double[] ntermMasses) => Add(ntermMasses, Molecule.massAmmonia - Molecule.massH);
        /// <summary>
        /// y ions add water and the proton to the unprotonated C-terminal sums.
        /// </summary>
        public static double[] GetYSeries(double[] ctermMasses) => Add(ctermMasses, Molecule.massProton + Molecule.massWater);
        /// <summary>
        /// x ions take the y offset plus CO minus two hydrogens.
        /// </summary>
        public static double[] GetXSeries(double[] ctermMasses) => Add(ctermMasses, Molecule.massProton + Molecule.massWater + massCo - 2 * Molecule.massH);
        /// <summary>
        /// z ions take the y offset minus ammonia.
        /// </summary>
        public static double[] GetZSeries(double[] ctermMasses) => Add(ctermMasses, Molecule.massProton + Molecule.massWater - Molecule.massAmmonia);

        /// <summary>
        /// Computes the whole ladder from one terminus, without position selection or extra fixed
        /// masses. It pairs entry i with table[i], or null past maxAnnot, and returns the masses
        /// shifted by offset.
        /// </summary>
        private static double[] Full(string sequence, PeptideModificationInfo fixedMods, PeptideModificationState varMods,
            Dictionary<ushort, Modification2> specialMods, bool nterm, double offset, PeakAnnotation[] table,
            out PeakAnnotation[] des) {
            CreateAnnot();
            // Passes null for fixedMasses, fixedMassesAa and the fixed terminal modifications, so
            // only fixedMods, varMods and specialMods enter these masses.
            double[] m = nterm
                ? GetNtermMasses(sequence, null, null, out _, out _, fixedMods, varMods, null, null, null, null, specialMods)
                : GetCtermMasses(sequence, null, null, out _, fixedMods, varMods, null, null, null, null, specialMods);
            des = new PeakAnnotation[m.Length];
            for (int i = 0; i < m.Length; i++) {
                des[i] = i < maxAnnot ? table[i] : null;
            }
            return Add(m, offset);
        }

        public static double[] GetCpSeries(string sequence, PeptideModificationInfo fixedMods, PeptideModificationState varMods,
            out PeakAnnotation[] des, Dictionary<ushort, Modification2> specialMods) {
            CreateAnnot();
            // c+1 ions: the N-terminal ladder plus ammonia and one hydrogen.
            return Full(sequence, fixedMods, varMods, specialMods, true,
                Molecule.massAmmonia + Molecule.massH, cpSeriesAnnot, out des);
        }

        public static double[] GetZDotSeries(string sequence, PeptideModificationInfo fixedMods, PeptideModificationState varMods,
            out PeakAnnotation[] des, Dictionary<ushort, Modification2> specialMods) {
            CreateAnnot();
            // z° ions: one hydrogen above the offset GetZSeries uses; z' in GetZPrimeSeries adds
            // two.
            return Full(sequence, fixedMods, varMods, specialMods, false,
                Molecule.massProton + Molecule.massWater - Molecule.massAmmonia + Molecule.massH, zDotSeriesAnnot, out des);
        }

        public static double[] GetZPrimeSeries(string sequence, PeptideModificationInfo fixedMods, PeptideModificationState varMods,
            out PeakAnnotation[] des, Dictionary<ushort, Modification2> specialMods) {
            CreateAnnot();
            return Full(sequence, fixedMods, varMods, specialMods, false,
                Molecule.massProton + Molecule.massWater - Molecule.massAmmonia + 2 * Molecule.massH, zPrimeSeriesAnnot, out des);
        }

        public static double[] GetXSeries(string sequence, PeptideModificationInfo fixedMods, PeptideModificationState varMods,
            out PeakAnnotation[] des, Dictionary<ushort, Modification2> specialMods) {
            CreateAnnot();
            // Uses the same offset as the ladder-based GetXSeries, but computes the ladder itself
            // and also returns labels.
            return Full(sequence, fixedMods, varMods, specialMods, false,
                Molecule.massProton + Molecule.massWater + massCo - 2 * Molecule.massH, xSeriesAnnot, out des);
        }

        /// <summary>x ions that carry a neutral-loss modification, minus that loss.</summary>
        public static double[] GetNeutralLossXSeries(string sequence, PeptideModificationInfo fixedMods,
            PeptideModificationState varMods, out PeakAnnotation[] des, Dictionary<ushort, Modification2> specialMods) {
            double[] x = GetXSeries(sequence, fixedMods, varMods, out _, specialMods);
            var masses = new List<double>();
            var annots = new List<PeakAnnotation>();
            for (int i = 0; i < x.Length; i++) {
                // x[i] covers the last i + 1 residues, so the loss search runs from n - 1 - i to
                // the end, and only the first lossy residue found counts.
                double loss = FirstLoss(sequence, varMods, sequence.Length - 1 - i, sequence.Length - 1);
                // Ions without a lossy modification are dropped, so the result and des can be
                // shorter than x, but they stay aligned with each other.
                if (loss > 0) {
                    masses.Add(x[i] - loss);
                    annots.Add(i < maxAnnot ? xSeriesLoss[i] : null);
                }
            }
            des = annots.ToArray();
            return masses.ToArray();
        }

        /// <summary>Residues that lose water (S, T, E, D) and ammonia (R, K, N, Q).</summary>
        private const string waterAas = "STED";
        private const string ammoniaAas = "RKNQ";

        /// <summary>
        /// Index of the first water-losing residue from the N-terminus, or -1 when there is none.
        /// </summary>
        public static int GetNtermWaterLossInd(string sequence) => FirstIndex(sequence, waterAas);
        public static int GetNtermNh3LossInd(string sequence) => FirstIndex(sequence, ammoniaAas);
        /// <summary>
        /// Position of the last such residue counted from the C-terminus: for "SAK" the last S is
        /// at index 0, giving 3 - 1 - 0 = 2.
        /// </summary>
        public static int GetCtermWaterLossInd(string sequence) => LastIndexFromEnd(sequence, waterAas);
        public static int GetCtermNh3LossInd(string sequence) => LastIndexFromEnd(sequence, ammoniaAas);

        private static int FirstIndex(string sequence, string aas) {
            return sequence.IndexOfAny(aas.ToCharArray());
        }

        private static int LastIndexFromEnd(string sequence, string aas) {
            int i = sequence.LastIndexOfAny(aas.ToCharArray());
            return i < 0 ? -1 : sequence.Length - 1 - i;
        }

        /// <summary>Neutral-loss masses of the modifications on residues from..to, in order.</summary>
        private static List<double> Losses(string sequence, PeptideModificationState varMods, int from, int to) {
            var result = new List<double>();
            if (varMods == null) {
                return result;
            }
            for (int i = from; i <= to; i++) {
                ushort m = varMods.GetModificationAt(i);
                // Skips sites with no modification and indices outside the global table; unlike
                // ModMass, this does not consult specialMods.
                if (m == ushort.MaxValue || m >= Tables.ModificationList.Length) {
                    continue;
                }
                var mod = new Modification2(Tables.ModificationList[m]);
                // A loss counts only when the modification has a neutral loss, its first site
                // letter is not '-', and the residue here is one of its sites.
                if (mod.HasNeutralLoss && mod.GetAaAt(0) != '-' && IsLossSite(mod, sequence[i])) {
                    // The phosphate leaves as phosphoric acid, i.e. the modification plus water.
                    result.Add(mod.DeltaMass + Molecule.massWater);
                }
            }
            return result;
        }

        private static bool IsLossSite(Modification2 mod, char aa) {
            for (int i = 0; i < mod.AaCount; i++) {
                if (mod.GetAaAt(i) == aa) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the loss of the lowest-index lossy residue in the range, because Losses scans
        /// upward, or 0 when there is none.
        /// </summary>
        private static double FirstLoss(string sequence, PeptideModificationState varMods, int from, int to) {
            List<double> l = Losses(sequence, varMods, from, to);
            return l.Count > 0 ? l[0] : 0;
        }

        public static void AddNeutralLossNtermSeries(ref int idx, int[] ntermInds, double[] masses,
            PeakAnnotation[] annotations, short[] dependents, bool calcNeighbors, short[] left, short[] right,
            string sequence, PeptideModificationState varMods, double[] ions, bool secondLoss, bool includeWater,
            int waterStartInd, bool includeAmmonia, int nh3StartInd, bool dependentLosses, PeakAnnotation[] lossAnnot,
            PeakAnnotation[] waterAnnot, PeakAnnotation[] ammoniaAnnot, PeakAnnotation[] loss2Annot) {
            // Forwards to AddLosses with nterm true, so a fragment at position pos covers residues
            // 0..pos.
            AddLosses(ref idx, ntermInds, masses, annotations, dependents, calcNeighbors, left, right, sequence, varMods,
                ions, secondLoss, true, lossAnnot, loss2Annot);
        }

        public static void AddNeutralLossCtermSeries(ref int idx, int[] ctermInds, double[] masses,
            PeakAnnotation[] annotations, short[] dependents, bool calcNeighbors, short[] left, short[] right,
            string sequence, PeptideModificationState varMods, double[] ions, bool secondLoss, bool includeWater,
            int waterStartInd, bool includeAmmonia, int nh3StartInd, bool dependentLosses, PeakAnnotation[] lossAnnot,
            PeakAnnotation[] waterAnnot, PeakAnnotation[] ammoniaAnnot, PeakAnnotation[] loss2Annot) {
            // Forwards with nterm false, so a fragment at position pos covers the last pos + 1
            // residues.
            AddLosses(ref idx, ctermInds, masses, annotations, dependents, calcNeighbors, left, right, sequence, varMods,
                ions, secondLoss, false, lossAnnot, loss2Annot);
        }

        public static void AddNeutralLossNtermSeriesNoAnnot(ref int idx, int[] ntermInds, double[] masses,
            short[] dependents, bool calcNeighbors, short[] left, short[] right, string sequence,
            PeptideModificationState varMods, double[] ions, bool secondLoss, bool includeWater, int waterStartInd,
            bool includeAmmonia, int nh3StartInd, bool dependentLosses) {
            // Same as AddNeutralLossNtermSeries, but no annotations are written.
            AddLosses(ref idx, ntermInds, masses, null, dependents, calcNeighbors, left, right, sequence, varMods, ions,
                secondLoss, true, null, null);
        }

        public static void AddNeutralLossCtermSeriesNoAnnot(ref int idx, int[] ctermInds, double[] masses,
            short[] dependents, bool calcNeighbors, short[] left, short[] right, string sequence,
            PeptideModificationState varMods, double[] ions, bool secondLoss, bool includeWater, int waterStartInd,
            bool includeAmmonia, int nh3StartInd, bool dependentLosses) {
            AddLosses(ref idx, ctermInds, masses, null, dependents, calcNeighbors, left, right, sequence, varMods, ions,
                secondLoss, false, null, null);
        }

        /// <summary>
        /// For every ion carrying a neutral-loss modification, adds the ion minus one loss, and with
        /// secondLoss, minus two losses when it carries two. Entries of one block are linked as
        /// neighbours; they have no dependent peak.
        /// </summary>
        private static void AddLosses(ref int idx, int[] inds, double[] masses, PeakAnnotation[] annotations,
            short[] dependents, bool calcNeighbors, short[] left, short[] right, string sequence,
            PeptideModificationState varMods, double[] ions, bool secondLoss, bool nterm, PeakAnnotation[] lossAnnot,
            PeakAnnotation[] loss2Annot) {
            int n = sequence.Length;
            // With secondLoss, a second pass appends the whole double-loss block after the
            // single-loss block instead of interleaving the two.
            for (int pass = 0; pass < (secondLoss ? 2 : 1); pass++) {
                int last = -1;
                for (int k = 0; k < ions.Length; k++) {
                    // Without inds, the ion's own index serves as its fragment position.
                    int pos = inds != null ? inds[k] : k;
                    // For a C-terminal fragment with n = 5 and pos = 1, residues 3 and 4 are
                    // scanned.
                    List<double> losses = nterm ? Losses(sequence, varMods, 0, pos) : Losses(sequence, varMods, n - 1 - pos, n - 1);
                    // Skips ions with too few losses for this pass, and once masses is full it
                    // writes nothing more, without any error.
                    if (losses.Count <= pass || idx >= masses.Length) {
                        continue;
                    }
                    // Pass 1 subtracts the first two losses: with losses [98, 98], an ion at 500
                    // gives 402 in pass 0 and 304 in pass 1.
                    masses[idx] = ions[k] - losses[0] - (pass == 1 ? losses[1] : 0);
                    PeakAnnotation[] table = pass == 0 ? lossAnnot : loss2Annot;
                    if (annotations != null) {
                        // The annotation is chosen by fragment position pos, not by the ion's slot
                        // k.
                        annotations[idx] = table != null && pos < maxAnnot ? table[pos] : null;
                    }
                    dependents[idx] = -1;
                    if (calcNeighbors) {
                        // Links each entry to the previous one written in this pass. last resets
                        // every pass, so the single-loss and double-loss blocks form separate
                        // chains.
                        left[idx] = (short) last;
                        right[idx] = -1;
                        if (last >= 0) {
                            right[last] = (short) idx;
                        }
                    }
                    last = idx;
                    idx++;
                }
            }
        }

        /// <summary>
        /// Immonium ions of the modified residues (residue with modification, minus CO, plus a
        /// proton); returns their number.
        /// </summary>
        public static int GetDiagnosticMasses(string sequence, PeptideModificationState varMods, out double[] masses,
            out PeakAnnotation[] annotations) {
            var m = new List<double>();
            var a = new List<PeakAnnotation>();
            var seen = new HashSet<string>();
            // A null varMods yields empty arrays and a count of 0.
            for (int i = 0; varMods != null && i < sequence.Length; i++) {
                ushort mod = varMods.GetModificationAt(i);
                if (mod == ushort.MaxValue || mod >= Tables.ModificationList.Length) {
                    continue;
                }
                string name = "Im(" + sequence[i] + "(" + Tables.ModificationList[mod].Name + "))";
                // Each residue-and-modification name is emitted once, however many sites carry it.
                if (!seen.Add(name)) {
                    continue;
                }
                // Masses and annotations are appended together, so index i in both arrays refers
                // to the same ion.
                m.Add(AminoAcids.AaMonoMasses[sequence[i]] + Tables.ModificationList[mod].DeltaMass - massCo + Molecule.massProton);
                a.Add(new PeakAnnotation(name));
            }
            masses = m.ToArray();
            annotations = a.ToArray();
            return masses.Length;
        }

        public static void AddDiagnosticMassesNoAnnot(ref int idx, double[] masses, short[] dependents,
            bool calcNeighbors, short[] left, short[] right, string sequence, PeptideModificationState varMods) {
            GetDiagnosticMasses(sequence, varMods, out double[] diag, out _);
            foreach (double d in diag) {
                // Stops silently when masses is full, so the remaining diagnostic ions are not
                // written.
                if (idx >= masses.Length) {
                    return;
                }
                masses[idx] = d;
                dependents[idx] = -1;
                if (calcNeighbors) {
                    // Diagnostic ions are not chained; each has no left or right neighbour.
                    left[idx] = -1;
                    right[idx] = -1;
                }
                idx++;
            }
        }
    }
}
