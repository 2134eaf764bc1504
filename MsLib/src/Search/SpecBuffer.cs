/*
 * Collects MS/MS spectra with their analyzer name and fragmentation type in three parallel lists
 * that share an index, then writes them with a BinaryWriter. The stream position before each
 * spectrum is recorded, so the caller gets each spectrum's start offset.
 */
using BaseLibS.Ms;
using System.Collections.Generic;
using System.IO;

namespace MsLib.Search
{
    public class SpecBuffer
    {
        private readonly List<MsmsSpectrum> spectra = new List<MsmsSpectrum>();
        private readonly List<string> analyzerNames = new List<string>();
        private readonly List<string> fragTypes = new List<string>();

        public int Count => spectra.Count;

        public void Add(MsmsSpectrum spectrum, string analyzerName, string fragType)
        {
            spectra.Add(spectrum);
            analyzerNames.Add(analyzerName);
            fragTypes.Add(fragType);
        }

        /// <summary>
        /// Records the offset before writing so that it points at the start of the spectrum, and
        /// copies the stored analyzer and fragmentation type onto the spectrum object itself.
        /// </summary>
        public void AppendSpectrumAt(int i, BinaryWriter writer, ICollection<long> filePointers)
        {
            filePointers.Add(writer.BaseStream.Position);
            spectra[i].massAnalyzer = analyzerNames[i];
            spectra[i].fragType = fragTypes[i];
            spectra[i].Write(writer);
        }

        /// <summary>
        /// Writes every buffered spectrum in the order it was added, then empties the buffer.
        /// </summary>
        public void Flush(BinaryWriter writer, ICollection<long> filePointers)
        {
            for (int i = 0; i < spectra.Count; i++)
            {
                AppendSpectrumAt(i, writer, filePointers);
            }
            spectra.Clear();
            analyzerNames.Clear();
            fragTypes.Clear();
        }

        /// <summary>
        /// Discards the buffered spectra without writing them.
        /// </summary>
        public void Clear()
        {
            spectra.Clear();
            analyzerNames.Clear();
            fragTypes.Clear();
        }
    }
}
