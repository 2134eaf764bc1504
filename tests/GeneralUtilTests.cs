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
			var file = Path.Combine(Path.GetTempPath(), "evidence" + Guid.NewGuid() + ".txt");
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
				Assert.Equal(new[] { "NoExperiment" }, info.allExperimentValues);
			} finally {
				File.Delete(file);
			}
		}

		[Fact]
		public void MzMlIsFoundThroughTheIndexAtTheEndAndItsPeaksAreDecoded()
		{
			string B64(double[] v) => Convert.ToBase64String(v.SelectMany(BitConverter.GetBytes).ToArray());
			var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<indexedmzML>\n<mzML>\n<run>\n<spectrumList count=\"1\">\n");
			long offset = sb.Length;
			sb.Append("<spectrum index=\"0\" id=\"controllerType=0 controllerNumber=1 scan=7\">\n" +
			          "  <cvParam accession=\"MS:1000511\" name=\"ms level\" value=\"2\"/>\n" +
			          "  <cvParam accession=\"MS:1000016\" name=\"scan start time\" value=\"12.5\"/>\n" +
			          "  <binaryDataArrayList count=\"2\">\n" +
			          "  <binaryDataArray><cvParam accession=\"MS:1000523\"/><cvParam accession=\"MS:1000576\"/><cvParam accession=\"MS:1000514\"/>\n" +
			          "  <binary>" + B64(new[] { 300.5, 200.25 }) + "</binary></binaryDataArray>\n" +
			          "  <binaryDataArray><cvParam accession=\"MS:1000523\"/><cvParam accession=\"MS:1000576\"/><cvParam accession=\"MS:1000515\"/>\n" +
			          "  <binary>" + B64(new[] { 10.0, 20.0 }) + "</binary></binaryDataArray>\n  </binaryDataArrayList>\n</spectrum>\n</spectrumList>\n</run>\n</mzML>\n");
			long indexOffset = sb.Length;
			sb.Append("<indexList count=\"1\">\n<index name=\"spectrum\">\n<offset idRef=\"controllerType=0 controllerNumber=1 scan=7\">" + offset +
			          "</offset>\n</index>\n</indexList>\n<indexListOffset>" + indexOffset + "</indexListOffset>\n</indexedmzML>\n");
			var file = Path.Combine(Path.GetTempPath(), "t" + Guid.NewGuid() + ".mzML");
			File.WriteAllText(file, sb.ToString());
			try {
				var mzml = new MzMl(file);
				Assert.Equal(7, mzml.GetFirstSpectrumNumber());
				Assert.Equal(12.5f, mzml.GetScanHeader(7).RetentionTime);
				var peaks = mzml.GetMassListFromScanNum(7);
				Assert.Equal(new[] { 300.5, 200.25, 10, 20 }, new[] { peaks[0, 0], peaks[0, 1], peaks[1, 0], peaks[1, 1] });
				Assert.Throws<Exception>(() => mzml.GetMassListFromScanNum(8));
			} finally {
				File.Delete(file);
			}
		}
	}
}
