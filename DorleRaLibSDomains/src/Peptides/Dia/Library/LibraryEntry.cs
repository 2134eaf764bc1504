/*
 * Library record for one precursor: sequence, modified sequence, charge, proteins, decoy flag and
 * missed cleavages, plus evidence entries grouped into clusters. Add places each new entry in the
 * cluster its ranges fit, starts a new cluster when none fits, and merges all fitting clusters
 * into one when several do. Mass and m/z are computed from the sequence, the modification string
 * and the given fixed modifications. Write and the reading constructor share one layout, with
 * MissedCleavage last, after the clusters.
 */
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Util;
using System.Collections.Generic;
using System.IO;

namespace DorleRaLibS.Domains.Peptides.Dia.Library
{
    [System.Serializable]
    public class LibraryEntry
    {
        public string Sequence { get; }
        public string ModSequence { get; }
        public int Charge { get; }
        public string[] Proteins { get; }
        public bool IsDecoy { get; }
        public int MissedCleavage { get; }
        public LibraryEntry(string sequence, string modSequence, int charge, string[] proteins, int missedCleavage) 
            : this(sequence, modSequence, charge, proteins, false, missedCleavage) { }
        /// <summary>
        /// Starts empty. The reading constructor replaces it with the clusters stored in the
        /// stream.
        /// </summary>
        internal List<EvidenceEntryCluster> clusters = new List<EvidenceEntryCluster>();
        public LibraryEntry(string sequence, string modSequence, int charge, string[] proteins, bool isDecoy, int missedCleavage) {
            this.Sequence = sequence;
            this.ModSequence = modSequence;
            this.Charge = charge;
            this.Proteins = proteins;
            this.IsDecoy = isDecoy;
            this.MissedCleavage = missedCleavage;
        }

        /// <summary>
        /// isTims picks the cluster type for every cluster read. It must match how the library was
        /// written, since the two cluster layouts differ.
        /// </summary>
        public LibraryEntry(BinaryReader reader, bool isTims) {
            this.Sequence = reader.ReadString();
            this.ModSequence = reader.ReadString();
            this.Charge = reader.ReadInt32();
            this.Proteins = FileUtils.ReadStringArray(reader);
            this.IsDecoy = reader.ReadBoolean();
            int numClusters = reader.ReadInt32();
            this.clusters = new List<EvidenceEntryCluster>();
            for (int i = 0; i < numClusters; i++) {
                this.clusters.Add(isTims ? new EvidenceEntryClusterTims(reader) : (EvidenceEntryCluster)new EvidenceEntryClusterSimple(reader));
            }

            this.MissedCleavage = reader.ReadInt32();
        }

        public void Write(BinaryWriter writer) {
            writer.Write(this.Sequence);
            writer.Write(this.ModSequence);
            writer.Write(this.Charge);
            FileUtils.Write(this.Proteins, writer);
            writer.Write(this.IsDecoy);
            writer.Write(this.clusters.Count);
            foreach (EvidenceEntryCluster evidenceCluster in this.clusters) {
                evidenceCluster.Write(writer);
            }
            writer.Write(this.MissedCleavage);
        }

        public double GetMass(Modification[] fixedMods) => CalcMass(Sequence, ModSequence, fixedMods);

        public static double CalcMass(string sequence, string modSequence, Modification[] fixedMods) {
            // Only the second item of the parsed result, the modification state, adds to the mass.
            PeptideModificationState pms = PeptideModificationState.FromString(modSequence).Item2;
            return AminoAcids.CalcMonoisotopicMass(sequence, fixedMods) + pms.CalcMass();
        }
        public void Add(EvidenceEntry evidenceEntry) {
            // The cluster type follows the entry's type: anything other than EvidenceEntrySimple
            // is cast to EvidenceEntryTims.
            if (this.clusters.Count == 0) {
                if (evidenceEntry is EvidenceEntrySimple) {
                    this.clusters.Add(new EvidenceEntryClusterSimple((EvidenceEntrySimple)evidenceEntry));
                }
                else {
                    this.clusters.Add(new EvidenceEntryClusterTims((EvidenceEntryTims)evidenceEntry));
                }
                return;
            }
            int[] fittingClusterInds = this.GetFittingClusterInds(evidenceEntry);
            if (fittingClusterInds.Length == 0) {
                if (evidenceEntry is EvidenceEntrySimple) {
                    this.clusters.Add(new EvidenceEntryClusterSimple((EvidenceEntrySimple)evidenceEntry));
                }
                else {
                    this.clusters.Add(new EvidenceEntryClusterTims((EvidenceEntryTims)evidenceEntry));
                }
                return;
            }
            if (fittingClusterInds.Length == 1) {
                this.clusters[fittingClusterInds[0]].Add(evidenceEntry);
                return;
            }
            // With clusters [A, B, C] and an entry fitting A and C, A and C are joined together
            // with the entry, and the list becomes [B, joint]. The merged cluster therefore moves
            // to the end.
            EvidenceEntryCluster jointCluster = evidenceEntry is EvidenceEntrySimple ? EvidenceEntryClusterSimple.Join(this.clusters.SubArray(fittingClusterInds)) : EvidenceEntryClusterTims.Join(this.clusters.SubArray(fittingClusterInds));
            jointCluster.Add(evidenceEntry);
            this.clusters = this.clusters.SubList(fittingClusterInds.Complement(this.clusters.Count));
            this.clusters.Add(jointCluster);
        }

        /// <summary>
        /// Indices come back in ascending order of cluster position.
        /// </summary>
        private int[] GetFittingClusterInds(EvidenceEntry evidenceEntry) {
            List<int> fittingClusters = new List<int>();
            for (int i = 0; i < this.clusters.Count; i++) {
                if (this.clusters[i].Fits(evidenceEntry)) {
                    fittingClusters.Add(i);
                }
            }
            return fittingClusters.ToArray();
        }

        /// <summary>
        /// Neutral mass over charge, plus one proton mass: mass 1000 at charge 2 gives 500 + 1.007
        /// ≈ 501.007.
        /// </summary>
        public double GetMz(Modification[] fixedMods) => this.GetMass(fixedMods) / this.Charge + Molecule.massProton;

        /// <summary>
        /// Passes the time on to every cluster.
        /// </summary>
        public void SetRt(float rt) {
            foreach (EvidenceEntryCluster evidenceCluster in this.clusters) {
                evidenceCluster.SetRt(rt);
            }
        }
    }
}
