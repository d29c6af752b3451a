// Stand-in for the DevExpress rich-text document's Word files (DevExpress.XtraRichEdit): fields ("{CODE ...}" in the
// text) are written as Word fields, title, subject, creation time and custom properties as the package's document properties.
using System;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using DevExpress.XtraRichEdit.API.Native;

namespace DevExpress.XtraRichEdit
{
    internal static partial class OpenXmlText
    {
        /// <summary>
        /// Any braces whose content starts with two or more capital letters become a field in this
        /// stub; the library treats braces typed into text as plain text.
        /// </summary>
        private static readonly Regex FieldCode = new Regex(@"\{\s*([A-Z][A-Z]+\b[^{}]*)\}");
        private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/", DcTerms = "http://purl.org/dc/terms/",
            Custom = "http://schemas.openxmlformats.org/officeDocument/2006/custom-properties",
            Vt = "http://schemas.openxmlformats.org/officeDocument/2006/docPropsVTypes";

        /// <summary>Text runs, with each field as Word writes it: begin, instruction, end.</summary>
        private static void AppendRuns(StringBuilder body, string text)
        {
            int at = 0;
            foreach (Match m in FieldCode.Matches(text).Cast<Match>().Append(null))
            {
                var part = m == null ? text.Substring(at) : text.Substring(at, m.Index - at);
                if (part.Length > 0) body.Append("<w:r><w:t xml:space=\"preserve\">").Append(SecurityElement.Escape(part)).Append("</w:t></w:r>");
                if (m == null) break;
                // Only begin, instruction and end are written, with no separate mark and no
                // result, unlike the library, which also stores the field's result.
                body.Append("<w:r><w:fldChar w:fldCharType=\"begin\"/></w:r><w:r><w:instrText xml:space=\"preserve\"> ")
                    .Append(SecurityElement.Escape(m.Groups[1].Value.Trim())).Append(" </w:instrText></w:r><w:r><w:fldChar w:fldCharType=\"end\"/></w:r>");
                at = m.Index + m.Length;
            }
        }

        private static void WriteProperties(ZipArchive zip, Document document)
        {
            var p = document.DocumentProperties;
            var core = new XElement(XName.Get("coreProperties", "http://schemas.openxmlformats.org/package/2006/metadata/core-properties"),
                new XAttribute(XNamespace.Xmlns + "dc", Dc), new XAttribute(XNamespace.Xmlns + "dcterms", DcTerms),
                new XElement(Dc + "title", p.Title ?? string.Empty), new XElement(Dc + "subject", p.Subject ?? string.Empty),
                new XElement(DcTerms + "created", p.Created.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ")));
            var custom = new XElement(Custom + "Properties", new XAttribute(XNamespace.Xmlns + "vt", Vt),
                document.CustomProperties.Names.Select((name, i) => new XElement(Custom + "property",
                    new XAttribute("fmtid", "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}"), new XAttribute("pid", i + 2), new XAttribute("name", name),
                    new XElement(Vt + "lpwstr", Convert.ToString(document.CustomProperties[name], CultureInfo.InvariantCulture) ?? string.Empty))));
            foreach (var (name, xml) in new[] { ("docProps/core.xml", core), ("docProps/custom.xml", custom) })
                using (var stream = zip.CreateEntry(name).Open()) xml.Save(stream);
        }

        /// <summary>Reads the title, subject, creation time and custom properties of a Word package.</summary>
        public static void ReadProperties(Document document, byte[] data)
        {
            using var zip = new ZipArchive(new System.IO.MemoryStream(data), ZipArchiveMode.Read);
            XElement Load(string name)
            {
                using var stream = zip.GetEntry(name)?.Open();
                return stream == null ? null : XElement.Load(stream);
            }
            var core = Load("docProps/core.xml");
            if (core != null)
            {
                document.DocumentProperties.Title = (string)core.Element(Dc + "title");
                document.DocumentProperties.Subject = (string)core.Element(Dc + "subject");
                if (DateTime.TryParse((string)core.Element(DcTerms + "created"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var created))
                    document.DocumentProperties.Created = created.ToLocalTime();
            }
            foreach (var property in Load("docProps/custom.xml")?.Elements(Custom + "property") ?? Enumerable.Empty<XElement>())
                document.CustomProperties[(string)property.Attribute("name")] = property.Elements().FirstOrDefault()?.Value;
        }
    }
}
