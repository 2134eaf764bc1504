/*
 * Loads the metadata of a TDF raw file from its SQLite database into memory: global key/value
 * metadata, the frame table, and either the PASEF precursor and MS/MS tables or the DIA window
 * tables. Which set is read depends on whether a PasefFrameMsMsInfo table can be queried, and the
 * collections of the other mode are set empty rather than null. The BinaryReader constructor
 * rebuilds the same state from the stream that Write produces, so the two must keep the same field
 * order. Both constructors end by mapping each frame id to its position in the frames array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data.SQLite;
using BaseLibS.Ms;
using BaseLibS.Util;
using Parser = BaseLibS.Util.Parser;

namespace PluginRawBrukerTdf {
    [Serializable]
    public class TdfRawFileData {
        /// <summary>
        /// Filled from GlobalMetadata; when a key repeats, the first value read is kept.
        /// </summary>
        internal Dictionary<string, string> globalData;
        /// <summary>
        /// Sorted by frame Id through ORDER BY Id, so an array position is the index recorded in
        /// ScanNumberToIndex.
        /// </summary>
        internal TdfFrame[] frames;
        
        public PasefFrameMsMsInfo[] pasefFrameMsMsInfos;
        /// <summary>
        /// Keyed by the precursor Id column.
        /// </summary>
        internal Dictionary<int, PasefPrecursorInfo> pasefPrecursorInfos;

        /// <summary>
        /// Maps a DIA frame id to its window group id; the group itself is looked up in
        /// diaWindowGroups.
        /// </summary>
        internal Dictionary<int, int> diaFrame2WindowGroup;
        internal Dictionary<int, DiaWindowGroup> diaWindowGroups;

        /// <summary>
        /// True when the PasefFrameMsMsInfo table could be queried; it decides which of the PASEF
        /// or DIA collections hold data.
        /// </summary>
        internal bool isPasef;

        /// <summary>
        /// Maps a frame id to its index in frames, e.g. frame ids 1, 2, 5 give 0, 1, 2. It is not
        /// written by Write, so both constructors rebuild it.
        /// </summary>
        public Dictionary<int, int> ScanNumberToIndex = new Dictionary<int, int>();

        /// <summary>
        /// Frames are read before the mode check, and the id-to-index map is filled last, from the
        /// finished frames array.
        /// </summary>
        internal TdfRawFileData(SQLiteConnection connection) {
            globalData = ReadGlobalMetadata(connection);
            frames = ReadFrames(connection);
            isPasef = CheckIfTableExists(connection, "PasefFrameMsMsInfo");
            if (isPasef)
                InitPasef(connection);
            else
                InitDia(connection);
            int fr = 0;
            foreach (var f in frames) {
                ScanNumberToIndex[f.id] = fr;
                fr++;
            }
        }

        /// <summary>
        /// Fills the DIA tables and sets the PASEF collections to empty ones, so Write and callers
        /// can count them without null checks.
        /// </summary>
        private void InitDia(SQLiteConnection connection) {
            diaFrame2WindowGroup = ReadDiaFrame2WindowGroup(connection);
            diaWindowGroups = ReadDiaFrameMsMsWindows(connection);
            pasefFrameMsMsInfos = new PasefFrameMsMsInfo[0];
            pasefPrecursorInfos = new Dictionary<int, PasefPrecursorInfo>();
        }

        private static Dictionary<int, int> ReadDiaFrame2WindowGroup(SQLiteConnection connection) {
            var result = new Dictionary<int, int>();
            using (var cmd = new SQLiteCommand(connection)) {
                cmd.CommandText = "SELECT Frame, WindowGroup FROM DiaFrameMsMsInfo";
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                while (reader.Read()) {
                    // Rows with a null Frame are skipped; a frame id that appears twice makes Add
                    // throw.
                    if (reader.IsDBNull(0)) continue;
                    int f = reader.GetInt32(0);
                    int wg = reader.GetInt32(1);
                    result.Add(f, wg);
                }
            }
            return result;
        }


        /// <summary>
        /// Groups window rows by WindowGroup: a group's DiaWindowGroup is created the first time
        /// its id is seen, and each row then adds one scan range with its isolation m/z, width and
        /// collision energy to it.
        /// </summary>
        private static Dictionary<int, DiaWindowGroup> ReadDiaFrameMsMsWindows(SQLiteConnection connection) {
            var result = new Dictionary<int, DiaWindowGroup>();
            using (var cmd = new SQLiteCommand(connection)) {
                cmd.CommandText =
                    "SELECT WindowGroup, ScanNumBegin, ScanNumEnd, IsolationMz, IsolationWidth, CollisionEnergy FROM DiaFrameMsMsWindows";
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                    while (reader.Read()) {
                        if (reader.IsDBNull(0)) continue;
                        int wg = reader.GetInt32(0);
                        int scanNumBegin = reader.GetInt32(1);
                        int scanNumEnd = reader.GetInt32(2);
                        double isolationMz = reader.GetDouble(3);
                        double isolationWidth = reader.GetDouble(4);
                        double collisionEnergy = reader.GetDouble(5);
                        var newGroup = !result.ContainsKey(wg) ? new DiaWindowGroup() : null;
                        if (newGroup != null) result.Add(wg, newGroup);
                        result[wg].Add(scanNumBegin, scanNumEnd, isolationMz, isolationWidth, collisionEnergy);
                    }
            }
            return result;
        }

        /// <summary>
        /// IndexingPasef must run after both PASEF tables are read, since it links frame rows to
        /// precursors.
        /// </summary>
        private void InitPasef(SQLiteConnection connection) {
            pasefFrameMsMsInfos = ReadPasefFrameMsmsInfo(connection);
            pasefPrecursorInfos = ReadPasefPrecursorInfo(connection);
            diaFrame2WindowGroup = new Dictionary<int, int>();
            diaWindowGroups = new Dictionary<int, DiaWindowGroup>();
            IndexingPasef();
        }

        /// <summary>
        /// Reads the fields in exactly the order Write writes them; a change to either method must
        /// be mirrored in the other.
        /// </summary>
        public TdfRawFileData(BinaryReader reader) {
            globalData = FileUtils.ReadDictionaryStringString(reader);
            int count = reader.ReadInt32();
            frames = new TdfFrame[count];
            for (int ind = 0; ind < count; ind++) {
                frames[ind] = new TdfFrame(reader);
            }
            count = reader.ReadInt32();

            pasefFrameMsMsInfos = new PasefFrameMsMsInfo[count];
            for (int ind = 0; ind < count; ind++) {
                pasefFrameMsMsInfos[ind] = new PasefFrameMsMsInfo(reader);
            }
            count = reader.ReadInt32();
            pasefPrecursorInfos = new Dictionary<int, PasefPrecursorInfo>();
            for (int ind = 0; ind < count; ind++) {
                int key = reader.ReadInt32();
                var p = new PasefPrecursorInfo(reader);
                pasefPrecursorInfos.Add(key, p);
            }
            // The mode flag sits between the PASEF block and the DIA block in the stream.
            isPasef = reader.ReadBoolean();

            count = reader.ReadInt32();
            diaFrame2WindowGroup = new Dictionary<int, int>();
            for (int ind = 0; ind < count; ind++) {
                int key = reader.ReadInt32();
                int value = reader.ReadInt32();
                diaFrame2WindowGroup.Add(key, value);
            }
            count = reader.ReadInt32();
            diaWindowGroups = new Dictionary<int, DiaWindowGroup>();
            for (int ind = 0; ind < count; ind++) {
                int key = reader.ReadInt32();
                var p = new DiaWindowGroup(reader);
                diaWindowGroups.Add(key, p);
            }


            // The frame-id map is not part of the stream and is recomputed here.
            int fr = 0;
            foreach (var f in frames) {
                ScanNumberToIndex[f.id] = fr;
                fr++;
            }
        }

        /// <summary>
        /// Stream layout: metadata dictionary, frame count and frames, PASEF frame count and rows,
        /// precursor count and key/value pairs, the mode flag, DIA frame-to-group count and pairs,
        /// window group count and key/value pairs. Empty collections are written as a zero count.
        /// </summary>
        public void Write(BinaryWriter writer) {
            FileUtils.Write(globalData, writer);
            writer.Write(frames.Length);
            foreach (TdfFrame f in frames) {
                f.Write(writer);
            }
            writer.Write(pasefFrameMsMsInfos.Length);
            foreach (PasefFrameMsMsInfo p in pasefFrameMsMsInfos) {
                p.Write(writer);
            }
            writer.Write(pasefPrecursorInfos.Count);
            // Keys are written next to each value; the reader adds them back one by one, so
            // duplicate keys in a stream would throw on reading.
            foreach (KeyValuePair<int, PasefPrecursorInfo> keyValuePair in pasefPrecursorInfos) {
                writer.Write(keyValuePair.Key);
                keyValuePair.Value.Write(writer);
            }
            writer.Write(isPasef);
            writer.Write(diaFrame2WindowGroup.Count);
            foreach (KeyValuePair<int, int> keyValuePair in diaFrame2WindowGroup) {
                writer.Write(keyValuePair.Key);
                writer.Write(keyValuePair.Value);
            }
            writer.Write(diaWindowGroups.Count);
            foreach (KeyValuePair<int, DiaWindowGroup> keyValuePair in diaWindowGroups) {
                writer.Write(keyValuePair.Key);
                keyValuePair.Value.Write(writer);
            }
        }

        /// <summary>
        /// For each PASEF MS/MS row, appends its index in pasefFrameMsMsInfos to the PasefMsmsInds
        /// list of the precursor whose Id the row names. The indexer throws KeyNotFoundException
        /// when a row names a precursor absent from the Precursors table.
        /// </summary>
        private void IndexingPasef() {
            // reorganize pasef infos
            Dictionary<int, PasefPrecursorInfo> dict = new Dictionary<int, PasefPrecursorInfo>();
            foreach (PasefPrecursorInfo value in pasefPrecursorInfos.Values) {
                dict.Add(value.Id, value);
            }
            for (int ind = 0; ind < pasefFrameMsMsInfos.Length; ind++) {
                dict[pasefFrameMsMsInfos[ind].Precursor].PasefMsmsInds.Add(ind);
            }
        }

        /// <summary>
        /// Tests for a table by running COUNT(*) on it and treating any exception as absence, so
        /// any other query failure also returns false. The name is double-quoted with inner quotes
        /// doubled.
        /// </summary>
        public static bool CheckIfTableExists(SQLiteConnection connection, string table) {
            try {
                using (var cmd = new SQLiteCommand(connection)) {
                    cmd.CommandText = "SELECT COUNT(*) FROM \"" + table.Replace("\"", "\"\"") + "\"";
                    cmd.ExecuteScalar();
                    return true;
                }
            } catch {
                return false;
            }
        }


        /// <summary>
        /// Rows with a null key or null value are skipped.
        /// </summary>
        private static Dictionary<string, string> ReadGlobalMetadata(SQLiteConnection connection) {
            var result = new Dictionary<string, string>();
            using (var cmd = new SQLiteCommand(connection)) {
                cmd.CommandText = "SELECT Key, Value FROM GlobalMetadata";
                using (var reader = cmd.ExecuteReader())
                while (reader.Read()) {
                    if (reader.IsDBNull(0) || reader.IsDBNull(1)) continue;
                    string key = reader.GetString(0);
                    if (!result.ContainsKey(key))
                        result.Add(key, reader.GetString(1));
                }
            }
            return result;
        }

        
        /// <summary>
        /// Rows with a null Id are skipped; a repeated Id makes Add throw.
        /// </summary>
        private static Dictionary<int, PasefPrecursorInfo> ReadPasefPrecursorInfo(SQLiteConnection connection) {
            Dictionary<int, PasefPrecursorInfo> result = new Dictionary<int, PasefPrecursorInfo>();
            using (var cmd = new SQLiteCommand(connection)) {
                cmd.CommandText =
                    "SELECT Id, Parent, LargestPeakMz, AverageMz, MonoisotopicMz, Charge, ScanNumber, Intensity FROM Precursors";
                using (var reader = cmd.ExecuteReader())
                while (reader.Read()) {
                    if (reader.IsDBNull(0)) continue;
                    int id = reader.GetInt32(0);
                    // Parent is read from the query. A precursor without a parent gets -1.
                    int parent = reader.IsDBNull(1) ? -1 : reader.GetInt32(1);
                    double largestPeakMz = reader.GetDouble(2);
                    double averageMz = reader.GetDouble(3);
                    // MonoisotopicMz is read as a raw value and parsed, so a null or unparsable
                    // entry becomes NaN rather than failing.
                    string monoMz = Parser.ToString(reader.GetValue(4));
                    double monoisotopicMz;
                    if (!Parser.TryDouble(monoMz, out monoisotopicMz))
                        monoisotopicMz = double.NaN;
                    // Charge is parsed the same way; a null or unparsable charge falls back to 2.
                    string chargeString = Parser.ToString(reader.GetValue(5));
                    int charge;
                    if (!Parser.TryInt(chargeString, out charge))
                        charge = 2;
                    // ScanNumber is kept as a double.
                    double scanNumber = reader.GetDouble(6);
                    double intensity = reader.GetDouble(7);
                    result.Add(id,
                        new PasefPrecursorInfo(id, parent, largestPeakMz, averageMz, monoisotopicMz, charge, scanNumber,
                            intensity));
                }
            }
            return result;
        }

        
        /// <summary>
        /// Returns the rows in query order; IndexingPasef stores positions in this array as the
        /// MS/MS indices.
        /// </summary>
        private static PasefFrameMsMsInfo[] ReadPasefFrameMsmsInfo(SQLiteConnection connection) {
            List<PasefFrameMsMsInfo> result = new List<PasefFrameMsMsInfo>();
            using (var cmd = new SQLiteCommand(connection)) {
                cmd.CommandText =
                    "SELECT Frame, Precursor, ScanNumBegin, ScanNumEnd, IsolationMz, IsolationWidth, CollisionEnergy FROM PasefFrameMsMsInfo";
                using (var reader = cmd.ExecuteReader())
                while (reader.Read()) {
                    if (reader.IsDBNull(0)) continue;
                    int frame = reader.GetInt32(0);
                    int precursor = reader.GetInt32(1);
                    int scanNumBegin = reader.GetInt32(2);
                    int scanNumEnd = reader.GetInt32(3);
                    double isolationMz = reader.GetDouble(4);
                    double isolationWidth = reader.GetDouble(5);
                    double collisionEnergy = reader.GetDouble(6);
                    result.Add(new PasefFrameMsMsInfo(frame, precursor, scanNumBegin, scanNumEnd, isolationMz,
                        isolationWidth, collisionEnergy));
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Returns frames sorted by Id; rows with a null Id are skipped.
        /// </summary>
        private static TdfFrame[] ReadFrames(SQLiteConnection connection) {
            List<TdfFrame> result = new List<TdfFrame>();
            using (var cmd = new SQLiteCommand(connection)) {
                cmd.CommandText =
                    "SELECT Id, Time, Polarity, MsMsType, TimsId, MaxIntensity, SummedIntensities, NumScans FROM Frames ORDER BY Id";
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read()) {
                        if (reader.IsDBNull(0)) continue;
                        int id = reader.GetInt32(0);
                        double time = reader.GetDouble(1);
                        // Polarity is true only when the trimmed column equals "+"; any other
                        // value gives false.
                        bool polarity = reader.GetString(2).Trim().Equals("+");
                        int msmsType = reader.GetInt32(3);
                        long timsId = reader.GetInt64(4);
                        double maxIntensity = reader.GetDouble(5);
                        double summedIntensities = reader.GetDouble(6);
                        int numScans = reader.GetInt32(7);
                        result.Add(new TdfFrame(id, time, polarity, msmsType, timsId, maxIntensity, summedIntensities,
                            numScans));
                    }
            }
            return result.ToArray();
        }
    }
}
