/*
 * Persists a contact (person and/or company) through XPO and derives its display, filing,
 * salutation, letterhead, phone and activity-date values as persistent-alias expressions, which
 * XPO can evaluate both in the database and on the loaded object. Stored fields feed these
 * aliases, and several aliases build on each other: for example, LetterHead uses LetterHeadTitle,
 * TitleAcademicFirstNameLastName and LetterHeadCompanyFullName. Lifecycle overrides assign an
 * OIContactID through ElledexIDs when the contact is constructed or saved, and choose a mailing
 * address on save. Handlers attached to loaded addresses can also choose a mailing address when
 * one of them is edited. Both steps are skipped while IsImportActive is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Filtering;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Model.NodeGenerators;
using DevExpress.ExpressApp.Utils;
using DevExpress.ExpressApp.Xpo;
using DevExpress.Persistent.Base;
using DevExpress.Xpo;
using HtmlAgilityPack;
using Elledex.Extensions;
using Elledex.Module.Attributes;
using Elledex.Module.BusinessObjects.BaseObjects;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Helpers;

namespace Elledex.Module.BusinessObjects {
    /// <summary>
    /// The class-level CalculatedPersistentAlias binds the in-memory FullName to the criteria
    /// string in FullNamePersistentAlias, so FullName can be used in queries even though its getter
    /// formats in code.
    /// </summary>
    [DefaultClassOptions]
    [ModelDefault("ObjectCaptionFormat", "{0:DisplayName}")]
    [XafDisplayName("Kontakt")]
    [ImageName("BO_Contact")]
    [DefaultProperty("DisplayName")]
    [CalculatedPersistentAlias(nameof(FullName), nameof(FullNamePersistentAlias))]
    public class Contact : CUBaseObject, IEmailRecipient {

        /* Hinweis: Es werden nur die hinzugefügten Code-Abschnitte tabuliert, die Codeabschnitte wie in der Standardvorlage belassen */

        #region Konstanten

        private const string defaultFullNameFormat = "{Title} {TitleAcademic} {FirstName} {LastName}";
        /// <summary>
        /// Database-side counterpart of defaultFullNameFormat; its parts must stay in the same
        /// order as the format string so that queries and the displayed FullName agree.
        /// </summary>
        private const string defaultFullNamePersistentAlias = "concat(Title, ' ', TitleAcademic, ' ', FirstName, ' ', LastName)";
        /// <summary>
        /// Static and read through FullNamePersistentAlias; the class attribute resolves it by
        /// name, so this is the value used for every Contact.
        /// </summary>
        private static string _FullNamePersistentAlias = defaultFullNamePersistentAlias;

        public static string FullNamePersistentAlias {
            get { return _FullNamePersistentAlias; }
        }
        #endregion

        /// <summary>
        /// XPO creates and loads persistent objects through this Session constructor; field
        /// defaults belong in AfterConstruction, not here.
        /// </summary>
        public Contact(Session session) : base(session) {
        }

        #region #region START generated code: Class members

        private string Title_;
        [SizeAttribute(100)]
        [XafDisplayName("Anrede"), ModelDefault("PredefinedValues", "Frau;Herr")]
        [ImmediatePostData()]
        [NonCloneable()][EditorAlias("TitlePropertyEditor")]
        public string Title {
            get { return Title_; }
            set { SetPropertyValue("Title", ref Title_, value); }
        }

        private string TitleAcademic_;
        [SizeAttribute(100)]
        [XafDisplayName("Akad. Titel"), ModelDefault("PredefinedValues", "Dr.;Prof.;Prof. Dr.;Dr. med.")]
        [SearchMemberOptions(SearchMemberMode.Include)]
        [ImmediatePostData()]
        [NonCloneable()][EditorAlias("TitleAcademicPropertyEditor")]
        public string TitleAcademic {
            get { return TitleAcademic_; }
            set { SetPropertyValue("TitleAcademic", ref TitleAcademic_, value); }
        }

        private string TitlePredicate_;
        [XafDisplayName("Prädikat")]
        [SizeAttribute(100)]
        [NonCloneable()][EditorAlias("TitlePredicatePropertyEditor")]
        [SearchMemberOptions(SearchMemberMode.Include)]
        public string TitlePredicate {
            get { return TitlePredicate_; }
            set { SetPropertyValue("TitlePredicate", ref TitlePredicate_, value); }
        }

        private string FirstName_;
        [SizeAttribute(100)]
        [XafDisplayName("Vorname"), ImmediatePostData()]
        [NonCloneable()]
        public string FirstName {
            get { return FirstName_; }
            set { SetPropertyValue("FirstName", ref FirstName_, value); }
        }

        private string MiddleName_;
        [SizeAttribute(100)]
        [XafDisplayName("Weitere Vornamen"), NonCloneable()]
        public string MiddleName {
            get { return MiddleName_; }
            set { SetPropertyValue("MiddleName", ref MiddleName_, value); }
        }

        private string LastName_;
        [SizeAttribute(100)]
        [XafDisplayName("Nachname")]
        [ImmediatePostData()]
        [NonCloneable()]
        public string LastName {
            get { return LastName_; }
            set { SetPropertyValue("LastName", ref LastName_, value); }
        }

        private string Suffix_;
        [SizeAttribute(100)]
        [XafDisplayName("Namenszusatz")]
        [SearchMemberOptions(SearchMemberMode.Include)]
        [NonCloneable()]
        [LookupEditorMode(LookupEditorMode.AllItems)]
        public string Suffix {
            get { return Suffix_; }
            set { SetPropertyValue("Suffix", ref Suffix_, value); }
        }

        private JobTitle jobTitle_;
        [XafDisplayName("Position")]
        [NonCloneable()]
        [LookupEditorMode(LookupEditorMode.AllItems)]
        public JobTitle JobTitle {
            get { return jobTitle_; }
            set { SetPropertyValue("JobTitle", ref jobTitle_, value); }
        }

        private Profession profession_;
        [XafDisplayName("Beruf")]
        [NonCloneable()]
        [LookupEditorMode(LookupEditorMode.AllItems)]
        public Profession Profession {
            get { return profession_; }
            set { SetPropertyValue("Profession", ref profession_, value); }
        }

        [PersistentAlias("Iif(IsNullOrEmpty(FirstName), LastName, concat(LastName,', ', FirstName))")]
        [XafDisplayName("Nachname, Vorname")]
        [VisibleInDetailView(false)]
        [SearchMemberOptions(SearchMemberMode.Include)]
        public string LastNameFirstName {
            // The alias puts LastName first and adds ", FirstName" only when a first name exists:
            // "Meier" and "Anna" give "Meier, Anna", while an empty first name gives just "Meier".
            get { return EvaluateAlias(nameof(LastNameFirstName)) as string; }
        }

        [ObjectValidatorIgnoreIssue(typeof(ObjectValidatorDefaultPropertyIsNonPersistentNorAliased))]
        [Browsable(false)]
        [NonCloneable()]
        [SearchMemberOptions(SearchMemberMode.Include)]
        public string FullName {
            // RemoveDelimiterWhenEntryIsEmpty drops the separating space for each empty part, so
            // Title "Frau", no academic title, "Anna", "Meier" yields "Frau Anna Meier" rather
            // than text with doubled spaces.
            get { return ObjectFormatter.Format(defaultFullNameFormat, this, EmptyEntriesMode.RemoveDelimiterWhenEntryIsEmpty); }
        }

        private string Nickname_;
        [XafDisplayName("Spitzname")]
        [VisibleInDetailView(false)]
        [VisibleInListView(false)]
        [SizeAttribute(100)]
        public string Nickname {
            get { return Nickname_; }
            set { SetPropertyValue("Nickname", ref Nickname_, value); }
        }

        private string CompanyName_;
        [SizeAttribute(200)]
        [XafDisplayName("Firma")]
        [ImmediatePostData()]
        public string CompanyName {
            get { return CompanyName_; }
            // The value is trimmed before storing; a null stays null because of the
            // null-conditional call, so the aliases' IsNullOrEmpty checks on CompanyName see no
            // padding.
            set { SetPropertyValue("CompanyName", ref CompanyName_, value?.Trim()); }
        }

        private string Department_;
        [SizeAttribute(100)]
        [XafDisplayName("Abteilung")]
        public string Department {
            get { return Department_; }
            set { SetPropertyValue("Department", ref Department_, value); }
        }

        private string OfficeLocation_;
        [SizeAttribute(100)]
        [XafDisplayName("Büro")]
        public string OfficeLocation {
            get { return OfficeLocation_; }
            set { SetPropertyValue("OfficeLocation", ref OfficeLocation_, value); }
        }

        [PersistentAlias("Trim(Iif(IsNullOrEmpty([CompanyName]), [LastNameFirstName], Iif(IsNullOrEmpty([LastNameFirstName]), [CompanyName], Concat([CompanyName], ' (', [LastNameFirstName], ')'))))")]
        [XafDisplayName("Anzeigename")]
        public string DisplayName {
            get { return EvaluateAlias(nameof(DisplayName)) as string; }
        }

        [Persistent("FileAs")]
        [Size(300)]
        private string _fileAs;
        [XafDisplayName("Speichern unter")]
        [PersistentAliasAttribute("Iif(_fileAs is null, DisplayName, _fileAs)")]
        public string FileAs {
            get { return (string)EvaluateAlias(nameof(FileAs)); }
            set { SetPropertyValue("FileAs", ref _fileAs, value); }
        }

        private Address businessAddress;
        [Aggregated()]
        [ExpandObjectMembers(ExpandObjectMembers.Always)]
        [LookupEditorMode(LookupEditorMode.AllItemsWithSearch)]
        [ImmediatePostData()]
        [XafDisplayName("Adresse geschäftlich")]
        [ToolTip("Strg+C kopiert die Adresse · Strg+V fügt sie aus der Zwischenablage ein · Entf entfernt die Adresse", "Adresse (gilt nicht im Browser)")]
        public Address BusinessAddress {
            get { return businessAddress; }
            set { SetPropertyValue("BusinessAddress", ref businessAddress, value); }
        }

        private Address homeAddress;
        [Aggregated()]
        [ExpandObjectMembers(ExpandObjectMembers.Always)]
        [LookupEditorMode(LookupEditorMode.AllItemsWithSearch)]
        [ImmediatePostData()]
        [XafDisplayName("Adresse privat")]
        [ToolTip("Strg+C kopiert die Adresse · Strg+V fügt sie aus der Zwischenablage ein · Entf entfernt die Adresse", "Adresse (gilt nicht im Browser)")]
        [NonCloneable()]
        public Address HomeAddress {
            get { return homeAddress; }
            set { SetPropertyValue("HomeAddress", ref homeAddress, value); }
        }

        private Address otherAddress;
        [Aggregated()]
        [ExpandObjectMembers(ExpandObjectMembers.Always)]
        [LookupEditorMode(LookupEditorMode.AllItemsWithSearch)]
        [ImmediatePostData()]
        [XafDisplayName("Adresse weitere")]
        [ToolTip("Strg+C kopiert die Adresse · Strg+V fügt sie aus der Zwischenablage ein · Entf entfernt die Adresse", "Adresse (gilt nicht im Browser)")]
        public Address OtherAddress {
            get { return otherAddress; }
            set { SetPropertyValue("OtherAddress", ref otherAddress, value); }
        }

        private MailingAddress selectedMailingAddress_;
        [XafDisplayName("Gewählte Postanschrift")]
        [SearchMemberOptions(SearchMemberMode.Include)]
        [ImmediatePostData()]
        public MailingAddress SelectedMailingAddress {
            get { return selectedMailingAddress_; }
            set { SetPropertyValue("SelectedMailingAddress", ref selectedMailingAddress_, value); }
        }

        [PersistentAlias("Iif(SelectedMailingAddress = 2, BusinessAddress, Iif(SelectedMailingAddress = 1, HomeAddress, Iif(SelectedMailingAddress = 3, OtherAddress, Null)))")]
        [XafDisplayName("Postanschrift")]
        public Address MailingAddress {
            get { return EvaluateAlias(nameof(MailingAddress)) as Address; }
        }

        private DateTime? birthday_;
        [XafDisplayName("Geburtstag")]
        [NonCloneable()]
        public DateTime? Birthday {
            get { return birthday_; }
            set { SetPropertyValue("Birthday", ref birthday_, value); }
        }

        private string Email1Address_;
        [XafDisplayName("E-Mail")]
        [SizeAttribute(200)]
        [NonCloneable()]
        public string Email1Address {
            get { return Email1Address_; }
            set { SetPropertyValue("Email1Address", ref Email1Address_, value); }
        }

        private string Email2Address_;
        [XafDisplayName("E-Mail 2")]
        [SizeAttribute(200)]
        [NonCloneable()]
        public string Email2Address {
            get { return Email2Address_; }
            set { SetPropertyValue("Email2Address", ref Email2Address_, value); }
        }

        private string Email3Address_;
        [XafDisplayName("E-Mail 3")]
        [SizeAttribute(200)]
        [NonCloneable()]
        public string Email3Address {
            get { return Email3Address_; }
            set { SetPropertyValue("Email3Address", ref Email3Address_, value); }
        }

        private string OIContactID_;
        [SizeAttribute(15)]
        [XafDisplayName("OIContactID"), ModelDefault("AllowEdit", "False")]
        [NonCloneable()][EditorAlias("DefaultPropertyEditor")]
        public string OIContactID {
            get { return OIContactID_; }
            set { SetPropertyValue("OIContactID", ref OIContactID_, value); }
        }

        private string WebPage_;
        [SizeAttribute(100)]
        [XafDisplayName("Webseite")]
        public string WebPage {
            get { return WebPage_; }
            set { SetPropertyValue("WebPage", ref WebPage_, value); }
        }

        [XafDisplayName("Notizen")][SpellCheck(SpellCheckViews.DetailView)] [Size(SizeAttribute.Unlimited)][Delayed(true)][EditorAlias("RichTextPropertyEditor")]
        [ModelDefault("DocumentStorageFormat", "Html")][NonCloneable()]
        public string Notes {
            // Delayed loading fetches the rich-text HTML only when it is first read, which keeps
            // list loading from pulling unlimited-size text for every contact.
            get { return GetDelayedPropertyValue<string>("Notes"); }
            set { SetDelayedPropertyValue<string>("Notes", value); }
        }

        [Size(SizeAttribute.Unlimited)]
        [Delayed(true)]
        [ImageEditor]
        public byte[] Photo {
            // Same delayed loading as Notes, so image bytes are read from the database only when
            // the photo is shown or accessed.
            get { return GetDelayedPropertyValue<byte[]>("Photo"); }
            set { SetDelayedPropertyValue<byte[]>("Photo", value); }
        }

        [Association(@"Contact-PhoneNumbers")][Aggregated()]
        [XafDisplayName("Nummern")]
        [NonCloneable()]
        public XPCollection<PhoneNumber> PhoneNumbers {
            get { return GetCollection<PhoneNumber>(nameof(PhoneNumbers)); }
        }

        /// <summary>
        /// Returns the first entry of the given type in the collection's order, or null when none
        /// exists; reading PhoneNumbers loads the collection if it is not loaded yet.
        /// </summary>
        public PhoneNumber TryGetPhoneNumber(PhoneType type) {
            return PhoneNumbers.FirstOrDefault(x => x.PhoneType == type);
        }

        [PersistentAlias("[PhoneNumbers][[PhoneType] == 0].Max([Number])")]
        [XafDisplayName("Telefon geschäftlich")]
        [VisibleInListView(false)]
        [VisibleInDetailView(false)]
        public string BusinessPhoneNumber {
            get { return EvaluateAlias(nameof(BusinessPhoneNumber)) as string; }
        }

        [PersistentAlias("[PhoneNumbers][[PhoneType] == 3].Max([Number])")]
        [XafDisplayName("Telefon geschäftlich 2")]
        [VisibleInListView(false)]
        [VisibleInDetailView(false)]
        public string BusinessPhoneNumber2 {
            get { return EvaluateAlias(nameof(BusinessPhoneNumber2)) as string; }
        }

        [PersistentAlias("[PhoneNumbers][[PhoneType] == 1].Max([Number])")]
        [XafDisplayName("Telefon mobil")]
        [VisibleInListView(false)]
        [VisibleInDetailView(false)]
        public string MobilePhoneNumber {
            get { return EvaluateAlias(nameof(MobilePhoneNumber)) as string; }
        }

        [PersistentAlias("[PhoneNumbers][[PhoneType] == 2].Max([Number])")]
        [XafDisplayName("Telefon privat")]
        [VisibleInListView(false)]
        [VisibleInDetailView(false)]
        public string HomePhoneNumber {
            get { return EvaluateAlias(nameof(HomePhoneNumber)) as string; }
        }

        [PersistentAlias("[PhoneNumbers][[PhoneType] == 5].Max([Number])")]
        [XafDisplayName("Telefon weitere")]
        [VisibleInListView(false)]
        [VisibleInDetailView(false)]
        public string OtherPhoneNumber {
            get { return EvaluateAlias(nameof(OtherPhoneNumber)) as string; }
        }

        [PersistentAlias("[PhoneNumbers][[PhoneType] == 4].Max([Number])")]
        [XafDisplayName("Fax geschäftlich")]
        [VisibleInListView(false)]
        [VisibleInDetailView(false)]
        public string BusinessFaxNumber {
            get { return EvaluateAlias(nameof(BusinessFaxNumber)) as string; }
        }

        [PersistentAlias("Iif(IsNullOrEmpty(BusinessPhoneNumber), Iif(IsNullOrEmpty(MobilePhoneNumber), BusinessPhoneNumber2, MobilePhoneNumber), BusinessPhoneNumber)")]
        [XafDisplayName("Telefon Anruf")]
        public string DialingPhoneNumber {
            get { return EvaluateAlias(nameof(DialingPhoneNumber)) as string; }
        }


        [PersistentAlias("[<TaskEntry>][^.Oid = Contact.Oid].Max(CreatedOn)")]
        [XafDisplayName("Letzter Eintrag")]
        [ToolTip("Zeigt das Erstelldatum des letzten Eintrags zum Kontakt in einem Vorgang an.")]
        [VisibleInReports(false)][VisibleInListView(false)][VisibleInLookupListView(false)][VisibleInDetailView(false)][VisibleInDashboards(false)]
        [ModelDefault("DisplayFormat", "G")]
        public DateTime? LastDateEntry {
            get { return EvaluateAlias(nameof(LastDateEntry)) as DateTime?; }
        }

        [PersistentAlias("[<TaskEntry>][^.Oid = Contact.Oid And Type == 6].Max(EntryDate)")]
        [XafDisplayName("Letzter Termin")]
        [ToolTip("Zeigt das Datum des letzten Termins zum Kontakt in einem Vorgang an.")]
        [VisibleInReports(false)][VisibleInListView(false)][VisibleInLookupListView(false)][VisibleInDetailView(false)][VisibleInDashboards(false)]
        [ModelDefault("DisplayFormat", "G")]
        public DateTime? LastDateAppointment {
            get { return EvaluateAlias(nameof(LastDateAppointment)) as DateTime?; }
        }

        [PersistentAlias("[<TaskEntry>][^.Oid = Contact.Oid And Not IsNull(File)].Max(EntryDate)")]
        [XafDisplayName("Letztes Dokument")]
        [ToolTip("Zeigt das Datum des letzten Dokuments zum Kontakt in einem Vorgang an.")]
        [VisibleInReports(false)][VisibleInListView(false)][VisibleInLookupListView(false)][VisibleInDetailView(false)][VisibleInDashboards(false)]
        [ModelDefault("DisplayFormat", "G")]
        public DateTime? LastDateDocument {
            get { return EvaluateAlias(nameof(LastDateDocument)) as DateTime?; }
        }

        [PersistentAlias("[<TaskEntry>][^.Oid = Contact.Oid And Type == 4].Max(EntryDate)")]
        [XafDisplayName("Letzter Anruf")]
        [ToolTip("Zeigt das Datum des letzten Anrufs zum Kontakt in einem Vorgang an.")]
        [VisibleInReports(false)][VisibleInListView(false)][VisibleInLookupListView(false)][VisibleInDetailView(false)][VisibleInDashboards(false)]
        [ModelDefault("DisplayFormat", "G")]
        public DateTime? LastDatePhoneCall {
            get { return EvaluateAlias(nameof(LastDatePhoneCall)) as DateTime?; }
        }

        private Branch branch_;
        [XafDisplayName("Bereich")]
        [LookupEditorMode(LookupEditorMode.AllItems)]
        public Branch Branch {
            get { return branch_; }
            set { SetPropertyValue("Branch", ref branch_, value); }
        }

        private ApplicationUser user_;
        [XafDisplayName("Zuständig")]
        [LookupEditorMode(LookupEditorMode.AllItems)][DataSourceCriteria("IsActive = true And Not UserName in ('Admin', 'Administrator', 'Elledex-Admin')")]
        public ApplicationUser User {
            get { return user_; }
            set { SetPropertyValue("User", ref user_, value); }
        }


        /// <summary>
        /// Each IndexN and AdrFieldN reference below is a plain lookup reference whose editor lists
        /// every available object of its type.
        /// </summary>
        private Index1 index1_;
        [LookupEditorMode(LookupEditorMode.AllItems)]
        public Index1 Index1 {
            get { return index1_; }
            set { SetPropertyValue("Index1", ref index1_, value); }
        }

        private Index2 index2_;
        [LookupEditorMode(LookupEditorMode.AllItems)]
        public Index2 Index2 {
            get { return index2_; }
            set { SetPropertyValue("Index2", ref index2_, value); }
        }

        private Index3 index3_;
        [LookupEditorMode(LookupEditorMode.AllItems)]
        public Index3 Index3 {
            get { return index3_; }
            set { SetPropertyValue("Index3", ref index3_, value); }
        }

        private Index4 index4_;
        [LookupEditorMode(LookupEditorMode.AllItems)]
        public Index4 Index4 {
            get { return index4_; }
            set { SetPropertyValue("Index4", ref index4_, value); }
        }

        private Index5 index5_;
        [LookupEditorMode(LookupEditorMode.AllItems)]
        public Index5 Index5 {
            get { return index5_; }
            set { SetPropertyValue("Index5", ref index5_, value); }
        }

        private Index6 index6_;
        [LookupEditorMode(LookupEditorMode.AllItems)]
        public Index6 Index6 {
            get { return index6_; }
            set { SetPropertyValue("Index6", ref index6_, value); }
        }

        private AdrField1 adrField1_;
        [LookupEditorMode(LookupEditorMode.AllItems)]
        public AdrField1 AdrField1 {
            get { return adrField1_; }
            set { SetPropertyValue("AdrField1", ref adrField1_, value); }
        }

        private AdrField2 adrField2_;
        [LookupEditorMode(LookupEditorMode.AllItems)]
        public AdrField2 AdrField2 {
            get { return adrField2_; }
            set { SetPropertyValue("AdrField2", ref adrField2_, value); }
        }

        private AdrField3 adrField3_;
        [LookupEditorMode(LookupEditorMode.AllItems)]
        public AdrField3 AdrField3 {
            get { return adrField3_; }
            set { SetPropertyValue("AdrField3", ref adrField3_, value); }
        }

        private AdrField4 adrField4_;
        [LookupEditorMode(LookupEditorMode.AllItems)]
        public AdrField4 AdrField4 {
            get { return adrField4_; }
            set { SetPropertyValue("AdrField4", ref adrField4_, value); }
        }

        private AdrField5 adrField5_;
        [LookupEditorMode(LookupEditorMode.AllItems)]
        public AdrField5 AdrField5 {
            get { return adrField5_; }
            set { SetPropertyValue("AdrField5", ref adrField5_, value); }
        }

        private AdrField6 adrField6_;
        [LookupEditorMode(LookupEditorMode.AllItems)]
        public AdrField6 AdrField6 {
            get { return adrField6_; }
            set { SetPropertyValue("AdrField6", ref adrField6_, value); }
        }

        private AdrField7 adrField7_;
        [LookupEditorMode(LookupEditorMode.AllItems)]
        public AdrField7 AdrField7 {
            get { return adrField7_; }
            set { SetPropertyValue("AdrField7", ref adrField7_, value); }
        }

        private AdrField8 adrField8_;
        [LookupEditorMode(LookupEditorMode.AllItems)]
        public AdrField8 AdrField8 {
            get { return adrField8_; }
            set { SetPropertyValue("AdrField8", ref adrField8_, value); }
        }

        private string CustomerID_;
        [XafDisplayName("Kundennr.")] [SizeAttribute(100)]
        public string CustomerID {
            get { return CustomerID_; }
            set { SetPropertyValue("CustomerID", ref CustomerID_, value); }
        }

        private Activity billingInfoActivity_;
        [XafDisplayName("Tätigkeit")]
        public Activity BillingInfoActivity {
            get { return billingInfoActivity_; }
            set { SetPropertyValue("BillingInfoActivity", ref billingInfoActivity_, value); }
        }

        private TimeSpan billingInfoTravelTime_;
        [XafDisplayName("Fahrzeit")][ModelDefault("DisplayFormat", "t")][ModelDefault("EditMask", "t")][ModelDefault("EditMaskType", "DateTime")]
        public TimeSpan BillingInfoTravelTime {
            get { return billingInfoTravelTime_; }
            set { SetPropertyValue("BillingInfoTravelTime", ref billingInfoTravelTime_, value); }
        }

        private int billingInfoTravelDistance_;
        [XafDisplayName("Entfernung km")]
        public int BillingInfoTravelDistance {
            get { return billingInfoTravelDistance_; }
            set { SetPropertyValue("BillingInfoTravelDistance", ref billingInfoTravelDistance_, value); }
        }

        private decimal billingInfoTravelCostPerHour_;
        [XafDisplayName("Fk/h")]
        public decimal BillingInfoTravelCostPerHour {
            get { return billingInfoTravelCostPerHour_; }
            set { SetPropertyValue("BillingInfoTravelCostPerHour", ref billingInfoTravelCostPerHour_, value); }
        }

        private decimal billingInfoTravelCostPerDistance_;
        [XafDisplayName("Fk/km")]
        public decimal BillingInfoTravelCostPerDistance {
            get { return billingInfoTravelCostPerDistance_; }
            set { SetPropertyValue("BillingInfoTravelCostPerDistance", ref billingInfoTravelCostPerDistance_, value); }
        }

        private double billingInfoDiscount_;
        [XafDisplayName("Rabatt")][ModelDefault("DisplayFormat", "{0:n1} %")]
        [ModelDefault("EditMask", "P1")]
        public double BillingInfoDiscount {
            get { return billingInfoDiscount_; }
            set { SetPropertyValue("BillingInfoDiscount", ref billingInfoDiscount_, value); }
        }

        private bool billingInfoCreateReport_;
        [XafDisplayName("Terminreport erzeugen")]
        [VisibleInListView(false)]
        public bool BillingInfoCreateReport {
            get { return billingInfoCreateReport_; }
            set { SetPropertyValue("BillingInfoCreateReport", ref billingInfoCreateReport_, value); }
        }

        private string foreignID_;
        [SizeAttribute(100)]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)] //Mit MasterImporter nicht zu importierendes Feld
        [ModelDefault("AllowEdit", "False")][NonCloneable()][VisibleInListView(false)][VisibleInDetailView(false)]
        public string ForeignID {
            get { return foreignID_; }
            set { SetPropertyValue("ForeignID", ref foreignID_, value); }
        }

        private bool addNotesToTask;
        [XafDisplayName("Kontaktnotizen an Vorgang übergeben")]
        [VisibleInListView(false)]
        public bool AddNotesToTask {
            get { return addNotesToTask; }
            set { SetPropertyValue("AddNotesToTask", ref addNotesToTask, value); }
        }

        [Association(@"Contact-ContactLink")][Aggregated()]
        [XafDisplayName("Beziehungen")]
        public XPCollection<ContactLink> ContactLinks {
            get { return GetCollection<ContactLink>(nameof(ContactLinks)); }
        }

        [Association(@"Contact-CategoryLinks")]
        [Browsable(false)]
        public IList<CategoryToContactLink> CategoryToContactLinks {
            // Intermediate objects for the many-to-many link; Categories is built on them and is
            // the member meant for editing.
            get { return GetList<CategoryToContactLink>(nameof(CategoryToContactLinks)); }
        }

        [ManyToManyAlias(nameof(CategoryToContactLinks), nameof(CategoryToContactLink.Category))]
        [XafDisplayName("Kategorien")]
        [LookupEditorMode(LookupEditorMode.AllItemsWithSearch)]
        public IList<Category> Categories {
            get { return GetList<Category>(nameof(Categories)); }
        }

        [PersistentAliasAttribute("Iif(IsNullOrEmpty(CompanyName), Trim(concat(LastName,' ', FirstName)), CompanyName)")]
        [XafDisplayName("Dokumentenpfad Name")]
        [SearchMemberOptions(SearchMemberMode.Include)]
        [VisibleInDetailView(false)]
        [VisibleInListView(false)]
        public string DocumentPathName {
            get { return EvaluateAlias(nameof(DocumentPathName)) as string; }
        }

        [PersistentAliasAttribute("Iif(IsNullOrEmpty(Trim(LetterHeadCompanyFullName)) OR SelectedMailingAddress = 1, Concat(Iif(Not IsNullOrEmpty(LetterHeadTitle), Concat(LetterHeadTitle, Char(10)), ''), TitleAcademicFirstNameLastName), Trim(Concat(LetterHeadCompanyFullName, Char(10), Trim(Concat(LetterHeadTitle, ' ', TitleAcademicFirstNameLastName)))))")]
        [XafDisplayName("Briefkopf")]
        [SearchMemberOptions(SearchMemberMode.Include)]
        [VisibleInDetailView(false)]
        [VisibleInListView(false)]
        public string LetterHead {
            get { return EvaluateAlias(nameof(LetterHead)) as string; }
        }

        [Association(@"Contact-OtherTasks")]
        [VisibleInReports(false)][VisibleInListView(false)][VisibleInLookupListView(false)][VisibleInDetailView(false)][VisibleInDashboards(false)]
        [NonCloneable()]
        public XPCollection<Task> OtherTasks {
            get { return GetCollection<Task>(nameof(OtherTasks)); }
        }

        [XafDisplayName("Anrufe")]
        [Association(@"Contact-PhoneCalls")]
        [VisibleInReports(false)][VisibleInListView(false)][VisibleInLookupListView(false)][VisibleInDetailView(false)][VisibleInDashboards(false)]
        [NonCloneable()]
        public XPCollection<PhoneCall> PhoneCalls {
            get { return GetCollection<PhoneCall>(nameof(PhoneCalls)); }
        }

        /// <summary>
        /// Same strings as the Association attributes on OtherTasks and PhoneCalls, for code that
        /// needs the association name without the literal.
        /// </summary>
        public const string ASS_Contact_OtherTasks = "Contact-OtherTasks";
        public const string ASS_Contact_PhoneCalls = "Contact-PhoneCalls";


        [Persistent("LetterTitle")]
        [Size(300)]
        [NonCloneable()]
        private string _letterTitle;
        [PersistentAliasAttribute("Iif(_letterTitle is null, Iif(IsNullOrEmpty(Trim(Title)) OR IsNullOrEmpty(Trim(LastName)) OR NOT Trim(Title) IN ('Herr', 'Frau'), 'Sehr geehrte Damen und Herren', Concat('Sehr geehrte', Iif(Trim(Title) = 'Herr', 'r', ''), ' ', Trim(Title), ' ', Trim(Concat(LetterTitleAcademic, ' ', LastName)))), _letterTitle)")]
        [XafDisplayName("Briefanrede")]
        [SearchMemberOptions(SearchMemberMode.Include)]
        [VisibleInDetailView(false)]
        [VisibleInListView(false)]
        [NonCloneable()]
        public string LetterTitle {
            get { return (string)EvaluateAlias(nameof(LetterTitle)); }
            set { SetPropertyValue("LetterTitle", ref _letterTitle, value); }
        }

        [PersistentAliasAttribute("Iif(IsNullOrEmpty(TitleAcademic), '', Iif(StartsWith(TitleAcademic, 'Dr'), 'Dr.', Iif(StartsWith(TitleAcademic, 'Prof'), 'Prof.', '')))")]
        [XafDisplayName("Briefanrede mit akad. Titel")]
        [SearchMemberOptions(SearchMemberMode.Include)]
        [VisibleInDetailView(false)]
        [VisibleInListView(false)]
        [VisibleInReports(true)]
        public string LetterTitleAcademic {
            get { return EvaluateAlias(nameof(LetterTitleAcademic)) as string; }
        }

        [PersistentAliasAttribute("Trim(Concat(CompanyName, Iif(IsNullOrEmpty(Trim(Department)), Iif(IsNullOrEmpty(Trim(OfficeLocation)), '', Concat(Char(10), OfficeLocation)), Concat(Char(10), Trim(Concat(Department, Iif(IsNullOrEmpty(Trim(OfficeLocation)), '', Concat(Char(10), OfficeLocation))))))))")]
        [XafDisplayName("Briefkopf Firma und Name")]
        [SearchMemberOptions(SearchMemberMode.Include)]
        [VisibleInDetailView(false)]
        [VisibleInListView(false)]
        [NonCloneable()]
        public string LetterHeadCompanyFullName {
            get { return EvaluateAlias(nameof(LetterHeadCompanyFullName)) as string; }
        }

        [PersistentAliasAttribute("Iif(NOT IsNullOrEmpty(Trim(Title)), Trim(Replace(Trim(Title), 'Herr', 'Herrn')), '')")]
        [XafDisplayName("Briefkopf Anrede")]
        [SearchMemberOptions(SearchMemberMode.Include)]
        [VisibleInDetailView(false)]
        [VisibleInListView(false)]
        public string LetterHeadTitle {
            get { return EvaluateAlias(nameof(LetterHeadTitle)) as string; }
        }

        [PersistentAliasAttribute("Iif(IsNullOrEmpty(Trim(TitleAcademic)), Iif(NOT IsNullOrEmpty(FirstNameLastName), FirstNameLastName, ''), Iif(NOT IsNullOrEmpty(FirstNameLastName), Trim(Concat(Trim(TitleAcademic), ' ', FirstNameLastName)), ''))")]
        [XafDisplayName("Name mit akad. Titel")]
        [SearchMemberOptions(SearchMemberMode.Include)]
        [VisibleInDetailView(false)]
        [VisibleInListView(false)]
        public string TitleAcademicFirstNameLastName {
            get { return EvaluateAlias(nameof(TitleAcademicFirstNameLastName)) as string; }
        }

        [PersistentAliasAttribute("Trim(Iif(IsNullOrEmpty(Trim(FirstName)), LastName, Concat(Trim(FirstName), ' ', LastName)))")]
        [XafDisplayName("Vorname Nachname")]
        [SearchMemberOptions(SearchMemberMode.Include)]
        [VisibleInDetailView(false)]
        [VisibleInListView(false)]
        public string FirstNameLastName {
            get { return EvaluateAlias(nameof(FirstNameLastName)) as string; }
        }
        #endregion

        #region Methodenübergreifende Funktionen
        /// <summary>
        /// Runs only for objects created in code, not for loaded ones; during import the ID
        /// assignment is skipped and left to OnSaving.
        /// </summary>
        public override void AfterConstruction() {
            base.AfterConstruction();
            if (IsImportActive) {
                return;
            }

            ElledexIDs.SetOIContactID(this);
        }

        protected override void OnSaving() {
            base.OnSaving();

            // Fills the ID for contacts that reached saving without one, such as those created
            // while import was active.
            if (OIContactID.IsEmpty()) {
                ElledexIDs.SetOIContactID(this);
            }

            // Runs after the ID step so a new contact with addresses but no selection gets a
            // default mailing address before it is written.
            SetMailingAdress();
        }

        /// <summary>
        /// Handlers go only on addresses present when the contact is loaded; for new contacts the
        /// default selection is made in OnSaving instead.
        /// </summary>
        protected override void OnLoaded() {
            base.OnLoaded();

            if (BusinessAddress.IsNotNull()) {
                BusinessAddress.Changed += Address_Changed;
            }

            if (HomeAddress.IsNotNull()) {
                HomeAddress.Changed += Address_Changed;
            }

            if (OtherAddress.IsNotNull()) {
                OtherAddress.Changed += Address_Changed;
            }
        }

        /// <summary>
        /// Only property edits and resets count; each one marks the contact as updated and passes
        /// the edited address on, so it becomes the mailing address if none is chosen yet.
        /// </summary>
        private void Address_Changed(object sender, ObjectChangeEventArgs e) {
            if (e.Reason == ObjectChangeReason.PropertyChanged || e.Reason == ObjectChangeReason.Reset) {
                SetUpdatedProperties();
                SetMailingAdress(e.Object);
            }
        }

        /// <summary>
        /// Looks for calculated members on the runtime type whose names start with "UP" and contain
        /// "LetterTitle", and returns the first non-blank value in the order OwnMembers lists them.
        /// Members without an Expression are skipped. Any exception is recorded through Save and
        /// the method falls back to the computed or stored LetterTitle.
        /// </summary>
        public string GetLetterTitle() {
            try {
                var objectSpace = XPObjectSpace.FindObjectSpaceByObject(this);
                var members = objectSpace.TypesInfo.FindTypeInfo(this.GetType()).OwnMembers.Where(m => m.Name.StartsWith("UP", StringComparison.OrdinalIgnoreCase) && m.Name.Contains("LetterTitle", StringComparison.OrdinalIgnoreCase)).ToList();

                foreach (var member in members) {
                    if (member.Expression.IsNotEmptyOrWhiteSpace()) {
                        var val = member.GetValue(this) as string;
                        if (val.IsNotEmptyOrWhiteSpace()) {
                            return val;
                        }
                    }
                }
            } catch (Exception ex) {
                ex.Save();
            }
            return LetterTitle;
        }

        /// <summary>
        /// Only the first e-mail field is used; Email2Address and Email3Address are not consulted
        /// here.
        /// </summary>
        public string GetEmailAddresssCurrentlyOnlyEmailAddress1() {
            return Email1Address;
        }
        #endregion

        #region Implementierung von Schnittstellen

        public XPBaseObject GetUnderlyingObject() {
            return this;
        }
        /// <summary>
        /// Explicit interface members, so these names appear only when the contact is used as an
        /// IEmailRecipient.
        /// </summary>
        string IEmailRecipient.EmailAddress => GetEmailAddresssCurrentlyOnlyEmailAddress1();
        XPBaseObject IEmailRecipient.UnderlyingObject => GetUnderlyingObject();
        #endregion

        #region Eigene Methoden

        /// <summary>
        /// Never overrides an existing choice and does nothing during import. With no address
        /// argument on a new contact, it picks the first of business, home, other whose FullAddress
        /// is not blank; for an existing contact with no argument it does nothing. With an
        /// argument, it selects whichever of the three addresses is that same object. Exceptions
        /// are swallowed, so a failure leaves the selection unchanged.
        /// </summary>
        private void SetMailingAdress(object adressObject = null) {
            if (IsImportActive) {
                return;
            }

            if (SelectedMailingAddress != Elledex.Module.BusinessObjects.MailingAddress.NotSelected) {
                return;
            }

            try {
                if (adressObject == null && IsNewObject) {
                    if (BusinessAddress.IsNotNull() && BusinessAddress.FullAddress.IsNotEmptyOrWhiteSpace()) {
                        SelectedMailingAddress = Elledex.Module.BusinessObjects.MailingAddress.Business;
                    } else if (HomeAddress.IsNotNull() && HomeAddress.FullAddress.IsNotEmptyOrWhiteSpace()) {
                        SelectedMailingAddress = Elledex.Module.BusinessObjects.MailingAddress.Home;
                    } else if (OtherAddress.IsNotNull() && OtherAddress.FullAddress.IsNotEmptyOrWhiteSpace()) {
                        SelectedMailingAddress = Elledex.Module.BusinessObjects.MailingAddress.Other;
                    }

                    return;
                } else if (adressObject == null) {
                    return;
                } else if (adressObject == BusinessAddress) {
                    SelectedMailingAddress = Elledex.Module.BusinessObjects.MailingAddress.Business;
                } else if (adressObject == HomeAddress) {
                    SelectedMailingAddress = Elledex.Module.BusinessObjects.MailingAddress.Home;
                } else if (adressObject == OtherAddress) {
                    SelectedMailingAddress = Elledex.Module.BusinessObjects.MailingAddress.Other;
                }
            } catch {
            }
        }
        #endregion

        #region Lookup ListView and DetailView IDs
        /// <summary>
        /// Computed once when the type is initialized, from the application model's naming scheme
        /// for Contact views, so code can open these views without literal IDs.
        /// </summary>
        public static readonly string DetailViewId = ModelNodeIdHelper.GetDetailViewId(typeof(Contact));
        public static readonly string ListViewId = ModelNodeIdHelper.GetListViewId(typeof(Contact));
        public static readonly string LookupListViewId = ModelNodeIdHelper.GetLookupListViewId(typeof(Contact));
        #endregion
        #region Ausgabe in Serienbriefdokument


        [XafDisplayName("Kategorien")]
        [VisibleInListView(false)]
        [VisibleInDetailView(false)]
        [ToolTip("In InstantFeedbackView nicht nutzbar.")]
        public string CategoriesAsString {
            get {
                // Built in memory from the loaded Categories list, joined with ", "; an empty list
                // gives an empty string.
                return string.Join(", ", Categories.Select(c => c.Name, true));
            }
        }
        #endregion
    }
}
