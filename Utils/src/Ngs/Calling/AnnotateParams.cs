/*
 * Holds the settings of the annotation stage and moves them to and from XML through
 * IXmlSerializable. ReadXml accepts two root elements: its own AnnotateParams form, read field by
 * field, or a CallingParams element. The CallingParams form is parsed with CallingParams.ReadXml
 * and turned into these settings, with the input and output paths built from that object's
 * folders. WriteXml always writes the AnnotateParams form, so an object read from CallingParams is
 * written back as AnnotateParams.
 */
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Utils.Ngs.Calling
{
	/// <summary>
	/// Holds params of annotation stage
	/// </summary>
	public class AnnotateParams : IXmlSerializable
	{
		public const string XmlName = "AnnotateParams";

		public string File { get; private set; }
		public string TmpFolder { get; private set; }
		public string GenomeFasta { get; private set; }
		public string GenomeAnnotation { get; private set; }
		public string VariantsAnnotation { get; private set; }
		public string ProteinsOut { get; private set; }
		public string VariantsOut { get; private set; }
		public string TranscriptsOut { get; private set; }
		public int MinTotalDepth { get; private set; }
		public int MinAltDepth { get; private set; }
		public double MinAltFrequency { get; private set; }

		// serialization
		public XmlSchema GetSchema()
		{
			// Null means no schema is supplied; the element layout is fixed by ReadXml and
			// WriteXml.
			return null;
		}

		/// <summary>
		/// XML deserialization needs this constructor; the properties stay null or zero until
		/// ReadXml fills them.
		/// </summary>
		public AnnotateParams()
		{ }

		public AnnotateParams(string file, string tmpFolder, string genomeFasta, string genomeAnnotation, 
			string variantsAnnotation, string proteinFastaOut, string variantsOut, string transcriptsFileOut,
			int minTotalDepth, int minAltDepth, double minAltFrequency)
		{
			File = file;
			TmpFolder = tmpFolder;
			GenomeFasta = genomeFasta;
			GenomeAnnotation = genomeAnnotation;
			VariantsAnnotation = variantsAnnotation;
			ProteinsOut = proteinFastaOut;
			VariantsOut = variantsOut;
			TranscriptsOut = transcriptsFileOut;
			MinTotalDepth = minTotalDepth;
			MinAltDepth = minAltDepth;
			MinAltFrequency = minAltFrequency;
		}

		public void ReadXml(XmlReader reader)
		{
			// Skips any declaration or whitespace, so reader.Name is the root element that picks
			// the branch below.
			reader.MoveToContent();
			switch (reader.Name)
			{
				case XmlName:
					{
						reader.ReadStartElement(XmlName);

						// Each ReadElementContentAs call demands the named element with no
						// namespace at the current position. The elements must therefore appear in
						// exactly the order WriteXml writes them, and a reordered or missing
						// element makes the reader throw.
						File = reader.ReadElementContentAsString("filePath", "");
						TmpFolder = reader.ReadElementContentAsString("tmpFolder", "");
						GenomeFasta = reader.ReadElementContentAsString("genomeFasta", "");
						GenomeAnnotation = reader.ReadElementContentAsString("genomeAnnotation", "");
						VariantsAnnotation = reader.ReadElementContentAsString("variantsAnnotation", "");
						ProteinsOut = reader.ReadElementContentAsString("proteinsOut", "");
						VariantsOut = reader.ReadElementContentAsString("variantsOut", "");
						TranscriptsOut = reader.ReadElementContentAsString("transcriptsOut", "");
						MinTotalDepth = reader.ReadElementContentAsInt("minTotalDepth", "");
						MinAltDepth = reader.ReadElementContentAsInt("minAltDepth", "");
						MinAltFrequency = reader.ReadElementContentAsDouble("minAltFrequency", "");
						break;
					}
				case "CallingParams":
					{
						var p = new CallingParams();
						p.ReadXml(reader);
						// Only the first input file is used: with TmpFolder "/tmp" and Files[0]
						// "/data/s1.bam" the input becomes "/tmp/s1.pos", the name ExtractParams
						// gives its first output. An empty Files array throws here.
						File = Path.Combine(p.TmpFolder, Path.GetFileNameWithoutExtension(p.Files[0]) + ".pos");
						TmpFolder = p.TmpFolder;
						GenomeFasta = p.GenomeFasta;
						GenomeAnnotation = p.GenomeAnnotation;
						VariantsAnnotation = p.VariantsAnnotation;
						// The three outputs get fixed file names inside FinalFolder.
						ProteinsOut = Path.Combine(p.FinalFolder, "proteins.fa");
						VariantsOut = Path.Combine(p.FinalFolder, "variants.txt");
						TranscriptsOut = Path.Combine(p.FinalFolder, "transcripts.txt");
						MinTotalDepth = p.MinTotalDepth;
						MinAltDepth = p.MinAltDepth;
						MinAltFrequency = p.MinAltFrequency;
						break;
					}
				default:
					throw new XmlException("Unexpected element: " + reader.Name);
			}
		}

		public void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement(XmlName);
			writer.WriteElementString("filePath", File);
			writer.WriteElementString("tmpFolder", TmpFolder);
			writer.WriteElementString("genomeFasta", GenomeFasta);
			writer.WriteElementString("genomeAnnotation", GenomeAnnotation);
			writer.WriteElementString("variantsAnnotation", VariantsAnnotation);
			writer.WriteElementString("proteinsOut", ProteinsOut);
			writer.WriteElementString("variantsOut", VariantsOut);
			writer.WriteElementString("transcriptsOut", TranscriptsOut);
			writer.WriteElementString("minTotalDepth", MinTotalDepth.ToString());
			writer.WriteElementString("minAltDepth", MinAltDepth.ToString());
			writer.WriteElementString("minAltFrequency", BaseLibS.Util.Parser.ToString(MinAltFrequency));
			writer.WriteEndElement();
		}
	}
}
