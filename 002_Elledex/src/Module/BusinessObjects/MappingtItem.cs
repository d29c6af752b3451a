/*
 * Defines one persisted field-mapping row of an import profile. It pairs the name expected in the
 * e-mail text with a target field name, plus a default string that the profile's tooltip says is
 * used when the name is blank or not found. Each row belongs to one ImportProfile through the
 * "ImportProfile-Mappings" association and is edited inline in that profile's list.
 */
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Model;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.Validation;
using DevExpress.Xpo;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.BaseObjects;
using System.ComponentModel;
using DevExpress.ExpressApp;

namespace Elledex.Module.BusinessObjects;

[DefaultClassOptions]
[NavigationItem(false)]
[XafDisplayName("E-Mail Import")]
[DefaultProperty(nameof(NameInEMail))]
[DevExpress.ExpressApp.DefaultListViewOptions(MasterDetailMode.ListViewOnly, true, NewItemRowPosition.Top)]
[CreatableItem(false)]
[ImageName("OutlookImport")]
public class MappingtItem : CUBaseObject
{
    string _nameInEMail;
    [XafDisplayName("Name in E-Mail")]
    public string NameInEMail
    {
        get => _nameInEMail;
        set => SetPropertyValue(nameof(NameInEMail), ref _nameInEMail, value);
    }

    string _nameInElledex;
    /// <summary>
    /// PredefinedValues gives the editor a drop-down of suggested target names while free text
    /// stays allowed. A second attribute with the same key adds the fieldCurrentYear constant.
    /// </summary>
    [XafDisplayName("Name in Elledex")]
    [ModelDefault("PredefinedValues", "Subject;Importance;ForeignID;OITaskID;Oid;StartDate;Deadline;DueDate;Index1;Index2;Index3;Index4;Index5;Index6;Benutzer der Einträge;TicketNumberUPText;FirstName;LastName;MiddleName;CompanyName;Department;OfficeLocation;Suffix;Nickname;Title;TitleAcademic;TitlePredicate;Email1Address;Email2Address;Email3Address;Birthday;WebPage;CustomerID;ForeignID;OIContactID;Oid;SelectedMailingAddress;Notes;AdrField1;AdrField2;AdrField3;AdrField4;AdrField5;AdrField6;AdrField7;AdrField8;BusinessAddress.Street;BusinessAddress.ZipPostal;BusinessAddress.City;BusinessAddress.StateProvince;BusinessAddress.Country;HomeAddress.Street;HomeAddress.ZipPostal;HomeAddress.City;HomeAddress.StateProvince;HomeAddress.Country;OtherAddress.Street;OtherAddress.ZipPostal;OtherAddress.City;OtherAddress.StateProvince;OtherAddress.Country;BusinessPhoneNumber;BusinessPhoneNumber2;MobilePhoneNumber;HomePhoneNumber;OtherPhoneNumber;BusinessFaxNumber;Contact.UPText")]
    [ModelDefault("PredefinedValues", fieldCurrentYear)]
    public string NameInElledex
    {
        get => _nameInElledex;
        set => SetPropertyValue(nameof(NameInElledex), ref _nameInElledex, value);
    }

    string _defaultValueString;
    [XafDisplayName("Standardwert")]
    public string DefaultValueString
    {
        get => _defaultValueString;
        set => SetPropertyValue(nameof(DefaultValueString), ref _defaultValueString, value);
    }

    ImportProfile _importProfile;

    /// <summary>
    /// This is the reference side of the association whose collection is ImportProfile.Mappings.
    /// Assigning a profile here makes the row appear in that profile's collection, and null
    /// detaches it.
    /// </summary>
    [Association("ImportProfile-Mappings")]
    [NonCloneable]
    public ImportProfile ImportProfile
    {
        get => _importProfile;
        set => SetPropertyValue(nameof(ImportProfile), ref _importProfile, value);
    }

    #region fields
    public const string fieldCurrentYear = "Aktuelles Jahr";
    public const string fieldEntryUser = "Benutzer der Einträge";
    #endregion

    public MappingtItem(Session session) : base(session)
    {
    }
}
