/*
 * Runs the variant-calling steps Merge and then Annotate on a tiny genome, a GTF annotation, a VCF
 * of one known variant and two per-sample position-count files, and checks every line they write.
 * Merge must come first. The depths Annotate reports are the summed counts: 10 at chr1:8 from
 * 3+0+0+1 and 0+6+0+0.
 */
using System;
using System.IO;
using System.Linq;
using Utils.Ngs.Calling;
using Xunit;

namespace Tests
{
	public class UtilsTests
	{
		// chr1: CDS 4..12 and 16..24 on the forward strand (ATG AAA CCC | GGG TTT CAT = MKPGFH),
		// intron 13..15. chr2: CDS 1..9 on the reverse strand (reverse complement of ATG TGG CAA = MWQ).
		private const string Genome = ">chr1 test\nGGGATGAAACCCTTTGGGTTTCATAAAAAA\n>chr2\nTTGCCACAT\n";

		/// <summary>
		/// T1 has two exons with CDS; T3 spans chr1 as one exon without CDS; T2 is a reverse-strand
		/// transcript on chr2.
		/// </summary>
		private const string Gtf =
			"chr1\tt\texon\t1\t12\t.\t+\t.\ttranscript_id \"T1\";\n" +
			"chr1\tt\texon\t16\t27\t.\t+\t.\ttranscript_id \"T1\";\n" +
			"chr1\tt\tCDS\t4\t12\t.\t+\t0\ttranscript_id \"T1\"; protein_id \"P1\";\n" +
			"chr1\tt\tCDS\t16\t24\t.\t+\t0\ttranscript_id \"T1\"; protein_id \"P1\";\n" +
			"chr1\tt\texon\t1\t30\t.\t+\t.\ttranscript_id \"T3\";\n" +
			"chr2\tt\texon\t1\t9\t.\t-\t.\ttranscript_id \"T2\";\n" +
			"chr2\tt\tCDS\t1\t9\t.\t-\t0\ttranscript_id \"T2\"; protein_id \"P2\";\n";

		[Fact]
		public void MergeSumsThePositionFilesAndAnnotateCallsAndTranslatesTheVariants()
		{
			// A GUID in the folder name keeps parallel or repeated runs apart.
			var dir = Path.Combine(Path.GetTempPath(), "UtilsTests" + Guid.NewGuid());
			var tmp = Path.Combine(dir, "tmp");
			var final = Path.Combine(dir, "final");
			Directory.CreateDirectory(tmp);
			File.WriteAllText(Path.Combine(dir, "genome.fa"), Genome);
			File.WriteAllText(Path.Combine(dir, "genes.gtf"), Gtf);
			File.WriteAllText(Path.Combine(dir, "known.vcf"), "#CHROM\tPOS\tID\tREF\tALT\nchr1\t8\trs1\tA\tC\n");
			// Counts of A, C, G and T. Position 10 has too little depth, 14 is intronic.
			File.WriteAllText(Path.Combine(tmp, "s1.pos"), "chr1\t8\t3\t0\t0\t1\nchr1\t10\t0\t2\t0\t1\nchr1\t19\t0\t4\t0\t4\n");
			// s2 adds to s1 at chr1:8 and brings two new positions; the counts are in A, C, G, T
			// order.
			File.WriteAllText(Path.Combine(tmp, "s2.pos"), "chr1\t8\t0\t6\t0\t0\nchr1\t14\t5\t0\t0\t5\nchr2\t5\t0\t1\t0\t7\n");
			var paramFile = Path.Combine(dir, "calling.xml");
			// Calls need depth ≥ 5, alt depth ≥ 3 and alt frequency ≥ 0.2; chr1:10 has depth 3 and
			// drops out.
			File.WriteAllText(paramFile, "<CallingParams><filePaths><string>reads/s1.bam</string><string>reads/s2.bam</string></filePaths>" +
				$"<tmpFolder>{tmp}</tmpFolder><finalFolder>{final}</finalFolder><genomeFasta>{dir}/genome.fa</genomeFasta>" +
				$"<genomeAnnotation>{dir}/genes.gtf</genomeAnnotation><variantsAnnotation>{dir}/known.vcf</variantsAnnotation>" +
				"<numThreads>2</numThreads><minBaseQuality>20</minBaseQuality><minAlignmentQuality>20</minAlignmentQuality>" +
				"<parseAsSingleEndReads>false</parseAsSingleEndReads><minTotalDepth>5</minTotalDepth><minAltDepth>3</minAltDepth>" +
				"<minAltFrequency>0.2</minAltFrequency></CallingParams>");

			Calling.Merge(paramFile);
			// The merged counts replace s1.pos, sorted by chromosome and position, with shared
			// positions summed.
			Assert.Equal(new[] {"chr1\t8\t3\t6\t0\t1", "chr1\t10\t0\t2\t0\t1", "chr1\t14\t5\t0\t0\t5", "chr1\t19\t0\t4\t0\t4", "chr2\t5\t0\t1\t0\t7"},
				File.ReadAllLines(Path.Combine(tmp, "s1.pos")));

			Calling.Annotate(paramFile);
			// Reference bases come from the genome: chr1:8 is A. The known site takes its VCF id
			// rs1, and novel ones are named chrom:posRef>Alt. The frequency is alt over depth,
			// e.g. 6/10 = 0.6.
			Assert.Equal(new[] {"rs1\tchr1\t8\tA\tC\t10\t6\t0.6", "chr1:14T>A\tchr1\t14\tT\tA\t10\t5\t0.5",
					"chr1:19T>C\tchr1\t19\tT\tC\t8\t4\t0.5", "chr2:5C>T\tchr2\t5\tC\tT\t8\t7\t0.875"},
				File.ReadAllLines(Path.Combine(final, "variants.txt")).Skip(1));
			// chr1:14 lies in T1's intron and in no CDS, so it has no transcript line. AAA→ACA
			// gives K2T, TTT→CTT gives F5L. On the reverse strand, C→T at chr2:5 turns codon TGG
			// into TAG, a stop.
			Assert.Equal(new[] {"T1\tP1\trs1\tNonSynonymous\tK2T", "T1\tP1\tchr1:19T>C\tNonSynonymous\tF5L", "T2\tP2\tchr2:5C>T\tStopGain\tW2*"},
				File.ReadAllLines(Path.Combine(final, "transcripts.txt")).Skip(1));
			// Headers list each protein's annotated changes; the sequences stay the reference
			// ones.
			Assert.Equal(new[] {">P1\trs1:K2T;chr1:19T>C:F5L", "MKPGFH", ">P2\t", "MWQ"}, File.ReadAllLines(Path.Combine(final, "proteins.fa")));
			Directory.Delete(dir, true);
		}
	}
}
