/*
 * Reads search result text files and turns them into query objects, then writes them out as
 * identification files for each raw file. In these files a header line lists fixed modifications,
 * each '>' line opens a query, and the lines after it are that query's matches. The public Parse
 * entry points take the group at position index from resFiles.Split(nsplit) and parse every file
 * in it. They sort the queries into buckets by raw file base name, and the standard path also
 * sorts by query type. They then write one identifications file per raw file and bucket, with the
 * split index appended to the file name, and finally dispose every bucketed query and clear the
 * collections. The single-file and TextReader overloads can also be called on their own to get
 * arrays of queries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Num;
using BaseLibS.Ms.Data.Protein;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Dia.Old;
using MsLib.Search;
using MsLib.Util;

namespace DorleRaLibS.Domains.Peptides.Search
{
    public static class ResParser
    {
        /// <summary>
        /// Number of groups that every entry point splits the result file list into. The index
        /// passed to an entry point picks one group, so it must be a valid index into what Split
        /// returns for this count. The field is public and mutable, so changing it changes the
        /// grouping for all later calls.
        /// </summary>
        public static int nsplit = 16;

        public static void Parse(IList<string> rawFiles, IList<string> resFiles, int minPepLen, ProteinSet proteinSet, int index)
        {
            var resFilesSplit = resFiles.Split(nsplit);
            var resFilesUse = resFilesSplit[index];
            // A new AndromedaResultInfo is passed here, while ParseCross takes one from the
            // caller. In ProcessQueries its IsCrosslink and IsM3Cleavable flags decide which
            // writer runs and what the output file is named.
            ParseFiles(rawFiles, resFilesUse, minPepLen, proteinSet, index, new AndromedaResultInfo());
        }

        public static void ParseCross(IList<string> rawFiles, IList<string> resFiles, int minPepLen, ProteinSet proteinSet, int index, AndromedaResultInfo info)
        {
            var resFilesSplit = resFiles.Split(nsplit);
            var resFilesUse = resFilesSplit[index];
            ParseFiles(rawFiles, resFilesUse, minPepLen, proteinSet, index, info);
        }
        
        public static void ParseSpCross(IList<string> rawFiles, IList<string> resFiles, int minPepLen, ProteinSet proteinSet, int index)
        {
            var resFilesSplit = resFiles.Split(nsplit);
            var resFilesUse = resFilesSplit[index];
            // ParseSpCross and ParseSp differ only in this flag, which makes ParseFilesSp choose
            // the crosslink writer or the plain writer.
            ParseFilesSp(rawFiles, resFilesUse, minPepLen, proteinSet, index, true);
        }

        public static void ParseSp(string[] rawFiles, string[] resFiles, int minPepLen, ProteinSet proteinSet, int index)
        {
            var resFilesSplit = resFiles.Split(nsplit);
            var resFilesUse = resFilesSplit[index];
            ParseFilesSp(rawFiles, resFilesUse, minPepLen, proteinSet, index, false);
        }

        private static void ProcessQueries(IDictionary<QueryType, Dictionary<string, List<AndromedaQueryStandard>>> queries, QueryType type, string rawFile, int splitIndex,
            AndromedaResultInfo info)
        {
            // The output path is the result of CalcBasePathPos, then the type suffix, then "_" and
            // the split index. For split index 3 this gives a path ending in Suffix.Iden(type) +
            // "_3".
            var baseName = GetBaseName(rawFile);
            var baseFilePath = MsUtil.CalcBasePathPos(rawFile);
            // This lookup cannot miss for raw files that ParseFiles passes in, because ParseRes
            // created a bucket for each of them, even if the bucket stays empty.
            var qs = queries[type][baseName];
            // Only one writer runs per call: the standard writer when there is no crosslink,
            // otherwise the crosslink writer. In the crosslink case Suffix.ms3 is added to the
            // name when IsM3Cleavable is set.
            if (!info.IsCrosslink)
            {
                WriteIdentifications(baseFilePath + Suffix.Iden(type) + "_" + splitIndex, qs, type);
            }
            if (info.IsCrosslink && info.IsM3Cleavable)
            {
                WriteIdentificationsCross(baseFilePath + Suffix.IdenCross(type) + "_" + Suffix.ms3 + "_" + splitIndex, qs, type);
            }
            else if (info.IsCrosslink)
            {
                WriteIdentificationsCross(baseFilePath + Suffix.IdenCross(type) + "_" + splitIndex, qs, type);
            }
        }

        private static (List<AndromedaQueryDia> ms2, List<AndromedaQueryDia> ms3) SplitQueries(IEnumerable<AndromedaQueryDia> queries)
        {
            var ms2Queries = new List<AndromedaQueryDia>();
            var ms3Queries = new List<AndromedaQueryDia>();

            foreach (var query in queries)
            {
                ms3Queries.Add(query);
            }

            return (ms2Queries, ms3Queries);
        }

        private static Dictionary<QueryType, Dictionary<string, List<AndromedaQueryStandard>>> ParseRes(IEnumerable<string> rawFiles, IEnumerable<string> resFiles, int minPepLen, ProteinSet proteinSet)
        {
            // Only these three query types get buckets, and ParseFiles writes these.
            var dict = new Dictionary<QueryType, Dictionary<string, List<AndromedaQueryStandard>>>
            {
                [QueryType.Multiplet] = new Dictionary<string, List<AndromedaQueryStandard>>(),
                [QueryType.Isotope] = new Dictionary<string, List<AndromedaQueryStandard>>(),
                [QueryType.Peak] = new Dictionary<string, List<AndromedaQueryStandard>>()
            };
            // Dictionary.Add throws if two raw files have the same base name, for example
            // "a/run1.raw" and "b/run1.raw".
            foreach (var rawFile in rawFiles.Select(GetBaseName))
            {
                dict[QueryType.Multiplet].Add(rawFile, new List<AndromedaQueryStandard>());
                dict[QueryType.Isotope].Add(rawFile, new List<AndromedaQueryStandard>());
                dict[QueryType.Peak].Add(rawFile, new List<AndromedaQueryStandard>());
            }

            // Each result file is parsed completely into an array before its queries are placed in
            // buckets, one file at a time.
            foreach (var slice in resFiles.Select(resFile => ParseRes(resFile, minPepLen, proteinSet))) 
            {
                for (int i = 0; i < slice.Length; i++)
                {
                    var q = slice[i];
                    // Queries whose raw file is not in the given list are left out. The query's
                    // QueryType must be one of the three keys above, or the indexer throws.
                    if (dict[q.QueryType].ContainsKey(q.RawFile))
                    {
                         dict[q.QueryType][q.RawFile].Add(q);   
                    }
                    // RawFile is cleared on every query, whether it was bucketed or not, because
                    // the bucket key now holds that name.
                    q.RawFile = null;
                }      
            }

            return dict;
        }

        private static void ParseFiles(IEnumerable<string> rawFiles, IEnumerable<string> resFile, int minPepLen, ProteinSet proteinSet, int splitIndex, AndromedaResultInfo info)
        {
            var allQueries = ParseRes(rawFiles, resFile, minPepLen, proteinSet);

            // Every raw file is processed for every type. With the three types, each raw file gets
            // three writer calls, and a bucket with no queries is still passed as an empty list.
            foreach (var rawFile in rawFiles)
            {
                foreach (var type in allQueries.Keys)
                {
                    ProcessQueries(allQueries, type, rawFile, splitIndex, info);
                }
            }

            // Queries are disposed only here, after all files have been written. This is why
            // WriteIdentifications disposes only its own identifications object.
            foreach (var type in allQueries.Keys)
            {
                foreach (var key in allQueries[type].Keys)
                {
                    foreach (var aq in allQueries[type][key])
                    {
                        aq.Dispose();
                    }
                    allQueries[type][key].Clear();
                }
                allQueries[type].Clear();
            }

            allQueries.Clear();
        }

        private static void ParseFilesSp(IEnumerable<string> rawFiles, string[] resFile, int minPepLen, ProteinSet proteinSet, int splitIndex, bool doesCrosslinkSearch)
        {
            // The Sp path keeps one bucket per raw file and does not split the queries by type.
            var dict = new Dictionary<string, List<AndromedaQuerySp>>();
            foreach (var rawFile in rawFiles)
            {
                var rf = GetBaseName(rawFile);
                dict.Add(rf, new List<AndromedaQuerySp>());
            }
            var res = ParseResSp(resFile, minPepLen, proteinSet);
            foreach (var q in res)
            {
                var rawFile = q.RawFile;
                // The name is read and then cleared before the lookup, so queries that match no
                // listed raw file also lose it and are then dropped.
                q.RawFile = null;
                if (dict.ContainsKey(rawFile))
                {
                    dict[rawFile].Add(q);
                }
            }
            foreach (var rawFile in rawFiles)
            {
                var rf = GetBaseName(rawFile);
                var baseFilePath = MsUtil.CalcBasePathPos(rawFile);
                // The bucket always exists, since it was created from the same raw file list. A
                // raw file with no queries still gets a file written from an empty array.
                var uniqueQueries = dict[rf].ToArray();
                if (doesCrosslinkSearch)
                {
                    WriteIdentificationsSpCross(baseFilePath + Suffix.idenSpCross + "_" + splitIndex, uniqueQueries,
                        proteinSet);
                }
                else
                {
                    WriteIdentificationsSp(baseFilePath + Suffix.idenSp + "_" + splitIndex, uniqueQueries, proteinSet);
                }
            }
            foreach (var key in dict.Keys)
            {
                foreach (var q in dict[key])
                {
                    q.Dispose();
                }
                dict[key].Clear();
            }
            dict.Clear();
        }

        private static string GetBaseName(string filePath)
        {
            // Takes the text between the last directory separator and the last dot. For
            // "data/run1.raw" with '/' as separator, start is 4 and end is 9, and Substring(5, 4)
            // gives "run1". If there is no separator, start is -1 and the name starts at 0. If the
            // last dot comes before the last separator, or there is no dot, the length is negative
            // and Substring throws.
            int start = filePath.LastIndexOf(Path.DirectorySeparatorChar.ToString(),
                StringComparison.InvariantCulture);
            int end = filePath.LastIndexOf(@".", StringComparison.InvariantCulture);
            return filePath.Substring(start + 1, end - start - 1);
        }

        private static void WriteIdentifications(string filePath, IList<AndromedaQueryStandard> queries, QueryType type)
        {
            // ParseFiles disposes the queries at the end, so only the identifications object
            // itself is released here.
            var iden = new Identifications(queries, filePath, type);
            iden.Write();
            iden.Dispose();
        }

        private static void WriteIdentificationsCross(string filePath, IList<AndromedaQueryStandard> queries, QueryType type)
        {
            var iden = new IdentificationsCross(queries, filePath, type);
            iden.Write();
            iden.DeepDispose();
        }

        private static void WriteIdentificationsSpCross(string filePath, IList<AndromedaQuerySp> queries, ProteinSet proteinSet)
        {
            var iden = new IdentificationsSpCross(queries, filePath, proteinSet);
            iden.Write();
            iden.DeepDispose();
        }

        private static void WriteIdentificationsSp(string filePath, IList<AndromedaQuerySp> queries, ProteinSet proteinSet)
        {
            var iden = new IdentificationsSp(queries, filePath, proteinSet);
            iden.Write();
            iden.DeepDispose();
        }

        public static AndromedaQuerySp[] ParseResSp(string[] resFiles, int minPepLen, ProteinSet proteinSet)
        {
            var list = new List<AndromedaQuerySp>();
            // Joins the results of each file in input order. An empty file array gives an empty
            // result.
            foreach (var arr in resFiles.Select(resFile => ParseResSp(resFile, minPepLen, proteinSet)))
            {
                list.AddRange(arr);
            }
            return list.ToArray();
        }

        public static AndromedaQuerySp[] ParseResSp(string resFile, int minPepLen, ProteinSet proteinSet)
        {
            var list = new List<AndromedaQuerySp>();
            // FileShare.ReadWrite lets the file be opened while other handles still have it open
            // for reading or writing. Closing the reader in the finally block also closes this
            // stream.
            var fs = new FileStream(resFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var reader = new StreamReader(fs);
            try
            {
                var line = reader.ReadLine();
                // Everything after the first '=' in the header, trimmed, is split on commas, so
                // "mods=A,B" gives ["A","B"]. With no '=', IndexOf returns -1 and the whole line
                // is used. An empty file gives a null line and an empty modification list, and the
                // loop then reads nothing.
                var nm = line?.Substring(line.IndexOf('=') + 1).Trim();
                var modFixed = nm?.Length > 0 ? nm.Split(',') : new string[0];
                AndromedaQuerySp aq = null;
                var numMatches = 0;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0)
                    {
                        continue;
                    }

                    // A '>' line closes the query being built and starts a new one, so a query is
                    // added to the list only once its successor begins or the input ends.
                    if (line.StartsWith(">"))
                    {
                        if (aq != null)
                        {
                            list.Add(aq);
                        }

                        aq = AndromedaQuerySp.FromString(line.Substring(1), modFixed);
                        numMatches = 0;
                    }
                    else
                    {
                        // Match lines that appear before the first '>' header are ignored.
                        if (aq == null)
                        {
                            continue;
                        }
                        // numMatches numbers the matches within one query from 0. Three match
                        // lines after a header get 0, 1 and 2.
                        aq.Add(numMatches++, line, proteinSet, minPepLen);
                    }
                }
                // The last query has no header after it, so it is added here.
                if (aq != null)
                {
                    list.Add(aq);
                }
            }
            finally
            {
                reader.Close();
            }
            return list.ToArray();
        }

        public static AndromedaQueryStandard[] ParseRes(string resFile, int minPepLen, ProteinSet proteinSet)
        {
            var fs = new FileStream(resFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var reader = new StreamReader(fs);
            // Closing the StreamReader also closes the FileStream it wraps.
            var aqs = ParseRes(reader, minPepLen, proteinSet);
            reader.Close();
            return aqs;
        }

        public static AndromedaQueryDia[] ParseResDia(string resFile, int minPepLen, ProteinSet proteinSet)
        {
            var fs = new FileStream(resFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var reader = new StreamReader(fs);
            var aqs = ParseResDia(reader, minPepLen, proteinSet);
            reader.Close();
            return aqs;
        }

        /// <summary>
        /// Reads the same layout as the other parsers. Here the text after '&gt;' is split by
        /// DirectDia.ParseAplEntryTitle into a raw file, a raw file index and scans, which build
        /// the query directly.
        /// </summary>
        public static AndromedaQueryDia[] ParseResDia(TextReader reader, int minPepLen, ProteinSet proteinSet)
        {
            var list = new List<AndromedaQueryDia>();
            var line = reader.ReadLine();
            var nm = line?.Substring(line.IndexOf('=') + 1).Trim();
            var modFixed = nm?.Length > 0 ? nm.Split(',') : new string[0];
            AndromedaQueryDia aq = null;
            var numMatches = 0;
            while ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                if (line.StartsWith(">"))
                {
                    if (aq != null)
                    {
                        list.Add(aq);
                    }
                    (var rawFile, int rawFileIndex, int[] scans) = DirectDia.ParseAplEntryTitle(line.Substring(1));
                   
                    aq = new AndromedaQueryDia(rawFile, rawFileIndex, scans, modFixed);
                    numMatches = 0;
                }
                else
                {
                    if (aq == null)
                    {
                        continue;
                    }
                    aq.Add(numMatches++, line, proteinSet, minPepLen);
                }
            }
            if (aq != null)
            {
                list.Add(aq);
            }
            return list.ToArray();
        }
        
        /// <summary>
        /// Reads the same layout with AndromedaQueryStandard.FromString. ParseRes later reads
        /// QueryType and RawFile from these objects to sort them into buckets.
        /// </summary>
        public static AndromedaQueryStandard[] ParseRes(TextReader reader, int minPepLen, ProteinSet proteinSet)
        {
            var list = new List<AndromedaQueryStandard>();
            var line = reader.ReadLine();
            var nm = line?.Substring(line.IndexOf('=') + 1).Trim();
            var modFixed = nm?.Length > 0 ? nm.Split(',') : new string[0];
            AndromedaQueryStandard aq = null;
            var numMatches = 0;
            while ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                if (line.StartsWith(">"))
                {
                    if (aq != null)
                    {
                        list.Add(aq);
                    }
                    aq = AndromedaQueryStandard.FromString(line.Substring(1), modFixed);
                    numMatches = 0;
                }
                else
                {
                    if (aq == null)
                    {
                        continue;
                    }
                    aq.Add(numMatches++, line, proteinSet, minPepLen);
                }
            }
            if (aq != null)
            {
                list.Add(aq);
            }
            return list.ToArray();
        }
    }

}
