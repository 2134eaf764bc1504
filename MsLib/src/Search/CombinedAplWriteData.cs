/*
 * Holds an output path, an aparFile path, a list of input files and a maximum size, grouped into
 * one object.
 */
using System.Collections.Generic;

namespace MsLib.Search;

public class CombinedAplWriteData
{
    public string outPath;
    public string aparFile;
    public IList<string> inFiles;
    public long maxSize;

    public CombinedAplWriteData(string outPath, string aparFile, IList<string> inFiles, long maxSize)
    {
        this.outPath = outPath;
        this.aparFile = aparFile;
        this.inFiles = inFiles;
        this.maxSize = maxSize;
    }
}
