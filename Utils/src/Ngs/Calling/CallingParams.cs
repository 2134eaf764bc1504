/*
 * Fills the workflow settings from one XML element by reading its children strictly one after
 * another: a filePaths element with any number of child elements, then twelve single-valued
 * elements in the order of the assignments below. Each read advances the reader and checks the
 * element name. An element that is out of order, missing or misnamed therefore throws an
 * XmlException rather than being skipped.
 */
using System.Collections.Generic;
using System.Xml;

namespace Utils.Ngs.Calling
{
	/// <summary>
	/// All settings of the variant calling workflow; ExtractParams, MergeParams and AnnotateParams
	/// derive theirs from it. Child elements are read in the fixed order listed in ReadXml.
	/// </summary>
	public class CallingParams
	{
		public string[] Files { get; private set; }
		public string TmpFolder { get; private set; }
		public string FinalFolder { get; private set; }
		public string GenomeFasta { get; private set; }
		public string GenomeAnnotation { get; private set; }
		public string VariantsAnnotation { get; private set; }
		public int Threads { get; private set; }
		public byte MinBaseQuality { get; private set; }
		public byte MinAlignmentQuality { get; private set; }
		public bool ParseAsSingleEndReads { get; private set; }
		public int MinTotalDepth { get; private set; }
		public int MinAltDepth { get; private set; }
		public double MinAltFrequency { get; private set; }

		public void ReadXml(XmlReader reader)
		{
			// Skips any declaration, whitespace or comments that come before the root, so that
			// ReadStartElement finds CallingParams at the top of a document.
			reader.MoveToContent();
			reader.ReadStartElement("CallingParams");
			reader.ReadStartElement("filePaths");
			var files = new List<string>();
			// The loop stops at the first node that is not an element, normally the filePaths end
			// tag, so a filePaths element with an open and a close tag but no children gives an
			// empty Files array.
			while (reader.NodeType == XmlNodeType.Element)
			{
				files.Add(reader.ReadElementContentAsString());
			}
			reader.ReadEndElement();
			Files = files.ToArray();
			TmpFolder = reader.ReadElementContentAsString("tmpFolder", "");
			FinalFolder = reader.ReadElementContentAsString("finalFolder", "");
			GenomeFasta = reader.ReadElementContentAsString("genomeFasta", "");
			GenomeAnnotation = reader.ReadElementContentAsString("genomeAnnotation", "");
			VariantsAnnotation = reader.ReadElementContentAsString("variantsAnnotation", "");
			Threads = reader.ReadElementContentAsInt("numThreads", "");
			// In an unchecked context the cast keeps only the low 8 bits, e.g. 300 becomes 44 and
			// -1 becomes 255.
			MinBaseQuality = (byte)reader.ReadElementContentAsInt("minBaseQuality", "");
			MinAlignmentQuality = (byte)reader.ReadElementContentAsInt("minAlignmentQuality", "");
			// The value is read as an XML boolean, so true, false, 1 and 0 are accepted.
			ParseAsSingleEndReads = reader.ReadElementContentAsBoolean("parseAsSingleEndReads", "");
			MinTotalDepth = reader.ReadElementContentAsInt("minTotalDepth", "");
			MinAltDepth = reader.ReadElementContentAsInt("minAltDepth", "");
			// XML number format is used, so the decimal separator is a point whatever the current
			// culture.
			MinAltFrequency = reader.ReadElementContentAsDouble("minAltFrequency", "");
			reader.ReadEndElement();
		}
	}
}
