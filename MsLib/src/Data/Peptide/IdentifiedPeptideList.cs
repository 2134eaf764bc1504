/*
 * Keeps peptides on disk instead of in memory: Add appends each serialized peptide to a file named
 * path plus ".Data" and records the byte offset where it starts. Write saves those offsets to path
 * itself, and the BinaryReader constructor reloads them, so both files are needed to reopen the
 * list. Get opens the data file for reading when first needed, seeks to the stored offset and
 * deserializes, keeping only the most recent peptide cached. FillingFinished or CloseIo should run
 * before reading so the writer's data reaches the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BaseLibS.Util;

namespace MsLib.Data.Peptide
{
    public class IdentifiedPeptideList
    {
        // for reading/writing on disk
        private string path;
        private BinaryWriter dataWriter;
        private BinaryReader dataReader;
        /// <summary>
        /// Offset of each peptide in the data file; the list index is the peptide index.
        /// </summary>
        private readonly List<long> filePosList = [];
        /// <summary>
        /// Only one peptide is cached, so alternating between two indices rereads from disk each
        /// time.
        /// </summary>
        private IdentifiedPeptide cachedPeptide;
        private int cachedPeptideIndex = -1;

        public IdentifiedPeptideList(string path)
        {
            this.path = path;
            dataWriter = FileUtils.GetBinaryWriter(path + ".Data");
        }

        /// <summary>
        /// Restores only the offsets; no writer is opened, and the data file is opened on the first
        /// Get.
        /// </summary>
        public IdentifiedPeptideList(BinaryReader reader, string path)
        {
            this.path = path;
            int l = reader.ReadInt32();
            for (int i = 0; i < l; i++)
            {
                filePosList.Add(reader.ReadInt64());
            }
        }

        public void Add(IdentifiedPeptide pep)
        {
            // The offset is taken before writing, so it points at the first byte of this peptide.
            filePosList.Add(dataWriter.BaseStream.Position);
            pep.Write(dataWriter);
        }

        public int Count => filePosList.Count;

        public IdentifiedPeptide Get(int i)
        {
            // A repeated index returns the same instance without rereading, so changes made to it
            // are seen by the next Get of that index.
            if (i == cachedPeptideIndex)
            {
                return cachedPeptide;
            }
            if (dataReader == null)
            {
                dataReader = FileUtils.GetBinaryReader(path + ".Data");
            }

            dataReader.BaseStream.Seek(filePosList[i], SeekOrigin.Begin);
            cachedPeptide = new IdentifiedPeptide(dataReader);
            cachedPeptideIndex = i;
            return cachedPeptide;
        }

        public void Delete()
        {
            CloseIo();
            File.Delete(path + ".Data");
        }

        /// <summary>
        /// Move and Copy both repoint path, so later reads use the new file; the cached peptide
        /// stays valid because its offsets are unchanged.
        /// </summary>
        public void Move(string path1)
        {
            CloseIo();
            File.Move(path + ".Data", path1 + ".Data");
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
            File.Copy(path + ".Data", path1 + ".Data");
            path = path1;
        }

        /// <summary>
        /// Writes to path without the ".Data" suffix: the count, then each offset as a 64-bit
        /// integer, matching what the reader constructor expects.
        /// </summary>
        public void Write()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(path);
            writer.Write(filePosList.Count);
            foreach (long pos in filePosList)
            {
                writer.Write(pos);
            }
            writer.Close();
        }

        public void FillingFinished()
        {
            if (dataWriter != null)
            {
                dataWriter.Close();
                dataWriter = null;
            }
        }

        public bool IsUniqueGroup(int index)
        {
            return Get(index).UniqueGroup;
        }

        public double GetPep(int index)
        {
            return Get(index).GetPep();
        }

        public string GetSequence(int index)
        {
            return Get(index).Sequence;
        }
    }
}
