/*
 * Builds, filters, extends and serializes a peptide spectral library keyed by (sequence, modified
 * sequence, charge). Entries come from tab-separated evidence, msms and optional peptide tables,
 * from a binary stream, or from an external transition list converted by Convert. ReadLibrary
 * joins evidence rows to spectra through their MS/MS ids and groups them per precursor, optionally
 * adding a copy without deamidation. FilterPrecursors and AddDecoys then work on the map, and
 * SetModifications must run before Write if the set of modifications in use is to be saved with
 * the entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Parse;
using BaseLibS.Util;
using System.Linq;
using System.Text;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Dia.Data;
using MsLib.Data.Evidence;
using MsLib.Data.Protein;


namespace DorleRaLibS.Domains.Peptides.Dia.Library
{
    [Serializable()]
    public class DiaLibrary
    {
        /// <summary>
        /// Precursor entries keyed by (sequence, modified sequence, charge). The public
        /// constructors replace this dictionary, while the private constructor keeps this empty one
        /// for FilterPrecursors to fill.
        /// </summary>
        internal readonly Dictionary<Tuple<string, string, int>, LibraryEntry> map = new Dictionary<Tuple<string, string, int>, LibraryEntry>();

        public DiaLibrary(Dictionary<Tuple<string, string, int>, LibraryEntry> map)
        {
            // Stores the caller's dictionary itself, so later changes through either reference
            // affect both.
            this.map = map;
        }

        public DiaLibrary(string peptideFile, string evidenceFile, string msmsFile, bool permuteRt, bool permuteCcs, bool isTims)
        {
            ReadLibrary(peptideFile, evidenceFile, msmsFile, permuteRt, permuteCcs, isTims);
        }

        ////for subset
        private DiaLibrary()
        {
        }


        //这是一个构造函数, 关键字: serialize 序列化.
        public DiaLibrary(BinaryReader reader, bool isTims)
        {
            // The stream layout is the entry count, the entries, then the modification array,
            // matching the order Write uses.
            int count = reader.ReadInt32();
            map = new Dictionary<Tuple<string, string, int>, LibraryEntry>();
            for (int i = 0; i < count; i++)
            {
                var x = new LibraryEntry(reader, isTims);
                // The key is rebuilt from each entry's own fields, and Dictionary.Add throws if
                // two stored entries share sequence, modified sequence and charge.
                map.Add(new Tuple<string, string, int>(x.Sequence, x.ModSequence, x.Charge), x);
            }

            mods = FileUtils.ReadUshortArray(reader);
        }

        internal ushort[] mods;

        public void Write(BinaryWriter writer)
        {
            // The order of writing must stay in step with the BinaryReader constructor, which
            // reads the count first, then that many entries, then mods.
            writer.Write(map.Count);
            foreach (var x in map)
            {
                x.Value.Write(writer);
            }

            // mods is null unless SetModifications ran or the library was read from a stream, and
            // then a single zero Int32 is written in its place.
            if (mods == null)
            {
                writer.Write(0);
            }
            else
            {
                FileUtils.Write(mods, writer);
            }
        }

        private void ReadLibrary(string peptideFile, string evidenceFile, string msmsFile, bool permuteRt,
            bool permuteCcs, bool isTims)
        {
            // Without a peptide file the dictionary is empty, so every new entry gets a
            // missed-cleavage count of 0.
            Dictionary<string, PeptideEntry> peptideDict = string.IsNullOrEmpty(peptideFile)
                ? new Dictionary<string, PeptideEntry>()
                : ReadPeptideFile(peptideFile);
            Dictionary<int, MsmsEntry> msms = ReadMsmsFile(msmsFile);

            string[][] cols = TabSep.GetColumns(
                new[] {"Sequence", "Modified sequence", "Proteins", "MS/MS IDs", "Type", "Reverse"}, evidenceFile, 0);
            string[] sequences = cols[0];
            string[] modifiedSequences = cols[1];
            string[] proteins = cols[2];
            string[] msmss = cols[3];
            string[] types = cols[4];
            string[] reverse = cols[5];
            int[] charges = TabSep.GetIntColumn("Charge", evidenceFile);
            float[][] floats = TabSep.GetFloatColumns(new[]
            {
                "Calibrated retention time", "Calibrated retention time start", "Calibrated retention time finish",
                "Retention time", "Intensity"
            },
                evidenceFile);
            float[] calRt = floats[0];
            float[] calRtMin = floats[1];
            float[] calRtMax = floats[2];
            float[] rt = floats[3];
            // The same permutation is applied to all four retention time arrays, so each row keeps
            // a consistent set of times but takes them from another row while its sequence stays
            // put.
            if (permuteRt)
                (calRt, calRtMin, calRtMax, rt) = PermuteRt(calRt, calRtMin, calRtMax, rt);
            float[] intensity = floats[4];
            // Without a calibrated 1/K0 column each row gets 0, sized by the intensity column so
            // indexing by row stays valid.
            float[] calCcs = TabSep.HasColumn("Calibrated 1/K0", evidenceFile, '\t')
                ? TabSep.GetFloatColumn("Calibrated 1/K0", evidenceFile)
                : new float[intensity.Length];
            bool profileExists = TabSep.HasColumn("Calibrated 1/K0 values", evidenceFile, '\t');
            float[][] profileCalibratedK0Inv = null;
            float[][] profileIntensities = null;
            // The per-row profiles exist only if the table has them, and otherwise both stay null
            // and EvidenceEntryTims receives null profiles.
            if (profileExists)
            {
                cols = TabSep.GetColumns(new[] {"Calibrated 1/K0 values", "Intensity values"}, evidenceFile, 0,
                    '\t');
                profileCalibratedK0Inv = Conv(cols[0]);
                profileIntensities = Conv(cols[1]);
            }

            // PermuteCcs keeps the mobility value and both profile arrays of one row together
            // while moving them to another row.
            if (permuteCcs)
                (calCcs, profileCalibratedK0Inv, profileIntensities) =
                    PermuteCcs(calCcs, profileCalibratedK0Inv, profileIntensities);
            for (int i = 0; i < sequences.Length; i++)
            {
                // Legacy modification names are rewritten in the array before any filtering, so
                // keys and the deamidation step see the converted form.
                modifiedSequences[i] = ProjectEvidenceInfo.ReplaceLegacyMods(modifiedSequences[i]);

                // Reverse hits and rows with no protein are skipped, and of the remaining rows
                // only the four MS/MS-based evidence types go on.
                if (reverse[i].Equals("+") || string.IsNullOrEmpty(proteins[i]))
                    continue;
                var type = AbstractEvidence.Name2Enum(types[i]);
                if (type != EvidenceEnum.MultiMsmsAa && type != EvidenceEnum.MsmsAa && type != EvidenceEnum.MultiMsms &&
                    type != EvidenceEnum.Msms) continue;
                EvidenceEntry evidence = isTims
                    ? (EvidenceEntry)new EvidenceEntryTims(rt[i], calRt[i], calRtMin[i], calRtMax[i], calCcs[i],
                        intensity[i], type, profileCalibratedK0Inv == null ? null : profileCalibratedK0Inv[i], profileIntensities == null ? null : profileIntensities[i])
                    : new EvidenceEntrySimple(rt[i], calRt[i], calRtMin[i], calRtMax[i], intensity[i], type);
                int[] ids = GetIds(msmss[i]);
                // Ids with no spectrum in the msms dictionary are ignored, which includes msms
                // rows dropped for empty matches or intensities.
                foreach (var id in ids)
                {
                    if (msms.ContainsKey(id))
                    {
                        evidence.Add(msms[id]);
                    }
                }

                // A row with no matched spectra is dropped before any key is created, so this path
                // never adds an entry without spectra.
                if (evidence.msmsEntries.Count == 0)
                    continue;
                Tuple<string, string, int> tuple = new Tuple<string, string, int>(sequences[i], modifiedSequences[i],
                    charges[i]);
                // The first row for a precursor fixes its protein list and missed cleavages, and
                // later rows for that key only add evidence.
                if (!map.ContainsKey(tuple))
                {
                    var te = new LibraryEntry(sequences[i], modifiedSequences[i], charges[i],
                        proteins[i].Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries),
                        peptideDict.ContainsKey(sequences[i]) ? peptideDict[sequences[i]].MissedCleavage : 0);
                    map.Add(tuple, te);
                }

                map[tuple].Add(evidence);
                // With supplementation on, a row that carries any deamidation also feeds a second
                // precursor whose modified sequence has those deamidations removed. The continue
                // statements only skip this extra step, because it is the end of the loop body.
                if (LibraryDia.supplementDeamidation)
                {
                    var mss = PeptideModificationState.FromString(modifiedSequences[i]).Item2;
                    var mods2 = mss.GetAllInternalModifications();
                    if (mods2.Length == 0)
                        continue;
                    var found = GetDeamidationMods(mods2);
                    if (found.Count == 0)
                        continue;
                    var mss2 = RemoveDeamidation(mss, found);
                    var modSequence2 = MsUtil.GetModifiedSequence(sequences[i], mss2);
                    tuple = new Tuple<string, string, int>(sequences[i], modSequence2, charges[i]);
                    if (!map.ContainsKey(tuple))
                    {
                        var te = new LibraryEntry(sequences[i], modSequence2, charges[i],
                            proteins[i].Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries),
                            peptideDict.ContainsKey(sequences[i]) ? peptideDict[sequences[i]].MissedCleavage : 0);
                        map.Add(tuple, te);
                    }

                    // A clone is added so the original and the deamidation-free entry do not share
                    // one evidence object.
                    map[tuple].Add(evidence.Clone());
                }
            }
        }

        private (float[], float[][], float[][]) PermuteCcs(float[] calK0Inv, float[][] profileCalibratedK0Inv, float[][] profileIntensities)
        {
            // Fixed seed 7 makes the shuffle repeat identically across runs. The null-conditional
            // calls leave missing profile arrays as null.
            Random2 rand = new Random2(7);
            var rp = rand.NextPermutation(calK0Inv.Length);
            return (calK0Inv.SubArray(rp), profileCalibratedK0Inv?.SubArray(rp), profileIntensities?.SubArray(rp));
        }


        private (float[], float[], float[], float[]) PermuteRt(float[] calRts, float[] calRtsMin, float[] calRtsMax, float[] rt)
        {
            Random2 rand = new Random2(7);
            var rp = rand.NextPermutation(calRts.Length);
            return (calRts.SubArray(rp), calRtsMin.SubArray(rp), calRtsMax.SubArray(rp), rt.SubArray(rp));
        }


        private float[][] Conv(string[] col)
        {
            // One float array per row, so rows with empty fields get zero-length arrays rather
            // than null.
            float[][] f = new float[col.Length][];
            for (int i = 0; i < f.Length; i++)
            {
                f[i] = Conv(col[i]);
            }


            return f;
        }

        /// <summary>
        /// Empty fields give an empty array. Values are parsed independently of the current culture.
        /// </summary>
        private float[] Conv(string s)
        {
            var ss = s.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries);
            var f = new float[ss.Length];
            for (int i = 0; i < ss.Length; i++)
            {
                f[i] = Parser.Float(ss[i]);
            }

            return f;
        }


        /// <summary>
        /// Built once per type load from the modification table, holding the indices of the two
        /// deamidation variants matched in ReadLibrary.
        /// </summary>
        internal static readonly HashSet<UInt16> deamidationMods = PrepareDeamidationMods();

        private static HashSet<UInt16> PrepareDeamidationMods()
        {
            HashSet<UInt16> s = new HashSet<UInt16>()
            {
                Tables.Modifications["Deamidation (N)"].Index,
                Tables.Modifications["Deamidation (NQ)"].Index
            };
            return s;
        }


        private static PeptideModificationState RemoveDeamidation(PeptideModificationState m, HashSet<ushort> x)
        {
            // Edits the object returned by Clone, not m, and every position whose modification is
            // in x is set to UInt16.MaxValue.
            var s = (PeptideModificationState)m.Clone();

            for (int i = 0; i < s.Length; i++)
            {
                if (x.Contains(s.Modifications[i]))
                    s.Modifications[i] = UInt16.MaxValue;
            }

            return s;
        }

        private static HashSet<ushort> GetDeamidationMods(ushort[] x)
        {
            // Keeps only the given indices that are deamidation modifications, and repeats
            // collapse because the result is a set.
            HashSet<ushort> u = new HashSet<ushort>();
            foreach (var i in x)
            {
                if (deamidationMods.Contains(i)) u.Add(i);
            }

            return u;
        }


        private static Dictionary<string, PeptideEntry> ReadPeptideFile(string peptideFile)
        {
            string[] sequences = TabSep.GetColumn("Sequence", peptideFile);
            int[] missedCleavages = TabSep.GetIntColumn("Missed cleavages", peptideFile);
            Dictionary<string, PeptideEntry> ret = new Dictionary<string, PeptideEntry>();
            // Dictionary.Add throws if the peptide table lists the same sequence twice.
            for (int i = 0; i < sequences.Length; i++)
            {
                ret.Add(sequences[i], new PeptideEntry(missedCleavages[i]));
            }

            return ret;
        }

        private static Dictionary<int, MsmsEntry> ReadMsmsFile(string msmsFile)
        {
            string[][] cols = TabSep.GetColumns(new[] {"Matches", "Intensities"}, msmsFile);
            string[] matches = cols[0];
            string[] intensities = cols[1];
            float[] score = TabSep.GetFloatColumn("Score", msmsFile);
            int[] id = TabSep.GetIntColumn("id", msmsFile);
            Dictionary<int, MsmsEntry> msms = new Dictionary<int, MsmsEntry>();
            for (int i = 0; i < id.Length; i++)
            {
                // Rows with no matches or no intensities are left out, so evidence rows that cite
                // them lose those spectra. A repeated id makes Add throw.
                if (matches[i] == string.Empty || intensities[i] == string.Empty) continue;
                msms.Add(id[i], new MsmsEntry(score[i], matches[i].Split(new[] {';'}),
                    SplitFLoat(intensities[i])));
            }

            return msms;
        }

        private ushort[] GetAllModifications()
        {
            // Collects the distinct internal modification indices over every key's modified
            // sequence. The order of the returned array follows HashSet enumeration and is not
            // sorted.
            var ms = new HashSet<ushort>();
            foreach (var x in map.Keys)
            {
                var mss = x.Item2;
                var mods = PeptideModificationState.FromString(mss).Item2;
                var u = mods.GetAllInternalModifications();
                foreach (var ii in u) ms.Add(ii);
            }

            return ms.ToArray();
        }

        private static float[] SplitFLoat(string s)
        {
            string[] sl = s.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries);
            float[] f = new float[sl.Length];
            for (int i = 0; i < f.Length; i++)
            {
                f[i] = Parser.Float(sl[i]);
            }

            return f;
        }

        private static int[] GetIds(string s)
        {
            // Empty pieces are dropped, so an empty field gives no ids, and int.Parse throws on
            // any piece that is not an integer.
            string[] sl = s.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries);
            int[] s2 = new int[sl.Length];
            for (int i = 0; i < s2.Length; i++)
            {
                s2[i] = int.Parse(sl[i]);
            }

            return s2;
        }

        public static DiaLibrary[] ParseLibraries(string[] peptideFiles, string[] evidenceFiles,
            string[] msmsFiles, out string err, bool permuteRt, bool permuteCcs, bool isTims)
        {
            // All counts are checked before any file is opened, and the first failure returns null
            // with a message in err.
            if (evidenceFiles.Length == 0)
            {
                err = "Please select at least one evidence file.";
                return null;
            }

            if (evidenceFiles.Length != msmsFiles.Length)
            {
                err = "Please select the same number of evidence and msms files.";
                return null;
            }

            // Peptide files are optional, but when given there must be one per evidence file
            // because files are paired by index.
            if (peptideFiles.Length != 0 && peptideFiles.Length != evidenceFiles.Length)
            {
                err = "Please select the same number of peptide and evidence files.";
                return null;
            }

            for (int i = 0; i < evidenceFiles.Length; i++)
            {
                string fail = TabSep.CanOpen(evidenceFiles[i]);
                if (fail != null)
                {
                    err = "Cannot open evidence file: " + fail;
                    return null;
                }

                fail = TabSep.CanOpen(msmsFiles[i]);
                if (fail != null)
                {
                    err = "Cannot open msms file: " + fail;
                    return null;
                }
            }

            foreach (string file in peptideFiles)
            {
                string fail = TabSep.CanOpen(file);
                if (fail != null)
                {
                    err = "Cannot open peptide file: " + fail;
                    return null;
                }
            }

            var libs = new DiaLibrary[evidenceFiles.Length];
            for (int i = 0; i < evidenceFiles.Length; i++)
            {
                // An empty peptide path makes ReadLibrary use an empty peptide dictionary.
                libs[i] = new DiaLibrary(peptideFiles.Length != 0 ? peptideFiles[i] : "", evidenceFiles[i],
                    msmsFiles[i], permuteRt, permuteCcs, isTims);
            }

            err = null;
            return libs;
        }

        public DiaLibrary FilterPrecursors(DiaRangeCombination range, Modification[] fixedMods)
        {
            // The result shares the same LibraryEntry objects as this library and keeps mods null
            // until SetModifications runs on it.
            DiaLibrary ret = new DiaLibrary();
            foreach (var x in map)
            {
                if (range.ContainsLibraryItem(x.Value.GetMz(fixedMods), x.Value.Charge))
                {
                    ret.map.Add(x.Key, x.Value);
                }
            }

            return ret;
        }

        public void AddDecoys(IDecoyStrategy decoyStrategy, Random2 rand, Modification[] fixedMods, ValueDistribution dist, bool isTims)
        {
            // Decoys are gathered in a separate dictionary first because adding to map while
            // enumerating it would throw.
            Dictionary<Tuple<string, string, int>, LibraryEntry> decoys =
                new Dictionary<Tuple<string, string, int>, LibraryEntry>();
            foreach (var x in map)
            {
                var (key, value) = decoyStrategy.CreateDecoy(x.Key, x.Value, rand, dist, fixedMods, isTims);
                // If two targets yield the same decoy key, the first decoy is kept.
                if (!decoys.ContainsKey(key))
                {
                    decoys.Add(key, value);
                }
            }

            foreach (var x in decoys)
            {
                // A decoy whose key equals an existing entry is not added, so targets are never
                // replaced.
                if (!map.ContainsKey(x.Key))
                    map.Add(x.Key, x.Value);
            }

            decoys.Clear();
        }

        public static DiaLibrary LibraryFromExternalParser(string diaLibraryPath, out string err)
        {
            FileInfo file = new FileInfo(diaLibraryPath);
            var dStream = file.OpenText();
            var transitionGroups = SimpleLibraryParser.FromTabSeparatedFile(dStream);
            // Decoy groups are removed during conversion. When several converted entries share a
            // key, the first is kept. err is always null here.
            Convert(transitionGroups, out var libraryEntries, removeDecoy: true, rawName: file.Name);
            Dictionary<Tuple<string, string, int>, LibraryEntry> map = new Dictionary<Tuple<string, string, int>, LibraryEntry>();
            foreach (var x in libraryEntries)
            {
                var t = new Tuple<string, string, int>(x.Sequence, x.ModSequence, x.Charge);
                if (!map.ContainsKey(t))
                    map.Add(t, x);
            }

            err = null;
            return new DiaLibrary(map);
        }


        public static void Convert(List<TransitionGroup> transitionGroups, out List<LibraryEntry> libraryEntries, string rawName = "",
            bool removeDecoy = true)
        {
            libraryEntries = new List<LibraryEntry>();
            // Windows are in mass units: 10 * 1e-4 = 0.001 for a plain fragment match and 0.1 for
            // a neutral-loss match.
            const double interpolationWindow = 10 * 1e-4;
            const double neutralLossDeltaWindow = 0.1;
            const int tempRtTolerance = 1;
            const float tempIonMobility = 10000;
            const EvidenceEnum evidenceType = EvidenceEnum.MultiMsms;
            // Carbamidomethyl (C) is passed to the fragment mass calculator as its modification
            // list.
            var mods = Modification.FromStrings(new List<string>() {"Carbamidomethyl (C)"});
            foreach (var v in transitionGroups)
            {
                if (removeDecoy && v.decoy)
                    continue;
                // Groups whose sequence holds a modification ConvertModSequence cannot map are
                // skipped whole.
                var sequence = ConvertModSequence(v.peptideModSequence);
                if (sequence == null)
                {
                    continue;
                }

                sequence = "_" + sequence + "_";

                var (seq, mss) = PeptideModificationState.FromString(sequence);
                var mc = new FragmentMassCalculator(seq, mss, mods);
                List<float> intensities = new List<float>();
                List<string> annotations = new List<string>();
                foreach (var f in v.fragments)
                {
                    // Only charges 1 and 2 are matched, and any fragment type other than a, b or y
                    // throws.
                    if (f.charge != 1 && f.charge != 2)
                        continue;
                    double[] series;

                    MainSeries speseries;
                    switch (f.fragmentType)
                    {
                        case 'a':
                            speseries = MainSeries.A;
                            series = mc.CreateSeries(MainSeries.A);
                            break;
                        case 'b':
                            speseries = MainSeries.B;
                            series = mc.CreateSeries(MainSeries.B);
                            break;
                        case 'y':
                            speseries = MainSeries.Y;
                            series = mc.CreateSeries(MainSeries.Y);
                            break;
                        default:
                            throw new Exception("Unknown series: " +
                                                f.fragmentType.ToString());
                    }

                    // Converts the observed m/z to a neutral mass. For example, m/z 300.5 at
                    // charge 2 gives (300.5 - 1.007) * 2 = 598.986.
                    double mz = (f.mz - Molecule.massProton) * f.charge;
                    int minId = 0;
                    // Finds the series index closest to that mass, and a tie keeps the earlier
                    // index because the comparison is strict.
                    for (int i = 1; i < series.Length; i++)
                        if (Math.Abs(mz - series[minId]) > Math.Abs(mz - series[i]))
                            minId = i;

                    // Fragment numbers are the series index plus one, so index 0 is fragment 1.
                    if (interpolationWindow > Math.Abs(mz - series[minId]))
                    {
                        intensities.Add((float)f.intensity);
                        annotations.Add(new FragmentType(minId + 1, f.charge, speseries, NeutralLossType.None)
                            .ToString());
                    }
                    else if (neutralLossDeltaWindow > Math.Abs(mz - series[minId] + Molecule.massWater))
                    {
                        if (f.charge == 2) continue;
                        intensities.Add((float)f.intensity);
                        annotations.Add(new FragmentType(minId + 1, f.charge, speseries, NeutralLossType.H2O)
                            .ToString());
                    }
                    else if (neutralLossDeltaWindow > Math.Abs(mz - series[minId] + Molecule.massAmmonia))
                    {
                        if (f.charge == 2) continue;
                        intensities.Add((float)f.intensity);
                        annotations.Add(new FragmentType(minId + 1, f.charge, speseries,
                            NeutralLossType.NH3).ToString());
                    }
                }

                // A group with no matched fragments yields no entry.
                if (intensities.Count == 0) continue;

                MsmsEntry msms = new MsmsEntry(200, annotations.ToArray(), intensities.ToArray());

                // The same retention time is used as raw and calibrated time, with a window of one
                // unit on each side.
                EvidenceEntry evidenceEntry = new EvidenceEntrySimple(v.retentionTime, v.retentionTime,
                    v.retentionTime - tempRtTolerance, v.retentionTime + tempRtTolerance, tempIonMobility,
                    evidenceType);
                evidenceEntry.Add(msms);
                LibraryEntry libraryEntry = new LibraryEntry(seq, sequence, v.charge, new[] {v.proteinName}, v.decoy,
                    0);
                libraryEntry.Add(evidenceEntry);
                libraryEntries.Add(libraryEntry);
            }
        }

        private static string ConvertModSequence(string uniModSequence)
        {
            StringBuilder builder = new StringBuilder();
            int i = 0;
            // Skips leading bracket groups, so N-terminal modifications are dropped rather than
            // converted. A sequence holding nothing else returns null.
            while (i != uniModSequence.Length && uniModSequence[i] == '(')
                i = uniModSequence.IndexOf(')', i + 1) + 1;
            if (i == uniModSequence.Length)
                return null;
            int begin = uniModSequence.IndexOf('(', i);
            while (begin != -1)
            {
                builder.Append(uniModSequence.Substring(i, begin - i));
                int end = uniModSequence.IndexOf(')', begin);
                // Takes the residue before the bracket together with the bracket. For
                // "PEPC(UniMod:4)TIDE", begin = 4 and end = 13, giving Substring(3, 11) =
                // "C(UniMod:4)", and the result is "PEPC(Carbamidomethyl (C))TIDE".
                string mod = uniModSequence.Substring(begin - 1, end - begin + 2);
                switch (mod)
                {
                    case "C(UniMod:4)":
                        builder.Append("(Carbamidomethyl (C))");
                        break;
                    case "N(UniMod:7)":
                    case "Q(UniMod:7)":
                        builder.Append("(Deamidation (NQ))");
                        break;
                    case "S(UniMod:21)":
                    case "T(UniMod:21)":
                        builder.Append("(Phospho (ST))");
                        break;
                    case "M(UniMod:35)":
                        builder.Append("(Oxidation (M))");
                        break;
                    // Any UniMod code or residue not listed here makes the whole sequence
                    // unconvertible.
                    default:
                        return null;
                }

                i = end + 1;
                // Two bracket groups in a row on one residue also return null.
                if (i != uniModSequence.Length && uniModSequence[i] == '(') return null;
                begin = uniModSequence.IndexOf('(', i);
            }

            builder.Append(uniModSequence.Substring(i, uniModSequence.Length - i));

            return builder.ToString();
        }

        public void SetModifications()
        {
            // Must run before Write for the modification list to be saved, because the file-based
            // constructors leave mods null.
            mods = GetAllModifications();
        }

        public static ushort[] ReadModifications(string path)
        {
            StreamReader reader = new StreamReader(path);
            // The text format is a count line followed by one ushort per line, and a malformed or
            // missing line makes Parse throw.
            int count = int.Parse(reader.ReadLine());
            var x = new ushort[count];
            for (int i = 0; i < x.Length; i++)
            {
                x[i] = ushort.Parse(reader.ReadLine());
            }

            reader.Close();
            return x;
        }
    }
}
