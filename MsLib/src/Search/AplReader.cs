/*
 * Returns the raw lines of a peak-list file one block at a time, each block ending with its
 * "peaklist end" line. The underlying reader is released through the standard dispose pattern.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MsLib.Search;

public class AplReader : IDisposable
{
    private readonly StreamReader _reader;
    private bool _disposed = false;

    public AplReader(string filename)
    {
        _reader = new StreamReader(filename);
    }

    /// <summary>
    /// Lines are returned untrimmed, so the end marker must start at column 0. At end of file the
    /// method returns null, and lines of an unfinished block are dropped.
    /// </summary>
    public string[] GetNextBlock()
    {
        var block = new List<string>();
        while (true) {
            var line = _reader.ReadLine();
            if (line == null) return null;
            block.Add(line);
            
            if (line.StartsWith("peaklist end"))
                return block.ToArray();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// _disposed makes repeated Dispose calls a no-op.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (_disposed)
            return;
        if (disposing)
        {
            _reader.Dispose(); // Dispose managed state (managed objects)
        }
        _disposed = true;
    }
}
