/*
 * Builds a decoy for one library peptide by swapping one unmodified residue for a different random
 * standard amino acid, then reversing both the sequence and its modification string while keeping
 * the last (C-terminal) residue in place. The decoy's mass is passed to a value distribution to
 * draw a decoy retention time and inverse ion mobility. Every evidence entry in every cluster is
 * moved by the offset between those drawn values and the cluster's calibrated ones. Protein names
 * get a "REV_" prefix and MS/MS entries are carried over as they are.
 */
using System;
using DorleRaLibS.Domains.Peptides.Dia.Library;
using BaseLibS.Num;
using BaseLibS.Mol;

namespace DorleRaLibS.Domains.Peptides.Dia.Data
{
    public class DecoyStrategyKeepCterm : IDecoyStrategy
    {
        public (Tuple<string, string, int>, LibraryEntry) CreateDecoy(Tuple<string, string, int> key,
            LibraryEntry entry, Random2 rand, ValueDistribution dist, Modification[] fixedMods, bool isTims)
        {
            var sequence = key.Item1;
            var mods = key.Item2;
            var charge = key.Item3;

            // The modification string is edited first because it reports which position was
            // replaced and with which letter; the same swap is applied to the plain sequence
            // before both are reversed the same way, so the two stay aligned.
            var modsD = CreateDecoyMods(mods, out var unmodInd, out var newAa, rand);
            var sequenceChars = sequence.ToCharArray();
            sequenceChars[unmodInd] = newAa;
            // Example: after the swap "PEPTIDEK" reverses to "EDITPEPK", with K kept last.
            var sequenceD = CreateDecoySeq(new string(sequenceChars));
            // The mass comes from the decoy sequence and modifications, so the drawn values belong
            // to the decoy rather than the target.
            var massD = LibraryEntry.CalcMass(sequenceD, modsD, fixedMods);

            var (rtD, k0InvD) = dist.GetValues(massD, charge, rand);
            return (new Tuple<string, string, int>(sequenceD, modsD, charge),
                TransformLibraryEntry(entry, sequenceD, modsD, rtD, k0InvD, isTims));
        }

        private LibraryEntry TransformLibraryEntry(LibraryEntry entry, string sequenceD, string modsD, double rtD,
            double k0InvD, bool isTims)
        {
            // The decoy flag is set to true, and charge and missed cleavages are copied from the
            // target.
            var target = new LibraryEntry(sequenceD, modsD, entry.Charge, ToDecoyProteins(entry.Proteins),
                true, entry.MissedCleavage);
            foreach (var cluster in entry.clusters)
            {
                // Example: rtD 30 and a cluster calibrated at 25 give +5, which is added to every
                // time of every entry so their spacing within the cluster is kept.
                var deltaRt = rtD - cluster.GetCalibratedRetentionTime();
                var deltaK0Inv = k0InvD - cluster.GetCalibratedK0Inv();
                target.clusters.Add(ToDecoy(cluster, deltaRt, deltaK0Inv, isTims));
            }

            return target;
        }

        private EvidenceEntryCluster ToDecoy(EvidenceEntryCluster cluster, double deltaRt,
            double deltaK0Inv, bool isTims)
        {
            // The cluster type follows isTims, and the entry branch below must use the same flag.
            EvidenceEntryCluster targetCluster = isTims
                ? new EvidenceEntryClusterTims()
                : (EvidenceEntryCluster) new EvidenceEntryClusterSimple();
            for (var i = 0; i < cluster.EvidenceEntryCount; i++)
            {
                var ee = cluster.GetEvidenceEntryAt(i);
                targetCluster.Add(ToDecoy(ee, (float) deltaRt, (float) deltaK0Inv, isTims));
            }

            return targetCluster;
        }

        private EvidenceEntry ToDecoy(EvidenceEntry e, float deltaRt, float deltaK0Inv, bool isTims)
        {
            EvidenceEntry target;
            if (isTims)
            {
                // With isTims set, every entry must be an EvidenceEntryTims or this cast throws.
                var eTims = (EvidenceEntryTims) e;
                // Only the calibrated K0Inv is shifted; the K0Inv profile and its intensities are
                // passed on unchanged, as are intensity and evidence type.
                target = new EvidenceEntryTims(e.RetentionTime + deltaRt,
                    e.CalibratedRetentionTime + deltaRt, e.CalibratedRetentionTimeMin + deltaRt,
                    e.CalibratedRetentionTimeMax + deltaRt, eTims.CalibratedK0Inv + deltaK0Inv,
                    e.Intensity, e.EvidenceType, eTims.ProfileCalibratedK0Inv, eTims.ProfileIntensities);
            }
            else
            {
                target = new EvidenceEntrySimple(e.RetentionTime + deltaRt,
                    e.CalibratedRetentionTime + deltaRt, e.CalibratedRetentionTimeMin + deltaRt,
                    e.CalibratedRetentionTimeMax + deltaRt, e.Intensity, e.EvidenceType);
            }

            foreach (var msmsEntry in e.msmsEntries) target.Add(ToDecoy(msmsEntry));
            return target;
        }

        private MsmsEntry ToDecoy(MsmsEntry me)
        {
            // Returns the same instance, so target and decoy hold the same MS/MS objects.
            return me;
        }

        private static string[] ToDecoyProteins(string[] proteins)
        {
            var targetProts = new string[proteins.Length];
            // Example: "ABC" becomes "REV_ABC", in the same order as the input.
            for (var i = 0; i < targetProts.Length; i++) targetProts[i] = "REV_" + proteins[i];
            return targetProts;
        }

        private static string CreateDecoyMods(string mods, out int unmodInd, out char newAa,
            Random2 rand)
        {
            PeptideModificationState.SplitTermini(mods, out var n, out var c, out var main);
            var parts = PeptideModificationState.SplitMainSequence(main);
            unmodInd = 0;
            // Picks the first part of length one; if no part has length one, index 0 is used.
            for (var i = 0; i < parts.Length; i++)
                if (parts[i].Length == 1)
                {
                    unmodInd = i;
                    break;
                }

            newAa = GetNewAa(parts[unmodInd][0], rand);
            parts[unmodInd] = newAa.ToString() ?? "";
            var builder = new System.Text.StringBuilder(n);
            // Appends the parts from second-to-last back to first, then the last part, after the
            // N-term text passed to the builder; parts [A,B,C,D] give "CBAD".
            for (var i = 0; i < parts.Length - 1; i++) builder.Append(parts[parts.Length - 2 - i]);
            builder.Append(parts[parts.Length - 1]);
            builder.Append(c);
            return builder.ToString();
        }

        private static char GetNewAa(char oldAa, Random2 rand)
        {
            // If oldAa is not in the standard list, IndexOf gives -1 and Remove throws, so the
            // chosen residue must be a standard letter.
            var aas = AminoAcids.StandardSingleLetterAas.Remove(
                AminoAcids.StandardSingleLetterAas.IndexOf(oldAa),
                1);
            return aas[rand.Next(aas.Length)];
        }

        private static string CreateDecoySeq(string sequence)
        {
            char[] sequenceReversedChars = new char[sequence.Length];
            // Fills every position but the last from the end backwards; the final residue is
            // copied unchanged below.
            for (var i = 0; i < sequence.Length - 1; i++)
            {
                sequenceReversedChars[i] = sequence[sequence.Length - 2 - i];
            }

            sequenceReversedChars[sequence.Length - 1] = sequence[sequence.Length - 1];
            return new string(sequenceReversedChars);
        }
    }
}
