/*
 * Splices the coding part of a transcript out of a genomic sequence and writes it as a protein
 * record. The constructor finds the exons holding CdsStart and CdsEnd and copies the covered
 * stretches, in order, into CdsSequence. ToString translates that sequence and writes a header
 * line followed by lines of 60 characters.
 */
using System;
using System.Collections.Generic;
using System.IO;

using VariantClass = Utils.Parsing.Ngs.Positions.VariantClass;
using Utils.Parsing.GenomeRange.FeatureFormat.GenomeBioMap;

namespace Utils.Ngs.Calling
{
	/// <summary>
	/// Class to define a protein coding sequence based on transcript and corresponding exons
	/// </summary>
	class ProteinCodingSequenceContainer : CodingSequenceContainer
	{
		public char[] CdsSequence { get; }
		public uint CdsStart { get; }
		public uint CdsEnd { get; }

		/// <summary>
		/// Initializes a new instance of the <see cref="T:ProteinCodingSequenceContainer"/> class.
		/// </summary>
		/// <param name="transcript">Transcript.</param>
		/// <param name="sequence">Sequence.</param>
		/// <param name="exons">Exons.</param>
		/// <param name="cdsStart">Cds start.</param>
		/// <param name="cdsEnd">Cds end.</param>
		/// <param name="globalOffset">Sequence start.</param>
		public ProteinCodingSequenceContainer(Transcript0 transcript, char[] sequence,
			Exon[] exons, uint cdsStart, uint cdsEnd, uint globalOffset)
			: base(transcript, sequence, exons, globalOffset)
		{
			CdsStart = cdsStart;
			CdsEnd = cdsEnd;

			// Positions are half-open and absolute, with sequence index = position - globalOffset.
			// Exons must be ascending and must contain both CDS bounds, or the scans index past
			// the array and throw.
			int exonInd = 0;
			while (cdsStart > exons[exonInd].End) exonInd++;
			if (cdsEnd <= exons[exonInd].End)
			{
				CdsSequence = new char[cdsEnd - cdsStart];
				Array.Copy(sequence, cdsStart - globalOffset, CdsSequence, 0, CdsSequence.Length);
			}
			else
			{
				var cdsStartExonInd = exonInd;
				// The first pass only sums lengths so CdsSequence can be sized; the second pass
				// copies. For example, exons [100,150) and [200,260) with CDS 120..230 and offset
				// 100 give 30 + 30 = 60 characters, copied from sequence[20..50) and
				// sequence[100..130).
				uint seqInd = exons[exonInd].End - cdsStart;
				exonInd++;
				while (cdsEnd > exons[exonInd].End)
				{
					seqInd += exons[exonInd].End - exons[exonInd].Start;
					exonInd++;
				}

				CdsSequence = new char[seqInd + (cdsEnd - exons[exonInd].Start)];
				seqInd = exons[cdsStartExonInd].End - cdsStart;
				Array.Copy(sequence, cdsStart - globalOffset, CdsSequence, 0, seqInd);
				cdsStartExonInd++;
				while (cdsEnd > exons[cdsStartExonInd].End)
				{
					var l = exons[cdsStartExonInd].End - exons[cdsStartExonInd].Start;
					Array.Copy(sequence, exons[cdsStartExonInd].Start - globalOffset, CdsSequence, seqInd, l);
					seqInd += l;
					cdsStartExonInd++;
				}
				Array.Copy(sequence, exons[cdsStartExonInd].Start - globalOffset,
					CdsSequence, seqInd, cdsEnd - exons[cdsStartExonInd].Start);
			}
		}

		public void ToString(StreamWriter sw)
		{
			var l = new List<string>();
			foreach (var v in Transcript.Variants)
			{
				if (v.Variant.VarClass == VariantClass.NonSynonymous)
					l.Add($"{v.Id}:{v.Variant.Variant}");
			}
			sw.WriteLine(">" + Transcript.ProteintId + "\t" + string.Join(";", l));

			var protSeq = Translation(CdsSequence, Transcript.Orient);
			var block = new char[60];
			// Taking length - 1 keeps the last line non-empty: 130 residues give 2 full lines and
			// a last line of 10, and 120 residues give 1 full line and a last line of 60.
			var blockInd = (protSeq.Length - 1) / 60;
			for (var i = 0; i < blockInd; i++)
			{
				Array.Copy(protSeq, 60 * i, block, 0, 60);
				sw.WriteLine(block);
			}
			var remain = (protSeq.Length - 1) % 60 + 1;
			Array.Copy(protSeq, 60 * blockInd, block, 0, remain);
			sw.WriteLine(block, 0, remain);
		}

		public static char[] Translation(char[] dna, bool orientation)
		{
			// Bases beyond a multiple of three are dropped, and any triplet missing from the
			// lookup becomes 'X'.
			var aa = new char[dna.Length / 3];
			var triplet = new char[3];
			if (orientation)
			{
				for (int i = 0, j = 0; j < aa.Length; i += 3, j++)
				{
					Array.Copy(dna, i, triplet, 0, 3);
					var codon = new string(triplet);
					if (!Aa.Codon2Aa.TryGetValue(codon, out aa[j]))
					{
						aa[j] = 'X';
					}
				}
			}
			else
			{
				// Reverse orientation reads triplets from the end backward and looks each up as
				// written in Codon2AaRevComp. For 10 bases, i runs 7, 4, 1, so the leftover base
				// is the first one.
				for (int i = dna.Length - 3, j = 0; j < aa.Length; i -= 3, j++)
				{
					Array.Copy(dna, i, triplet, 0, 3);
					var codon = new string(triplet);
					if (!Aa.Codon2AaRevComp.TryGetValue(codon, out aa[j]))
					{
						aa[j] = 'X';
					}
				}
			}

			return aa;
		}

	}
}
