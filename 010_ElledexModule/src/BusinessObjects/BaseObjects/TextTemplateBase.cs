/*
 * Abstract named text template with a color and unlimited-length HTML rich text, displayed by its
 * Name.
 */
using System.Drawing;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Model;
using DevExpress.Persistent.Base;
using DevExpress.Xpo;
using DomainComponents.Common;
using Elledex.Xpo.Persistent;

namespace Elledex.Module.BusinessObjects.BaseObjects;

[NonPersistent]
public abstract class TextTemplateBase : SimpleDescriptionBaseObjectOid
{
	private Color _color;

	private string _Text;

	public TextTemplateBase(Session session)
		: base(session)
	{
	}

	public override void AfterConstruction()
	{
		base.AfterConstruction();
	}

	[XafDisplayName("Farbe")]
	[ValueConverter(typeof(ColorToIntConverter))]
	public Color Color
	{
		get
		{
			return _color;
		}
		set
		{
			SetPropertyValue("Color", ref _color, value);
		}
	}

	/// <summary>
	/// Size(-1) maps to an unlimited-length column; the rich-text editor keeps its document as
	/// HTML.
	/// </summary>
	[Size(-1)]
	[EditorAlias("RichTextPropertyEditor")]
	[ModelDefault("DocumentStorageFormat", "Html")]
	[VisibleInLookupListView(true)]
	[VisibleInListView(true)]
	public string Text
	{
		get
		{
			return _Text;
		}
		set
		{
			SetPropertyValue("Text", ref _Text, value);
		}
	}

	public override string ToString()
	{
		return base.Name;
	}
}
