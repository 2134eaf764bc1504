/*
 * Holds the settings of the merge stage: the files to merge and a thread count. ReadXml reads
 * either its own MergeParams element or a CallingParams element, and WriteXml always writes the
 * MergeParams form.
 */
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Utils.Ngs.Calling
{
	/// <summary>
	/// Holds merge params
	/// </summary>
	public class MergeParams : IXmlSerializable
	{
		public const string XmlName = "MergeParams";

		public string[] Files { get; private set; }
		public int Threads { get; private set; }

		public MergeParams()
		{ }

		public MergeParams(string[] files, int threads)
		{
			Files = files;
			Threads = threads;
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
						var list = new List<string>();
						// Each child element of filePaths counts as one path regardless of its
						// name.
						while (reader.NodeType == XmlNodeType.Element)
						{
							list.Add(reader.ReadElementContentAsString());
						}
						Files = list.ToArray();
						reader.ReadEndElement();
						// numThreads must directly follow the closing filePaths tag, as WriteXml
						// writes it.
						Threads = reader.ReadElementContentAsInt("numThreads", "");

						reader.ReadEndElement();
						break;
					}
				case "CallingParams":
					{
						var p = new CallingParams();
						p.ReadXml(reader);
						Files = new string[p.Files.Length];
						for (var i = 0; i < Files.Length; i++)
						{
							// These are the same .pos paths ExtractParams derives: "/data/s1.bam"
							// with TmpFolder "/tmp" becomes "/tmp/s1.pos".
							Files[i] = Path.Combine(p.TmpFolder,
								Path.GetFileNameWithoutExtension(p.Files[i]) + ".pos");
						}
						Threads = p.Threads;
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
			foreach (var f in Files)
			{
				writer.WriteElementString("string", f);
			}
			writer.WriteEndElement();
			writer.WriteElementString("numThreads", Threads.ToString());
			writer.WriteEndElement();
		}
	}
}
