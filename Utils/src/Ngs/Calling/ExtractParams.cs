/*
 * Holds the settings of the extraction stage: input files paired by index with output paths, plus
 * a summary path, a thread count, quality cut-offs and a single-end flag. ReadXml takes either its
 * own ExtractParams element or a CallingParams element. From CallingParams it derives one .pos
 * file per input in the temporary folder and a summary file in the final folder. WriteXml always
 * writes the ExtractParams form, with each path list as repeated child elements.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Utils.Ngs.Calling
{
	/// <summary>
	/// Holds extraction params 
	/// </summary>
	public class ExtractParams : IXmlSerializable
	{
		public const string XmlName = "ExtractParams";

		public string[] FilesIn { get; private set; }
		public string[] FilesOut { get; private set; }
		public string SummaryOut { get; private set; }
		public int Threads { get; private set; }
		public byte MinBaseQuality { get; private set; }
		public byte MinAlignmentQuality { get; private set; }
		public bool ParseAsSingleEndReads { get; private set; }

		public ExtractParams()
		{ }

		public ExtractParams(string[] filesIn, string[] filesOut, string summaryOut,
			int threads, byte minBaseQuality, byte minAlignmentQuality, bool parseAsSingleEndReads)
		{
			FilesIn = filesIn;
			FilesOut = filesOut;
			SummaryOut = summaryOut;
			Threads = threads;
			MinBaseQuality = minBaseQuality;
			MinAlignmentQuality = minAlignmentQuality;
			ParseAsSingleEndReads = parseAsSingleEndReads;
		}

		// serialization
		public XmlSchema GetSchema()
		{
			return null;
		}

		public void ReadXml(XmlReader reader)
		{
			reader.MoveToContent();
			switch (reader.Name)
			{
				case XmlName:
					{
						reader.ReadStartElement(XmlName);

						reader.ReadStartElement("filePaths");
						var inPaths = new List<string>();
						// Every child element is taken as a path whatever its name, until the
						// reader reaches the closing filePaths tag.
						while (reader.NodeType == XmlNodeType.Element)
						{
							inPaths.Add(reader.ReadElementContentAsString());
						}
						reader.ReadEndElement();
						FilesIn = inPaths.ToArray();
						// ToArray made a separate array, so the list can be cleared and reused for
						// the output paths without touching FilesIn.
						inPaths.Clear();

						reader.ReadStartElement("fileOutputPaths");
						while (reader.NodeType == XmlNodeType.Element)
						{
							inPaths.Add(reader.ReadElementContentAsString());
						}
						reader.ReadEndElement();
						FilesOut = inPaths.ToArray();
						// Inputs and outputs are paired by index, so both lists must have the same
						// length.
						if (FilesIn.Length != FilesOut.Length)
							throw new XmlException("Not equal amount of input and output files");

						SummaryOut = reader.ReadElementContentAsString("summaryOut", "");
						Threads = reader.ReadElementContentAsInt("numThreads", "");
						// The int is cast to byte unchecked, so values above 255 wrap: 300 becomes
						// 44.
						MinBaseQuality = (byte)reader.ReadElementContentAsInt("minBaseQuality", "");
						MinAlignmentQuality = (byte)reader.ReadElementContentAsInt("minAlignmentQuality", "");
						ParseAsSingleEndReads = reader.ReadElementContentAsBoolean("parseAsSingleEndReads", "");
						
						reader.ReadEndElement();
						break;
					}
				case "CallingParams":
					{
						var p = new CallingParams();
						p.ReadXml(reader);
						FilesIn = p.Files;
						FilesOut = new string[FilesIn.Length];
						for (var i = 0; i < FilesOut.Length; i++)
						{
							// For input "/data/s1.bam" and TmpFolder "/tmp" the output is
							// "/tmp/s1.pos", the same naming MergeParams and AnnotateParams use.
							FilesOut[i] = Path.Combine(p.TmpFolder,
											Path.GetFileNameWithoutExtension(FilesIn[i]) + ".pos");
						}
						SummaryOut = Path.Combine(p.FinalFolder, "extractionSummary.xml");
						Threads = p.Threads;
						MinBaseQuality = p.MinBaseQuality;
						MinAlignmentQuality = p.MinAlignmentQuality;
						ParseAsSingleEndReads = p.ParseAsSingleEndReads;
						break;
					}
				default:
					throw new XmlException("Unexpected element: " + reader.Name);
			}
		}

		public void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement(XmlName);
			writer.WriteStartElement("filePaths");
			foreach (var f in FilesIn)
			{
				writer.WriteElementString("string", f);
			}
			writer.WriteEndElement();
			writer.WriteStartElement("fileOutputPaths");
			foreach (var f in FilesOut)
			{
				writer.WriteElementString("string", f);
			}
			writer.WriteEndElement();
			writer.WriteElementString("summaryOut", SummaryOut);
			writer.WriteElementString("numThreads", Threads.ToString());
			writer.WriteElementString("minBaseQuality", MinBaseQuality.ToString());
			writer.WriteElementString("minAlignmentQuality", MinAlignmentQuality.ToString());
			// bool.ToString gives "True" or "False"; lower-casing yields the "true" or "false"
			// form that ReadElementContentAsBoolean reads back.
			writer.WriteElementString("parseAsSingleEndReads", ParseAsSingleEndReads.ToString().ToLower());
			writer.WriteEndElement();
		}
	}
}
