/*
 * Defines the persisted user record for the XPO/XAF security system, along with its login-info
 * child records, a dictionary-word entity and six index-preset entities. ApplicationUser extends
 * PermissionPolicyUser with personal, contact and display fields. It computes its display names
 * through persistent-alias criteria, and it implements the interface members needed for external
 * logins, lockout, e-mail recipients and resources. Its login records are ApplicationUserLoginInfo
 * objects joined through the "User-LoginInfo" association; CreateUserLoginInfo creates them and
 * the user owns them as an aggregate. Validation and appearance rules keyed on
 * ElledexAdminUserName block deleting, saving and editing that one account, and each preset class
 * adds one unique lookup to the IndexPresetsBase table.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.ConditionalAppearance;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Filtering;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Security;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.Base.General;
using DevExpress.Persistent.BaseImpl.PermissionPolicy;
using DevExpress.Persistent.Validation;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using Elledex.Module.BusinessObjects.BaseObjects;
using Elledex.Xpo;
using Llamachant.ExpressApp.Module;
using Microsoft.Extensions.DependencyInjection;
using CompuMaster.Extensions;
using CompuMaster.PGK.Extensions;
using DomainComponents.Common;

namespace Elledex.Module.BusinessObjects.MasterData;
/// <summary>
/// ParentTable mapping stores these columns in the base user table instead of a separate one. Both
/// RuleCriteria compare UserName with ElledexAdminUserName, so deleting or saving the record whose
/// UserName equals that constant fails with an error. The Appearance rule disables every
/// detail-view editor for it. Any other user name passes all three rules.
/// </summary>
[MapInheritance(MapInheritanceType.ParentTable)]
[XafDisplayName("Elledexbenutzer")]
[DefaultProperty(nameof(DisplayName))]
[ObjectCaptionFormat("{0:DisplayName} - {0:UserName}")]
[ListViewFindPanel(true)]
[DefaultListViewOptions(MasterDetailMode.ListViewOnly, false,
    NewItemRowPosition.None)]
[ListViewAutoFilterRow(true)]
[RuleCriteria("PreventDeleteElledex-AdminUser", DefaultContexts.Delete, "[UserName] != '" + ElledexAdminUserName + "'",
    CustomMessageTemplate = "Cannot remove this user.", ResultType = ValidationResultType.Error)]
[RuleCriteria("PreventEditElledex-AdminUser", DefaultContexts.Save, "[UserName] != '" + ElledexAdminUserName + "'",
    CustomMessageTemplate = "Cannot edit this user.", ResultType = ValidationResultType.Error)]
[Appearance("DisableElledexAdminUserEditors", Enabled = false, TargetItems = "*", Context = "DetailView",
    Criteria = "[UserName] == '" + ElledexAdminUserName + "'")]
public class ApplicationUser : PermissionPolicyUser, IOAuthSecurityUser, ISecurityUserWithLoginInfo, ISecurityUserLockout,
    IEmailRecipient, IResource
{
    /// <summary>
    /// Embedded in single quotes inside the criteria strings above and in the filter below, so
    /// changing it changes which account those rules protect; a value containing a quote would
    /// break the criteria syntax.
    /// </summary>
    public const string ElledexAdminUserName = "Elledex-Admin";
    
    /// <summary>
    /// Provides a filter expression that selects active users, excluding the administrative accounts by user name.
    /// </summary>
    public const string IsActiveAndNoAdminUserFilter = "IsActive = true And Not UserName in ('Admin', 'Administrator', '" + ElledexAdminUserName + "')";
    /// <summary>
    /// Session constructor that XPO uses both for new objects and for objects loaded from the
    /// database.
    /// </summary>
    public ApplicationUser(Session session) : base(session)
    {
    }
    
    /// <summary>
    /// XPO calls AfterConstruction only for newly created objects, not for loaded ones, so
    /// per-record defaults belong here; it currently only runs the base logic.
    /// </summary>
    public override void AfterConstruction()
    {
        base.AfterConstruction();
    }

    /// <summary>
    /// Hidden from the UI; the security system reads and writes it through ISecurityUserLockout
    /// together with LockoutEnd.
    /// </summary>
    [Browsable(false)]
    public int AccessFailedCount
    {
        get { return _accessFailedCount; }
        set { SetPropertyValue(nameof(AccessFailedCount), ref _accessFailedCount, value); }
    }
    private int _accessFailedCount;
    [Browsable(false)]
    public DateTime LockoutEnd
    {
        get { return _lockoutEnd; }
        set { SetPropertyValue(nameof(LockoutEnd), ref _lockoutEnd, value); }
    }
    /// <summary>
    /// Holds DateTime.MinValue on a new user until the lockout logic assigns a value.
    /// </summary>
    private DateTime _lockoutEnd;

    /// <summary>
    /// Aggregated makes the login records part of the user, so they are deleted with it. The
    /// association name must match the one on ApplicationUserLoginInfo.User, which is the other end
    /// of this link.
    /// </summary>
    [DevExpress.Xpo.Aggregated, DevExpress.Xpo.Association("User-LoginInfo"), Browsable(false)]
    public XPCollection<ApplicationUserLoginInfo> LoginInfo
    {
        get { return GetCollection<ApplicationUserLoginInfo>(nameof(LoginInfo)); }
    }

    /// <summary>
    /// Exposes the same LoginInfo collection under the interface type; every element implements
    /// ISecurityUserLoginInfo, so OfType drops nothing.
    /// </summary>
    IEnumerable<ISecurityUserLoginInfo> IOAuthSecurityUser.UserLogins
    {
        get { return LoginInfo.OfType<ISecurityUserLoginInfo>(); }
    }

    /// <summary>
    /// Creates the record in this user's Session so it is saved in the same unit of work as the
    /// user. Assigning User adds it to LoginInfo through the association, and nothing is committed
    /// here.
    /// </summary>
    ISecurityUserLoginInfo ISecurityUserWithLoginInfo.CreateUserLoginInfo(string loginProviderName, string providerUserKey)
    {
        var result = new ApplicationUserLoginInfo(Session)
        {
            LoginProviderName = loginProviderName, ProviderUserKey = providerUserKey, User = this
        };
        return result;
    }

    [Size(50)]
    [XafDisplayName("Nebenstelle")]
    public string PhoneExtension
    {
        get { return _phoneExtension; }
        set { SetPropertyValue(nameof(PhoneExtension), ref _phoneExtension, value); }
    }
    private string _phoneExtension;

    /// <summary>
    /// The predefined values are offered as suggestions, not enforced. GetLetterTitle looks for
    /// these words inside Title, and ImmediatePostData sends edits to the object at once so that
    /// dependent values can refresh.
    /// </summary>
    [Size(10)]
    [XafDisplayName("Anrede")]
    [ModelDefault("PredefinedValues", "Frau;Herr")]
    [ImmediatePostData]
    public string Title
    {
        get { return _title; }
        set { SetPropertyValue(nameof(Title), ref _title, value); }
    }

    [Size(100)]
    [XafDisplayName("Vorname")]
    [ImmediatePostData]
    public string FirstName
    {
        get { return _firstName; }
        set { SetPropertyValue(nameof(FirstName), ref _firstName, value); }
    }

    [Size(100)]
    [XafDisplayName("Nachname")]
    [ImmediatePostData]
    public string LastName
    {
        get { return _lastName; }
        set { SetPropertyValue(nameof(LastName), ref _lastName, value); }
    }

    /// <summary>
    /// Trace: FirstName "A" and LastName "B" give "B, A"; an empty FirstName with LastName "B"
    /// gives "B"; both empty gives UserName. Because it is a criteria alias, it can also be
    /// searched and sorted in the database.
    /// </summary>
    [PersistentAlias(@"Iif(Not IsNullOrEmpty(concat(FirstName, LastName)), Iif(IsNullOrEmpty(FirstName), LastName, concat(LastName,', ', FirstName)), UserName)")]
    [SearchMemberOptions(SearchMemberMode.Include)]
    [VisibleInDetailView(false)]
    [XafDisplayName("Nachname, Vorname")]
    public string LastNameFirstName => EvaluateAlias(nameof(LastNameFirstName)) as string;

    /// <summary>
    /// Same branches as LastNameFirstName but in reading order: "A" and "B" give "A B", and both
    /// empty falls back to UserName.
    /// </summary>
    [PersistentAlias(@"Iif(Not IsNullOrEmpty(concat(FirstName, LastName)), Iif(IsNullOrEmpty(FirstName), LastName, concat(FirstName, ' ', LastName)), UserName)")]
    [SearchMemberOptions(SearchMemberMode.Include)]
    [VisibleInDetailView(false)]
    [XafDisplayName("Vorname Nachname")]
    public string FirstNameLastName => EvaluateAlias(nameof(FirstNameLastName)) as string;

    /// <summary>
    /// Resolves through the FirstNameLastName alias. This is the DefaultProperty and the first part
    /// of the object caption, so it drives lookups and titles.
    /// </summary>
    [PersistentAlias(@"FirstNameLastName")]
    [SearchMemberOptions(SearchMemberMode.Include)]
    [NonCloneable()]
    [XafDisplayName("Anzeigename")]
    public string DisplayName => EvaluateAlias(nameof(DisplayName)) as string; //avoid "FirstNameLastName" in DisplayName name to NOT confuse LookupEditors!

    [Size(10)]
    [XafDisplayName("Kurzzeichen")]
    public string ShortName
    {
        get { return _shortName; }
        set { SetPropertyValue(nameof(ShortName), ref _shortName, value); }
    }

    [Size(200)]
    [XafDisplayName("Firma")]
    [ImmediatePostData]
    public string CompanyName
    {
        get { return _companyName; }
        set { SetPropertyValue(nameof(CompanyName), ref _companyName, value); }
    }

    [Size(100)]
    [XafDisplayName("Abteilung")]
    public string Department
    {
        get { return _department; }
        set { SetPropertyValue(nameof(Department), ref _department, value); }
    }

    [XafDisplayName("Position")]
    public JobTitle JobTitle
    {
        get { return _jobTitle; }
        set { SetPropertyValue(nameof(JobTitle), ref _jobTitle, value); }
    }

    [XafDisplayName("Telefon geschäftlich")]
    [Size(100)]
    public string BusinessTelephoneNumber
    {
        get { return _businessTelephoneNumber; }
        set { SetPropertyValue(nameof(BusinessTelephoneNumber), ref _businessTelephoneNumber, value); }
        
    }

    [XafDisplayName("Mobiltelefon")]
    [Size(100)]
    public string MobileTelephoneNumber
    {
        get { return _mobileTelephoneNumber; }
        set { SetPropertyValue(nameof(MobileTelephoneNumber), ref _mobileTelephoneNumber, value); }
    }

    [XafDisplayName("E-Mail")]
    [Size(100)]
    public string EmailAddress
    {
        get { return _emailAddress; }
        set { SetPropertyValue(nameof(EmailAddress), ref _emailAddress, value); }
    }

    [XafDisplayName("Fax")]
    [Size(100)]
    public string FaxNumber
    {
        get { return _faxNumber; }
        set { SetPropertyValue(nameof(FaxNumber), ref _faxNumber, value); }
    }

    /// <summary>
    /// Aggregated makes the address owned by this user, so it is saved and deleted with it rather
    /// than shared as an independent record.
    /// </summary>
    [XafDisplayName("Adresse geschäftlich")]
    [DevExpress.Xpo.Aggregated, LookupEditorMode(LookupEditorMode.AllItemsWithSearch), ImmediatePostData]
    [ExpandObjectMembers(ExpandObjectMembers.Never)]
    public Address BusinessAddress
    {
        get { return _businessAddress; }
        set { SetPropertyValue(nameof(BusinessAddress), ref _businessAddress, value); }
    }
    /// <summary>
    /// Delayed loading fetches the image bytes only on first access instead of with the row. The
    /// value lives in XPO's delayed-property store, so there is no backing field.
    /// </summary>
    [XafDisplayName("Foto")]
    [ImageEditor(), Delayed(true)]
    [Size(SizeAttribute.Unlimited)]
    public byte[] Photo
    {
        get { return GetDelayedPropertyValue<byte[]>(nameof(Photo)); }
        set { SetDelayedPropertyValue<byte[]>(nameof(Photo), value); }
    }
        
    [Size(500)]
    [XafDisplayName("Kommentar")]
    [ImmediatePostData]
    public string Comment
    {
        get { return _comment; }
        set { SetPropertyValue(nameof(Comment), ref _comment, value); }
    }

    [EditorBrowsable(EditorBrowsableState.Never)]//allow property-based data import (otherwise ignored) - otherwise TECHNICAL important properties are hidden by EditorBrowsable.Never attribute
    [ModelDefault("AllowEdit", "False")]
    [Size(100)]
    [XafDisplayName("ForeignID")]
    [NonCloneable()]
    public string ForeignID {
        get { return _foreignID; }
        set { SetPropertyValue(nameof(ForeignID), ref _foreignID, value); }
    }

    [NonCloneable()]
    [Size(100)]
    [XafDisplayName("Standort")]
    public string OfficeLocation {
        get { return _officeLocation; }
        set { SetPropertyValue(nameof(OfficeLocation), ref _officeLocation, value); }
    }

    [XafDisplayName("Kostensatz")]
    public decimal CostRate
    {
        get { return _costRate; }
        set { SetPropertyValue(nameof(CostRate), ref _costRate, value); }
    }

    [NonCloneable()]
    [Size(100)]
    [XafDisplayName("Kein automatischer Login")]
    [Browsable(false)]
    public bool NoAutoLogin
    {
        get { return _noAutoLogin; }
        set { SetPropertyValue(nameof(NoAutoLogin), ref _noAutoLogin, value); }
    }
    private decimal _costRate;
    private JobTitle _jobTitle;
    private string _shortName;
    private string _faxNumber;
    private string _mobileTelephoneNumber;
    private string _emailAddress;
    private string _businessTelephoneNumber;
    private string _department;
    private Address _businessAddress;
    private string _title;
    private string _lastName;
    private string _firstName;
    private string _companyName;
    private string _comment;
    private string _foreignID;
    private string _officeLocation;
    private bool _noAutoLogin;

    /// <summary>
    /// Builds a single string on every read by joining role names with "; ", e.g. roles X and Y
    /// give "X; Y". A null Roles collection yields an empty string, and nothing is persisted.
    /// </summary>
    [XafDisplayName("Rollen")]
    public string RolesString
    {
        get
        {
            if (Roles == null)
            {
                return String.Empty;
            }
            return String.Join("; ", Roles.Select(r => r.Name));
        }
    }

    /// <summary>
    /// This flag and the following non-persistent members carry per-object status for an import run
    /// only. They exist in memory and are lost when the object is reloaded.
    /// </summary>
    [NonPersistent]
    [VisibleInListView(false), VisibleInDetailView(false)]
    [ToolTip("Nur für den AD-Import!")]
    public bool IsNewADUser { get; set; }

    [NonPersistent]
    [VisibleInListView(false), VisibleInDetailView(false)]
    [ToolTip("Nur für den AD-Import!")]
    public bool IsUpdatedADUser { get; set; }
    [NonPersistent]
    [VisibleInListView(false), VisibleInDetailView(false)]
    [ToolTip("Nur für den AD-Import!")]
    public bool IsDeletedFromAD { get; set; }
    [NonPersistent]
    [VisibleInListView(false), VisibleInDetailView(false)]
    [ToolTip("Nur für den AD-Import!")]
    public string NewRoles { get; set; }
    [NonPersistent]
    [VisibleInListView(false), VisibleInDetailView(false)]
    [ToolTip("Nur für den AD-Import!")]
    public string RemovedRoles { get; set; }
    [NonPersistent]
    [VisibleInListView(false), VisibleInDetailView(false)]
    [ToolTip("Nur für den AD-Import!")]
    public bool HasErrors { get; set; }
    
    /// <summary>
    /// Branch order matters. When both Title and LastName are empty, the result is "Hallo " +
    /// UserName. Otherwise a Title containing "Herr" wins over one containing "Frau". Any other
    /// title, or an empty title with LastName set, falls back to UserName. Title "Herr" with an
    /// empty LastName yields "Hallo Herr " followed by nothing.
    /// </summary>
    public string GetLetterTitle()
    {
        if (Title.IsEmpty() && LastName.IsEmpty())
            return "Hallo " + this.UserName;
        else if (this.Title.IsNotEmptyOrWhiteSpace() && this.Title.ContainsAny("Herr"))
            return "Hallo Herr " + this.LastName;
        else if (this.Title.IsNotEmptyOrWhiteSpace() && this.Title.ContainsAny("Frau"))
            return "Hallo Frau " + this.LastName;
        else
            return "Hallo " + this.UserName;
    }
    
    /// <summary>
    /// Returns only EmailAddress; no other address field is considered.
    /// </summary>
    public string GetEmailAddresssCurrentlyOnlyEmailAddress1()
    {
        return this.EmailAddress;
    }
    
    public XPBaseObject GetUnderlyingObject()
    {
        return this;
    }
    /// <summary>
    /// Explicit IEmailRecipient members forward to the public methods so that callers with either
    /// type get the same values.
    /// </summary>
    string IEmailRecipient.LetterTitle => GetLetterTitle();
    XPBaseObject IEmailRecipient.UnderlyingObject => GetUnderlyingObject();
    
    /// <summary>
    /// IResource identity is the XPO Oid key of this record.
    /// </summary>
    [Browsable(false)]
    public object Id => this.Oid;
    
    /// <summary>
    /// The getter evaluates the alias to DisplayName, which in turn resolves to FirstNameLastName.
    /// </summary>
    [PersistentAlias(nameof(DisplayName))]
    public string Caption
    {
        get { return EvaluateAlias(nameof(Caption)) as string; }
        set { value = ""; }
    }

    /// <summary>
    /// Converts Color to the OLE integer form with ColorTranslator for consumers that expect an
    /// integer colour.
    /// </summary>
    [Browsable(false)]
    public int OleColor => ColorTranslator.ToOle(Color);
    
    /// <summary>
    /// Stored through ColorToIntConverter and held in XPO's property store instead of a field.
    /// </summary>
    [ValueConverter(typeof(ColorToIntConverter))]
    public Color Color
    {
        get { return GetPropertyValue<Color>(nameof(Color)); }
        set { SetPropertyValue(nameof(Color), value); }
    }

    /// <summary>
    /// True when the user has no roles at all. As a criteria alias it is evaluated by XPO and can
    /// be used in filters and search.
    /// </summary>
    [XafDisplayName("Funktions-User")]
    [PersistentAlias("Roles.Count = 0")]
    [SearchMemberOptions(SearchMemberMode.Include)]
    [NonCloneable()]
    public bool IsFunctionalUser
    {
        get { return (bool)EvaluateAlias(nameof(IsFunctionalUser)); }
    }
    
    public bool IsAdminUser()
    {
        // This compares against "Admin" only. The Elledex admin account does not satisfy it.
        return this.UserName.EquivalentTo("Admin");
    }

    /// <summary>
    /// We need a special property for InstantFeedbackView 
    /// because it's not possible to use IList and XPCollection as DataSource.
    /// (Metadata.Loaders.MetadataLoadingException: "Metadata can be loaded only for XPCollecton")
    /// </summary>
    [XafDisplayName("Rollen")]
    [VisibleInListView(false), VisibleInDetailView(false)]
    [ToolTip("In InstantFeedbackView nicht nutzbar.")]
    public string RolesAsString => String.Join(", ", Roles.Select(r => r.Name));

    #region ASS
        
    /// <summary>
    /// Hidden in every view kind. The literal name must stay equal to
    /// ASS_ApplicationUser_OtherTasks and to the name on the Task side of the association.
    /// </summary>
    [Association("ApplicationUser-OtherTasks"),
     VisibleInDashboards(false), VisibleInDetailView(false), VisibleInListView(false), VisibleInLookupListView(false),
     VisibleInReports(false)] //ReportsModuleV2 error: The "StartDate" parameter collides with a property of the same name."
    public XPCollection<Task> OtherTasks => GetCollection<Task>(nameof(OtherTasks));

    /// <summary>
    /// Mirrors the association name as a constant for code that refers to it; the attribute above
    /// uses the literal, so the two must be changed together.
    /// </summary>
    public const string ASS_ApplicationUser_OtherTasks = "ApplicationUser-OtherTasks";

    #endregion
}

/// <summary>
/// A single-word record with a BaseObject key; Word is limited to 200 characters.
/// </summary>
[ImageName("BO_Note")]
[XafDisplayName("Wörterbuch")]
public class CustomDictionaryWord : DevExpress.Persistent.BaseImpl.BaseObject
{
    public CustomDictionaryWord(Session session) : base(session)
    {
    }
    [Size(200)]
    [DevExpress.Xpo.DisplayName("Wort")]
    [ImmediatePostData]
    public string Word
    {
        get { return word; }
        set { SetPropertyValue(nameof(Word), ref word, value); }
    }
    private string word;
}
#region Index-Voreinstellungen für neue Projektdatensätze
/// <summary>
/// Stored in the IndexPresetsBase table. CreatableItem(false) keeps it out of the global New menu,
/// while the list view allows inline new rows at the top. Only this preset class sets IsCloneable
/// in the model.
/// </summary>
[MapInheritance(MapInheritanceType.ParentTable)]
[XafDisplayName("Vorbelegung Index1")]
[DefaultListViewOptions(MasterDetailMode.ListViewAndDetailView, true, NewItemRowPosition.Top)]
[NavigationItem]
[CreatableItem(false)]
[ModelDefault("IsCloneable", "true")]
public class Index1Presets : IndexPresetsBase
{
    public Index1Presets(Session session) : base(session)
    {
    }
    public override void AfterConstruction()
    {
        base.AfterConstruction();
    }
    /// <summary>
    /// Uniqueness is checked against data already stored before the current transaction, so each
    /// Index1 value should belong to at most one saved preset.
    /// </summary>
    [RuleUniqueValue(CriteriaEvaluationBehavior = CriteriaEvaluationBehavior.BeforeTransaction)]
    [LookupEditorMode(LookupEditorMode.AllItems)]
    public Index1 Index1
    {
        get { return _index1; }
        set { SetPropertyValue<Index1>(nameof(Index1), ref _index1, value); }
    }

    Index1 _index1;
}
/// <summary>
/// Same pattern as Index1Presets for Index2: one unique lookup per preset row.
/// </summary>
[MapInheritance(MapInheritanceType.ParentTable)]
[XafDisplayName("Vorbelegung Index2")]
[DefaultListViewOptions(MasterDetailMode.ListViewAndDetailView, true, NewItemRowPosition.Top)]
[NavigationItem]
[CreatableItem(false)]
public class Index2Presets : IndexPresetsBase
{
    public Index2Presets(Session session) : base(session)
    {

    }

    [RuleUniqueValue(CriteriaEvaluationBehavior = CriteriaEvaluationBehavior.BeforeTransaction)]
    [LookupEditorMode(LookupEditorMode.AllItems)]
    public Index2 Index2
    {
        get { return _index2; }
        set { SetPropertyValue<Index2>(nameof(Index2), ref _index2, value); }
    }
    Index2 _index2;
}
/// <summary>
/// Same pattern for Index3 with a unique, all-items lookup.
/// </summary>
[MapInheritance(MapInheritanceType.ParentTable)]
[XafDisplayName("Vorbelegung Index3")]
[DefaultListViewOptions(MasterDetailMode.ListViewAndDetailView, true, NewItemRowPosition.Top)]
[NavigationItem]
[CreatableItem(false)]
public class Index3Presets : IndexPresetsBase
{
    public Index3Presets(Session session) : base(session)
    {

    }
    
    [RuleUniqueValue(CriteriaEvaluationBehavior = CriteriaEvaluationBehavior.BeforeTransaction)]
    [LookupEditorMode(LookupEditorMode.AllItems)]
    public Index3 Index3
    {
        get { return _index3; }
        set { SetPropertyValue<Index3>(nameof(Index3), ref _index3, value); }
    }

    Index3 _index3;
}
/// <summary>
/// Same pattern for Index4; the field uses the property's capitalisation.
/// </summary>
[MapInheritance(MapInheritanceType.ParentTable)]
[XafDisplayName("Vorbelegung Index4")]
[DefaultListViewOptions(MasterDetailMode.ListViewAndDetailView, true, NewItemRowPosition.Top)]
[NavigationItem]
[CreatableItem(false)]
public class Index4Presets : IndexPresetsBase
{
    public Index4Presets(Session session) : base(session)
    {

    }

    [RuleUniqueValue(CriteriaEvaluationBehavior = CriteriaEvaluationBehavior.BeforeTransaction)]
    [LookupEditorMode(LookupEditorMode.AllItems)]
    public Index4 Index4
    {
        get { return _Index4; }
        set { SetPropertyValue<Index4>(nameof(Index4), ref _Index4, value); }
    }

    Index4 _Index4;
}
/// <summary>
/// Same pattern for Index5.
/// </summary>
[MapInheritance(MapInheritanceType.ParentTable)]
[XafDisplayName("Vorbelegung Index5")]
[DefaultListViewOptions(MasterDetailMode.ListViewAndDetailView, true, NewItemRowPosition.Top)]
[NavigationItem]
[CreatableItem(false)]
public class Index5Presets : IndexPresetsBase
{
    public Index5Presets(Session session) : base(session)
    {

    }

    [RuleUniqueValue(CriteriaEvaluationBehavior = CriteriaEvaluationBehavior.BeforeTransaction)]
    [LookupEditorMode(LookupEditorMode.AllItems)]
    public Index5 Index5
    {
        get { return _Index5; }
        set { SetPropertyValue<Index5>(nameof(Index5), ref _Index5, value); }
    }
    Index5 _Index5;
}
/// <summary>
/// Same pattern for Index6.
/// </summary>
[MapInheritance(MapInheritanceType.ParentTable)]
[XafDisplayName("Vorbelegung Index6")]
[DefaultListViewOptions(MasterDetailMode.ListViewAndDetailView, true, NewItemRowPosition.Top)]
[NavigationItem]
[CreatableItem(false)]
public class Index6Presets : IndexPresetsBase
{
    public Index6Presets(Session session) : base(session)
    {

    }
    
    [RuleUniqueValue(CriteriaEvaluationBehavior = CriteriaEvaluationBehavior.BeforeTransaction)]
    [LookupEditorMode(LookupEditorMode.AllItems)]
    public Index6 Index6
    {
        get { return _Index6; }
        set { SetPropertyValue<Index6>(nameof(Index6), ref _Index6, value); }
    }
    Index6 _Index6;
}
#endregion

/// <summary>
/// DeferredDeletion(false) makes deletes remove the row physically instead of marking it.
/// Persistent maps the class to the "PermissionPolicyUserLoginInfo" table.
/// </summary>
[DeferredDeletion(false)]
[Persistent("PermissionPolicyUserLoginInfo")]
[DefaultListViewOptions(MasterDetailMode.ListViewOnly, false,
    NewItemRowPosition.None)]
[ListViewFindPanel(true)]
[ListViewAutoFilterRow(true)]
public class ApplicationUserLoginInfo : DevExpress.Persistent.BaseImpl.BaseObject, ISecurityUserLoginInfo
{
    public ApplicationUserLoginInfo(Session session) : base(session)
    {
    }

    /// <summary>
    /// The Indexed attribute builds a unique index over LoginProviderName plus ProviderUserKey, so
    /// one provider key can be stored only once per provider. The Appearance rule locks the field
    /// in detail views for saved records whose provider is 'Password'.
    /// </summary>
    [Indexed("ProviderUserKey", Unique = true), Appearance("PasswordProvider", Enabled = false, Criteria = "!(IsNewObject(this)) and LoginProviderName == 'Password'", Context = "DetailView")]
    public string LoginProviderName
    {
        get { return loginProviderName; }
        set { SetPropertyValue(nameof(LoginProviderName), ref loginProviderName, value); }
    }
    /// <summary>
    /// Locked under the same condition as LoginProviderName, so both parts of a saved password
    /// login stay read-only in detail views.
    /// </summary>
    [Appearance("PasswordProviderUserKey", Enabled = false, Criteria = "!(IsNewObject(this)) and LoginProviderName == 'Password'", Context = "DetailView")]
    public string ProviderUserKey
    {
        get { return providerUserKey; }
        set { SetPropertyValue(nameof(ProviderUserKey), ref providerUserKey, value); }
    }
    
    /// <summary>
    /// The other end of the aggregated LoginInfo collection; setting it adds the record to that
    /// user's collection.
    /// </summary>
    [Association("User-LoginInfo")]
    public ApplicationUser User
    {
        get { return user; }
        set { SetPropertyValue(nameof(User), ref user, value); }
    }

    /// <summary>
    /// Returns the typed User under the interface's object-typed member.
    /// </summary>
    object ISecurityUserLoginInfo.User => User;
    
    private string loginProviderName;
    private ApplicationUser user;
    private string providerUserKey;
}
