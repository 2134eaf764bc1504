/*
 * Accumulates one mass feature seen across several files. It keeps a combined mass and error, mean
 * calibrated time and ion mobility, and the file indices and multiplet ids it was found in. Add
 * merges an observation into these values and may refuse it when the sequence hashes conflict,
 * while AddFdr only records a file and multiplet id. Write and the BinaryReader constructor store
 * and restore the full state in one fixed field order. After Dispose the lists are null, so no
 * other member may be called.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MsLib.Util
{
    public class MassList : IDisposable
    {
        public double AvMass { get; private set; }
        public double AvCalibTime { get; private set; }
        public double AvIonMob { get; private set; }
        public double MassErr { get; private set; }
        public MassListPeptideInfo PeptideInfo { get; set; }

        /// <summary>
        /// fileIndex and multipletId are parallel lists, as are the two FDR lists. Files are added
        /// in processing order, which fractions can make differ from ascending file order.
        /// </summary>
        private List<ushort> fileIndex = new List<ushort>();
        private List<int> multipletId = new List<int>();
        private List<ushort> fileIndexFdr = new List<ushort>();
        private List<int> multipletIdFdr = new List<int>();

        private readonly byte charge;
        public int sequenceHash;
        public double score;
        private short fractionMin;
        private short fractionMax;

        public MassList(double mass, double err, double calibTime, double ionMob, int fileIndex,
            int multipletId, int sequenceHash, double score, short fractionMin, short fractionMax, byte charge)
        {
            AvMass = mass;
            MassErr = err;
            AvCalibTime = calibTime;
            AvIonMob = ionMob;
            this.fileIndex.Add((ushort)fileIndex);
            this.multipletId.Add(multipletId);
            this.sequenceHash = sequenceHash;
            this.score = score;
            // A negative fraction is stored as Int16.MaxValue (32767), the marker that Add treats
            // as no fraction recorded yet.
            this.fractionMin = fractionMin >= 0 ? fractionMin : (short)32767;
            this.fractionMax = fractionMax >= 0 ? fractionMax : (short)32767;
            this.charge = charge;
        }

        public MassList(BinaryReader reader)
        {
            // The flag is true when no PeptideInfo was written. It must be read first because it
            // decides whether a MassListPeptideInfo block follows.
            var isFdrMassList = reader.ReadBoolean();
            if (isFdrMassList == false)
            {
                PeptideInfo = new MassListPeptideInfo(reader);
            }

            // Each list is a 32-bit count followed by that many entries, in the order fileIndex,
            // fileIndexFdr, multipletId, multipletIdFdr, exactly as Write emits them.
            var n = reader.ReadInt32();
            fileIndex = new List<ushort>();
            for (var i = 0; i < n; i++)
            {
                fileIndex.Add(reader.ReadUInt16());
            }

            n = reader.ReadInt32();
            fileIndexFdr = new List<ushort>();
            for (var i = 0; i < n; i++)
            {
                fileIndexFdr.Add(reader.ReadUInt16());
            }

            n = reader.ReadInt32();
            multipletId = new List<int>();
            for (var i = 0; i < n; i++)
            {
                multipletId.Add(reader.ReadInt32());
            }

            n = reader.ReadInt32();
            multipletIdFdr = new List<int>();
            for (var i = 0; i < n; i++)
            {
                multipletIdFdr.Add(reader.ReadInt32());
            }

            // The scalars follow the lists, and their order and widths (four doubles, byte charge,
            // int hash, double score, two shorts) must match Write field for field, or every later
            // value is misread.
            AvMass = reader.ReadDouble();
            MassErr = reader.ReadDouble();
            AvCalibTime = reader.ReadDouble();
            AvIonMob = reader.ReadDouble();
            charge = reader.ReadByte();
            sequenceHash = reader.ReadInt32();
            score = reader.ReadDouble();
            fractionMin = reader.ReadInt16();
            fractionMax = reader.ReadInt16();
        }

        public void Write(BinaryWriter writer)
        {
            // A null PeptideInfo is written as the true flag and nothing else, which the reading
            // constructor turns back into a null PeptideInfo.
            var isFdrMassList = PeptideInfo == null;
            writer.Write(isFdrMassList);
            if (isFdrMassList == false)
            {
                PeptideInfo.Write(writer);
            }

            writer.Write(fileIndex.Count);
            foreach (var s in fileIndex)
            {
                writer.Write(s);
            }

            writer.Write(fileIndexFdr.Count);
            foreach (var s in fileIndexFdr)
            {
                writer.Write(s);
            }

            writer.Write(multipletId.Count);
            foreach (var s in multipletId)
            {
                writer.Write(s);
            }

            writer.Write(multipletIdFdr.Count);
            foreach (var s in multipletIdFdr)
            {
                writer.Write(s);
            }

            writer.Write(AvMass);
            writer.Write(MassErr);
            writer.Write(AvCalibTime);
            writer.Write(AvIonMob);
            writer.Write(charge);
            writer.Write(sequenceHash);
            writer.Write(score);
            writer.Write(fractionMin);
            writer.Write(fractionMax);
        }

        /// <summary>
        /// Counts only the primary entries, while CountIncludeFdr also counts the entries added
        /// through AddFdr.
        /// </summary>
        public int Count { get { return fileIndex.Count; } }

        public int CountIncludeFdr { get { return fileIndex.Count + fileIndexFdr.Count; } }

        /// <summary>
        /// Records a file and multiplet id without changing mass, time, ion mobility, hash, score
        /// or fraction range.
        /// </summary>
        public void AddFdr(int fileIndex1, int labelIndex)
        {
            fileIndexFdr.Add((ushort)fileIndex1);
            multipletIdFdr.Add(labelIndex);
        }

        /// <summary>
        /// Merges one observation into the feature. It returns false and leaves everything
        /// unchanged only when newMbr is false and both sequence hashes are nonzero and differ.
        /// </summary>
        public bool Add(double mass, double err, double time, double ionMob, int fileIndex1,
            int labelIndex, int sequenceHash1, double score1, short fraction, bool hasFractions, bool newMbr)
        {
            // With newMbr the observation is always accepted, and the hash and score switch to the
            // incoming ones only when its score is strictly higher.
            if (newMbr)
            {
                if (score1 > score)
                {
                    sequenceHash = sequenceHash1;
                    score = score1;
                }
            }
            else
            {
                if (sequenceHash != 0 && sequenceHash1 != 0 && sequenceHash1 != sequenceHash)
                {
                    return false;
                }
                // A stored hash of 0 counts as unknown, so it never causes a rejection and is
                // replaced by the incoming hash and score.
                if (sequenceHash == 0)
                {
                    sequenceHash = sequenceHash1;
                    score = score1;
                }
            }
            // Inverse-variance weighting: each mass is weighted by the other's squared error, and
            // the combined error shrinks. Example: AvMass 1000 with error 2 plus mass 1001 with
            // error 2 gives (4*1001 + 4*1000)/8 = 1000.5, with error 4/sqrt(8) ≈ 1.41.
            var newMass = (MassErr * MassErr * mass + err * err * AvMass) / (MassErr * MassErr + err * err);
            var newErr = MassErr * err / Math.Sqrt(MassErr * MassErr + err * err);
            var n = fileIndex.Count;
            // Time and ion mobility are plain running means, where n is the entry count before
            // this add. For example, n = 2, AvCalibTime 10 and time 13 give (20 + 13)/3 = 11.
            var newCalibTime = (n * AvCalibTime + time) / (n + 1.0);
            AvCalibTime = newCalibTime;
            var newIonMob = (n * AvIonMob + ionMob) / (n + 1.0);
            AvIonMob = newIonMob;
            AvMass = newMass;
            MassErr = newErr;
            fileIndex.Add((ushort)fileIndex1);
            multipletId.Add(labelIndex);
            if (hasFractions)
            {
                // The first fraction seen while the minimum still holds the 32767 marker sets both
                // bounds, and later 32767 values are ignored so they cannot widen the range.
                if (fractionMin == Int16.MaxValue)
                {
                    fractionMin = fraction;
                    fractionMax = fraction;
                }
                else
                {
                    if (fraction != Int16.MaxValue)
                    {
                        if (fraction < fractionMin)
                        {
                            fractionMin = fraction;
                        }
                        if (fraction > fractionMax)
                        {
                            fractionMax = fraction;
                        }
                    }
                }
            }
            return true;
        }

        public int GetFileIndex(int j)
        {
            return fileIndex[j];
        }

        public int GetMultipletIndex(int j)
        {
            return multipletId[j];
        }

        /// <summary>
        /// Returns the file's position in fileIndex, or -1 when absent.
        /// </summary>
        public int GetIndexFromFileIndex(int fileInd)
        {
            var ind = fileIndex.IndexOf((ushort)fileInd);
            if (ind >= 0)
            {
                return ind;
            }
            return -1;
        }

        /// <summary>
        /// Looks in the primary lists first and then in the FDR lists, so a file present in both
        /// returns the primary multiplet id.
        /// </summary>
        public int GetMultipletIndexFromFileIndexFdr(int fileInd)
        {
            var ind = GetIndexFromFileIndex(fileInd);
            if (ind >= 0)
            {
                return multipletId[ind];
            }
            ind = fileIndexFdr.IndexOf((ushort)fileInd);
            if (ind >= 0)
            {
                return multipletIdFdr[ind];
            }
            return -1;
        }

        public bool ContainsFileIndex(int fileInd)
        {
            var ind = fileIndex.IndexOf((ushort)fileInd);
            return ind >= 0;
        }

        public bool ContainsFileIndexFdr(int fileInd)
        {
            var ind = fileIndex.IndexOf((ushort)fileInd);
            if (ind >= 0)
            {
                return true;
            }
            ind = fileIndexFdr.IndexOf((ushort)fileInd);
            return ind >= 0;
        }

        /// <summary>
        /// The lists are cleared and set to null, so a later call such as Count or Add throws
        /// NullReferenceException.
        /// </summary>
        public void Dispose()
        {
            PeptideInfo?.Dispose();
            fileIndex.Clear();
            fileIndex = null;
            multipletId.Clear();
            multipletId = null;
            fileIndexFdr.Clear();
            fileIndexFdr = null;
            multipletIdFdr.Clear();
            multipletIdFdr = null;
        }

        /// <summary>
        /// Slice short.MaxValue matches everything. Any other slice must lie within one fraction of
        /// the recorded range, so fractionMin 3 and fractionMax 5 accept slices 2 to 6.
        /// </summary>
        public bool MatchesSlice(short slice)
        {
            if (slice == short.MaxValue)
            {
                return true;
            }
            if (slice < fractionMin - 1) return false;
            if (slice > fractionMax + 1) return false;
            return true;
        }

        public int Charge { get { return charge; } }
    }
}
