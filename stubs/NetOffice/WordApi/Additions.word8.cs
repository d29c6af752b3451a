// Stand-in for NetOffice Word (NetOffice.WordApi): saving a document opened from a .docx and reading it again. Word
// keeps the merge fields' codes in the body and the mail merge settings (main document type, data source, query,
// address field) in word/settings.xml; the text edited through ranges is not written back.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using NetOffice.WordApi.Enums;

namespace NetOffice.WordApi
{
    internal static class DocxMailMerge
    {
        private static readonly XNamespace W = DocxReader.W;
        private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private static readonly XNamespace Rels = "http://schemas.openxmlformats.org/package/2006/relationships";
        private const string SourceType = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/mailMergeSource";

        private static readonly (WdMailMergeMainDocType Type, string Name)[] Types =
        {
            (WdMailMergeMainDocType.wdFormLetters, "formLetters"), (WdMailMergeMainDocType.wdMailingLabels, "mailingLabels"),
            (WdMailMergeMainDocType.wdEnvelopes, "envelopes"), (WdMailMergeMainDocType.wdCatalog, "catalog"),
            (WdMailMergeMainDocType.wdEMail, "email"), (WdMailMergeMainDocType.wdFax, "fax")
        };

        private static void Store(ZipArchive zip, string name, XDocument xml)
        {
            zip.GetEntry(name)?.Delete();
            using (var stream = zip.CreateEntry(name).Open()) xml.Save(stream);
        }

        /// <summary>Writes the merge fields' codes (in document order) and the mail merge settings into the file.</summary>
        public static void Save(Document document)
        {
            using (var zip = ZipFile.Open(document.FullName, ZipArchiveMode.Update))
            {
                var body = DocxReader.Load(zip, "word/document.xml");
                var codes = document.MailMerge.Fields.Select(f => f.Code.Text).GetEnumerator();
                XElement first = null;
                foreach (var node in body.Descendants().ToList())
                {
                    if (node.Name == W + "fldSimple" && DocxReader.IsMergeField((string)node.Attribute(W + "instr") ?? "") && codes.MoveNext())
                        node.SetAttributeValue(W + "instr", codes.Current);
                    else if (node.Name == W + "fldChar" && (string)node.Attribute(W + "fldCharType") == "begin") first = null;
                    else if (node.Name == W + "instrText" && first == null && DocxReader.IsMergeField(node.Value) && codes.MoveNext())
                        (first = node).Value = codes.Current;
                    else if (node.Name == W + "instrText" && first != null) node.Value = string.Empty;
                }
                Store(zip, "word/document.xml", body);

                var settings = DocxReader.Load(zip, "word/settings.xml");
                if (settings == null)
                {
                    settings = new XDocument(new XElement(W + "settings", new XAttribute(XNamespace.Xmlns + "w", W), new XAttribute(XNamespace.Xmlns + "r", R)));
                    var types = DocxReader.Load(zip, "[Content_Types].xml");
                    types.Root.Add(new XElement(types.Root.Name.Namespace + "Override", new XAttribute("PartName", "/word/settings.xml"),
                        new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.wordprocessingml.settings+xml")));
                    Store(zip, "[Content_Types].xml", types);
                    var documentRels = DocxReader.Load(zip, "word/_rels/document.xml.rels") ?? new XDocument(new XElement(Rels + "Relationships"));
                    documentRels.Root.Add(Relationship("rIdSettings", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/settings", "settings.xml", false));
                    Store(zip, "word/_rels/document.xml.rels", documentRels);
                }
                settings.Root.Element(W + "mailMerge")?.Remove();
                var rels = new XDocument(new XElement(Rels + "Relationships"));
                var merge = document.MailMerge;
                if (merge.MainDocumentType != WdMailMergeMainDocType.wdNotAMergeDocument)
                {
                    var element = new XElement(W + "mailMerge", Value("mainDocumentType", Types.First(t => t.Type == merge.MainDocumentType).Name));
                    if (merge.DataSource != null)
                    {
                        rels.Root.Add(Relationship("rId1", SourceType, new Uri(merge.DataSource.Name).AbsoluteUri, true));
                        element.Add(new XElement(W + "linkToQuery"), Value("dataType", "native"), Value("connectString", merge.DataSource.ConnectString),
                            Value("query", merge.DataSource.QueryString), new XElement(W + "dataSource", new XAttribute(R + "id", "rId1")));
                    }
                    if (!string.IsNullOrEmpty(merge.MailAddressFieldName)) element.Add(Value("addressFieldName", merge.MailAddressFieldName));
                    settings.Root.AddFirst(element);
                }
                Store(zip, "word/settings.xml", settings);
                // The stub rebuilds settings.xml.rels so that it holds only the data source link,
                // which drops any other relationship that part had. Word keeps the settings part's
                // other links, such as an attached template.
                Store(zip, "word/_rels/settings.xml.rels", rels);
            }
        }

        private static XElement Value(string name, string value) => new XElement(W + name, new XAttribute(W + "val", value ?? string.Empty));

        private static XElement Relationship(string id, string type, string target, bool external) => new XElement(Rels + "Relationship",
            new XAttribute("Id", id), new XAttribute("Type", type), new XAttribute("Target", target), external ? new XAttribute("TargetMode", "External") : null);

        /// <summary>The mail merge settings of a Word file, as Word restores them on opening.</summary>
        public static void Read(MailMerge merge, string path)
        {
            if (!DocxReader.IsWordFile(path)) return;
            using (var zip = ZipFile.OpenRead(path))
            {
                var element = DocxReader.Load(zip, "word/settings.xml")?.Root.Element(W + "mailMerge");
                if (element == null) return;
                string ValueOf(string name) => (string)element.Element(W + name)?.Attribute(W + "val");
                merge.MainDocumentType = Types.FirstOrDefault(t => t.Name == ValueOf("mainDocumentType")).Type;
                merge.MailAddressFieldName = ValueOf("addressFieldName");
                var id = (string)element.Element(W + "dataSource")?.Attribute(R + "id");
                var target = (string)DocxReader.Load(zip, "word/_rels/settings.xml.rels")?.Root.Elements(Rels + "Relationship").FirstOrDefault(r => (string)r.Attribute("Id") == id)?.Attribute("Target");
                if (target != null)
                    merge.SetDataSource(new MailMergeDataSource(new Uri(target).LocalPath, ValueOf("connectString"), ValueOf("query")));
            }
        }
    }

    public partial class MailMerge
    {
        internal void SetDataSource(MailMergeDataSource source) => DataSource = source;
    }
}
