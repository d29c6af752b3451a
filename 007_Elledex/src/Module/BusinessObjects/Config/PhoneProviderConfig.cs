/*
 * Holds the global connection settings for one telephone system, stored through XPO and shown in
 * XAF list and detail views. The provider type drives most of the behaviour. Criteria strings in
 * the class and property attributes read it to decide which fields the detail view shows and which
 * fields are required on save. Changing it sets the dial default on new records and refreshes the
 * two computed help texts. The validation rules declared here all run in the Save context, so a
 * record can be edited in any state until it is committed. Deleting the last record of a provider
 * type also deletes the per-user credentials of that type.
 */
using System;
using System.ComponentModel;
using System.Linq;
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp.ConditionalAppearance;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Model;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Persistent.Validation;
using DevExpress.Xpo;
using Elledex.Module.Helpers;

namespace Elledex.Module.BusinessObjects.Config;

/// <summary>
/// Blocks saving while the type is None or Wildix, whatever IsActive is set to. For example, a new
/// record left on None fails with the message below.
/// </summary>
[XafDisplayName("Telefonie-Zugangsdaten (Global)")]
[RuleCriteria("PhoneCfgTypeChosen", DefaultContexts.Save, $"[ProviderType] != {PhoneProviderConfig.TypeNs}None# And [ProviderType] != {PhoneProviderConfig.TypeNs}Wildix#", CustomMessageTemplate = "Bitte einen Provider-Typ mit Anbindung wählen. Für Wildix gibt es noch keine Anbindung.")]
public class PhoneProviderConfig : BaseObject
{
    /// <summary>
    /// Prefix for enum constants in XPO criteria text. Adding a member name and a closing # gives a
    /// typed literal, such as {TypeNs}Asterisk#. The type name must match PhoneProviderType
    /// exactly, and every criterion built from it names enum members as text, so renaming a member
    /// breaks these strings without a compile error.
    /// </summary>
    private const string TypeNs = "##Enum#Elledex.Module.BusinessObjects.PhoneProviderType,";

    // Pflichtfelder nur für die in der GUI wählbaren Provider (Wildix ist ein
    // nicht belegbarer Platzhalter und wird nirgends erzwungen).
    private const string UrlRequired = $"[IsActive] = true And ([ProviderType] = {TypeNs}_3CX# Or [ProviderType] = {TypeNs}Starface# Or [ProviderType] = {TypeNs}FritzBox# Or [ProviderType] = {TypeNs}Asterisk# Or [ProviderType] = {TypeNs}SiemensHiPath#)";
    /// <summary>
    /// Each of these criteria starts with IsActive = true, so an inactive record passes all field
    /// rules even with every field empty. This one drives the ClientId and ClientSecret rules.
    /// </summary>
    private const string ThreeCxRequired = $"[IsActive] = true And [ProviderType] = {TypeNs}_3CX#";
    private const string AsteriskRequired = $"[IsActive] = true And [ProviderType] = {TypeNs}Asterisk#";
    // FRITZ! gehört mit hinzu, damit der TR-064-Benutzer bei FRITZ! ebenso Pflicht ist wie bei Asterisk.
    private const string AmiOrTr064Required = $"[IsActive] = true And ([ProviderType] = {TypeNs}Asterisk# Or ([ProviderType] = {TypeNs}FritzBox# And [DialViaProtocol] = false))";
    /// <summary>
    /// Drives the LocalNumbers rule. Unlike AmiOrTr064Required, it does not depend on
    /// DialViaProtocol.
    /// </summary>
    private const string FritzRequired = $"[IsActive] = true And [ProviderType] = {TypeNs}FritzBox#";

    /// <summary>
    /// Backing fields for the persistent properties. Writes go through SetPropertyValue so XPO
    /// tracks changes, except the one write in AfterConstruction.
    /// </summary>
    private bool _isActive;
    private bool _endCallsOnOutage;
    private int _outageSeconds;
    private PhoneProviderType _providerType;
    private string _clientId;
    private string _url;
    private string _connectionId;
    private string _clientSecret;
    private int _port;
    private PhoneAuthMode _authMode;
    private string _localNumbers;
    private bool _dialViaProtocol;
    private string _userName;
    private string _password;
    private string _dialContext;

    /// <summary>
    /// XPO creates and loads instances through this constructor. AfterConstruction runs in addition
    /// only for newly created objects.
    /// </summary>
    public PhoneProviderConfig(Session session)
        : base(session)
    {
    }

    protected override void OnDeleting()
    {
        // Base handling runs first. The cascade below is skipped while the object is still being
        // loaded.
        base.OnDeleting();
        // IsLoading-Guard: beim Nachladen nach Commit nicht löschen.
        if (IsLoading) return;

        // Type and Oid are copied into locals, so the query and the criteria lambda compare
        // against fixed values rather than reading this object's properties.
        var type = ProviderType;
        var thisOid = Oid;

        // Gibt es noch eine weitere Zeile mit diesem Provider-Typ (evtl. doppelt angelegt)?
        // Dann nichts tun.
        var exists = new XPQuery<PhoneProviderConfig>(Session)
            .Any(c => c.Oid != thisOid && c.ProviderType == type);
        // With two 3CX records, deleting one finds the other, and the 3CX user credentials stay.
        // Deleting the remaining one falls through and removes them.
        if (exists) return;

        // Letzte Zeile dieses Typs → die von diesem Typ abhängigen
        // Benutzer-Zugangsdaten mit entfernen.
        var children = new XPCollection<PhoneProviderUserConfig>(Session,
            CriteriaOperator.FromLambda<PhoneProviderUserConfig>(u => u.ProviderType == type));
        // The matches are copied into a list first, so deleting does not change the collection
        // while it is being walked.
        foreach (var child in new System.Collections.Generic.List<PhoneProviderUserConfig>(children))
            child.Delete();
    }

    public override void AfterConstruction()
    {
        // Runs only for new objects. Records loaded from the database keep their stored IsActive
        // value.
        base.AfterConstruction();
        // The field is set directly, so no change notification is raised for this initial value.
        _isActive = true;
    }

    /// <summary>
    /// Hidden for Wildix and None. The class rule refuses to save those types anyway.
    /// </summary>
    [Index(1)]
    [XafDisplayName("Anbindung aktiv")]
    [ToolTip("Schaltet die Anbindung an diese Telefonanlage ein. Nach einem Update sind bestehende Einträge zunächst aus und müssen hier eingeschaltet werden.")]
    [VisibleInListView(false)]
    [Appearance("PhoneCfgActiveNotWildix", Criteria = $"[ProviderType] = {TypeNs}Wildix# Or [ProviderType] = {TypeNs}None#", Visibility = ViewItemVisibility.Hide, Context = "DetailView", TargetItems = nameof(IsActive))]
    [DetailViewLayout("Anbindung", LayoutGroupType.SimpleEditorsGroup, 0)]
    public bool IsActive
    {
        get => _isActive;
        set => SetPropertyValue(nameof(IsActive), ref _isActive, value);
    }

    /// <summary>
    /// Hidden for Agfeo, Wildix and None. The same three types hide Url and OutageSeconds.
    /// </summary>
    [Index(12)]
    [XafDisplayName("Gespräche bei Ausfall beenden")]
    [ToolTip("Wenn die Verbindung zur Telefonanlage abbricht, weiß Elledex nicht, ob ein Gespräch noch läuft. Ausgeschaltet (Standard) bleibt das Gespräch offen, bis die Anlage das Ende meldet, spätestens 2 Stunden. Eingeschaltet gilt es nach der Wartezeit als beendet.")]
    [VisibleInListView(false)]
    [Appearance("PhoneCfgOutageHideAgfeo", Criteria = $"[ProviderType] = {TypeNs}Agfeo# Or [ProviderType] = {TypeNs}Wildix# Or [ProviderType] = {TypeNs}None#", Visibility = ViewItemVisibility.Hide, Context = "DetailView", TargetItems = nameof(EndCallsOnOutage))]
    [DetailViewLayout("Anbindung", LayoutGroupType.SimpleEditorsGroup, 0)]
    public bool EndCallsOnOutage
    {
        get => _endCallsOnOutage;
        set => SetPropertyValue(nameof(EndCallsOnOutage), ref _endCallsOnOutage, value);
    }

    /// <summary>
    /// Hides the whole layout item, caption included, unless EndCallsOnOutage is on and the type is
    /// not Agfeo, Wildix or None. No rule limits the value, and a new record starts at 0.
    /// </summary>
    [Index(13)]
    [XafDisplayName("Wartezeit bei Ausfall (Sekunden)")]
    [ToolTip("So lange wartet Elledex bei fehlender Verbindung, bevor laufende Gespräche als beendet gelten. Leer oder unter 5 Sekunden: 30 Sekunden.")]
    [VisibleInListView(false)]
    [Appearance("PhoneCfgOutageSecondsOnlyIfOn", AppearanceItemType = "LayoutItem", Criteria = $"[EndCallsOnOutage] = false Or [ProviderType] = {TypeNs}Agfeo# Or [ProviderType] = {TypeNs}Wildix# Or [ProviderType] = {TypeNs}None#", Visibility = ViewItemVisibility.Hide, Context = "DetailView", TargetItems = nameof(OutageSeconds))]
    [DetailViewLayout("Anbindung", LayoutGroupType.SimpleEditorsGroup, 0)]
    public int OutageSeconds
    {
        get => _outageSeconds;
        set => SetPropertyValue(nameof(OutageSeconds), ref _outageSeconds, value);
    }

    /// <summary>
    /// Index 0 puts the type first in the layout, ahead of the fields whose visibility depends on
    /// it.
    /// </summary>
    [Index(0)]
    [XafDisplayName("Provider Typ")]
    [VisibleInListView(true)]
    [ModelDefault("Width", "100")]
    [DetailViewLayout("Anbindung", LayoutGroupType.SimpleEditorsGroup, 0)]
    public PhoneProviderType ProviderType
    {
        get => _providerType;
        set
        {
            // SetPropertyValue returns true only when the value really changes. The IsLoading
            // check keeps database loads from overwriting DialViaProtocol or raising extra
            // notifications.
            if (SetPropertyValue(nameof(ProviderType), ref _providerType, value) && !IsLoading)
            {
                // Neuer Eintrag: 3CX standardmäßig über das Protokoll wählen.
                if (Session.IsNewObject(this))
                    DialViaProtocol = value == PhoneProviderType._3CX;
                // Requirement and SetupGuide are computed from ProviderType and not stored.
                // Without these notifications, views would keep showing the texts for the previous
                // type.
                OnChanged(nameof(Requirement));
                OnChanged(nameof(SetupGuide));
            }
        }
    }

    /// <summary>
    /// Shown only for 3CX. It is required on save when the record is active and of type 3CX.
    /// </summary>
    [Index(3)]
    [VisibleInListView(true)]
    [DetailViewLayout("Anbindung", LayoutGroupType.SimpleEditorsGroup, 0)]
    [XafDisplayName("Client-ID")]
    [Size(200)]
    [RuleRequiredField("PhoneCfgClientIdRequired", DefaultContexts.Save, TargetCriteria = ThreeCxRequired, CustomMessageTemplate = "Bitte die Client-ID eintragen.")]
    [ModelDefault("Width", "100")]
    [Appearance("PhoneCfgClientIdOnly3Cx", Criteria = $"[ProviderType] != {TypeNs}_3CX#", Visibility = ViewItemVisibility.Hide, Context = "DetailView", TargetItems = nameof(ClientId))]
    public string ClientId
    {
        get => _clientId;
        set => SetPropertyValue(nameof(ClientId), ref _clientId, value);
    }

    /// <summary>
    /// Required when active for 3CX, Starface, FritzBox, Asterisk and SiemensHiPath. It is hidden
    /// for Agfeo, Wildix and None, so an active Agfeo record saves with no URL.
    /// </summary>
    [Index(2)]
    [VisibleInListView(true)]
    [DetailViewLayout("Anbindung", LayoutGroupType.SimpleEditorsGroup, 0)]
    [XafDisplayName("URL / Basisadresse")]
    [Size(400)]
    [RuleRequiredField("PhoneCfgUrlRequired", DefaultContexts.Save, TargetCriteria = UrlRequired, CustomMessageTemplate = "Bitte die URL bzw. Adresse der Telefonanlage eintragen.")]
    [ModelDefault("Width", "200")]
    [ModelDefault("RowCount", "1")]
    [Appearance("PhoneCfgUrlNotAgfeo", Criteria = $"[ProviderType] = {TypeNs}Agfeo# Or [ProviderType] = {TypeNs}Wildix# Or [ProviderType] = {TypeNs}None#", Visibility = ViewItemVisibility.Hide, Context = "DetailView", TargetItems = nameof(Url))]
    public string Url
    {
        get => _url;
        set => SetPropertyValue(nameof(Url), ref _url, value);
    }

    /// <summary>
    /// Hidden from every view and covered by no rule. Nothing in this class writes it.
    /// </summary>
    [Browsable(false)]
    [XafDisplayName("Verbindungs-ID")]
    [Size(200)]
    public string ConnectionId
    {
        get => _connectionId;
        set => SetPropertyValue(nameof(ConnectionId), ref _connectionId, value);
    }

    /// <summary>
    /// Stored through EncryptedStringConverter, so the column holds the converted form while the
    /// property holds the value in use. Visibility and the required rule both depend on the 3CX
    /// type.
    /// </summary>
    [Index(4)]
    [VisibleInListView(false)]
    [DetailViewLayout("Anbindung", LayoutGroupType.SimpleEditorsGroup, 0)]
    [XafDisplayName("Client-Secret")]
    [Size(400)]
    [ModelDefault("IsPassword", "True")]
    [ModelDefault("RowCount", "1")]
    [ValueConverter(typeof(EncryptedStringConverter))]
    [RuleRequiredField("PhoneCfgClientSecretRequired", DefaultContexts.Save, TargetCriteria = ThreeCxRequired, CustomMessageTemplate = "Bitte das Client-Secret eintragen.")]
    [Appearance("PhoneCfgClientSecretOnly3Cx", Criteria = $"[ProviderType] != {TypeNs}_3CX#", Visibility = ViewItemVisibility.Hide, Context = "DetailView", TargetItems = nameof(ClientSecret))]
    public string ClientSecret
    {
        get => _clientSecret;
        set => SetPropertyValue(nameof(ClientSecret), ref _clientSecret, value);
    }

    /// <summary>
    /// Shown for FritzBox and Asterisk. No rule applies, so 0, the int default, can be saved.
    /// </summary>
    [Index(7)]
    [XafDisplayName("Port")]
    [VisibleInListView(false)]
    [DetailViewLayout("Anbindung", LayoutGroupType.SimpleEditorsGroup, 0)]
    [ToolTip("FRITZ!Box: Port des Callmonitors (#96*5* am Telefon aktivieren), leer = 1012. Asterisk: Port des Manager Interface (AMI), leer = 5038.")]
    [Appearance("PhoneCfgPortOnlyFritz", Criteria = $"[ProviderType] != {TypeNs}FritzBox# And [ProviderType] != {TypeNs}Asterisk#", Visibility = ViewItemVisibility.Hide, Context = "DetailView", TargetItems = nameof(Port))]
    public int Port
    {
        get => _port;
        set => SetPropertyValue(nameof(Port), ref _port, value);
    }

    /// <summary>
    /// Shown only for Starface. Being an enum, it always holds some value, so no required rule is
    /// declared.
    /// </summary>
    [Index(8)]
    [XafDisplayName("Anmeldeart")]
    [VisibleInListView(false)]
    [DetailViewLayout("Anbindung", LayoutGroupType.SimpleEditorsGroup, 0)]
    [Appearance("PhoneCfgAuthOnlyStarface", Criteria = $"[ProviderType] != {TypeNs}Starface#", Visibility = ViewItemVisibility.Hide, Context = "DetailView", TargetItems = nameof(AuthMode))]
    public PhoneAuthMode AuthMode
    {
        get => _authMode;
        set => SetPropertyValue(nameof(AuthMode), ref _authMode, value);
    }

    /// <summary>
    /// Required for every active FritzBox record, even when dialing goes through the protocol.
    /// </summary>
    [Index(9)]
    [XafDisplayName("Eigene Rufnummern")]
    [VisibleInListView(false)]
    [DetailViewLayout("Anbindung", LayoutGroupType.SimpleEditorsGroup, 0)]
    [ToolTip("FRITZ!Box: eigene Amtsrufnummern exakt wie im Callmonitor, durch Komma getrennt.")]
    [Size(400)]
    [RuleRequiredField("PhoneCfgNumbersRequired", DefaultContexts.Save, TargetCriteria = FritzRequired, CustomMessageTemplate = "Bitte die eigenen Rufnummern eintragen, wie sie im Callmonitor erscheinen.")]
    [Appearance("PhoneCfgNumbersOnlyFritz", Criteria = $"[ProviderType] != {TypeNs}FritzBox#", Visibility = ViewItemVisibility.Hide, Context = "DetailView", TargetItems = nameof(LocalNumbers))]
    public string LocalNumbers
    {
        get => _localNumbers;
        set => SetPropertyValue(nameof(LocalNumbers), ref _localNumbers, value);
    }

    /// <summary>
    /// Hidden only for Wildix and None. For new records it is also set whenever ProviderType
    /// changes, so a value chosen before picking the type is overwritten.
    /// </summary>
    [Index(11)]
    [XafDisplayName("Wählen über Protokoll")]
    [ToolTip("Aus (Standard): Elledex wählt über die Telefonanlage. Klappt das nicht, wählt es über das Programm, das Windows für Telefonlinks (callto/tel) eingerichtet hat. An: Elledex wählt immer über dieses Programm. Jeder Benutzer kann das auch für sich allein einschalten.")]
    [VisibleInListView(false)]
    [DetailViewLayout("Anbindung", LayoutGroupType.SimpleEditorsGroup, 0)]
    [Appearance("PhoneCfgDialNotWildix", Criteria = $"[ProviderType] = {TypeNs}Wildix# Or [ProviderType] = {TypeNs}None#", Visibility = ViewItemVisibility.Hide, Context = "DetailView", TargetItems = nameof(DialViaProtocol))]
    public bool DialViaProtocol
    {
        get => _dialViaProtocol;
        set => SetPropertyValue(nameof(DialViaProtocol), ref _dialViaProtocol, value);
    }

    /// <summary>
    /// Required for active Asterisk records. It is also required for active FritzBox records with
    /// DialViaProtocol off. An active FritzBox record with DialViaProtocol on saves without it, and
    /// every other type never needs it.
    /// </summary>
    [Index(5)]
    [VisibleInListView(false)]
    [DetailViewLayout("Anbindung", LayoutGroupType.SimpleEditorsGroup, 0)]
    [XafDisplayName("Benutzer (TR-064 / AMI)")]
    [Size(200)]
    [RuleRequiredField("PhoneCfgUserNameRequired", DefaultContexts.Save, TargetCriteria = AmiOrTr064Required, CustomMessageTemplate = "Bitte den Benutzer eintragen (bei der FRITZ!Box nur nötig, wenn nicht über das Protokoll gewählt wird).")]
    [Appearance("PhoneCfgUserOnlyFritz", Criteria = $"[ProviderType] != {TypeNs}FritzBox# And [ProviderType] != {TypeNs}Asterisk#", Visibility = ViewItemVisibility.Hide, Context = "DetailView", TargetItems = nameof(UserName))]
    public string UserName
    {
        get => _userName;
        set => SetPropertyValue(nameof(UserName), ref _userName, value);
    }

    /// <summary>
    /// Follows the same visibility and required criteria as UserName and is stored encrypted like
    /// ClientSecret.
    /// </summary>
    [Index(6)]
    [XafDisplayName("Passwort (TR-064 / AMI)")]
    [VisibleInListView(false)]
    [DetailViewLayout("Anbindung", LayoutGroupType.SimpleEditorsGroup, 0)]
    [Size(400)]
    [ModelDefault("IsPassword", "True")]
    [ModelDefault("RowCount", "1")]
    [ValueConverter(typeof(EncryptedStringConverter))]
    [RuleRequiredField("PhoneCfgPasswordRequired", DefaultContexts.Save, TargetCriteria = AmiOrTr064Required, CustomMessageTemplate = "Bitte das Passwort eintragen (bei der FRITZ!Box nur nötig, wenn nicht über das Protokoll gewählt wird).")]
    [Appearance("PhoneCfgPasswordOnlyFritz", Criteria = $"[ProviderType] != {TypeNs}FritzBox# And [ProviderType] != {TypeNs}Asterisk#", Visibility = ViewItemVisibility.Hide, Context = "DetailView", TargetItems = nameof(Password))]
    public string Password
    {
        get => _password;
        set => SetPropertyValue(nameof(Password), ref _password, value);
    }

    // Im Raster reicht eine Spalte mit den Voraussetzungen pro Anlage;
    // die Detailansicht nutzt die Hilfe zur Einrichtung.
    [NonPersistent]
    [XafDisplayName("Lizenz / Voraussetzung")]
    [VisibleInListView(true)]
    [VisibleInDetailView(false)]
    [ModelDefault("AllowEdit", "False")]
    [ModelDefault("Width", "300")]
    public string Requirement => Elledex.Phone.Module.Win.Telephony.PhoneProviderHelp.GetRequirement(ProviderType);

    // Schritt-für-Schritt-Anleitung; zeigt die Detailansicht in einer eigenen Gruppe.
    [NonPersistent]
    [DetailViewLayout("Hilfe", LayoutGroupType.TabbedGroup, 1)]
    [XafDisplayName("Hilfe zur Einrichtung")]
    [Size(-1)]
    [VisibleInListView(false)]
    [ModelDefault("AllowEdit", "False")]
    [ModelDefault("RowCount", "16")]
    public string SetupGuide => Elledex.Phone.Module.Win.Telephony.PhoneProviderHelp.GetSetupGuide(ProviderType);

    /// <summary>
    /// Shown only for Asterisk. No rule makes it required, so it can stay empty.
    /// </summary>
    [Index(10)]
    [VisibleInListView(false)]
    [DetailViewLayout("Anbindung", LayoutGroupType.SimpleEditorsGroup, 0)]
    [XafDisplayName("Wähl-Kontext")]
    [Size(100)]
    [Appearance("PhoneCfgContextOnlyAsterisk", Criteria = $"[ProviderType] != {TypeNs}Asterisk#", Visibility = ViewItemVisibility.Hide, Context = "DetailView", TargetItems = nameof(DialContext))]
    [ToolTip("Asterisk: Dialplan-Kontext, in dem die Zielnummer gewählt wird. Leer = from-internal.")]
    public string DialContext
    {
        get => _dialContext;
        set => SetPropertyValue(nameof(DialContext), ref _dialContext, value);
    }
}
