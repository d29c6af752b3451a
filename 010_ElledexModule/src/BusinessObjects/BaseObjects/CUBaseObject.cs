/*
 * Base business object that stamps who created, changed and deleted a record, and when.
 * AfterConstruction fills the creation fields, OnSaving refreshes the update fields and OnDeleting
 * records the deletion. Each of them resolves the user through the CurrentUserId criteria
 * function. The static IsImportActive flag is shared by all instances and skips the user lookup,
 * the update stamps and the deletion stamps. ItemStatusText renders the change and creation stamps
 * as one read-only line.
 */
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Filtering;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Xpo;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl.PermissionPolicy;
using DevExpress.Xpo;
using Elledex.Xpo.Persistent;
using Elledex.Module.BusinessObjects.MasterData;

namespace Elledex.Module.BusinessObjects.BaseObjects;

[NonPersistent]
public class CUBaseObject : ElledexBaseObjectGuid
{
	/// <summary>
	/// Static and process-wide: while true, GetCurrentUser returns null, and save and delete leave
	/// the audit fields untouched.
	/// </summary>
	public static bool IsImportActive;

	private ApplicationUser _createdBy;

	private DateTime _createdOn;

	private ApplicationUser _updatedBy;

	private DateTime _updatedOn;

	private DateTime _deletedOn;

	private ApplicationUser _deletedBy;

	private readonly string defaultItemStatusTextPathFormat = "Geändert am: {UpdatedOn} von {UpdatedBy} | Erstellt am: {CreatedOn} von {CreatedBy}";

	public CUBaseObject(Session session) : base(session) {
		// Uses merge-and-reload on optimistic locking conflicts; UpdatedBy and UpdatedOn are
		// marked to be ignored in such merges.
		base.Session.OptimisticLockingReadBehavior = OptimisticLockingReadBehavior.MergeCollisionReload;
	}

	public ApplicationUser GetCurrentUser()
	{
		if (IsImportActive)
		{
			return null;
		}
		// Only looks the user up when the CurrentUserId criteria function is registered; otherwise
		// returns null.
		if (CriteriaOperator.GetCustomFunction("CurrentUserId") != null)
		{
			// A PermissionPolicyUser that is not an ApplicationUser also yields null through the
			// as cast.
			return base.Session.FindObject<PermissionPolicyUser>(CriteriaOperator.Parse("[Oid] = CurrentUserId()")) as ApplicationUser;
		}
		return null;
	}

	public override void AfterConstruction()
	{
		base.AfterConstruction();
		// Not guarded by IsImportActive: CreatedOn is always stamped, while CreatedBy becomes null
		// during imports.
		CreatedOn = DateTime.Now;
		CreatedBy = GetCurrentUser();
	}

	protected override void OnSaving()
	{
		if (IsImportActive)
		{
			base.OnSaving();
			return;
		}
		// Stamps before base.OnSaving so the new values are part of the save.
		SetUpdatedProperties();
		base.OnSaving();
	}

	/// <summary>
	/// Writes UpdatedOn and UpdatedBy through SecuredPropertySetter's bypass call rather than the
	/// property setters, and does nothing while an import runs.
	/// </summary>
	public void SetUpdatedProperties()
	{
		if (!IsImportActive)
		{
			SecuredPropertySetter.SetPropertyValueWithSecurityBypass(this, "UpdatedOn", DateTime.Now);
			SecuredPropertySetter.SetPropertyValueWithSecurityBypass(this, "UpdatedBy", GetCurrentUser());
		}
	}

	protected override void OnDeleting()
	{
		if (IsImportActive)
		{
			base.OnDeleting();
			return;
		}
		// Deletion stamps are set before base.OnDeleting and stay hidden in all views.
		DeletedOn = DateTime.Now;
		DeletedBy = GetCurrentUser();
		base.OnDeleting();
	}

	[XafDisplayName("Erstellt von")]
	[NonCloneable]
	[ModelDefault("AllowEdit", "False")]
	[EditorAlias("DefaultPropertyEditor")]
	[SearchMemberOptions(SearchMemberMode.Include)]
	public ApplicationUser CreatedBy
	{
		get
		{
			return _createdBy;
		}
		set
		{
			SetPropertyValue("CreatedBy", ref _createdBy, value);
		}
	}

	[XafDisplayName("Erstellt am")]
	[NonCloneable]
	[ModelDefault("AllowEdit", "False")]
	[ModelDefault("DisplayFormat", "G")]
	[EditorAlias("DefaultPropertyEditor")]
	public DateTime CreatedOn
	{
		get
		{
			return _createdOn;
		}
		set
		{
			SetPropertyValue("CreatedOn", ref _createdOn, value);
		}
	}

	[XafDisplayName("Geändert von")]
	[NonCloneable]
	[ModelDefault("AllowEdit", "False")]
	[EditorAlias("DefaultPropertyEditor")]
	[SearchMemberOptions(SearchMemberMode.Include)]
	[MergeCollisionBehavior(OptimisticLockingReadMergeBehavior.Ignore)]
	public ApplicationUser UpdatedBy
	{
		get
		{
			return _updatedBy;
		}
		set
		{
			SetPropertyValue("UpdatedBy", ref _updatedBy, value);
		}
	}

	[XafDisplayName("Geändert am")]
	[NonCloneable]
	[ModelDefault("AllowEdit", "False")]
	[ModelDefault("DisplayFormat", "G")]
	[EditorAlias("DefaultPropertyEditor")]
	[MergeCollisionBehavior(OptimisticLockingReadMergeBehavior.Ignore)]
	public DateTime UpdatedOn
	{
		get
		{
			return _updatedOn;
		}
		set
		{
			SetPropertyValue("UpdatedOn", ref _updatedOn, value);
		}
	}

	[NonCloneable]
	[EditorAlias("DefaultPropertyEditor")]
	[ModelDefault("AllowEdit", "False")]
	[VisibleInDetailView(false)]
	[VisibleInListView(false)]
	[VisibleInLookupListView(false)]
	public DateTime DeletedOn
	{
		get
		{
			return _deletedOn;
		}
		set
		{
			SetPropertyValue("DeletedOn", ref _deletedOn, value);
		}
	}

	[NonCloneable]
	[EditorAlias("DefaultPropertyEditor")]
	[ModelDefault("AllowEdit", "False")]
	[VisibleInDetailView(false)]
	[VisibleInListView(false)]
	[VisibleInLookupListView(false)]
	[SearchMemberOptions(SearchMemberMode.Include)]
	public ApplicationUser DeletedBy
	{
		get
		{
			return _deletedBy;
		}
		set
		{
			SetPropertyValue("DeletedBy", ref _deletedBy, value);
		}
	}

	[NonCloneable]
	[XafDisplayName("Status Text")]
	[EditorAlias("DefaultPropertyEditor")]
	[ModelDefault("AllowEdit", "False")]
	[VisibleInDetailView(true)]
	[VisibleInListView(false)]
	[VisibleInLookupListView(false)]
	[SearchMemberOptions(SearchMemberMode.Include)]
	public string ItemStatusText
	{
		get
		{
			// Placeholders resolve against this object's properties; an empty entry is dropped
			// together with its delimiter.
			return ObjectFormatter.Format(defaultItemStatusTextPathFormat, this, EmptyEntriesMode.RemoveDelimiterWhenEntryIsEmpty);
		}
	}
}
