/*
 * Builds the DirectDiaData for one DIA slice. It groups the slice's fragment peak profiles into
 * tags and keeps every fragment no tag uses as a single peak. Create passes each fragment's
 * uncalibrated singly charged mass, first retention-time index and profile to
 * PeakProfileUtilsSimple.FindTags. It then wraps each returned index set, with its sequence, as a
 * TagProfile. GetSinglePeaks collects the fragments left over. Serialize and Deserialize share one
 * static BinaryFormatter and derive the same path from the raw file path, so a file written by one
 * is found by the other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using BaseLibS.Num;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Dia.Data;
using DorleRaLibS.Domains.Peptides.Dia.DataSimple;
using Utils.Serialization;

namespace DorleRaLibS.Domains.Peptides.Dia.Data {

public class DirectDiaDataFactory {
    static readonly BinaryFormatter binaryFormatter = BinaryFormatterFactory.CreateWith<int, DirectDiaData>();
    readonly GroupParams groupParams;
    public DirectDiaDataFactory(GroupParams groupParams) { this.groupParams = groupParams; }

    public DirectDiaData Create(DiaSliceDataSimple data) {
        var fragments = data.Fragments;
        // Masses are taken with no recalibration data and charge 1, so tags are found on
        // uncalibrated masses. The ppm tolerance, correlation threshold and fixed modification
        // masses all come from the group parameters.
        var fragmentTags = PeakProfileUtilsSimple.FindTags(fragments.Select(profile => (profile.GetMass(null, 1), profile.MinRtInd, profile.GetProfile())).ToArray(),
                                                           groupParams.diaFragTolPpmFeatureClustering, groupParams.diaCorrThresholdFeatureClustering, groupParams.GetFixedModificationMasses());
        var tagProfiles = new TagProfile[fragmentTags.Length];
        for (int i = 0; i < fragmentTags.Length; i++) {
            // Each tag is a set of fragment indices plus a sequence. SubArray picks those
            // fragments in the order the indices give.
            var (tagInds, sequence) = fragmentTags[i];
            tagProfiles[i] = new TagProfile(fragments.SubArray(tagInds), sequence);
        }
        var singlePeaks = GetSinglePeaks(fragments, fragmentTags.Select(tag => tag.Item1));
        return new DirectDiaData(data.Precursors, singlePeaks, tagProfiles, data.Range);
    }
    static PeakProfileSimple[] GetSinglePeaks(IList<PeakProfileSimple> msmsPeaks, IEnumerable<int[]> tagInds) {
        // A fragment may belong to several tags, so Distinct keeps each index once before the
        // complement is taken. Complement returns the indices from 0 to Count-1 that were not
        // selected. For example, 5 peaks with tags {0,2} and {2,3} leave single peaks 1 and 4.
        int[] selectedInds = tagInds.SelectMany(i => i).Distinct().ToArray();
        var unselectedInds = ArrayUtils.Complement(selectedInds, msmsPeaks.Count);
        var singlePeaks = msmsPeaks.SubList(unselectedInds);
        // Callers receive the single peaks in increasing uncalibrated mass.
        singlePeaks.Sort((peak, other) => peak.GetMass(null, 1).CompareTo(other.GetMass(null, 1)));
        return singlePeaks.ToArray();
    }
    public static void Serialize((int, DirectDiaData)[] datas, string rawFilePath) {
        string dataPath = DataPath(rawFilePath);
        using (FileStream stream = File.OpenWrite(dataPath)) {
            binaryFormatter.Serialize(stream, datas);
        }
    }
    public static (int ind, DirectDiaData data)[] Deserialize(string rawFilePath) {
        string dataPath = DataPath(rawFilePath);
        using (FileStream stream = File.OpenRead(dataPath)) {
            // The cast must match what Serialize wrote, an array of (int, DirectDiaData) tuples.
            // The element names ind and data exist only in the return type.
            var record = (ValueTuple<int, DirectDiaData>[])binaryFormatter.Deserialize(stream);
            return record;
        }
    }
    static string DataPath(string rawFilePath) {
        // For example, "run.raw" becomes "run.raw.directdiadatas".
        string dataPath = rawFilePath + ".directdiadatas";
        return dataPath;
    }
}
}
