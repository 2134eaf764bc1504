/*
 * Holds feature clusters keyed by an integer index plus a per-slice map from fragment index to
 * cluster index, and moves them to and from binary files. WriteIndex and ReadIndex share one
 * layout: a slice count, then for each slice its number, an entry count and fragment/cluster index
 * pairs. Cluster files hold a count followed by index-and-cluster records. ReadClusters keeps
 * those records, while ReadEndSlice2ClusterIndex only groups their indices by the last slice each
 * cluster covers.
 */
using BaseLibS.Util;
using System.Collections.Generic;
using System.IO;

namespace DorleRaLibS.Domains.Peptides.Features
{
    public class ClusterList
    {
        /// <summary>
        /// Starts at 0, and nothing in this class advances it.
        /// </summary>
        public int nextClusterInd;
        public Dictionary<int, TimsFeatureCluster> clusters; // index -> cluster
        public Dictionary<int, Dictionary<int, int>> slice2Index2Cluster; // sliceInd -> fragmentIndex -> index

        public ClusterList()
        {
            nextClusterInd = 0;
            clusters = new Dictionary<int, TimsFeatureCluster>();
            slice2Index2Cluster = new Dictionary<int, Dictionary<int, int>>();
        }

        /// <summary>
        /// Adds into the existing map, so a slice number already present makes Dictionary.Add
        /// throw; reading the same index twice into one list fails.
        /// </summary>
        public void ReadIndex(string filePath)
        {
            BinaryReader reader = FileUtils.GetBinaryReader(filePath);
            int numSlices = reader.ReadInt32();

            for (int i = 0; i < numSlices; i++)
            {
                int slice = reader.ReadInt32();

                var dict = new Dictionary<int, int>();
                int numIndices = reader.ReadInt32();
                for (int j = 0; j < numIndices; j++)
                {
                    int fragmentInd = reader.ReadInt32();
                    int index = reader.ReadInt32();
                    dict.Add(fragmentInd, index);
                }

                slice2Index2Cluster.Add(slice, dict);
            }

            reader.Close();
        }

        /// <summary>
        /// Decodes each cluster only to take its max slice, then discards it, and leaves the list's
        /// fields untouched. Indices are appended in file order, so two clusters ending at slice 7
        /// give ret[7] = [first index, second index].
        /// </summary>
        public Dictionary<int, List<int>> ReadEndSlice2ClusterIndex(string filePath)
        {
            var ret = new Dictionary<int, List<int>>();
            BinaryReader reader = FileUtils.GetBinaryReader(filePath);
            int len = reader.ReadInt32();
            for (int i = 0; i < len; i++)
            {
                int index = reader.ReadInt32();
                TimsFeatureCluster cluster = new TimsFeatureCluster(reader);
                int maxSlice = cluster.GetMaxSlice();
                if (!ret.ContainsKey(maxSlice))
                {
                    ret.Add(maxSlice, new List<int>());
                }

                ret[maxSlice].Add(index);
            }
            reader.Close();
            return ret;
        }

        public void ReadClusters(string filePath)
        {
            BinaryReader reader = FileUtils.GetBinaryReader(filePath);
            int numClusters = reader.ReadInt32();
            for (int i = 0; i < numClusters; i++)
            {
                int index = reader.ReadInt32();
                TimsFeatureCluster cluster = new TimsFeatureCluster(reader);
                // A repeated index in the file throws here, as does reading a second file whose
                // indices overlap ones already loaded.
                clusters.Add(index, cluster);
            }
            reader.Close();
        }

        public void WriteIndex(string filePath)
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(filePath);

            writer.Write(slice2Index2Cluster.Count);
            foreach (var tuple in slice2Index2Cluster)
            {
                writer.Write(tuple.Key);
                writer.Write(tuple.Value.Count);
                foreach (var tuple1 in tuple.Value)
                {
                    writer.Write(tuple1.Key);
                    writer.Write(tuple1.Value);
                }
            }

            writer.Close();
        }
    }
}
