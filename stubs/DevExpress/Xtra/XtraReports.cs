// Stand-in for DevExpress reports (DevExpress.XtraReports.UI, .Native.Parameters): only the members Elledex calls.
// Plain stand-ins: reports are not rendered.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace DevExpress.XtraReports.UI
{
    /// <summary>A band of a report (detail, header, footer ...).</summary>
    public partial class Band : Component
    {
        public string Name { get; set; }
        public bool Visible { get; set; } = true;
    }

    /// <summary>A nested band that lists the rows of DataMember, filtered by FilterString.</summary>
    public partial class DetailReportBand : Band
    {
        public string DataMember { get; set; }
        public string FilterString { get; set; }
        public object DataSource { get; set; }
    }

    public partial class BandCollection : Collection<Band> { }

    /// <summary>A report definition. Layouts are not loaded or rendered; exports contain the report name only.</summary>
    public partial class XtraReport : Component
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public BandCollection Bands { get; } = new BandCollection();
        public object DataSource { get; set; }
        public string DataMember { get; set; }
        public string FilterString { get; set; }

        /// <summary>
        /// Empty in this stub, unlike DevExpress, where CreateDocument builds the report's pages
        /// from its bands and data source; here nothing is generated, so the exports below never
        /// depend on it having been called.
        /// </summary>
        public void CreateDocument() { }

        public void ExportToHtml(Stream stream, DevExpress.XtraPrinting.HtmlExportOptions options)
        {
            string title = WebUtility.HtmlEncode(DisplayName ?? Name ?? string.Empty);
            // The options argument is ignored: the markup is always encoded with Encoding.Default,
            // and options.CharacterSet is not applied as it would be by DevExpress.
            var bytes = Encoding.Default.GetBytes($"<html><head><title>{title}</title></head><body><h1>{title}</h1></body></html>");
            stream.Write(bytes, 0, bytes.Length);
        }

        public void ExportToHtml(string path, DevExpress.XtraPrinting.HtmlExportOptions options)
        {
            using var stream = File.Create(path);
            ExportToHtml(stream, options);
        }

        public void ExportToPdf(Stream stream) => DevExpress.XtraPrinting.SimplePdfWriter.Write(stream, DisplayName ?? Name, new DevExpress.XtraPrinting.PdfExportOptions());

        public void ExportToPdf(string path)
        {
            using var stream = File.Create(path);
            ExportToPdf(stream);
        }
    }
}

namespace DevExpress.XtraPrinting
{

    public partial class HtmlExportOptions : ExportOptionsBase
    {
        public bool UseHRefHyperlinks { get; set; }
        public bool RemoveSecondarySymbols { get; set; }
        public bool ExportWatermarks { get; set; } = true;
        public string Title { get; set; }
        public string CharacterSet { get; set; } = "utf-8";
    }
}

namespace DevExpress.XtraScheduler.Xml
{
    using System.Xml;

    /// <summary>Reads an object from an XML node.</summary>
    public abstract partial class ObjectXmlLoader
    {
        protected ObjectXmlLoader(XmlNode root) { Root = root; }

        protected XmlNode Root { get; }

        public abstract object ObjectFromXml();
    }

    /// <summary>Reads one resource id of an appointment: &lt;ResourceId Type="System.Guid" Value="..."/&gt;.</summary>
    public partial class AppointmentResourceIdXmlLoader : ObjectXmlLoader
    {
        public AppointmentResourceIdXmlLoader(XmlNode root) : base(root) { }

        public override object ObjectFromXml()
        {
            string value = Root?.Attributes?["Value"]?.Value ?? Root?.InnerText;
            string typeName = Root?.Attributes?["Type"]?.Value;
            if (value == null) return null;
            Type type = typeName != null ? Type.GetType(typeName, false) : null;
            if (type == typeof(Guid)) return Guid.TryParse(value, out var g) ? g : (object)null;
            if (type != null && type != typeof(string) && typeof(IConvertible).IsAssignableFrom(type))
            {
                try { return Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture); }
                catch (FormatException) { return value; }
            }
            return value;
        }
    }
}
