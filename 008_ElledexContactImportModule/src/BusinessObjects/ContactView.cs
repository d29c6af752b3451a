/*
 * Maps one wide contact row from the database object named on the class onto an XPO persistent
 * class, so the import module can read and edit contacts as ordinary objects. Each mapped property
 * stores its value in a private field through SetPropertyValue, which lets XPO track edits and
 * write them to the column named in that property's PersistentAttribute on commit. Property names
 * and column names often differ, so criteria in code use the property names while the SQL uses the
 * attribute strings. Four AdrFeld properties are memory-only. CalcBusinessAddress is a read-only
 * value derived from three address properties. The string key has no generator, so whoever creates
 * an instance must set Oid.
 */
using DevExpress.ExpressApp.DC;
using DevExpress.Xpo;

namespace Elledex.ContactImport.Module.BusinessObjects
{
    /// <summary>
    /// Binds the class to the database object ITC_ElleDexAdressen. XPLiteObject adds no
    /// OptimisticLockField and no GCRecord column, so the mapping needs only the columns declared
    /// here. That is what lets it sit on a view that has no concurrency or soft-delete columns.
    /// Deleting an object issues a real delete rather than marking a row.
    /// </summary>
    [PersistentAttribute("ITC_ElleDexAdressen")]
    public class ContactView : XPLiteObject
    {
        /// <summary>
        /// Backing fields for the key and the two integer columns. Value-type fields start at 0, so
        /// a new object that never sets CrmID or UPHauptadresse is written with 0 in those columns,
        /// not NULL.
        /// </summary>
        int _uPHauptadresse;
        string _oid;
        int _crmID;
        /// <summary>
        /// Creates an object with no session. It is protected, so code outside the class hierarchy
        /// has to use the Session overload below.
        /// </summary>
        protected ContactView() { }

        /// <summary>
        /// Ties the new object to the given session. That session tracks its property changes and
        /// is what later saves or deletes it.
        /// </summary>
        public ContactView(Session session)
            : base(session) { }

        /// <summary>
        /// Lets XPO or a derived class pass explicit class metadata instead of the metadata XPO
        /// would look up for ContactView.
        /// </summary>
        protected ContactView(Session session, DevExpress.Xpo.Metadata.XPClassInfo classInfo)
            : base(session, classInfo) { }

        /// <summary>
        /// Key is used without AutoGenerate, so XPO supplies no value. Code that creates a
        /// ContactView must assign a unique Oid before saving. Lookups by key, such as
        /// Session.GetObjectByKey, compare against this string.
        /// </summary>
        [Key]
        public string Oid
        {
            get { return _oid; }
            // SetPropertyValue stores the new value and raises a change notification only when it
            // differs from the old one. XPO relies on that notification to know the object has
            // pending changes, so assigning the field directly would bypass tracking.
            set { SetPropertyValue(nameof(Oid), ref _oid, value); }
        }

        //Kundennummer aus der Kontakt Tabelle, dieses Kommt von CRM_ADRESSEN_ID
        [PersistentAttribute("CRM_ADRESSEN_ID")]
        public int CrmID
        {
            get { return _crmID; }
            // Same pattern as Oid. An int column, so assigning 0 is indistinguishable from never
            // assigning it.
            set { SetPropertyValue(nameof(CrmID), ref _crmID, value); }
        }

        /// <summary>
        /// Stored as an integer rather than a bool, so every integer value the column holds
        /// round-trips unchanged.
        /// </summary>
        [PersistentAttribute("Hauptadresse")]
        public int UPHauptadresse
        {
            get { return _uPHauptadresse; }
            set { SetPropertyValue(nameof(UPHauptadresse), ref _uPHauptadresse, value); }
        }
        /// <summary>
        /// Backing fields for the mapped properties that follow. Each one is passed by ref to
        /// SetPropertyValue together with nameof of its property. When adding or renaming a
        /// property, keep that pair matched, or change notifications report the wrong property
        /// name.
        /// </summary>
        string _customerID;
        string _oIContactID;
        string _businessAddressStreet;
        string _businessAddressPostalCode;
        string _businessAddressCity;
        string _businessAddressCountry;
        string _businessAddressPostOfficeBox;
        string _businessFaxNumber;
        string _businessTelephoneNumber;
        string _companyName;
        string _department;
        string _email1Address;
        string _fileAs;
        string _firstName;
        string _homeTelephoneNumber;
        string _jobTitle;
        string _lastNAme;
        string _mobileTelephoneNumber;
        string _title;
        string _webPage;
        string _adrFeld1;
        string _adrFeld2;
        string _adrFeld3;
        string _adrFeld4;
        string _adrFeld5;
        string _adrFeld6;
        string _adrFeld7;
        string _adrFeld8;
        /// <summary>
        /// Field names do not always track property names; for example, this field backs
        /// UPEFKEINENEWS. Find the right field through the property's getter rather than by name.
        /// </summary>
        bool _uPKEINENEWS;
        bool _uPBelegSperre;
        bool _uPHOTLINEVERTRAG;
        bool _uPSERVER;
        bool _uPFIREWALL;
        bool _uPHYPERV;
        bool _uPVMWARE;
        bool _uPSELECTLINE;
        bool _uPDOCUVITA;
        bool _uPDATEV;
        bool _uPCLOUD;
        bool _uPAGFEO;
        string _uPSERVICEGRUPPE;
        bool _uPERECHNUNG;
        string _uPERECHNUNGSADRESSE;
        bool _uPPATCHMGMT;
        bool _uPAVIRAMGMT;
        bool _uPMONITORING;
        bool _uPHOSTEDEXCHANGE;
        bool _uPINSTANDHALTUNGSVERTRAG;
        bool _uPVERTRAG;
        bool _uPFULLSERVICEVERTRAG;
        bool _uPVEEAMMGMT;
        bool _uPSERVERINSTANDHALTUNG;
        bool _uPVMINSTANDHALTUNG;
        bool _uPSANINSTANDHALTUNG;
        bool _uPHYPERVINSTANDHALTUNG;
        bool _uPAPINST;
        bool _uPFIREWALLINSTANDHALTUNG;
        bool _uPSWITCHINSTANDHALTUNG;
        bool _uPPCINSTANDHALTUNG;
        bool _uPTHININSTANDHALTUNG;
        bool _uPBENUZTERINSTANDHALTUNG;
        bool _uPDUMMYBENUTZERINSTANDHALTUNG;
        bool _uPDATEVINSTANDHALTUNG;
        bool _uPSELECTLINEINSTANDHALTUNG;
        bool _uPDOCUVITAINSTANDHALTUNG;
        bool _uPMIETGERAETE;
        bool _uPDRUCKERMITFULLSERVICE;
        bool _uPDRUCKERSERVICEVERTRAG;
        bool _uPMANAGEDSERVICES;
        bool _uPTKMANAGEMENT;
        string _uPMITARBEITER;
        string _uPVERTRETER;
        string _uPPOSITION;
        bool _uP2FAANMELDUNGAD;
        bool _uPSICHERHEITSCHECKEXTERNINTERN;
        bool _uPAWARENESS;
        bool _uPFIREWALLASASERVICE;
        string _uPSERVICETOUR;
        int _uPTAGESEITLETZTEMSERVICEVORORT;
        string _uPDRUCKVERTRAGSTYP;
        string _uPGERAETEID;
        string _uPMEMOTXT;
        bool _uPVENABO;
        bool _uPWEBHOSTING;
        bool _uPMAILARCHIV;
        bool _uPDRUCKERSERVICE;
        string _uPMANDANT;

        /// <summary>
        /// CustomerID is persisted in the Nummer column. SizeAttribute(100) only declares the
        /// column length in XPO's metadata; the setter stores whatever string it receives without
        /// checking its length.
        /// </summary>
        [PersistentAttribute("Nummer")]
        [SizeAttribute(100)]
        public string CustomerID
        {
            get { return _customerID; }
            set { SetPropertyValue(nameof(CustomerID), ref _customerID, value); }
        }

        /// <summary>
        /// Columns with a leading underscore are mapped exactly like the others; the underscore is
        /// part of the column name and must be kept in the attribute string.
        /// </summary>
        [PersistentAttribute("_OICONTACTID")]
        [SizeAttribute(100)]
        public string OIContactID
        {
            get { return _oIContactID; }
            set { SetPropertyValue(nameof(OIContactID), ref _oIContactID, value); }
        }

        /// <summary>
        /// Street, postal code and city are the three inputs to CalcBusinessAddress further down.
        /// Renaming any of these properties also requires changing the alias expression, which
        /// refers to them by property name.
        /// </summary>
        [PersistentAttribute("Strasse")]
        [SizeAttribute(100)]
        public string BusinessAddressStreet
        {
            get { return _businessAddressStreet; }
            set { SetPropertyValue(nameof(BusinessAddressStreet), ref _businessAddressStreet, value); }
        }

        [PersistentAttribute("PLZ")]
        [SizeAttribute(100)]
        public string BusinessAddressPostalCode
        {
            get { return _businessAddressPostalCode; }
            set { SetPropertyValue(nameof(BusinessAddressPostalCode), ref _businessAddressPostalCode, value); }
        }

        [PersistentAttribute("Ort")]
        [SizeAttribute(100)]
        public string BusinessAddressCity
        {
            get { return _businessAddressCity; }
            set { SetPropertyValue(nameof(BusinessAddressCity), ref _businessAddressCity, value); }
        }

        [PersistentAttribute("Land")]
        [SizeAttribute(100)]
        public string BusinessAddressCountry
        {
            get { return _businessAddressCountry; }
            set { SetPropertyValue(nameof(BusinessAddressCountry), ref _businessAddressCountry, value); }
        }

        [PersistentAttribute("Postfach")]
        [SizeAttribute(100)]
        public string BusinessAddressPostOfficeBox
        {
            get { return _businessAddressPostOfficeBox; }
            set { SetPropertyValue(nameof(BusinessAddressPostOfficeBox), ref _businessAddressPostOfficeBox, value); }
        }

        [PersistentAttribute("FAX")]
        [SizeAttribute(100)]
        public string BusinessFaxNumber
        {
            get { return _businessFaxNumber; }
            set { SetPropertyValue(nameof(BusinessFaxNumber), ref _businessFaxNumber, value); }
        }

        [PersistentAttribute("Telefon1")]
        [SizeAttribute(100)]
        public string BusinessTelephoneNumber
        {
            get { return _businessTelephoneNumber; }
            set { SetPropertyValue(nameof(BusinessTelephoneNumber), ref _businessTelephoneNumber, value); }
        }

        [PersistentAttribute("Firma")]
        [SizeAttribute(100)]
        public string CompanyName
        {
            get { return _companyName; }
            set { SetPropertyValue(nameof(CompanyName), ref _companyName, value); }
        }

        [PersistentAttribute("Zusatz")]
        [SizeAttribute(100)]
        public string Department
        {
            get { return _department; }
            set { SetPropertyValue(nameof(Department), ref _department, value); }
        }

        [PersistentAttribute("Email")]
        [SizeAttribute(100)]
        public string Email1Address
        {
            get { return _email1Address; }
            set { SetPropertyValue(nameof(Email1Address), ref _email1Address, value); }
        }

        /// <summary>
        /// The only fixed-length string here declared with 150 rather than 100 characters.
        /// </summary>
        [PersistentAttribute("Anzeigename")]
        [SizeAttribute(150)]
        public string FileAs
        {
            get { return _fileAs; }
            set { SetPropertyValue(nameof(FileAs), ref _fileAs, value); }
        }

        [PersistentAttribute("Vorname")]
        [SizeAttribute(100)]
        public string FirstName
        {
            get { return _firstName; }
            set { SetPropertyValue(nameof(FirstName), ref _firstName, value); }
        }

        /// <summary>
        /// The telephone columns are not in property order: Telefon1 holds BusinessTelephoneNumber,
        /// Telefon2 holds MobileTelephoneNumber and Telefon3 holds HomeTelephoneNumber. Go by the
        /// attribute strings when matching them.
        /// </summary>
        [PersistentAttribute("Telefon3")]
        [SizeAttribute(100)]
        public string HomeTelephoneNumber
        {
            get { return _homeTelephoneNumber; }
            set { SetPropertyValue(nameof(HomeTelephoneNumber), ref _homeTelephoneNumber, value); }
        }

        [PersistentAttribute("Funktion")]
        [SizeAttribute(100)]
        public string JobTitle
        {
            get { return _jobTitle; }
            set { SetPropertyValue(nameof(JobTitle), ref _jobTitle, value); }
        }

        /// <summary>
        /// LastName is persisted in the Name column and stored in the field _lastNAme.
        /// </summary>
        [PersistentAttribute("Name")]
        [SizeAttribute(100)]
        public string LastName
        {
            get { return _lastNAme; }
            set { SetPropertyValue(nameof(LastName), ref _lastNAme, value); }
        }

        [PersistentAttribute("Telefon2")]
        [SizeAttribute(100)]
        public string MobileTelephoneNumber
        {
            get { return _mobileTelephoneNumber; }
            set { SetPropertyValue(nameof(MobileTelephoneNumber), ref _mobileTelephoneNumber, value); }
        }

        [PersistentAttribute("Anrede")]
        [SizeAttribute(100)]
        public string Title
        {
            get { return _title; }
            set { SetPropertyValue(nameof(Title), ref _title, value); }
        }

        [PersistentAttribute("Homepage")]
        [SizeAttribute(100)]
        public string WebPage
        {
            get { return _webPage; }
            set { SetPropertyValue(nameof(WebPage), ref _webPage, value); }
        }

        /// <summary>
        /// Of the eight AdrFeld properties, the odd-numbered ones map to columns (Gruppe,
        /// Adresstyp, _TEAM, _KUNDENKATEGORIE). The even-numbered ones are NonPersistent.
        /// </summary>
        [PersistentAttribute("Gruppe")]
        [SizeAttribute(100)]
        public string AdrFeld1
        {
            get { return _adrFeld1; }
            set { SetPropertyValue(nameof(AdrFeld1), ref _adrFeld1, value); }
        }

        /// <summary>
        /// NonPersistent means XPO reads and writes no column for this property. A value assigned
        /// here lives only as long as this object instance, and a fresh load from the database
        /// returns null. SetPropertyValue still raises change notifications for it.
        /// </summary>
        [NonPersistent]
        [SizeAttribute(100)]
        public string AdrFeld2
        {
            get { return _adrFeld2; }
            set { SetPropertyValue(nameof(AdrFeld2), ref _adrFeld2, value); }
        }

        /// <summary>
        /// AdrFeld3 is persisted in the Adresstyp column.
        /// </summary>
        [PersistentAttribute("Adresstyp")]
        [SizeAttribute(100)]
        public string AdrFeld3
        {
            get { return _adrFeld3; }
            set { SetPropertyValue(nameof(AdrFeld3), ref _adrFeld3, value); }
        }

        /// <summary>
        /// Memory-only, like AdrFeld2; nothing assigned here reaches the database.
        /// </summary>
        [NonPersistent]
        [SizeAttribute(100)]
        public string AdrFeld4
        {
            get { return _adrFeld4; }
            set { SetPropertyValue(nameof(AdrFeld4), ref _adrFeld4, value); }
        }

        /// <summary>
        /// AdrFeld5 is persisted in the _TEAM column.
        /// </summary>
        [PersistentAttribute("_TEAM")]
        [SizeAttribute(100)]
        public string AdrFeld5
        {
            get { return _adrFeld5; }
            set { SetPropertyValue(nameof(AdrFeld5), ref _adrFeld5, value); }
        }

        /// <summary>
        /// Memory-only; its value is lost when the object is reloaded.
        /// </summary>
        [NonPersistent]
        [SizeAttribute(100)]
        public string AdrFeld6
        {
            get { return _adrFeld6; }
            set { SetPropertyValue(nameof(AdrFeld6), ref _adrFeld6, value); }
        }

        /// <summary>
        /// AdrFeld7 is persisted in the _KUNDENKATEGORIE column.
        /// </summary>
        [PersistentAttribute("_KUNDENKATEGORIE")]
        [SizeAttribute(100)]
        public string AdrFeld7
        {
            get { return _adrFeld7; }
            set { SetPropertyValue(nameof(AdrFeld7), ref _adrFeld7, value); }
        }

        /// <summary>
        /// The last memory-only AdrFeld property; it follows the same rules as AdrFeld2.
        /// </summary>
        [NonPersistent]
        [SizeAttribute(100)]
        public string AdrFeld8
        {
            get { return _adrFeld8; }
            set { SetPropertyValue(nameof(AdrFeld8), ref _adrFeld8, value); }
        }

        /// <summary>
        /// Boolean properties from here on map to flag columns. A new object starts with every flag
        /// false, and that false is written on save unless code sets the flag.
        /// </summary>
        [PersistentAttribute("_KEINENEWS")]
        public bool UPEFKEINENEWS
        {
            get { return _uPKEINENEWS; }
            set { SetPropertyValue(nameof(UPEFKEINENEWS), ref _uPKEINENEWS, value); }
        }

        /// <summary>
        /// Not every flag uses the UPEF prefix or an underscore-prefixed column. Only the
        /// PersistentAttribute string decides which column is read and written.
        /// </summary>
        [PersistentAttribute("BelegSperre")]
        public bool UPBelegSperre
        {
            get { return _uPBelegSperre; }
            set { SetPropertyValue(nameof(UPBelegSperre), ref _uPBelegSperre, value); }
        }

        [PersistentAttribute("_Hotlinevertrag")]
        public bool UPEFHOTLINEVERTRAG
        {
            get { return _uPHOTLINEVERTRAG; }
            set { SetPropertyValue(nameof(UPEFHOTLINEVERTRAG), ref _uPHOTLINEVERTRAG, value); }
        }

        [PersistentAttribute("_Server")]
        public bool UPEFSERVER
        {
            get { return _uPSERVER; }
            set { SetPropertyValue(nameof(UPEFSERVER), ref _uPSERVER, value); }
        }

        [PersistentAttribute("_Firewall")]
        public bool UPEFFIREWALL
        {
            get { return _uPFIREWALL; }
            set { SetPropertyValue(nameof(UPEFFIREWALL), ref _uPFIREWALL, value); }
        }

        [PersistentAttribute("_HyperV")]
        public bool UPEFHYPERV
        {
            get { return _uPHYPERV; }
            set { SetPropertyValue(nameof(UPEFHYPERV), ref _uPHYPERV, value); }
        }

        [PersistentAttribute("_VMWare")]
        public bool UPEFVMWARE
        {
            get { return _uPVMWARE; }
            set { SetPropertyValue(nameof(UPEFVMWARE), ref _uPVMWARE, value); }
        }

        [PersistentAttribute("_SelectLine")]
        public bool UPEFSELECTLINE
        {
            get { return _uPSELECTLINE; }
            set { SetPropertyValue(nameof(UPEFSELECTLINE), ref _uPSELECTLINE, value); }
        }

        [PersistentAttribute("_Docuvita")]
        public bool UPEFDOCUVITA
        {
            get { return _uPDOCUVITA; }
            set { SetPropertyValue(nameof(UPEFDOCUVITA), ref _uPDOCUVITA, value); }
        }

        [PersistentAttribute("_Datev")]
        public bool UPEFDATEV
        {
            get { return _uPDATEV; }
            set { SetPropertyValue(nameof(UPEFDATEV), ref _uPDATEV, value); }
        }

        [PersistentAttribute("_Cloud")]
        public bool UPEFCLOUD
        {
            get { return _uPCLOUD; }
            set { SetPropertyValue(nameof(UPEFCLOUD), ref _uPCLOUD, value); }
        }

        [PersistentAttribute("_Agfeo")]
        public bool UPEFAGFEO
        {
            get { return _uPAGFEO; }
            set { SetPropertyValue(nameof(UPEFAGFEO), ref _uPAGFEO, value); }
        }

        /// <summary>
        /// A string among the flags. It is stored with the same declared length of 100 as the
        /// address fields.
        /// </summary>
        [PersistentAttribute("_ServiceGruppe")]
        [SizeAttribute(100)]
        public string UPEFSERVICEGRUPPE
        {
            get { return _uPSERVICEGRUPPE; }
            set { SetPropertyValue(nameof(UPEFSERVICEGRUPPE), ref _uPSERVICEGRUPPE, value); }
        }

        /// <summary>
        /// A flag paired with the string UPEFERECHNUNGSADRESSE below. Nothing in this class ties
        /// the two together, so setting one does not change or check the other.
        /// </summary>
        [PersistentAttribute("_ERechnung")]
        public bool UPEFERECHNUNG
        {
            get { return _uPERECHNUNG; }
            set { SetPropertyValue(nameof(UPEFERECHNUNG), ref _uPERECHNUNG, value); }
        }

        /// <summary>
        /// A free string of declared length 100. Nothing in this class validates its content.
        /// </summary>
        [PersistentAttribute("_ERechnungsAdresse")]
        [SizeAttribute(100)]
        public string UPEFERECHNUNGSADRESSE
        {
            get { return _uPERECHNUNGSADRESSE; }
            set { SetPropertyValue(nameof(UPEFERECHNUNGSADRESSE), ref _uPERECHNUNGSADRESSE, value); }
        }

        [PersistentAttribute("_PATCHMGMT")]
        public bool UPEFPATCHMGMT
        {
            get { return _uPPATCHMGMT; }
            set { SetPropertyValue(nameof(UPEFPATCHMGMT), ref _uPPATCHMGMT, value); }
        }

        [PersistentAttribute("_AVIRAMGMT")]
        public bool UPEFAVIRAMGMT
        {
            get { return _uPAVIRAMGMT; }
            set { SetPropertyValue(nameof(UPEFAVIRAMGMT), ref _uPAVIRAMGMT, value); }
        }

        [PersistentAttribute("_MONITORING")]
        public bool UPEFMONITORING
        {
            get { return _uPMONITORING; }
            set { SetPropertyValue(nameof(UPEFMONITORING), ref _uPMONITORING, value); }
        }

        [PersistentAttribute("_HOSTEDEXCHANGE")]
        public bool UPEFHOSTEDEXCHANGE
        {
            get { return _uPHOSTEDEXCHANGE; }
            set { SetPropertyValue(nameof(UPEFHOSTEDEXCHANGE), ref _uPHOSTEDEXCHANGE, value); }
        }

        /// <summary>
        /// The group of …INSTANDHALTUNG flags that starts here is a set of independent bool
        /// columns. This class enforces no relationship between them or with UPEFVERTRAG.
        /// </summary>
        [PersistentAttribute("_INSTANDHALTUNGSVERTRAG")]
        public bool UPEFINSTANDHALTUNGSVERTRAG
        {
            get { return _uPINSTANDHALTUNGSVERTRAG; }
            set { SetPropertyValue(nameof(UPEFINSTANDHALTUNGSVERTRAG), ref _uPINSTANDHALTUNGSVERTRAG, value); }
        }

        [PersistentAttribute("_VERTRAG")]
        public bool UPEFVERTRAG
        {
            get { return _uPVERTRAG; }
            set { SetPropertyValue(nameof(UPEFVERTRAG), ref _uPVERTRAG, value); }
        }

        [PersistentAttribute("_FULLSERVICEVERTRAG")]
        public bool UPEFFULLSERVICEVERTRAG
        {
            get { return _uPFULLSERVICEVERTRAG; }
            set { SetPropertyValue(nameof(UPEFFULLSERVICEVERTRAG), ref _uPFULLSERVICEVERTRAG, value); }
        }

        [PersistentAttribute("_VEEAMMGMT")]
        public bool UPEFVEEAMMGMT
        {
            get { return _uPVEEAMMGMT; }
            set { SetPropertyValue(nameof(UPEFVEEAMMGMT), ref _uPVEEAMMGMT, value); }
        }

        [PersistentAttribute("_SERVERINSTANDHALTUNG")]
        public bool UPEFSERVERINSTANDHALTUNG
        {
            get { return _uPSERVERINSTANDHALTUNG; }
            set { SetPropertyValue(nameof(UPEFSERVERINSTANDHALTUNG), ref _uPSERVERINSTANDHALTUNG, value); }
        }

        [PersistentAttribute("_VMINSTANDHALTUNG")]
        public bool UPEFVMINSTANDHALTUNG
        {
            get { return _uPVMINSTANDHALTUNG; }
            set { SetPropertyValue(nameof(UPEFVMINSTANDHALTUNG), ref _uPVMINSTANDHALTUNG, value); }
        }

        [PersistentAttribute("_SANINSTANDHALTUNG")]
        public bool UPEFSANINSTANDHALTUNG
        {
            get { return _uPSANINSTANDHALTUNG; }
            set { SetPropertyValue(nameof(UPEFSANINSTANDHALTUNG), ref _uPSANINSTANDHALTUNG, value); }
        }

        [PersistentAttribute("_HYPERVINSTANDHALTUNG")]
        public bool UPEFHYPERVINSTANDHALTUNG
        {
            get { return _uPHYPERVINSTANDHALTUNG; }
            set { SetPropertyValue(nameof(UPEFHYPERVINSTANDHALTUNG), ref _uPHYPERVINSTANDHALTUNG, value); }
        }

        /// <summary>
        /// The property name is a shortened form: UPEFAPINST reads and writes the
        /// _ACCESSPOINTINSTANDHALTUNG column.
        /// </summary>
        [PersistentAttribute("_ACCESSPOINTINSTANDHALTUNG")]
        public bool UPEFAPINST
        {
            get { return _uPAPINST; }
            set { SetPropertyValue(nameof(UPEFAPINST), ref _uPAPINST, value); }
        }

        [PersistentAttribute("_FIREWALLINSTANDHALTUNG")]
        public bool UPEFFIREWALLINSTANDHALTUNG
        {
            get { return _uPFIREWALLINSTANDHALTUNG; }
            set { SetPropertyValue(nameof(UPEFFIREWALLINSTANDHALTUNG), ref _uPFIREWALLINSTANDHALTUNG, value); }
        }

        [PersistentAttribute("_SWITCHINSTANDHALTUNG")]
        public bool UPEFSWITCHINSTANDHALTUNG
        {
            get { return _uPSWITCHINSTANDHALTUNG; }
            set { SetPropertyValue(nameof(UPEFSWITCHINSTANDHALTUNG), ref _uPSWITCHINSTANDHALTUNG, value); }
        }

        [PersistentAttribute("_PCINSTANDHALTUNG")]
        public bool UPEFPCINSTANDHALTUNG
        {
            get { return _uPPCINSTANDHALTUNG; }
            set { SetPropertyValue(nameof(UPEFPCINSTANDHALTUNG), ref _uPPCINSTANDHALTUNG, value); }
        }

        [PersistentAttribute("_THININSTANDHALTUNG")]
        public bool UPEFTHININSTANDHALTUNG
        {
            get { return _uPTHININSTANDHALTUNG; }
            set { SetPropertyValue(nameof(UPEFTHININSTANDHALTUNG), ref _uPTHININSTANDHALTUNG, value); }
        }

        /// <summary>
        /// The property is spelled BENUTZER, while both the field and the column are spelled
        /// BENUZTER. If the property is renamed, the column string must stay as it is to keep
        /// matching the database.
        /// </summary>
        [PersistentAttribute("_BENUZTERINSTANDHALTUNG")]
        public bool UPEFBENUTZERINSTANDHALTUNG
        {
            get { return _uPBENUZTERINSTANDHALTUNG; }
            set { SetPropertyValue(nameof(UPEFBENUTZERINSTANDHALTUNG), ref _uPBENUZTERINSTANDHALTUNG, value); }
        }

        [PersistentAttribute("_DUMMYBENUTZERINSTANDHALTUNG")]
        public bool UPEFDUMMYBENUTZERINSTANDHALTUNG
        {
            get { return _uPDUMMYBENUTZERINSTANDHALTUNG; }
            set { SetPropertyValue(nameof(UPEFDUMMYBENUTZERINSTANDHALTUNG), ref _uPDUMMYBENUTZERINSTANDHALTUNG, value); }
        }

        [PersistentAttribute("_DATEVINSTANDHALTUNG")]
        public bool UPEFDATEVINSTANDHALTUNG
        {
            get { return _uPDATEVINSTANDHALTUNG; }
            set { SetPropertyValue(nameof(UPEFDATEVINSTANDHALTUNG), ref _uPDATEVINSTANDHALTUNG, value); }
        }

        [PersistentAttribute("_SELECTLINEINSTANDHALTUNG")]
        public bool UPEFSELECTLINEINSTANDHALTUNG
        {
            get { return _uPSELECTLINEINSTANDHALTUNG; }
            set { SetPropertyValue(nameof(UPEFSELECTLINEINSTANDHALTUNG), ref _uPSELECTLINEINSTANDHALTUNG, value); }
        }

        [PersistentAttribute("_DOCUVITAINSTANDHALTUNG")]
        public bool UPEFDOCUVITAINSTANDHALTUNG
        {
            get { return _uPDOCUVITAINSTANDHALTUNG; }
            set { SetPropertyValue(nameof(UPEFDOCUVITAINSTANDHALTUNG), ref _uPDOCUVITAINSTANDHALTUNG, value); }
        }

        [PersistentAttribute("_MIETGERAETE")]
        public bool UPEFMIETGERAETE
        {
            get { return _uPMIETGERAETE; }
            set { SetPropertyValue(nameof(UPEFMIETGERAETE), ref _uPMIETGERAETE, value); }
        }

        /// <summary>
        /// From here on, most properties drop the EF part of the prefix. The mapping works exactly
        /// as before.
        /// </summary>
        [PersistentAttribute("_DRUCKERMITFULLSERVICE")]
        public bool UPDRUCKERMITFULLSERVICE
        {
            get { return _uPDRUCKERMITFULLSERVICE; }
            set { SetPropertyValue(nameof(UPDRUCKERMITFULLSERVICE), ref _uPDRUCKERMITFULLSERVICE, value); }
        }

        [PersistentAttribute("_DRUCKERSERVICEVERTRAG")]
        public bool UPDRUCKERSERVICEVERTRAG
        {
            get { return _uPDRUCKERSERVICEVERTRAG; }
            set { SetPropertyValue(nameof(UPDRUCKERSERVICEVERTRAG), ref _uPDRUCKERSERVICEVERTRAG, value); }
        }

        [PersistentAttribute("_MANAGEDSERVICES")]
        public bool UPMANAGEDSERVICES
        {
            get { return _uPMANAGEDSERVICES; }
            set { SetPropertyValue(nameof(UPMANAGEDSERVICES), ref _uPMANAGEDSERVICES, value); }
        }

        [PersistentAttribute("_TKMANAGEMENT")]
        public bool UPTKMANAGEMENT
        {
            get { return _uPTKMANAGEMENT; }
            set { SetPropertyValue(nameof(UPTKMANAGEMENT), ref _uPTKMANAGEMENT, value); }
        }

        /// <summary>
        /// Mitarbeiter and Vertreter are plain string columns without an underscore prefix. Each is
        /// declared at 100 characters.
        /// </summary>
        [PersistentAttribute("Mitarbeiter")]
        [SizeAttribute(100)]
        public string UPMITARBEITER
        {
            get { return _uPMITARBEITER; }
            set { SetPropertyValue(nameof(UPMITARBEITER), ref _uPMITARBEITER, value); }
        }

        [PersistentAttribute("Vertreter")]
        [SizeAttribute(100)]
        public string UPVERTRETER
        {
            get { return _uPVERTRETER; }
            set { SetPropertyValue(nameof(UPVERTRETER), ref _uPVERTRETER, value); }
        }

        /// <summary>
        /// The property Position is stored in the field _uPPOSITION and in the column _POSITION.
        /// </summary>
        [PersistentAttribute("_POSITION")]
        [SizeAttribute(100)]
        public string Position
        {
            get { return _uPPOSITION; }
            set { SetPropertyValue(nameof(Position), ref _uPPOSITION, value); }
        }

        /// <summary>
        /// The column name begins with a digit after the underscore, so the attribute string is the
        /// only place it can be spelled as is.
        /// </summary>
        [PersistentAttribute("_2FAAnmeldungAD")]
        public bool UP2FAAnmeldungAD
        {
            get { return _uP2FAANMELDUNGAD; }
            set { SetPropertyValue(nameof(UP2FAAnmeldungAD), ref _uP2FAANMELDUNGAD, value); }
        }

        [PersistentAttribute("_SicherheitscheckExternIntern")]
        public bool UPSicherheitscheckExternIntern
        {
            get { return _uPSICHERHEITSCHECKEXTERNINTERN; }
            set { SetPropertyValue(nameof(UPSicherheitscheckExternIntern), ref _uPSICHERHEITSCHECKEXTERNINTERN, value); }
        }

        [PersistentAttribute("_Awareness")]
        public bool UPAwareness
        {
            get { return _uPAWARENESS; }
            set { SetPropertyValue(nameof(UPAwareness), ref _uPAWARENESS, value); }
        }

        [PersistentAttribute("_FirewallasaService")]
        public bool UPFirewallasaService
        {
            get { return _uPFIREWALLASASERVICE; }
            set { SetPropertyValue(nameof(UPFirewallasaService), ref _uPFIREWALLASASERVICE, value); }
        }

        /// <summary>
        /// A string column among the flags, declared at 100 characters.
        /// </summary>
        [PersistentAttribute("_Servicetour")]
        [SizeAttribute(100)]
        public string UPServicetour
        {
            get { return _uPSERVICETOUR; }
            set { SetPropertyValue(nameof(UPServicetour), ref _uPSERVICETOUR, value); }
        }

        /// <summary>
        /// An integer count stored as given. A new object writes 0 unless code assigns a value.
        /// </summary>
        [PersistentAttribute("_TageseitletztemServiceVorort")]
        public int UPTageseitletztemServiceVorort
        {
            get { return _uPTAGESEITLETZTEMSERVICEVORORT; }
            set { SetPropertyValue(nameof(UPTageseitletztemServiceVorort), ref _uPTAGESEITLETZTEMSERVICEVORORT, value); }
        }

        [PersistentAttribute("_DRUCKVERTRAGSTYP")]
        [SizeAttribute(100)]
        public string UPDRUCKVERTRAGSTYP
        {
            get { return _uPDRUCKVERTRAGSTYP; }
            set { SetPropertyValue(nameof(UPDRUCKVERTRAGSTYP), ref _uPDRUCKVERTRAGSTYP, value); }
        }

        /// <summary>
        /// The property UPGeraeteID is persisted in the _OIGERAETEID column.
        /// </summary>
        [PersistentAttribute("_OIGERAETEID")]
        [SizeAttribute(100)]
        public string UPGeraeteID
        {
            get { return _uPGERAETEID; }
            set { SetPropertyValue(nameof(UPGeraeteID), ref _uPGERAETEID, value); }
        }

        /// <summary>
        /// SizeAttribute(-1) is XPO's Unlimited size, which maps the property to an unbounded text
        /// column instead of a 100-character one. The property UPSLMEMOTEXT is stored in the field
        /// _uPMEMOTXT.
        /// </summary>
        [PersistentAttribute("_Memotext")]
        [SizeAttribute(-1)]
        public string UPSLMEMOTEXT
        {
            get { return _uPMEMOTXT; }
            set { SetPropertyValue(nameof(UPSLMEMOTEXT), ref _uPMEMOTXT, value); }
        }

        [PersistentAttribute("_Venabo")]
        public bool UPVenabo
        {
            get { return _uPVENABO; }
            set { SetPropertyValue(nameof(UPVenabo), ref _uPVENABO, value); }
        }

        [PersistentAttribute("_Webhosting")]
        public bool UPWebhosting
        {
            get { return _uPWEBHOSTING; }
            set { SetPropertyValue(nameof(UPWebhosting), ref _uPWEBHOSTING, value); }
        }

        [PersistentAttribute("_Mailarchiv")]
        public bool UPMailArchiv
        {
            get { return _uPMAILARCHIV; }
            set { SetPropertyValue(nameof(UPMailArchiv), ref _uPMAILARCHIV, value); }
        }

        [PersistentAttribute("_DRUCKERSERVICE")]
        public bool UPDruckerservice
        {
            get { return _uPDRUCKERSERVICE; }
            set { SetPropertyValue(nameof(UPDruckerservice), ref _uPDRUCKERSERVICE, value); }
        }

        /// <summary>
        /// No SizeAttribute here, so XPO falls back to its default string size of 100 for this
        /// column.
        /// </summary>
        [PersistentAttribute("Mandant")]
        public string UPMandant
        {
            get { return _uPMANDANT; }
            set { SetPropertyValue(nameof(UPMandant), ref _uPMANDANT, value); }
        }

        /// <summary>
        /// The alias is written in terms of property names, and all three inputs are persistent.
        /// That means XPO can turn it into SQL when the property is used in filters or sorting.
        /// Trim removes outer spaces, and Concat joins the parts with no separator. For example, "
        /// Street 1 ", "12345" and "Town" give "Street 112345Town".
        /// </summary>
        [PersistentAlias("Concat(Trim([BusinessAddressStreet]), Trim([BusinessAddressPostalCode]), Trim([BusinessAddressCity]))")]
        public string CalcBusinessAddress
        {
            get
            {
                // EvaluateAlias computes the expression in memory from this object's current
                // values, so unsaved edits to the three address properties are reflected. There is
                // no setter, and the as cast yields null if the result is not a string.
                return EvaluateAlias(nameof(CalcBusinessAddress)) as string;
            }
        }
        /// <summary>
        /// Second group of backing fields, one per flag property below, each following the same
        /// SetPropertyValue pairing rule.
        /// </summary>
        bool _uPERREICHBARKEIT;
        bool _uPNOTALARMKUNDE;
        bool _uPNOTALARMITC;
        bool _uPSLWAWI;
        bool _uPSLREWE;
        bool _uPSLNEOBASIC;
        bool _uPSLNEOPREMIUM;
        bool _uPSLNEOFINANCEBASIC;
        bool _uPSLNEOFINANCEPREMIUM;
        bool _uPSLPRODUKTION1;
        bool _uPDVSERVER;
        bool _uPDVAUTOPROFILER;
        bool _uPDVWORKFLOW;
        bool _uPVENABOSERVICE;
        bool _uPVENABOZEIT;
        bool _uPSHOP;
        bool _uPSHOPHOSTING;
        bool _uPSHOPSHOPIFY;
        bool _uPSHOPSHOPWARESCHNITTSTELLE;
        bool _uPSHOPSY;
        bool _uPSHOPSYTRANSFER;
        bool _uPSHIPXPERT;
        bool _uPITCPRODUKTE;
        bool _uPEDIFACT;
        bool _uPSELECTAUTOMAT;
        bool _uPBELEGAUTOMATAPI;
        bool _uPARTIKELIMPORTER;
        bool _uPAMAZONPAYSYSHOP;
        bool _uPPAYPALCHECKOUTSYSHOP;
        bool _uPFILEWATCHER;
        bool _uPLAGERAPP;
        bool _uPEXCELBELEGIMPORT;
        bool _uPADRESSVALIDIERUNG;
        bool _uPDVDRAGDROP;
        bool _uPDVZAHLLAUFORIGINALBELEG;
        bool _uPRECHTLAGERSCHNITTSTELLE;
        bool _uPREPORTING;
        bool _uPMAILSIGNATURE;
        bool _uPSECUREMAIL;
        bool _uPdocuvitasmartarchiv;
        bool _uPAPPLOCKER;

        /// <summary>
        /// Each flag from here to the end of the class maps one bool property to one column.
        /// </summary>
        [PersistentAttribute("_ERREICHBARKEIT")]
        public bool UPERREICHBARKEIT
        {
            get { return _uPERREICHBARKEIT; }
            set { SetPropertyValue(nameof(UPERREICHBARKEIT), ref _uPERREICHBARKEIT, value); }
        }

        [PersistentAttribute("_NOTALARMKUNDE")]
        public bool UPNOTALARMKUNDE
        {
            get { return _uPNOTALARMKUNDE; }
            set { SetPropertyValue(nameof(UPNOTALARMKUNDE), ref _uPNOTALARMKUNDE, value); }
        }

        [PersistentAttribute("_NOTALARMITC")]
        public bool UPNOTALARMITC
        {
            get { return _uPNOTALARMITC; }
            set { SetPropertyValue(nameof(UPNOTALARMITC), ref _uPNOTALARMITC, value); }
        }

        /// <summary>
        /// The _SL… flags are separate columns. Setting one, such as UPSLNEOPREMIUM, does not
        /// change UPSLNEOBASIC or any other flag in this class.
        /// </summary>
        [PersistentAttribute("_SLWAWI")]
        public bool UPSLWAWI
        {
            get { return _uPSLWAWI; }
            set { SetPropertyValue(nameof(UPSLWAWI), ref _uPSLWAWI, value); }
        }

        [PersistentAttribute("_SLREWE")]
        public bool UPSLREWE
        {
            get { return _uPSLREWE; }
            set { SetPropertyValue(nameof(UPSLREWE), ref _uPSLREWE, value); }
        }

        [PersistentAttribute("_SLNEOBASIC")]
        public bool UPSLNEOBASIC
        {
            get { return _uPSLNEOBASIC; }
            set { SetPropertyValue(nameof(UPSLNEOBASIC), ref _uPSLNEOBASIC, value); }
        }

        [PersistentAttribute("_SLNEOPREMIUM")]
        public bool UPSLNEOPREMIUM
        {
            get { return _uPSLNEOPREMIUM; }
            set { SetPropertyValue(nameof(UPSLNEOPREMIUM), ref _uPSLNEOPREMIUM, value); }
        }

        [PersistentAttribute("_SLNEOFINANCEBASIC")]
        public bool UPSLNEOFINANCEBASIC
        {
            get { return _uPSLNEOFINANCEBASIC; }
            set { SetPropertyValue(nameof(UPSLNEOFINANCEBASIC), ref _uPSLNEOFINANCEBASIC, value); }
        }

        [PersistentAttribute("_SLNEOFINANCEPREMIUM")]
        public bool UPSLNEOFINANCEPREMIUM
        {
            get { return _uPSLNEOFINANCEPREMIUM; }
            set { SetPropertyValue(nameof(UPSLNEOFINANCEPREMIUM), ref _uPSLNEOFINANCEPREMIUM, value); }
        }

        /// <summary>
        /// The trailing 1 exists only in the property and field names; the column is _SLPRODUKTION.
        /// </summary>
        [PersistentAttribute("_SLPRODUKTION")]
        public bool UPSLPRODUKTION1
        {
            get { return _uPSLPRODUKTION1; }
            set { SetPropertyValue(nameof(UPSLPRODUKTION1), ref _uPSLPRODUKTION1, value); }
        }

        [PersistentAttribute("_DVSERVER")]
        public bool UPDVSERVER
        {
            get { return _uPDVSERVER; }
            set { SetPropertyValue(nameof(UPDVSERVER), ref _uPDVSERVER, value); }
        }

        [PersistentAttribute("_DVAUTOPROFILER")]
        public bool UPDVAUTOPROFILER
        {
            get { return _uPDVAUTOPROFILER; }
            set { SetPropertyValue(nameof(UPDVAUTOPROFILER), ref _uPDVAUTOPROFILER, value); }
        }

        [PersistentAttribute("_DVWORKFLOW")]
        public bool UPDVWORKFLOW
        {
            get { return _uPDVWORKFLOW; }
            set { SetPropertyValue(nameof(UPDVWORKFLOW), ref _uPDVWORKFLOW, value); }
        }

        [PersistentAttribute("_VENABOSERVICE")]
        public bool UPVENABOSERVICE
        {
            get { return _uPVENABOSERVICE; }
            set { SetPropertyValue(nameof(UPVENABOSERVICE), ref _uPVENABOSERVICE, value); }
        }

        [PersistentAttribute("_VENABOZEIT")]
        public bool UPVENABOZEIT
        {
            get { return _uPVENABOZEIT; }
            set { SetPropertyValue(nameof(UPVENABOZEIT), ref _uPVENABOZEIT, value); }
        }

        /// <summary>
        /// UPSHOP and the UPSHOP… flags after it are independent columns. This class does not
        /// require UPSHOP to be true when a more specific shop flag is set.
        /// </summary>
        [PersistentAttribute("_SHOP")]
        public bool UPSHOP
        {
            get { return _uPSHOP; }
            set { SetPropertyValue(nameof(UPSHOP), ref _uPSHOP, value); }
        }

        [PersistentAttribute("_SHOPHOSTING")]
        public bool UPSHOPHOSTING
        {
            get { return _uPSHOPHOSTING; }
            set { SetPropertyValue(nameof(UPSHOPHOSTING), ref _uPSHOPHOSTING, value); }
        }

        [PersistentAttribute("_SHOPSHOPIFY")]
        public bool UPSHOPSHOPIFY
        {
            get { return _uPSHOPSHOPIFY; }
            set { SetPropertyValue(nameof(UPSHOPSHOPIFY), ref _uPSHOPSHOPIFY, value); }
        }

        [PersistentAttribute("_SHOPSHOPWARESCHNITTSTELLE")]
        public bool UPSHOPSHOPWARESCHNITTSTELLE
        {
            get { return _uPSHOPSHOPWARESCHNITTSTELLE; }
            set { SetPropertyValue(nameof(UPSHOPSHOPWARESCHNITTSTELLE), ref _uPSHOPSHOPWARESCHNITTSTELLE, value); }
        }

        [PersistentAttribute("_SHOPSY")]
        public bool UPSHOPSY
        {
            get { return _uPSHOPSY; }
            set { SetPropertyValue(nameof(UPSHOPSY), ref _uPSHOPSY, value); }
        }

        [PersistentAttribute("_SHOPSYTRANSFER")]
        public bool UPSHOPSYTRANSFER
        {
            get { return _uPSHOPSYTRANSFER; }
            set { SetPropertyValue(nameof(UPSHOPSYTRANSFER), ref _uPSHOPSYTRANSFER, value); }
        }

        [PersistentAttribute("_SHIPXPERT")]
        public bool UPSHIPXPERT
        {
            get { return _uPSHIPXPERT; }
            set { SetPropertyValue(nameof(UPSHIPXPERT), ref _uPSHIPXPERT, value); }
        }

        [PersistentAttribute("_ITCPRODUKTE")]
        public bool UPITCPRODUKTE
        {
            get { return _uPITCPRODUKTE; }
            set { SetPropertyValue(nameof(UPITCPRODUKTE), ref _uPITCPRODUKTE, value); }
        }

        [PersistentAttribute("_EDIFACT")]
        public bool UPEDIFACT
        {
            get { return _uPEDIFACT; }
            set { SetPropertyValue(nameof(UPEDIFACT), ref _uPEDIFACT, value); }
        }

        [PersistentAttribute("_SELECTAUTOMAT")]
        public bool UPSELECTAUTOMAT
        {
            get { return _uPSELECTAUTOMAT; }
            set { SetPropertyValue(nameof(UPSELECTAUTOMAT), ref _uPSELECTAUTOMAT, value); }
        }

        [PersistentAttribute("_BELEGAUTOMATAPI")]
        public bool UPBELEGAUTOMATAPI
        {
            get { return _uPBELEGAUTOMATAPI; }
            set { SetPropertyValue(nameof(UPBELEGAUTOMATAPI), ref _uPBELEGAUTOMATAPI, value); }
        }

        [PersistentAttribute("_ARTIKELIMPORTER")]
        public bool UPARTIKELIMPORTER
        {
            get { return _uPARTIKELIMPORTER; }
            set { SetPropertyValue(nameof(UPARTIKELIMPORTER), ref _uPARTIKELIMPORTER, value); }
        }

        [PersistentAttribute("_AMAZONPAYSYSHOP")]
        public bool UPAMAZONPAYSYSHOP
        {
            get { return _uPAMAZONPAYSYSHOP; }
            set { SetPropertyValue(nameof(UPAMAZONPAYSYSHOP), ref _uPAMAZONPAYSYSHOP, value); }
        }

        [PersistentAttribute("_PAYPALCHECKOUTSYSHOP")]
        public bool UPPAYPALCHECKOUTSYSHOP
        {
            get { return _uPPAYPALCHECKOUTSYSHOP; }
            set { SetPropertyValue(nameof(UPPAYPALCHECKOUTSYSHOP), ref _uPPAYPALCHECKOUTSYSHOP, value); }
        }

        [PersistentAttribute("_FILEWATCHER")]
        public bool UPFILEWATCHER
        {
            get { return _uPFILEWATCHER; }
            set { SetPropertyValue(nameof(UPFILEWATCHER), ref _uPFILEWATCHER, value); }
        }

        [PersistentAttribute("_LAGERAPP")]
        public bool UPLAGERAPP
        {
            get { return _uPLAGERAPP; }
            set { SetPropertyValue(nameof(UPLAGERAPP), ref _uPLAGERAPP, value); }
        }

        [PersistentAttribute("_EXCELBELEGIMPORT")]
        public bool UPEXCELBELEGIMPORT
        {
            get { return _uPEXCELBELEGIMPORT; }
            set { SetPropertyValue(nameof(UPEXCELBELEGIMPORT), ref _uPEXCELBELEGIMPORT, value); }
        }

        [PersistentAttribute("_ADRESSVALIDIERUNG")]
        public bool UPADRESSVALIDIERUNG
        {
            get { return _uPADRESSVALIDIERUNG; }
            set { SetPropertyValue(nameof(UPADRESSVALIDIERUNG), ref _uPADRESSVALIDIERUNG, value); }
        }

        [PersistentAttribute("_DVDRAGDROP")]
        public bool UPDVDRAGDROP
        {
            get { return _uPDVDRAGDROP; }
            set { SetPropertyValue(nameof(UPDVDRAGDROP), ref _uPDVDRAGDROP, value); }
        }

        [PersistentAttribute("_DVZAHLLAUFORIGINALBELEG")]
        public bool UPDVZAHLLAUFORIGINALBELEG
        {
            get { return _uPDVZAHLLAUFORIGINALBELEG; }
            set { SetPropertyValue(nameof(UPDVZAHLLAUFORIGINALBELEG), ref _uPDVZAHLLAUFORIGINALBELEG, value); }
        }

        [PersistentAttribute("_RECHTLAGERSCHNITTSTELLE")]
        public bool UPRECHTLAGERSCHNITTSTELLE
        {
            get { return _uPRECHTLAGERSCHNITTSTELLE; }
            set { SetPropertyValue(nameof(UPRECHTLAGERSCHNITTSTELLE), ref _uPRECHTLAGERSCHNITTSTELLE, value); }
        }

        [PersistentAttribute("_REPORTING")]
        public bool UPREPORTING
        {
            get { return _uPREPORTING; }
            set { SetPropertyValue(nameof(UPREPORTING), ref _uPREPORTING, value); }
        }

        [PersistentAttribute("_MAILSIGNATURE")]
        public bool UPMAILSIGNATURE
        {
            get { return _uPMAILSIGNATURE; }
            set { SetPropertyValue(nameof(UPMAILSIGNATURE), ref _uPMAILSIGNATURE, value); }
        }

        [PersistentAttribute("_SECUREMAIL")]
        public bool UPSECUREMAIL
        {
            get { return _uPSECUREMAIL; }
            set { SetPropertyValue(nameof(UPSECUREMAIL), ref _uPSECUREMAIL, value); }
        }

        /// <summary>
        /// Mixed casing: the property and field are UPdocuvitasmartarchiv and
        /// _uPdocuvitasmartarchiv, and the column is _DocuvitaSmartArchiv. XPO uses the attribute
        /// string as the column name, so its casing is what the SQL uses.
        /// </summary>
        [PersistentAttribute("_DocuvitaSmartArchiv")]
        public bool UPdocuvitasmartarchiv
        {
            get { return _uPdocuvitasmartarchiv; }
            set { SetPropertyValue(nameof(UPdocuvitasmartarchiv), ref _uPdocuvitasmartarchiv, value); }
        }

        /// <summary>
        /// To map another column, add a backing field, a property with PersistentAttribute naming
        /// the exact column, and a setter calling SetPropertyValue with nameof of that property,
        /// following this pattern.
        /// </summary>
        [PersistentAttribute("_AppLocker")]
        public bool UPAPPLOCKER
        {
            get { return _uPAPPLOCKER; }
            set { SetPropertyValue(nameof(UPAPPLOCKER), ref _uPAPPLOCKER, value); }
        }
    }
}
