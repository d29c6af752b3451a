using DevExpress.ExpressApp;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Model;
using DevExpress.Persistent.Base;

namespace Elledex.Module.Controllers;

/// <summary>
/// Input for a new Azure DevOps work item, entered in a detail view before the item is created.
/// The description is edited as rich text and sent to DevOps as HTML (System.Description).
/// </summary>
[DomainComponent]
public class DevOpsWorkItemInputObject
{
    /// <summary>The work item description as HTML; images pasted into the editor stay embedded.</summary>
    [XafDisplayName("Beschreibung")]
    [EditorAlias("RichTextPropertyEditor")]
    [ModelDefault("DocumentStorageFormat", "Html")]
    public string Description { get; set; }
}
