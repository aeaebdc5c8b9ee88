using System.Xml;
using System.Xml.Serialization;

namespace NetResUtil {
    /// <summary>
    /// One localizable resource of a BAML file, as written to and read from the entries file.
    /// </summary>
    public class WpfLocEntry {
        private static XmlSerializer Serializer = new XmlSerializer(typeof(WpfLocEntry[]));

        public string Uid { get; set; }
        public string ClassName { get; set; }
        public string PropertyName { get; set; }
        public string Content { get; set; }
        public string Comments { get; set; }

        public static void Save(string path, WpfLocEntry[] entries) {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            // Carriage returns are written as character references, so a reader keeps them.
            settings.NewLineHandling = NewLineHandling.Entitize;
            using (XmlWriter writer = XmlWriter.Create(path, settings)) {
                Serializer.Serialize(writer, entries);
            }
        }

        public static WpfLocEntry[] Load(string path) {
            // XmlReader.Create keeps the white space that a Content of spaces alone consists of.
            using (XmlReader reader = XmlReader.Create(path)) {
                return (WpfLocEntry[]) Serializer.Deserialize(reader);
            }
        }
    }
}
