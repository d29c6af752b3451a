/*
 * Stored per-user settings for exporting contacts to a contact folder. A criteria string, built in
 * a popup criteria editor, filters Contact objects. The target folder is kept as a path plus store
 * and entry identifiers, each up to 1000 characters.
 */
using System.ComponentModel;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Editors;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Xpo;
using Elledex.Module.BusinessObjects.MasterData;

namespace Elledex.Module.BusinessObjects;

/// <summary>
/// With deferred deletion off, deleting a record removes its row instead of marking it as deleted.
/// </summary>
[DeferredDeletion(false)]
[ImageName("OutlookExport")]
public class ContactExportToOutlookSettings : BaseObject
{
    public ContactExportToOutlookSettings(Session session) : base(session) { }

    private string? _folderEntryId;
    private string? _folderStoreId;
    private string? _outlookContactFolderPath;
    private ApplicationUser? _user;
    private string? criterion;

    /// <summary>
    /// Hidden from the detail view, so the owning user is set by code rather than by the user.
    /// </summary>
    [VisibleInDetailView(false)]
    public ApplicationUser? User
    {
        get => _user;
        set => SetPropertyValue(nameof(User), ref _user, value);
    }

    /// <summary>
    /// Always returns typeof(Contact). CriteriaOptions on Criterion refers to it by name, so the
    /// criteria editor offers Contact's properties. Browsable(false) hides it from the views.
    /// </summary>
    [TypeConverter(typeof(LocalizedClassInfoTypeConverter))]
    [ImmediatePostData]
    [Browsable(false)]
    public Type ObjectType => typeof(Contact);

    /// <summary>
    /// Stored with unlimited size, because criteria text has no fixed length.
    /// </summary>
    [CriteriaOptions(nameof(ObjectType))]
    [Size(SizeAttribute.Unlimited)]
    [EditorAlias("PopupCriteriaPropertyEditor")]
    [XafDisplayName("Filter")]
    public string? Criterion
    {
        get => criterion;
        set => SetPropertyValue(nameof(Criterion), ref criterion, value);
    }

    [Size(1000)]
    public string? OutlookContactFolderPath
    {
        get => _outlookContactFolderPath;
        set => SetPropertyValue(nameof(OutlookContactFolderPath), ref _outlookContactFolderPath, value);
    }

    [Size(1000)]
    public string? FolderStoreId
    {
        get => _folderStoreId;
        set => SetPropertyValue(nameof(FolderStoreId), ref _folderStoreId, value);
    }

    [Size(1000)]
    public string? FolderEntryId
    {
        get => _folderEntryId;
        set => SetPropertyValue(nameof(FolderEntryId), ref _folderEntryId, value);
    }
}
