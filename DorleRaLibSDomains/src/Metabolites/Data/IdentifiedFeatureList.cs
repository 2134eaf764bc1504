/*
 * Keeps IdentifiedFeature records in a data file at path + ".DataI" and holds only their byte
 * offsets in memory, so a feature is deserialized only when it is asked for. The writing side is
 * built with the path constructor: call Add for each feature, then FillingFinished, then Write to
 * save the offset index to the path itself. The BinaryReader constructor restores that index. Get
 * seeks to a stored offset and caches the last feature it read.
 */
using System.Collections.Generic;
using System.IO;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Metabolites.Data;

public class IdentifiedFeatureList
{
    private string path;
    private BinaryWriter dataWriter;
    private BinaryReader dataReader;
    /// <summary>
    /// -1 means nothing is cached yet.
    /// </summary>
    private int cachedPeptideIndex = -1;
    private IdentifiedFeature cachedPeptide;
    private List<long> filePosList = new List<long>();

    public IdentifiedFeatureList(string path)
    {
        this.path = path;
        dataWriter = FileUtils.GetBinaryWriter(path + ".DataI");
    }

    public IdentifiedFeatureList(BinaryReader reader, string path)
    {
        this.path = path;
        var n = reader.ReadInt32();
        for (var i = 0; i < n; i++)
        {
            filePosList.Add(reader.ReadInt64());
        }
    }

    public void Add(IdentifiedFeature pep)
    {
        // The position is recorded before writing, so the offset points at the start of the
        // record. This needs the writer to be open, which rules out use after FillingFinished,
        // CloseIo, Move or Copy.
        filePosList.Add(dataWriter.BaseStream.Position);
        pep.Write(dataWriter);
    }

    public int Count => filePosList.Count;

    /// <summary>
    /// Asking for the same index again returns the same cached instance. Any other index replaces
    /// the cache.
    /// </summary>
    public IdentifiedFeature Get(int i)
    {
        if (i == cachedPeptideIndex)
        {
            return cachedPeptide;
        }
        
        if (dataReader == null)
        {
            // The reader is opened on first need and stays open until CloseIo.
            dataReader = FileUtils.GetBinaryReader(path + ".DataI");
        }
        dataReader.BaseStream.Seek(filePosList[i], SeekOrigin.Begin);
        cachedPeptide = new IdentifiedFeature(dataReader);
        cachedPeptideIndex = i;
        return cachedPeptide;
    }

    public void Delete()
    {
        CloseIo();
        File.Delete(path + ".DataI");
    }

    public void Move(string path1)
    {
        CloseIo();
        // Both streams are closed first. The next Get reopens the reader at the new path.
        File.Move(path + ".DataI", path1 + ".DataI");
        path = path1;
    }

    public void CloseIo()
    {
        if (dataReader != null)
        {
            dataReader.Close();
            dataReader = null;
        }
        if (dataWriter != null)
        {
            dataWriter.Close();
            dataWriter = null;
        }
    }

    public void Copy(string path1)
    {
        CloseIo();
        // After the copy, the list reads from the new file and no longer from the old one.
        File.Copy(path + ".DataI", path1 + ".DataI");
        path = path1;
    }

    public void Write()
    {
        var writer = FileUtils.GetBinaryWriter(path);
        writer.Write(filePosList.Count);
        foreach (var l in filePosList)
        {
            writer.Write(l);
        }
        writer.Close();
    }

    public void FillingFinished()
    {
        dataWriter.Close();
        dataWriter = null;
    }
        
    public void Dispose()
    {
        filePosList.Clear();
        filePosList = null;
    }
}
