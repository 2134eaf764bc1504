/*
 * Splits the work of four jobs (feature detection, slice matching, feature clustering and RT
 * prediction) into flat task numbers, and turns each number back into a file and inner indices.
 * The first constructor builds, for each job, an exclusive prefix sum of per-file task counts and
 * a grand total. The BinaryReader constructor and Write restore and store that state in one fixed
 * order. Each GetIndices method checks the task number against its total, finds the file's block,
 * then splits the remainder. The HasDia and GetComment methods call GetIndices to build progress
 * text, and all four GetComment methods take the file count from the length of the
 * feature-detection slice array.
 */
using BaseLibS.Num;
using BaseLibS.Util;
using System;
using System.IO;
using System.Linq;

namespace DorleRaLibS.Domains.Peptides.Features
{
    /// <summary>
    /// Maps flat parallel task numbers onto per-file work items for four kinds of job. Files take
    /// consecutive blocks of task numbers, and a cumulative array holds where each file's block
    /// starts.
    /// </summary>
    public class CombinedRunInfo
    {
        /// <summary>
        /// Slice count per file for feature detection. It is the divisor that splits a file's block
        /// into slice and DIA index, and its length serves as the file count in every comment
        /// string.
        /// </summary>
        private readonly int[] numSlicesFeatureDetectionTims;
        /// <summary>
        /// DIA index count per file; all three HasDia methods read it to decide whether a DIA part
        /// is shown.
        /// </summary>
        private readonly int[] numDiaIndsFeatureDetectionTims;
        /// <summary>
        /// Start task number of each file's feature-detection block; the first constructor always
        /// leaves element 0 at 0.
        /// </summary>
        private readonly int[] numTotalCumulativeFeatureDetectionTims;

        /// <summary>
        /// Slice count per file for slice matching, used as the divisor for the window/slice split.
        /// </summary>
        private readonly int[] numSlicesMatchSlices;
        private readonly int[] numTotalCumulativeMatchSlices;

        /// <summary>
        /// Cluster tasks need no inner split, so only the block starts are kept.
        /// </summary>
        private readonly int[] numTotalCumulativeClusterFeatures;

        private readonly int[] numDiaIndsRtPrediction;
        private readonly int[] numTotalCumulativeDiaIndsRtPrediction;

        /// <summary>
        /// Each total bounds its GetIndices method: valid task numbers run from 0 to total minus 1,
        /// so a total of 0 makes every call throw.
        /// </summary>
        public int TotalTasksFeatureDetectionTims { get; }
        public int TotalTasksMatchSlices { get; }
        public int TotalTasksClusterFeatures { get; }
        public int TotalTasksRtPrediction { get; }

        /// <summary>
        /// The per-file arrays are parallel, with one entry per file, and their lengths are not
        /// checked against each other. Arrays passed in are kept as references, not copied.
        /// </summary>
        public CombinedRunInfo(int[] numSlicesFeatureDetectionTims, int[] numDiaIndsFeatureDetectionTims,
            int[] numTotalFeatureDetectionTims, int[] numSlicesMatchSlices, int[] numTotalMatchSlices,
            int[] numTotalClusterFeatures, int[] numDiaIndsRtPrediction)
        {
            this.numSlicesFeatureDetectionTims = numSlicesFeatureDetectionTims;
            this.numDiaIndsFeatureDetectionTims = numDiaIndsFeatureDetectionTims;
            TotalTasksFeatureDetectionTims = numTotalFeatureDetectionTims.Sum();
            // A new int array is all zeros, so the first file starts at 0 and the loop fills the
            // rest from index 1.
            numTotalCumulativeFeatureDetectionTims = new int[numTotalFeatureDetectionTims.Length];
            // Exclusive prefix sum: totals {4, 6, 2} give starts {0, 4, 10}, with 12 tasks in
            // total.
            for (int i = 1; i < numTotalFeatureDetectionTims.Length; i++)
                numTotalCumulativeFeatureDetectionTims[i] = numTotalCumulativeFeatureDetectionTims[i - 1] + numTotalFeatureDetectionTims[i - 1];

            this.numSlicesMatchSlices = numSlicesMatchSlices;
            TotalTasksMatchSlices = numTotalMatchSlices.Sum();
            numTotalCumulativeMatchSlices = new int[numTotalMatchSlices.Length];
            // Same exclusive prefix sum as above, for slice matching.
            for (int i = 1; i < numTotalMatchSlices.Length; i++)
                numTotalCumulativeMatchSlices[i] = numTotalCumulativeMatchSlices[i - 1] + numTotalMatchSlices[i - 1];

            TotalTasksClusterFeatures = numTotalClusterFeatures.Sum();
            numTotalCumulativeClusterFeatures = new int[numTotalClusterFeatures.Length];
            for (int i = 1; i < numTotalClusterFeatures.Length; i++)
                numTotalCumulativeClusterFeatures[i] =
                    numTotalCumulativeClusterFeatures[i - 1] + numTotalClusterFeatures[i - 1];

            this.numDiaIndsRtPrediction = numDiaIndsRtPrediction;
            numTotalCumulativeDiaIndsRtPrediction = new int[numDiaIndsRtPrediction.Length];
            // RT prediction uses one task per DIA index, so the DIA counts act as the per-file
            // totals here.
            for (int i = 1; i < numTotalCumulativeDiaIndsRtPrediction.Length; i++)
                numTotalCumulativeDiaIndsRtPrediction[i] = numTotalCumulativeDiaIndsRtPrediction[i - 1] + numDiaIndsRtPrediction[i - 1];
            TotalTasksRtPrediction = numDiaIndsRtPrediction.Sum();
        }

        /// <summary>
        /// Reads fields in exactly the order Write emits them; a change in either must be matched
        /// in the other. Raw per-file totals are not stored, only the cumulative starts.
        /// </summary>
        public CombinedRunInfo(BinaryReader reader)
        {
            TotalTasksFeatureDetectionTims = reader.ReadInt32();
            numSlicesFeatureDetectionTims = FileUtils.ReadInt32Array(reader);
            numDiaIndsFeatureDetectionTims = FileUtils.ReadInt32Array(reader);
            numTotalCumulativeFeatureDetectionTims = FileUtils.ReadInt32Array(reader);

            TotalTasksMatchSlices = reader.ReadInt32();
            numSlicesMatchSlices = FileUtils.ReadInt32Array(reader);
            numTotalCumulativeMatchSlices = FileUtils.ReadInt32Array(reader);

            TotalTasksClusterFeatures = reader.ReadInt32();
            numTotalCumulativeClusterFeatures = FileUtils.ReadInt32Array(reader);

            TotalTasksRtPrediction = reader.ReadInt32();
            numDiaIndsRtPrediction = FileUtils.ReadInt32Array(reader);
            numTotalCumulativeDiaIndsRtPrediction = FileUtils.ReadInt32Array(reader);
        }

        /// <summary>
        /// Writes each job's total before its arrays. The lookups need only the block starts, the
        /// totals and the per-file divisors, and these are what gets written.
        /// </summary>
        public void Write(BinaryWriter writer)
        {
            writer.Write(TotalTasksFeatureDetectionTims);
            FileUtils.Write(numSlicesFeatureDetectionTims, writer);
            FileUtils.Write(numDiaIndsFeatureDetectionTims, writer);
            FileUtils.Write(numTotalCumulativeFeatureDetectionTims, writer);

            writer.Write(TotalTasksMatchSlices);
            FileUtils.Write(numSlicesMatchSlices, writer);
            FileUtils.Write(numTotalCumulativeMatchSlices, writer);

            writer.Write(TotalTasksClusterFeatures);
            FileUtils.Write(numTotalCumulativeClusterFeatures, writer);

            writer.Write(TotalTasksRtPrediction);
            FileUtils.Write(numDiaIndsRtPrediction, writer);
            FileUtils.Write(numTotalCumulativeDiaIndsRtPrediction, writer);
        }

        public (int fileInd, int sliceInd, int diaInd) GetIndicesFeatureDetectionTims(int taskIndex)
        {
            // Out-of-range task numbers throw an ArgumentException with no message, and the HasDia
            // and GetComment methods pass it on.
            if (taskIndex < 0 || taskIndex >= TotalTasksFeatureDetectionTims)
                throw new ArgumentException();

            // Picks the file whose block start is the greatest at or below taskIndex. Within that
            // file the slice varies fastest: with 5 slices, remainder 12 gives DIA index 2 and
            // slice 2.
            int ret = ArrayUtils.FloorIndex(numTotalCumulativeFeatureDetectionTims, taskIndex);
            int remainder = taskIndex - numTotalCumulativeFeatureDetectionTims[ret];
            int numSlices = numSlicesFeatureDetectionTims[ret];
            // The file must have at least one slice, or this division fails.
            int diaIndex = remainder / numSlices;
            int sliceIndex = remainder % numSlices;
            return (ret, sliceIndex, diaIndex);
        }

        public (int fileInd, int clusterInd) GetIndicesClusterFeatures(int taskIndex)
        {
            if (taskIndex < 0 || taskIndex >= TotalTasksClusterFeatures)
                throw new ArgumentException();

            // With starts {0, 4, 10}, task 11 falls in file 2 with cluster index 1.
            int ret = ArrayUtils.FloorIndex(numTotalCumulativeClusterFeatures, taskIndex);
            int clusterInd = taskIndex - numTotalCumulativeClusterFeatures[ret];
            return (ret, clusterInd);
        }

        public (int fileInd, int diaInd) GetIndicesRtPrediction(int taskIndex)
        {
            if (taskIndex < 0 || taskIndex >= TotalTasksRtPrediction)
                throw new ArgumentException();

            // Each task is one DIA index, so the offset within the file is the DIA index itself:
            // with starts {0, 3}, task 4 gives file 1, DIA index 1.
            int ret = ArrayUtils.FloorIndex(numTotalCumulativeDiaIndsRtPrediction, taskIndex);
            int diaInd = taskIndex - numTotalCumulativeDiaIndsRtPrediction[ret];
            return (ret, diaInd);
        }

        public (int fileInd, int sliceInd, int windowInd) GetIndicesMatchSlices(int taskIndex)
        {
            if (taskIndex < 0 || taskIndex >= TotalTasksMatchSlices)
                throw new ArgumentException();

            // With starts {0, 8} and 4 slices in file 1, task 14 leaves remainder 6, giving window
            // 1 and slice 2.
            int ret = ArrayUtils.FloorIndex(numTotalCumulativeMatchSlices, taskIndex);
            int remainder = taskIndex - numTotalCumulativeMatchSlices[ret];
            int numSlices = numSlicesMatchSlices[ret];
            // Same slice-fastest layout as feature detection, with the second index read as a
            // window.
            int windowIndex = remainder / numSlices;
            int sliceIndex = remainder % numSlices;
            return (ret, sliceIndex, windowIndex);
        }

        public bool HasDiaFeatureDetectionTims(int taskIndex)
        {
            (int fileIndex, _, _) = GetIndicesFeatureDetectionTims(taskIndex);
            // A DIA index is shown only when the file has more than one.
            return numDiaIndsFeatureDetectionTims[fileIndex] > 1;
        }

        public bool HasDiaClusterFeatures(int taskIndex)
        {
            (int fileIndex, _) = GetIndicesClusterFeatures(taskIndex);
            // Decides using the DIA counts stored for feature detection, not a count of its own.
            return numDiaIndsFeatureDetectionTims[fileIndex] > 1;
        }

        public bool HasDiaMatchSlices(int taskIndex)
        {
            (int fileIndex, _, _) = GetIndicesMatchSlices(taskIndex);
            // Also uses the feature-detection DIA counts.
            return numDiaIndsFeatureDetectionTims[fileIndex] > 1;
        }

        public string GetCommentFeatureDetectionTims(int taskIndex)
        {
            (int fileIndex, int sliceIndex, int diaIndex) = GetIndicesFeatureDetectionTims(taskIndex);
            // Indices are shown one-based: in file index 1 of 3 files, with 5 slices and 3 DIA
            // indices, remainder 12 reads "File 2/3, Slice 3/5, DIA index 3/3".
            string ret = "File " + (fileIndex + 1) + "/" + numSlicesFeatureDetectionTims.Length +
                    ", Slice " + (sliceIndex + 1) + "/" + numSlicesFeatureDetectionTims[fileIndex];
            // This call repeats the index lookup already done above.
            if (HasDiaFeatureDetectionTims(taskIndex))
                ret += ", DIA index " + (diaIndex + 1) + "/" + numDiaIndsFeatureDetectionTims[fileIndex];
            return ret;
        }

        public string GetCommentDiaRtPredict(int taskIndex)
        {
            (int fileIndex, int diaIndex) = GetIndicesRtPrediction(taskIndex);
            // The file total is the number of files, taken from the length of the
            // feature-detection slice array.
            string ret = "File " + (fileIndex + 1) + "/" + numSlicesFeatureDetectionTims.Length;
            // The DIA part is always added here, even for a file with one DIA index, unlike the
            // other comment methods.
            ret += ", DIA index " + (diaIndex + 1) + "/" + numDiaIndsRtPrediction[fileIndex];
            return ret;
        }

        public string GetCommentClusterFeatures(int taskIndex)
        {
            (int fileIndex, int clusterIndex) = GetIndicesClusterFeatures(taskIndex);
            // There is no slice part; the cluster index within the file is shown as the DIA index,
            // over the feature-detection DIA count.
            string ret = "File " + (fileIndex + 1) + "/" + numSlicesFeatureDetectionTims.Length;
            if (HasDiaClusterFeatures(taskIndex))
                ret += ", DIA index " + (clusterIndex + 1) + "/" + numDiaIndsFeatureDetectionTims[fileIndex];
            return ret;
        }

        public string GetCommentMatchSlices(int taskIndex)
        {
            (int fileIndex, int sliceIndex, int windowIndex) = GetIndicesMatchSlices(taskIndex);
            // The slice total comes from the slice-matching counts, and the DIA total from the
            // feature-detection counts; the window index is shown as the DIA index.
            string ret = "File " + (fileIndex + 1) + "/" + numSlicesFeatureDetectionTims.Length +
                               ", Slice " + (sliceIndex + 1) + "/" + numSlicesMatchSlices[fileIndex];
            if (HasDiaMatchSlices(taskIndex))
                ret += ", DIA index " + (windowIndex + 1) + "/" + numDiaIndsFeatureDetectionTims[fileIndex];
            return ret;
        }
    }
}
