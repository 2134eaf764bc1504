using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using Utils.Parsing.Ngs.Positions;

namespace Utils.Ngs.Calling
{
	/// <summary>
	/// Merge and annotation stages of variant calling. A .pos file holds base counts per genome
	/// position, one tab-separated line each: chromosome, 1-based position, then the counts of A, C,
	/// G and T. Lines starting with '#' are comments.
	/// </summary>
	public static class Calling
	{
		private const string Bases = "ACGT";

		/// <summary>
		/// Sums the counts of all .pos files named by the parameter file and writes the sum into the
		/// first of them, which is the file that annotation reads.
		/// </summary>
		public static void Merge(string paramFile)
		{
			var p = new MergeParams();
			using (var reader = XmlReader.Create(paramFile))
			{
				p.ReadXml(reader);
			}
			var counts = new Dictionary<(string, int), int[]>[p.Files.Length];
			Parallel.For(0, p.Files.Length, new ParallelOptions {MaxDegreeOfParallelism = Math.Max(1, p.Threads)},
				i => counts[i] = ReadPositions(p.Files[i]));
			var merged = counts[0];
			for (var i = 1; i < counts.Length; i++)
			{
				foreach (var kv in counts[i])
				{
					if (merged.TryGetValue(kv.Key, out var c))
					{
						for (var j = 0; j < 4; j++) c[j] += kv.Value[j];
					}
					else
					{
						merged[kv.Key] = kv.Value;
					}
				}
			}
			using (var sw = new StreamWriter(p.Files[0]))
			{
				foreach (var kv in merged.OrderBy(kv => kv.Key.Item1, StringComparer.Ordinal).ThenBy(kv => kv.Key.Item2))
				{
					sw.WriteLine(kv.Key.Item1 + "\t" + kv.Key.Item2 + "\t" + string.Join("\t", kv.Value));
				}
			}
		}

		/// <summary>
		/// Calls single-base variants from the .pos file (depth and frequency limits of the
		/// parameters), places them into the coding sequences of the genome annotation (GTF) and
		/// writes the variants, the residue changes per transcript and the proteins, whose header
		/// lists their non-synonymous changes.
		/// </summary>
		public static void Annotate(string paramFile)
		{
			var p = new AnnotateParams();
			using (var reader = XmlReader.Create(paramFile))
			{
				p.ReadXml(reader);
			}
			var positions = ReadPositions(p.File).GroupBy(kv => kv.Key.Item1)
				.ToDictionary(g => g.Key, g => g.OrderBy(kv => kv.Key.Item2).ToArray());
			var known = ReadKnownVariants(p.VariantsAnnotation);
			var transcripts = ReadAnnotation(p.GenomeAnnotation);
			foreach (var f in new[] {p.ProteinsOut, p.VariantsOut, p.TranscriptsOut})
			{
				Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(f)));
			}
			using (var proteinsOut = new StreamWriter(p.ProteinsOut))
			using (var variantsOut = new StreamWriter(p.VariantsOut))
			using (var transcriptsOut = new StreamWriter(p.TranscriptsOut))
			{
				variantsOut.WriteLine("Id\tChromosome\tPosition\tReference\tAlternative\tTotal depth\tAlternative depth\tFrequency");
				transcriptsOut.WriteLine("Transcript\tProtein\tVariant\tClass\tChange");
				foreach (var (chrom, seq) in ReadFasta(p.GenomeFasta))
				{
					var called = new List<(int Pos, char Alt, string Id)>();
					if (positions.TryGetValue(chrom, out var chromPositions))
					{
						foreach (var kv in chromPositions)
						{
							var pos = kv.Key.Item2 - 1;
							var refInd = pos < seq.Length ? Bases.IndexOf(seq[pos]) : -1;
							if (refInd < 0) continue;
							var c = kv.Value;
							var altInd = Enumerable.Range(0, 4).Where(j => j != refInd).OrderByDescending(j => c[j]).First();
							var total = c.Sum();
							var freq = total == 0 ? 0 : c[altInd] / (double) total;
							if (total < p.MinTotalDepth || c[altInd] < p.MinAltDepth || freq < p.MinAltFrequency) continue;
							var alt = Bases[altInd];
							if (!known.TryGetValue((chrom, pos + 1, alt), out var id))
							{
								id = chrom + ":" + (pos + 1) + seq[pos] + ">" + alt;
							}
							called.Add((pos, alt, id));
							variantsOut.WriteLine(string.Join("\t", id, chrom, pos + 1, seq[pos], alt, total, c[altInd],
								freq.ToString(CultureInfo.InvariantCulture)));
						}
					}
					if (!transcripts.TryGetValue(chrom, out var chromTranscripts)) continue;
					var calledPos = called.Select(v => v.Pos).ToArray();
					foreach (var (t, exons, cdsStart, cdsEnd) in chromTranscripts)
					{
						var container = new ProteinCodingSequenceContainer(t, seq, exons, cdsStart, cdsEnd, 0);
						var i = Array.BinarySearch(calledPos, (int) cdsStart);
						for (i = i < 0 ? ~i : i; i < called.Count && called[i].Pos < cdsEnd; i++)
						{
							var change = GetChange(container, called[i].Pos, called[i].Alt);
							if (change == null) continue;
							t.Variants.Add((called[i].Id, change));
							transcriptsOut.WriteLine(string.Join("\t", t.Id, t.ProteintId, called[i].Id, change.VarClass, change.Variant));
						}
						container.ToString(proteinsOut);
					}
				}
			}
		}

		/// <summary>
		/// The residue change of a base change at genome position pos, or null when pos is in an
		/// intron or in the bases that do not make up a whole codon.
		/// </summary>
		private static AaChange GetChange(ProteinCodingSequenceContainer c, int pos, char alt)
		{
			var cds = c.CdsSequence;
			var idx = -1;
			uint acc = 0;
			foreach (var e in c.Exons)
			{
				var start = Math.Max(e.Start, c.CdsStart);
				var end = Math.Min(e.End, c.CdsEnd);
				if (end <= start) continue;
				if (pos >= start && pos < end)
				{
					idx = (int) (acc + (pos - start));
					break;
				}
				acc += end - start;
			}
			var orient = c.Transcript.Orient;
			var dropped = orient ? 0 : cds.Length % 3;
			if (idx < dropped || idx >= dropped + cds.Length / 3 * 3) return null;
			var codonStart = idx - (idx - dropped) % 3;
			var codon = new string(cds, codonStart, 3).ToCharArray();
			var table = orient ? Aa.Codon2Aa : Aa.Codon2AaRevComp;
			var refAa = table.TryGetValue(new string(codon), out var r) ? r : 'X';
			codon[idx - codonStart] = alt;
			var altAa = table.TryGetValue(new string(codon), out var a) ? a : 'X';
			var aaPos = (orient ? idx / 3 : (cds.Length - 1 - idx) / 3) + 1;
			var varClass = refAa == altAa ? VariantClass.Synonymous : altAa == '*' ? VariantClass.StopGain : VariantClass.NonSynonymous;
			return new AaChange(varClass, refAa.ToString() + aaPos + altAa);
		}

		private static Dictionary<(string, int), int[]> ReadPositions(string file)
		{
			var result = new Dictionary<(string, int), int[]>();
			foreach (var line in File.ReadLines(file))
			{
				if (line.Length == 0 || line[0] == '#') continue;
				var w = line.Split('\t');
				var key = (w[0], int.Parse(w[1]));
				if (!result.TryGetValue(key, out var c))
				{
					result[key] = c = new int[4];
				}
				for (var j = 0; j < 4; j++) c[j] += int.Parse(w[2 + j]);
			}
			return result;
		}

		/// <summary>
		/// Ids of known single-base variants from a VCF file (chromosome, position, id, reference,
		/// alternatives); an empty path gives none.
		/// </summary>
		private static Dictionary<(string, int, char), string> ReadKnownVariants(string file)
		{
			var result = new Dictionary<(string, int, char), string>();
			if (string.IsNullOrEmpty(file)) return result;
			foreach (var line in File.ReadLines(file))
			{
				if (line.Length == 0 || line[0] == '#') continue;
				var w = line.Split('\t');
				foreach (var alt in w[4].Split(','))
				{
					if (alt.Length == 1 && w[3].Length == 1 && w[2] != ".")
					{
						result[(w[0], int.Parse(w[1]), char.ToUpperInvariant(alt[0]))] = w[2];
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Protein-coding transcripts of a GTF file, i.e. those with CDS lines, by chromosome.
		/// </summary>
		private static Dictionary<string, List<(Transcript0, Exon[], uint, uint)>> ReadAnnotation(string file)
		{
			var all = new Dictionary<string, (string Chrom, bool Orient, List<Exon> Exons, uint CdsStart, uint CdsEnd, string ProteinId)>();
			foreach (var line in File.ReadLines(file))
			{
				if (line.Length == 0 || line[0] == '#') continue;
				var w = line.Split('\t');
				if (w[2] != "exon" && w[2] != "CDS") continue;
				var tid = Regex.Match(w[8], "transcript_id \"([^\"]*)\"").Groups[1].Value;
				var start = uint.Parse(w[3]) - 1;
				var end = uint.Parse(w[4]);
				if (!all.TryGetValue(tid, out var t))
				{
					t = (w[0], w[6] != "-", new List<Exon>(), uint.MaxValue, 0, null);
				}
				if (w[2] == "exon")
				{
					t.Exons.Add(new Exon(start, end));
				}
				else
				{
					var pid = Regex.Match(w[8], "protein_id \"([^\"]*)\"").Groups[1].Value;
					t = (t.Chrom, t.Orient, t.Exons, Math.Min(t.CdsStart, start), Math.Max(t.CdsEnd, end), pid.Length > 0 ? pid : tid);
				}
				all[tid] = t;
			}
			var result = new Dictionary<string, List<(Transcript0, Exon[], uint, uint)>>();
			foreach (var kv in all.Where(kv => kv.Value.ProteinId != null))
			{
				var t = kv.Value;
				if (!result.TryGetValue(t.Chrom, out var list))
				{
					result[t.Chrom] = list = new List<(Transcript0, Exon[], uint, uint)>();
				}
				list.Add((new Transcript0(kv.Key, t.ProteinId, t.Orient), t.Exons.OrderBy(e => e.Start).ToArray(), t.CdsStart, t.CdsEnd));
			}
			return result;
		}

		/// <summary>
		/// The records of a FASTA file, named by the first word of their header, in upper case.
		/// </summary>
		private static IEnumerable<(string, char[])> ReadFasta(string file)
		{
			string name = null;
			var seq = new StringBuilder();
			foreach (var line in File.ReadLines(file))
			{
				if (line.StartsWith(">"))
				{
					if (name != null) yield return (name, seq.ToString().ToUpperInvariant().ToCharArray());
					name = line.Substring(1).Split(' ', '\t')[0];
					seq.Clear();
				}
				else
				{
					seq.Append(line.Trim());
				}
			}
			if (name != null) yield return (name, seq.ToString().ToUpperInvariant().ToCharArray());
		}
	}
}
