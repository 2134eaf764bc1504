using System;
using System.IO;
using System.Xml.Linq;
using System.Linq;

namespace MqparConverter
{
    public static class Converter
    {
        /// <summary>
        /// Loads the whole document, converts it if it predates 1.6.2, then rewrites the version.
        /// The root must hold a dorleRaVersion element.
        /// </summary>
        public static void Convert(StreamReader reader, StreamWriter writer)
        {
            XDocument doc = XDocument.Load(reader);
            XElement root = doc.Root;

            Version version = ReadVersionNumber(root);

            // DorleRa 1.6.2 uses elements instead of attributes.
            if (version < new Version(1, 6, 2, 0))
            {
                ConvertAllAtributesToElements(root);
            }

            // Update the version number.
            Version targetVersion = new Version(1, 6, 1, 0);
            UpdateVersionNumber(root, targetVersion);

            // Save.
            doc.Save(writer);
        }

        /// <summary>
        /// Convert all XML attributes to elements, to be consistent with DorleRa's format
        /// and to make future updates easier.
        /// </summary>
        public static void ConvertAllAtributesToElements(XElement root)
        {
            // Convert the DorleRa parameter elements to element-based mqpar.
            AttributesToElements(root);
            // Only direct children of msmsParamsArray are converted; deeper descendants keep their
            // attributes. A missing msmsParamsArray throws NullReferenceException.
            foreach (XElement spListElement in root.Element("msmsParamsArray").Elements())
            {
                AttributesToElements(spListElement);
            }
        }

        public static Version ReadVersionNumber(XElement root)
        {
            // Read the current version number of the mqpar file.
            string versionString = root.Element("dorleRaVersion").Value;
            return Version.Parse(versionString);
        }

        public static void UpdateVersionNumber(XElement root, Version version)
        {
            root.Element("dorleRaVersion").SetValue(version.ToString());
        }

        public static void AttributesToElements(XElement element)
        {
            // Convert all attributes to elements.
            var attributes = element.Attributes().Where(attr => !attr.Name.NamespaceName.EndsWith("/xmlns/"));
            // New children go after the existing children, and the attribute collection itself is
            // not changed during the loop.
            foreach (XAttribute attr in attributes)
            {
                XElement elemet = new XElement(attr.Name, attr.Value);
                element.Add(elemet);
            }

            // Remove all attributes.
            element.RemoveAttributes();
        }
    }
}
