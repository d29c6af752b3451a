/*
 * Stores a named, serialized view layout for a view ID and target object type, together with an
 * owner ID and two sharing flags. It is kept as an XPO object whose technical fields are hidden
 * from every XAF UI surface.
 */
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Utils;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.Validation;
using DevExpress.Xpo;
using Elledex.Xpo.Persistent;

namespace Elledex.Module.BusinessObjects;

[XafDisplayName("Ansicht")]
public class ViewSettingsStore : ElledexBaseObjectGuid
{
    public ViewSettingsStore(Session session)
        : base(session)
    {
    }

    private bool isSharedSameType;
    private Type _targetObjectType;

    /// <summary>
    /// Size(-1) maps the column to unlimited length, so long layout XML fits without truncation.
    /// </summary>
    [VisibleInDashboards(false)]
    [VisibleInDetailView(false)]
    [VisibleInListView(false)]
    [VisibleInLookupListView(false)]
    [VisibleInReports(false)]
    [Size(-1)]
    public string Xml
    {
        get => _xml;
        set => SetPropertyValue(nameof(Xml), ref _xml, value);
    }
    string _xml;

    /// <summary>
    /// The validation rule blocks saving any record whose Name is empty.
    /// </summary>
    [RuleRequiredField(DefaultContexts.Save)]
    public string Name
    {
        get => _name;
        set => SetPropertyValue(nameof(Name), ref _name, value);   
    }
    private string _name;

    /// <summary>
    /// The owner is kept as a plain string ID rather than an object reference, and like Xml and
    /// ViewId it never appears in views or reports.
    /// </summary>
    [VisibleInDashboards(false)]
    [VisibleInDetailView(false)]
    [VisibleInListView(false)]
    [VisibleInLookupListView(false)]
    [VisibleInReports(false)]
    public string OwnerId {
        get => _ownerId; 
        set => SetPropertyValue(nameof(OwnerId), ref _ownerId, value); 
    }
    private string _ownerId;

    [XafDisplayName("Zentrale Ansicht")]
    public bool IsShared
    {
        get => _isShared; 
        set => SetPropertyValue(nameof(IsShared), ref _isShared, value); 
    }
    private bool _isShared;

    [XafDisplayName("Für alle Ansichten gleichen Typs")]
    public bool IsSharedSameType
    {
        get => isSharedSameType;
        set => SetPropertyValue(nameof(IsSharedSameType), ref isSharedSameType, value);
    }

    [VisibleInDashboards(false)]
    [VisibleInDetailView(false)]
    [VisibleInListView(false)]
    [VisibleInLookupListView(false)]
    [VisibleInReports(false)]
    public string ViewId
    {
        get => _viewId;
        set => SetPropertyValue(nameof(ViewId), ref _viewId, value);
    }
    private string _viewId;

    /// <summary>
    /// The converter lets XPO persist the Type as a string column and turn it back into a Type on
    /// load.
    /// </summary>
    [ValueConverter(typeof(TypeToStringConverter))]
    [VisibleInDashboards(false)]
    [VisibleInDetailView(false)]
    [VisibleInListView(false)]
    [VisibleInLookupListView(false)]
    [VisibleInReports(false)]
    public Type TargetObjectType
    {
        get => _targetObjectType;
        set => SetPropertyValue(nameof(TargetObjectType), ref _targetObjectType, value);
    }
}
