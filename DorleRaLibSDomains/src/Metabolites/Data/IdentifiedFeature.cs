/*
 * Holds one identified MS1 feature (mass, formula, calibrated retention time, charge, polarity and
 * id) together with its list of per-file evidence, and writes it to or reads it from a binary
 * stream. The reading constructor and Write use the same field order: the evidence count, each
 * evidence record, then the scalar fields. Changing one of them means changing the other. The
 * query members scan the evidence list to pick the lowest-PEP MS/MS hit, gather sorted evidence
 * and MS/MS ids, filter evidence by raw file, and report the largest evidence intensity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Util;
using DorleRaLibS.Domains.Metabolites.Data.Evidence;
using MsLib.Data.Psm;

namespace DorleRaLibS.Domains.Metabolites.Data;

public class IdentifiedFeature
{
    /// <summary>
    /// The getter is private, so other classes can replace the list but only this class reads it.
    /// </summary>
    internal List<Ms1FeatureEvidence> Evidence { private get; set; }

    public double Mass { get; }
    public string Formula { get; }
    public double CalibratedRetentionTime { get; }
    public int Charge { get; }
    public bool PositiveMode { get; }
    internal int Id { get; set; }
        

    internal IdentifiedFeature(BinaryReader reader)
    {
        var evCount = reader.ReadInt32();
        Evidence = new List<Ms1FeatureEvidence>();
        for (var i = 0; i < evCount; i++)
        {
            // The cast throws InvalidCastException if the stream holds any evidence record that is
            // not Ms1FeatureEvidence.
            Evidence.Add((Ms1FeatureEvidence) AbstractFeatureEvidence.Read(reader));
        }
        Mass = reader.ReadDouble();
        Formula = reader.ReadString();
        CalibratedRetentionTime = reader.ReadDouble();
        Charge = reader.ReadInt32();
        PositiveMode = reader.ReadBoolean();
        Id = reader.ReadInt32();
    }

    public IdentifiedFeature(UnidentifiedMatchedFeature f, int id)
    {
        Evidence = f.Evidence;
        Mass = f.Mass;
        Formula = f.Formula;
        CalibratedRetentionTime = f.CalibratedRetentionTime;
        Charge = f.Charge;
        PositiveMode = f.PositiveMode;
        Id = id;
    }

    public double Mz
    {
        get
        {
            // Mass is divided by the charge, and one proton mass is then added in positive mode or
            // subtracted in negative mode. For example, Mass 300, Charge 2, positive gives 150 +
            // massProton. The division is in double, so a zero charge yields infinity rather than
            // an exception.
            var mz = (Mass)/Charge;
            if (PositiveMode)
            {
                mz += Molecule.massProton;
            }
            else
            {
                mz -= Molecule.massProton;
            }
            return mz;
        }
    }

    internal MsmsHit GetBestPeptideHit()
    {
        // Starts at MaxValue and replaces only on a strictly smaller PEP, so on a tie the earlier
        // evidence wins. Evidence without a hit is skipped, and the result is null when no
        // evidence has one.
        var bestPep = Double.MaxValue;
        MsmsHit bestPepHit = null;
        foreach (var m in Evidence)
        {
            var pep = m.GetBestPepMsmsHit();
            if (pep == null) continue;
            if (pep.Pep < bestPep)
            {
                bestPepHit = pep;
                bestPep = pep.Pep;
            }
        }
        return bestPepHit;
    }    

    /// <summary>
    /// The field order here must stay in step with the BinaryReader constructor.
    /// </summary>
    internal void Write(BinaryWriter writer)
    {
        writer.Write(Evidence.Count);
        foreach (var ev in Evidence)
        {
            ev.Write(writer);
        }
        writer.Write(Mass);
        writer.Write(Formula);
        writer.Write(CalibratedRetentionTime);
        writer.Write(Charge);
        writer.Write(PositiveMode);
        writer.Write(Id);
    }

    internal int[] EvidenceIDs
    {
        get
        {
            var evidence = Evidence;
            var ids = new int[evidence.Count];
            for (int i = 0; i < ids.Length; i++)
            {
                ids[i] = evidence[i].Id;
            }
            // Sorted ascending, so the result does not depend on the order of the evidence.
            Array.Sort(ids);
            return ids;
        }
    }

    internal Ms1FeatureEvidence[] GetMultipletEvidence()
    {
        return Evidence.ToArray();
    }

    internal Ms1FeatureEvidence[] GetMultipletEvidenceRestricted(ICollection<int> fileIndices)
    {
        var evs = new List<Ms1FeatureEvidence>();
        foreach (var m in Evidence)
        {
            if (fileIndices.Contains(m.RawFileIndex))
            {
                evs.Add(m);
            }
        }
        return evs.ToArray();
    }

    internal int[] MsmsIDs
    {
        get
        {
            var ids = new List<int>();
            foreach (var m in Evidence)
            {
                ids.AddRange(m.MsmsHitIds);
            }
            // Ids from all evidence are concatenated before sorting, so duplicates are kept.
            ids.Sort();
            return ids.ToArray();
        }
    }

    internal double GetIntensity()
    {
        return GetIntensity(GetMultipletEvidence());
    }
        
    internal double GetIntensity(HashSet<int> rawFileIndices)
    {
        return GetIntensity(GetMultipletEvidenceRestricted(rawFileIndices));
    }

    /// <summary>
    /// Intensity is the maximum over the given evidence, not the sum. For example, 5, 12 and 7 give
    /// 12. An empty array gives 0.
    /// </summary>
    public static double GetIntensity(Ms1FeatureEvidence[] multiEvidences)
    {
        if (multiEvidences.Length == 0)
        {
            return 0;
        }
        double[] m = new double[multiEvidences.Length];
        for (int i = 0; i < m.Length; i++)
        {
            m[i] = multiEvidences[i].GetIntensity();
        }
        return ArrayUtils.Max(m);
    }

    internal bool OccursInFiles(HashSet<int> rawFileIndices)
    {
        foreach (var ev in Evidence)
        {
            if (rawFileIndices.Contains(ev.RawFileIndex))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Matches on both the raw file index and the MultipletId, which is compared against
    /// labelIndex.
    /// </summary>
    internal bool ContainsMultipletEvidence(int fileIndex, int labelIndex)
    {
        foreach (var ev in GetMultipletEvidence())
        {
            if (ev.RawFileIndex == fileIndex && ev.MultipletId == labelIndex)
            {
                return true;
            }
        }
        return false;
    }

    internal void Dispose()
    {
    }
}
