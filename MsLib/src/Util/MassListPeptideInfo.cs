/*
 * Holds the scored result of one peptide identification in a mass list and can save and restore it
 * in binary form. The constructor takes a ranked candidate list whose first entry is the
 * identification. It scores that entry against the spectrum with
 * AndromedaScorePositioning.CalcAndromedaScore, which also returns per-modification probabilities.
 * It then takes the delta score against the first lower-ranked candidate that has a different
 * sequence. Write and the BinaryReader constructor must keep the same field order, with a boolean
 * null flag before each nullable block. Dispose drops the reference-typed state and leaves the
 * numeric values in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
using MsLib.Analyzer;
using MsLib.Annot;
using MsLib.Fragment;
using MsLib.Predict.Rank;
using MsLib.Search;

namespace MsLib.Util
{
    public class MassListPeptideInfo : IDisposable
    {
        /// <summary>
        /// Filled through the out parameter of the top candidate's score calculation and keyed by
        /// ushort modification id. It is null when that calculation gave nothing or an empty
        /// dictionary, or when it was read back as null.
        /// </summary>
        Dictionary<ushort, double[]> modProbabilities;
        /// <summary>
        /// Passed to GetLabelModifications during scoring, and saved and restored with the rest of
        /// the state.
        /// </summary>
        internal ushort[] FixedMods { get; set; }
        public string Sequence { get; private set; }
        public double Pep { get; }
        public double Score { get; }
        public double DeltaScore { get; }
        public Dictionary<ushort, double[]> ModProbabilities { get { return modProbabilities; } }
        internal double Intensity { get; }
        internal ushort FileIndex { get; }
        internal double CalTime { get; }
        /// <summary>
        /// The top candidate's true modifications, also returned by GetTrueModifications. It stays
        /// null when deserialized with a null flag and becomes null after Dispose.
        /// </summary>
        PeptideModificationState modState = null;

    
        /// <summary>
        /// Needs pep to hold at least one entry, because pep[0] supplies the sequence,
        /// modifications, Pep and main score. Entries after the first are only used for the delta
        /// score.
        /// </summary>
        public MassListPeptideInfo(IList<AndromedaPeptide> pep, double intens, double ms2Tol, bool inPpm, int topx, ICachedAndromedaScore cachedAndromedaScore,
           string[] fixedModifications, double[] specMasses, float[] specIntensities, FragmentationType fragType, bool higherCharges,
          Dictionary<char, double>[] lmodShifts, bool includeWater, bool includeAmmonia, bool dependentLosses, ushort[] fixedMods1, int charge, 
          double avMass, ushort fileIndex, double calTime, bool epsilonMutationScore, bool connected, float connectedScore0, float connectedScore1, float connectedScore2,
            bool etdIncludeB, RankPredictionModel ipm, int[] topIntens, MsmsMassAnalyzer ma)
        {
            this.FixedMods = fixedMods1;
            Sequence = pep[0].Peptide1.Sequence;
            this.modState = pep[0].Peptide1.Modifications.GetTrueModifications();
            Pep = pep[0].Pep;
            // Scoring comes first because it fills modProbabilities through the out parameter. The
            // resulting Score is then passed to CalcDeltaScore.
            Score = CalcAndromedaScore(ipm, pep[0], ms2Tol, inPpm, topx, cachedAndromedaScore, fixedModifications, specMasses, specIntensities, charge, out modProbabilities, fragType, higherCharges, lmodShifts, 
                includeWater, includeAmmonia, dependentLosses, avMass, this.FixedMods, epsilonMutationScore, connected, connectedScore0, connectedScore1, connectedScore2, etdIncludeB, topIntens, ma);
            DeltaScore = CalcDeltaScore(ipm, pep, pep[0].Peptide1.Sequence, Score, ms2Tol, inPpm, topx, cachedAndromedaScore, fixedModifications, specMasses, specIntensities, charge, fragType, higherCharges, lmodShifts, 
                includeWater, includeAmmonia, dependentLosses, avMass, this.FixedMods, epsilonMutationScore, connected, connectedScore0, connectedScore1, connectedScore2, etdIncludeB, topIntens, ma);
            // An empty dictionary is turned into null, so Write emits only the null flag and a
            // reader gets null rather than an empty map.
            if (modProbabilities != null && modProbabilities.Count == 0)
                modProbabilities = null;
            Intensity = intens;
            FileIndex = fileIndex;
            CalTime = calTime;
        }
        /// <summary>
        /// Reads fields in exactly the order Write emits them. For every block that has a flag, a
        /// true flag means null, so nothing more is read for that block and the field keeps its
        /// default of null.
        /// </summary>
        public MassListPeptideInfo(BinaryReader reader)
        {
            {
                bool isNull = reader.ReadBoolean();
                if (!isNull)
                    Sequence = reader.ReadString();
            }
            Pep = reader.ReadDouble();
            Intensity = reader.ReadDouble();
            {
                bool isNull = reader.ReadBoolean();
                if (!isNull)
                    this.modState = PeptideModificationState.Read(reader);
            }
            {
                bool isNull = reader.ReadBoolean();
                if (!isNull)
                {
                    // Entry count, then for each entry a ushort key, an int length and that many
                    // doubles. Each key goes through Add, so a repeated key in the stream would
                    // throw.
                    int count = reader.ReadInt32();
                    this.modProbabilities = new Dictionary<ushort, double[]>();
                    for (int i = 0; i < count; i++)
                    {
                        ushort key = reader.ReadUInt16();
                        int cnt = reader.ReadInt32();
                        double[] val = new double[cnt];
                        for (int j = 0; j < cnt; j++)
                        {
                            val[j] = reader.ReadDouble();
                        }
                        this.modProbabilities.Add(key, val);
                    }
                }
            }
            Score = reader.ReadDouble();
            DeltaScore = reader.ReadDouble();
            {
                bool isNull = reader.ReadBoolean();
                if (!isNull)
                {
                    int num = reader.ReadInt32();
                    this.FixedMods = new ushort[num];
                    for (int i = 0; i < num; i++)
                        this.FixedMods[i] = reader.ReadUInt16();
                }
            }
            // FileIndex and CalTime come last, matching the end of Write.
            FileIndex = reader.ReadUInt16();
            CalTime = reader.ReadDouble();
        }
        /// <summary>
        /// Each nullable member is preceded by a bool that is true when the member is null. Arrays
        /// and the dictionary are written with length prefixes, so the reader knows how many values
        /// to consume.
        /// </summary>
        public void Write(BinaryWriter writer)
        {
            {
                bool isNull = this.Sequence == null;
                writer.Write(isNull);
                if (!isNull)
                    writer.Write(Sequence);
            }
            writer.Write(Pep);
            writer.Write(Intensity);
            {
                bool isNull = modState == null;
                writer.Write(isNull);
                if (!isNull)
                    modState.Write(writer);
            }
            {
                bool isNull = modProbabilities == null;
                writer.Write(isNull);
                if (!isNull)
                {
                    // The keys are copied to an array so their count can be written before the
                    // entries. Key order follows dictionary enumeration and has no meaning on
                    // read.
                    var keys = modProbabilities.Keys.ToArray();
                    writer.Write(keys.Length);
                    foreach (var key in keys)
                    {
                        writer.Write(key);
                        var val = modProbabilities[key];
                        writer.Write(val.Length);
                        foreach (var vi in val)
                        {
                            writer.Write(vi);
                        }
                    }
                }
            }
            writer.Write(Score);
            writer.Write(DeltaScore);
            {
                bool isNull = this.FixedMods == null;
                writer.Write(isNull);
                if (!isNull)
                {
                    writer.Write(this.FixedMods.Length);
                    foreach (var modification in this.FixedMods)
                        writer.Write(modification);
                }
            }
            writer.Write(FileIndex);
            writer.Write(CalTime);
        }
        /// <summary>
        /// Returns the stored state itself, not a copy. It can be null after Dispose or after
        /// reading a null flag.
        /// </summary>
        public PeptideModificationState GetTrueModifications()
        {
            return modState;
        }
        /// <summary>
        /// Scans candidates from index 1 and skips any whose sequence equals the top one, so
        /// candidates that differ only in modifications are ignored. Only the first candidate with
        /// a different sequence is scored. For example, a score of 120 against a runner-up scoring
        /// 85 gives 35. If no different sequence exists, the full score is returned.
        /// </summary>
        static double CalcDeltaScore(RankPredictionModel ipm, IList<AndromedaPeptide> pep, string sequence, double score, double ms2Tol, bool inPpm, int topx, ICachedAndromedaScore topxWindow,
            string[] fixedModificatis, double[] specMasses, float[] specIntensities, int charge, FragmentationType fragType, bool higherCharges, Dictionary<char, double>[] lmodShifts, 
            bool includeWater, bool includeAmmonia, bool dependentLosses, double mass, ushort[] fixedMods, bool epsilonMutationScore, bool connected, float connectedScore0, float connectedScore1, float connectedScore2,
            bool etdIncludeB, int[] topIntens, MsmsMassAnalyzer ma)
        {
            for (int i = 1; i < pep.Count; i++)
            {
                // object.Equals is used, so a null sequence on either side does not throw.
                if (!object.Equals(pep[i].Peptide1.Sequence, sequence))
                {
                    double score1 = CalcAndromedaScore(ipm, pep[i], ms2Tol, inPpm, topx, topxWindow, fixedModificatis, specMasses, specIntensities, charge, out var modProb, fragType, higherCharges, lmodShifts, 
                        includeWater, includeAmmonia, dependentLosses, mass, fixedMods, epsilonMutationScore, connected, connectedScore0, connectedScore1, connectedScore2, etdIncludeB, topIntens, ma);
                    return score - score1;
                }
            }
            return score;
        }
        /// <summary>
        /// Builds the modification inputs for one candidate and delegates the scoring. The name
        /// list starts with the given fixed modification names, and the names of the candidate's
        /// label modification types are appended to it.
        /// </summary>
        internal static double CalcAndromedaScore(RankPredictionModel ipm, AndromedaPeptide pep, double ms2Tol, bool inPpm, int topx, ICachedAndromedaScore cachedAndromedaScore,
            string[] fixedModificatis, double[] specMasses, float[] specIntensities, int charge, out Dictionary<ushort, double[]> modProb, FragmentationType fragType, bool higherCharges, Dictionary<char, double>[] lmodShifts, 
            bool includeWater, bool includeAmmonia, bool dependentLosses, double mass, ushort[] fixedMods, bool epsilonMutationScore, bool connected, float connectedScore0, float connectedScore1, float connectedScore2,
            bool etdIncludeB, int[] topIntens, MsmsMassAnalyzer ma)
        {
            {
                {
                    var varMods = new List<string>();
                    foreach (var fm in fixedModificatis)
                        varMods.Add(fm);
                    var labelMods = pep.Peptide1.Modifications.GetLabelModifications(fixedMods, pep.Peptide1.Sequence);
                    var varModIndexes = labelMods.ProjectToCounts().ModificationTypes;
                    foreach (var m in varModIndexes)
                        varMods.Add(Tables.ModificationList[m].Name);
                    // Conflicting masses are keyed by amino acid. The keys are sorted and the
                    // masses are copied in that same order, so conflModAas[i] and conflModMa[i]
                    // describe the same residue.
                    var conflMods = MolUtil.GetConflictingModMasses(varMods.ToArray());
                    char[] conflModAas = conflMods.Keys.ToArray();
                    Array.Sort(conflModAas);
                    double[] conflModMa = new double[conflModAas.Length];
                    for (int i = 0; i < conflModMa.Length; i++)
                        conflModMa[i] = conflMods[conflModAas[i]];
                    var varMs = Modification2.FromStrings(varMods);
                    MolUtil.GetTerminalModifications(varMods.ToArray(), out Modification vmod4nTer, out Modification vmod4cTer);
                    // The candidate's true modifications are projected to per-type counts.
                    // fixedModifications and fixedModVals are parallel arrays holding each type's
                    // name and its count on this peptide.
                    var projectedMods = pep.Peptide1.Modifications.GetTrueModifications().ProjectToCounts();
                    var modIds = projectedMods.ModificationTypes;
                    string[] fixedModifications = new string[modIds.Length];
                    int[] fixedModVals = new int[modIds.Length];
                    for (int i = 0; i < modIds.Length; i++)
                    {
                        fixedModifications[i] = Tables.ModificationList[modIds[i]].Name;
                        fixedModVals[i] = projectedMods.GetModificationCount(modIds[i]);
                    }
                    var fmods = Modification2.FromStrings(fixedModifications);
                    var scoreArgs = new ScoreArgs(ms2Tol, inPpm, higherCharges, includeWater, includeAmmonia, dependentLosses, 100000, topx, connected, connectedScore0, connectedScore1, connectedScore2);
                    // Of the many out values, only modProb is kept. When epsilonMutationScore is
                    // false, 0 is passed instead of the candidate's IsAlwaysMutated value.
                    return Search.AndromedaScorePositioning.CalcAndromedaScore(scoreArgs, 
                        ipm, ms2Tol, inPpm, cachedAndromedaScore, pep.Peptide1.Sequence, varMs, fmods, fixedModVals, specMasses, specIntensities, charge, 
                       epsilonMutationScore? pep.IsAlwaysMutated:(byte)0, out _, out _, out _, out _, out _, out _, out _, out _, out modProb, out _,
                       fragType, lmodShifts, mass, out _, out _, out _, conflModMa, conflModAas, vmod4nTer, vmod4cTer,
                       out _, out _, etdIncludeB, topIntens, ma);
                }
            }
        }

        /// <summary>
        /// Nulls the reference-typed members and clears the probability dictionary first. Score,
        /// DeltaScore, Pep, Intensity, FileIndex and CalTime keep their values. A later Write would
        /// still succeed, but it would emit null flags for the cleared members.
        /// </summary>
        public void Dispose()
        {
            this.FixedMods = null;
            this.modState = null;
            this.Sequence = null;
            if (this.modProbabilities != null)
            {
                this.modProbabilities.Clear();
                this.modProbabilities = null;
            }
        }
    }
}
