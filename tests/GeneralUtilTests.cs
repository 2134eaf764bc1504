/*
 * Feeds small inputs to the parameter reader and the evidence-table reader and checks the parsed
 * fields. It covers quoted, comma-separated lists of FASTA paths and parse rules, tab-separated
 * evidence rows with NaN or empty values, and reporter-intensity columns numbered from 0.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using MsLib.Data.Protein;
using MsLib.Search;
using MsLib.Util;
using Xunit;

namespace Tests
{
	public class GeneralUtilTests
	{
		[Fact]
		public void SearchParamsKeepFastaRulesThatContainCommasAndQuotes()
		{
			// Each value list is split on commas outside double quotes, and a doubled quote inside
			// quotes stands for one quote. So the third description rule, written "x=""1,2""",
			// must come back as x="1,2" with its comma kept.
			var text = "fasta file path=\"/db/a.fasta\",\"/db/b,c.fasta\"\n" +
			           "identifier parse rule=\">([^ ]*)\",\">.*\\|(.*)\\|\"\n" +
			           "description parse rule=\">(.*)\",\"x=\"\"1,2\"\"\"\n";
			var p = new AndromedaParams(new StringReader(text));
			Assert.Equal(2, p.FastaFiles.Length);
			Assert.Equal("/db/b,c.fasta", p.FastaFiles[1].fastaFilePath);
			Assert.Equal(">.*\\|(.*)\\|", p.FastaFiles[1].identifierParseRule);
			Assert.Equal("x=\"1,2\"", p.FastaFiles[1].descriptionParseRule);
		}

		[Fact]
		public void EvidenceWithLowercaseTimeHeadersIsReadAndMissingIntensitiesBecomeZero()
		{
			// The GUID in the name keeps concurrent test runs from sharing a file, and the finally
			// block deletes it even when an assertion fails.
			var file = Path.Combine(Path.GetTempPath(), "evidence" + Guid.NewGuid() + ".txt");
			// The second row has NaN intensity and an empty PIF. The assertions expect that
			// intensity to be read as 0 but the empty PIF to be read as NaN.
			File.WriteAllText(file,
				"Sequence\tModified sequence\tProteins\tRaw file\tType\tCharge\tCalibrated retention time\t" +
				"Calibrated retention time start\tCalibrated retention time finish\tIntensity\tPIF\n" +
				"AAK\t_AAK_\tP1\trawB\tMULTI-MSMS\t2\t10.5\t10\t11\t1000\t0.9\n" +
				"CCK\t_CCK_\tP2\trawA\tMULTI-MSMS\t3\t20.25\t20\t21\tNaN\t\n");
			try {
				var info = new ProjectEvidenceInfo(file, 0, 4, null);
				Assert.Equal(new[] { 2, 3 }, info.charges);
				Assert.Equal(new[] { 10.5, 20.25 }, info.calRts);
				Assert.Equal(new[] { 1000.0, 0 }, info.intensities);
				Assert.True(double.IsNaN(info.pif[1]));
				// Raw-file indices start at the given raw-file count.
				Assert.Equal(4, Math.Min(info.globalRawFileIndices[0], info.globalRawFileIndices[1]));
				// The file has no Experiment column, so every row falls under the one default
				// experiment value.
				Assert.Equal(new[] { "NoExperiment" }, info.allExperimentValues);
			} finally {
				File.Delete(file);
			}
		}

		[Fact]
		public void ReporterEvidenceWithChannelsCountedFromZeroKeepsEveryChannel()
		{
			var file = Path.Combine(Path.GetTempPath(), "evidence" + Guid.NewGuid() + ".txt");
			File.WriteAllText(file,
				"Sequence\tModified sequence\tProteins\tRaw file\tType\tCharge\tCalibrated retention time\t" +
				"Calibrated retention time start\tCalibrated retention time finish\tIntensity\tPIF\t" +
				"Reporter intensity 0\tReporter intensity 1\tReporter intensity corrected 0\tReporter intensity corrected 1\n" +
				"AAK\t_AAK_\tP1\trawA\tMULTI-MSMS\t2\t10.5\t10\t11\t1000\t0.9\t10\t20\t11\t21\n" +
				"CCK\t_CCK_\tP2\trawA\tMULTI-MSMS\t3\t20.25\t20\t21\t2000\t0.8\t30\t40\t31\t41\n");
			try {
				var info = new ProjectEvidenceInfo(file, 0, 0, null);
				Assert.Equal(2, info.multiplicity);
				// Channels 0 and 1 give multiplicity 2. Each reporter array is indexed by channel
				// and holds one value per evidence row, so channel 1 yields 20 and 40 from the two
				// rows.
				Assert.Equal(new[] { 20.0, 40 }, info.reporterIntensities[1]);
				Assert.Equal(new[] { 11.0, 31 }, info.reporterIntensitiesCorrected[0]);
				Assert.Equal(new[] { 21.0, 41 }, info.reporterIntensitiesCorrected[1]);
			} finally {
				File.Delete(file);
			}
		}
	}
}
