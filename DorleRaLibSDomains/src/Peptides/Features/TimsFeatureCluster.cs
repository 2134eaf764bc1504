using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Num;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Features
{
    ///<summary>
    /// Class that maintains a mapping from pasef slice to index in the feature table list.
    ///</summary>
    /// \ingroup Peptides
    public class TimsFeatureCluster
    {
        /// <summary>
        /// Slices that hold exactly one feature index.
        /// </summary>
        private readonly Dictionary<int, int> map0;

        /// <summary>
        /// Slices that hold two or more feature indices. A slice key is never in both maps at once.
        /// </summary>
        private readonly Dictionary<int, HashSet<int>> map1;

        ///<summary>
        /// Reconstruct TimsFeatureCluster from file.
        ///</summary>
        ///<param name="reader"> binary reader</param>
        public TimsFeatureCluster(BinaryReader reader) : this()
        {
            // Layout mirrors Write: the single-member map first, then the multi-member map with
            // its sets stored as int arrays.
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                int key = reader.ReadInt32();
                map0.Add(key, reader.ReadInt32());
            }
            count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                int key = reader.ReadInt32();
                map1.Add(key, new HashSet<int>(FileUtils.ReadInt32Array(reader)));
            }
        }

        ///<summary>
        /// TimsFeatureCluster constructor.
        ///</summary>
        public TimsFeatureCluster()
        {
            map0 = new Dictionary<int, int>();
            map1 = new Dictionary<int, HashSet<int>>();
        }

        ///<summary>
        /// Writes the TimsFeatureCluster to a file.
        ///</summary>
        ///<param name="writer">binary writer</param>
        public void Write(BinaryWriter writer)
        {
            writer.Write(map0.Count);
            foreach (var pair in map0)
            {
                writer.Write(pair.Key);
                writer.Write(pair.Value);
            }
            writer.Write(map1.Count);
            foreach (var pair in map1)
            {
                writer.Write(pair.Key);
                FileUtils.Write(pair.Value.ToArray(), writer);
            }
        }

        ///<summary>
        /// Get the maximum pasef slice index mentioned in this TimsFeatureCluster.
        ///</summary>
        ///<returns> maximum slice index</returns>
        public int GetMaxSlice()
        {
            // Both maps are searched, since a slice lives in only one of them.
            return Math.Max(ArrayUtils.Max(map0.Keys.ToArray()), ArrayUtils.Max(map1.Keys.ToArray()));
        }

        ///<summary>
        /// Adds a pasef slice index, item pair to the TimsFeatureCluster.
        ///</summary>
        ///<param name="sliceInd">pasef slice index</param>
        ///<param name="item">index to the feature table list</param>
        public void AddMember(int sliceInd, int item)
        {
            // A slice is promoted from map0 to map1 once it gains a second, distinct-slot member.
            bool b0 = map0.ContainsKey(sliceInd);
            bool b1 = map1.ContainsKey(sliceInd);
            if (!b0 && !b1)
            {
                map0.Add(sliceInd, item);
                return;
            }

            if (b1)
            {
                map1[sliceInd].Add(item);
                return;
            }

            int i0 = map0[sliceInd];
            map0.Remove(sliceInd);
            // If item equals i0, the set holds a single value but the slice still moves to map1.
            HashSet<int> temp = new HashSet<int>() { item, i0 };
            map1.Add(sliceInd, temp);
        }

        ///<summary>
        /// Clears this TimsFeatureCluster.
        ///</summary>
        public void Clear()
        {
            // The sets are cleared before the maps, so any reference to a set held elsewhere is
            // emptied too.
            foreach (var hashSet in map1.Values)
            {
                hashSet.Clear();
            }
            map0.Clear();
            map1.Clear();
        }

        ///<summary>
        /// Adds an other TimsFeatureCluster to this TimsFeatureCluster.
        ///</summary>
        ///<param name="other">TimsFeatureCluster</param>
        public void AddCluster(TimsFeatureCluster other)
        {
            // Every member goes through AddMember so that the rule of keeping a slice in only one
            // map still holds after merging.
            foreach (var pair in other.map0)
            {
                AddMember(pair.Key, pair.Value);
            }
            foreach (var pair in other.map1)
            {
                var hs = pair.Value;
                foreach (var i in hs)
                {
                    AddMember(pair.Key, i);
                }
            }
        }

        ///<summary>
        /// Assigns the given cluster index to all members of this TimsFeatureCluster.
        /// </summary>
        ///<param name="clist">ClusterList</param>
        ///<param name="clInd">clInd</param>
        public void SetClusterIndex(ClusterList clist, int clInd)
        {
            foreach (var pair in map0)
            {
                // Each slice key and feature index must already be valid in
                // clist.slice2Index2Cluster, otherwise the lookup throws.
                clist.slice2Index2Cluster[pair.Key][pair.Value] = clInd;
            }
            foreach (var pair in map1)
            {
                var hs = pair.Value;
                foreach (var i in hs)
                {
                    clist.slice2Index2Cluster[pair.Key][i] = clInd;
                }
            }
        }
    }
}
