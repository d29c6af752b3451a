/*
 * How a file is attached to an email: not at all, as the original file or as a PDF, with labels
 * and icons.
 */
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Model;
using DevExpress.Persistent.Base;
using Elledex.Module.Attributes;

namespace Elledex.Module.BusinessObjects;

public enum EmailAttachmentTyp
{
	[XafDisplayName("")]
	None,
	[ImageName("hyperlink")]
	[XafDisplayName("Original")]
	File,
	[ImageName("documentpdf")]
	[XafDisplayName("PDF")]
	PDF
}
