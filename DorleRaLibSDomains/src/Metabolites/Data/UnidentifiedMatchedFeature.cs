using System.Collections.Generic;
using System.IO;
using BaseLibS.Mol;
using DorleRaLibS.Domains.Metabolites.Data.Evidence;
using DorleRaLibS.Domains.Metabolites.Matching;

namespace DorleRaLibS.Domains.Metabolites.Data;

/// <summary>
/// A feature matched across runs by its composition, charge and time, with its evidence in each
/// run; IdentifiedFeature takes it over once it is chosen for its composition.
/// </summary>
public class UnidentifiedMatchedFeature
{
    internal List<Ms1FeatureEvidence> Evidence { get; }

    public double Mass { get; }
    public string Formula { get; }
    public double CalibratedRetentionTime { get; }
    public int Charge { get; }
    public bool PositiveMode { get; }
    internal int Id { get; set; }

    public UnidentifiedMatchedFeature(MassListM ml, int id, bool positiveMode)
    {
        Evidence = new List<Ms1FeatureEvidence>();
        Mass = ml.Mass;
        Formula = ml.Formula;
        CalibratedRetentionTime = ml.AvTime;
        Charge = ml.Charge;
        PositiveMode = positiveMode;
        Id = id;
    }

    /// <summary>
    /// Reads fields in the order Write writes them.
    /// </summary>
    public UnidentifiedMatchedFeature(BinaryReader reader)
    {
        var n = reader.ReadInt32();
        Evidence = new List<Ms1FeatureEvidence>();
        for (var i = 0; i < n; i++)
        {
            Evidence.Add((Ms1FeatureEvidence) AbstractFeatureEvidence.Read(reader));
        }
        Mass = reader.ReadDouble();
        Formula = reader.ReadString();
        CalibratedRetentionTime = reader.ReadDouble();
        Charge = reader.ReadInt32();
        PositiveMode = reader.ReadBoolean();
        Id = reader.ReadInt32();
    }

    public void Write(BinaryWriter writer)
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

    internal void AddEvidence(Ms1FeatureEvidence evidence)
    {
        Evidence.Add(evidence);
    }

    /// <summary>
    /// Mass over charge, shifted by a proton in the ion mode's direction.
    /// </summary>
    public double Mz => Mass / Charge + (PositiveMode ? Molecule.massProton : -Molecule.massProton);

    internal double GetIntensity()
    {
        return IdentifiedFeature.GetIntensity(Evidence.ToArray());
    }

    /// <summary>
    /// The intensity over the evidence of the given raw files only.
    /// </summary>
    internal double GetIntensity(HashSet<int> rawFileIndices)
    {
        return IdentifiedFeature.GetIntensity(Evidence.FindAll(e => rawFileIndices.Contains(e.RawFileIndex)).ToArray());
    }

    internal void Dispose()
    {
    }
}
