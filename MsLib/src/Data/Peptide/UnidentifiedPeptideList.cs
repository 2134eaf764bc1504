/*
 * Stores UnidentifiedPeptide records one after another in a data file at path + ".DataU", and
 * keeps an in-memory list of each record's byte offset. Write saves that offset list to path
 * itself, and the reader constructor reloads it. Get seeks to an offset and reads the record,
 * caching only the last one read. Peptides are added while the writer is open; FillingFinished
 * closes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BaseLibS.Util;

namespace MsLib.Data.Peptide
{
    public class UnidentifiedPeptideList: IDisposable
    {
        private string path;
        private BinaryWriter dataWriter;
        private BinaryReader dataReader;
        private UnidentifiedPeptide cachedPeptide;
        /// <summary>
        /// -1 matches no index, so the first Get always reads from disk.
        /// </summary>
        private int cachedPeptideIndex = -1;


        private List<long> filePosList = new List<long>();

        public UnidentifiedPeptideList(string path)
        {
            this.path = path;
            dataWriter = BaseLibS.Util.FileUtils.GetBinaryWriter(path + ".DataU");
        }

        /// <summary>
        /// An instance built this way has no writer, so Add on it throws NullReferenceException.
        /// </summary>
        public UnidentifiedPeptideList(BinaryReader reader, string path)
        {
            var c = reader.ReadInt32();
            this.path = path;
            for (var i = 0; i < c; i++)
            {
                filePosList.Add(reader.ReadInt64());
            }
        }

        public void Add(UnidentifiedPeptide pep)
        {
            // The offset is taken before writing, so it points at the start of this record; each
            // following record starts where the previous one ended.
            filePosList.Add(dataWriter.BaseStream.Position);
            pep.Write(dataWriter);
        }

        public int Count => filePosList.Count;

        /// <summary>
        /// Repeated calls with the same index return the same instance without reading the file
        /// again. The reader opens lazily, so Get also works after CloseIo, Move or Copy, using the
        /// current path.
        /// </summary>
        public UnidentifiedPeptide Get(int i)
        {
            if (i == cachedPeptideIndex)
            {
                return cachedPeptide;
            }

            if (dataReader == null)
            {
                dataReader = BaseLibS.Util.FileUtils.GetBinaryReader(path + ".DataU");
            }

            dataReader.BaseStream.Seek(filePosList[i], SeekOrigin.Begin);
            cachedPeptide = new UnidentifiedPeptide(dataReader);
            cachedPeptideIndex = i;
            return cachedPeptide;
        }


        public void Delete()
        {
            CloseIo();
            File.Delete(path + ".DataU");
        }

        /// <summary>
        /// File.Move throws if the target data file exists; path changes only after the move
        /// succeeds.
        /// </summary>
        public void Move(string path1)
        {
            CloseIo();
            var t = path + ".DataU";
            var t1 = path1 + ".DataU";
            File.Move(t, t1);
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

        /// <summary>
        /// The original data file remains, but this list uses the copy from now on.
        /// </summary>
        public void Copy(string path1)
        {
            CloseIo();
            var t = path + ".DataU";
            var t1 = path1 + ".DataU";
            File.Copy(t, t1);
            path = path1;
        }

        /// <summary>
        /// Writes the count and then each offset as Int64, which is the layout the reader
        /// constructor expects.
        /// </summary>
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


        /// <summary>
        /// Add throws NullReferenceException after this, because the writer is null.
        /// </summary>
        public void FillingFinished()
        {
            dataWriter.Close();
            dataWriter = null;
        }

        /// <summary>
        /// Releases only the offset list, after which Count throws; open streams are closed by
        /// CloseIo, Delete, Move or Copy.
        /// </summary>
        public void Dispose()
        {
            filePosList.Clear();
            filePosList = null;
        }
    }
}
