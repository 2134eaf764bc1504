// Stand-in for the outside library's XML (de)serialisation of objects to and from files.
using System.IO;
using System.Xml.Serialization;

namespace BaseLibS.Util {
    public static class XmlSerialization {
        /// <summary>Writes the object as XML to the file, creating its folder if needed.</summary>
        public static void SerializeObject<T>(T obj, string path) {
            string folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder)) {
                Directory.CreateDirectory(folder);
            }
            using (var writer = new StreamWriter(path)) {
                new XmlSerializer(typeof(T)).Serialize(writer, obj);
            }
        }

        public static T DeserializeObject<T>(string path) {
            using (var reader = new StreamReader(path)) {
                return (T) new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
