// Stand-in for DevExpress.Utils additions (SafeXml): only the members Elledex calls.
using System.IO;
using System.Xml;

namespace DevExpress.Utils
{
    /// <summary>Loads XML without DTD processing or external resolution.</summary>
    public static partial class SafeXml
    {
        public static XmlDocument CreateDocument(string xml)
        {
            var document = new XmlDocument { XmlResolver = null };
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (var reader = XmlReader.Create(new StringReader(xml ?? string.Empty), settings))
                document.Load(reader);
            return document;
        }
    }
}
