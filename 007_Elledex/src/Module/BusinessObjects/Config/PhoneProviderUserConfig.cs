/*
 * Holds one user's credentials for the configured telephone system as an XPO-persisted XAF object.
 * ProviderType drives the form: appearance rules hide fields that do not apply, and save-time
 * rules require fields that do. Deactivate switches off all three required-field rules. The
 * password is stored through EncryptedStringConverter. UserGuide is computed from ProviderType
 * rather than stored, so the ProviderType setter announces a UserGuide change to keep the help
 * text current.
 */
using DevExpress.Persistent.Base;
using DevExpress.Persistent.Validation;
using DevExpress.Xpo;
using DevExpress.ExpressApp.ConditionalAppearance;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Model;
using DevExpress.Persistent.BaseImpl;
using Elledex.Module.Helpers;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Phone.Module.Win.Telephony;
using System;

namespace Elledex.Module.BusinessObjects.Config
{
    /// <summary>
    /// CreatableItem(false) keeps this type out of the application's generic list of creatable
    /// objects.
    /// </summary>
    [CreatableItem(false)]
    [XafDisplayName("Telefonie-Zugangsdaten (Benutzer)")]
    public class PhoneProviderUserConfig : BaseObject
    {
        /// <summary>
        /// These backing fields are written only through SetPropertyValue, which raises change
        /// notifications and marks the object modified for the Session.
        /// </summary>
        private string _extension;
        private string _userName;
        private string _password;
        private bool _deactivate;
        private PhoneProviderType _providerType;
        private ApplicationUser _user;
        private string _phoneId;
        private bool _dialViaProtocol;

        /// <summary>
        /// The Session constructor is the one XPO uses both to load existing rows and to create new
        /// objects.
        /// </summary>
        public PhoneProviderUserConfig(Session session) : base(session)
        {
        }

        /// <summary>
        /// The required-rule provider list (3CX, Starface, FritzBox, Asterisk, SiemensHiPath) and
        /// the hide list (Agfeo, Wildix, None) together cover every PhoneProviderType value.
        /// Example: with Starface selected, Deactivate false and the extension empty, saving fails
        /// with the custom message. With Wildix selected, the field is hidden and never required.
        /// </summary>
        [DetailViewLayout("Zugangsdaten")]
        [Index(1)]
        [RuleRequiredField("PhoneUserCfgExtensionRequired", DefaultContexts.Save,
            TargetCriteria = "[Deactivate] = false And ([ProviderType] = ##Enum#Elledex.Module.BusinessObjects.PhoneProviderType,_3CX# Or [ProviderType] = ##Enum#Elledex.Module.BusinessObjects.PhoneProviderType,Starface# Or [ProviderType] = ##Enum#Elledex.Module.BusinessObjects.PhoneProviderType,FritzBox# Or [ProviderType] = ##Enum#Elledex.Module.BusinessObjects.PhoneProviderType,Asterisk# Or [ProviderType] = ##Enum#Elledex.Module.BusinessObjects.PhoneProviderType,SiemensHiPath#)",
            CustomMessageTemplate = "Bitte die eigene Nebenstelle eintragen.")]
        [Appearance("PhoneUserCfgExtensionHidden", Criteria = "[ProviderType] = ##Enum#Elledex.Module.BusinessObjects.PhoneProviderType,Agfeo# Or [ProviderType] = ##Enum#Elledex.Module.BusinessObjects.PhoneProviderType,Wildix# Or [ProviderType] = ##Enum#Elledex.Module.BusinessObjects.PhoneProviderType,None#", Context = "DetailView", TargetItems = nameof(Extension), Visibility = DevExpress.ExpressApp.Editors.ViewItemVisibility.Hide)]
        [Size(50)]
        [XafDisplayName("Nebenstelle")]
        [ToolTip("Ihre eigene Nebenstelle (Durchwahl) an der Telefonanlage, z. B. 100. Bei AGFEO nicht nötig.")]
        public string Extension
        {
            get { return _extension; }
            set { SetPropertyValue(nameof(Extension), ref _extension, value); }
        }

        /// <summary>
        /// The hide criterion is the negation of the provider pair in the required rule. The login
        /// is therefore visible for exactly the providers that demand it, Starface and
        /// SiemensHiPath.
        /// </summary>
        [DetailViewLayout("Zugangsdaten")]
        [Index(2)]
        [RuleRequiredField("PhoneUserCfgUserNameRequired", DefaultContexts.Save,
            TargetCriteria = "[Deactivate] = false And ([ProviderType] = ##Enum#Elledex.Module.BusinessObjects.PhoneProviderType,Starface# Or [ProviderType] = ##Enum#Elledex.Module.BusinessObjects.PhoneProviderType,SiemensHiPath#)",
            CustomMessageTemplate = "Bitte den Benutzernamen eintragen.")]
        [Size(200)]
        [VisibleInListView(false)]
        [XafDisplayName("Benutzername / Login")]
        [Appearance("PhoneUserCfgLoginOnlyStarface", Criteria = "[ProviderType] != ##Enum#Elledex.Module.BusinessObjects.PhoneProviderType,Starface# And [ProviderType] != ##Enum#Elledex.Module.BusinessObjects.PhoneProviderType,SiemensHiPath#", Context = "DetailView", TargetItems = nameof(UserName), Visibility = DevExpress.ExpressApp.Editors.ViewItemVisibility.Hide)]
        public string UserName
        {
            get { return _userName; }
            set { SetPropertyValue(nameof(UserName), ref _userName, value); }
        }

        /// <summary>
        /// The visibility and required rules match UserName, so login and password always appear
        /// together. The value passes through EncryptedStringConverter between the property and the
        /// database, and Size(400) bounds the stored column. IsPassword masks the editor.
        /// </summary>
        [Appearance("PhoneUserCfgPasswordOnlyWithLogin", Criteria = "[ProviderType] != ##Enum#Elledex.Module.BusinessObjects.PhoneProviderType,Starface# And [ProviderType] != ##Enum#Elledex.Module.BusinessObjects.PhoneProviderType,SiemensHiPath#", Context = "DetailView", TargetItems = nameof(Password), Visibility = DevExpress.ExpressApp.Editors.ViewItemVisibility.Hide)]
        [DetailViewLayout("Zugangsdaten")]
        [Index(3)]
        [RuleRequiredField("PhoneUserCfgPasswordRequired", DefaultContexts.Save,
            TargetCriteria = "[Deactivate] = false And ([ProviderType] = ##Enum#Elledex.Module.BusinessObjects.PhoneProviderType,Starface# Or [ProviderType] = ##Enum#Elledex.Module.BusinessObjects.PhoneProviderType,SiemensHiPath#)",
            CustomMessageTemplate = "Bitte das Passwort eintragen.")]
        [Size(400)]
        [ModelDefault("IsPassword", "True")]
        [ModelDefault("RowCount", "1")]
        [ValueConverter(typeof(EncryptedStringConverter))]
        [VisibleInListView(false)]
        [XafDisplayName("Passwort")]
        public string Password
        {
            get { return _password; }
            set { SetPropertyValue(nameof(Password), ref _password, value); }
        }

        /// <summary>
        /// The phone ID has no validation rule, so it may stay empty. It is hidden only for 3CX and
        /// shown for every other provider.
        /// </summary>
        [DetailViewLayout("Zugangsdaten")]
        [Index(4)]
        [Size(200)]
        [VisibleInListView(false)]
        [XafDisplayName("Telefon-ID / Telefonname")]
        [ToolTip("Nur nötig, wenn Sie mehrere Telefone haben oder Ihr Telefon anders heißt. Sonst leer lassen. Im Zweifel fragt Ihr Administrator nach.")]
        [Appearance("PhoneUserCfgPhoneIdNot3Cx", Criteria = "[ProviderType] = ##Enum#Elledex.Module.BusinessObjects.PhoneProviderType,_3CX#", Context = "DetailView", TargetItems = nameof(PhoneId), Visibility = DevExpress.ExpressApp.Editors.ViewItemVisibility.Hide)]
        public string PhoneId
        {
            get { return _phoneId; }
            set { SetPropertyValue(nameof(PhoneId), ref _phoneId, value); }
        }

        /// <summary>
        /// NonPersistent with only a getter, the text is rebuilt on each read from the
        /// provider-specific guide, one blank line and a fixed note on protocol dialling. It is
        /// read-only and twelve rows tall in the detail view.
        /// </summary>
        [NonPersistent]
        [Size(SizeAttribute.Unlimited)]
        [DetailViewLayout("Hilfe", LayoutGroupType.TabbedGroup, 1)]
        [XafDisplayName("Hilfe")]
        [VisibleInListView(false)]
        [ModelDefault("AllowEdit", "False")]
        [ModelDefault("RowCount", "12")]
        public string UserGuide => PhoneProviderHelp.GetUserGuide(ProviderType)
            + System.Environment.NewLine + System.Environment.NewLine
            + "Mit „Wählen über Protokoll (callto/tel)“ wählt Elledex nicht über die Telefonanlage, sondern über das Programm, das Windows für Telefonlinks eingerichtet hat (Einstellung des Administrators in der Globalen Konfiguration). Nutzen Sie das, wenn das Wählen über die Anlage bei Ihnen nicht klappt.";

        /// <summary>
        /// DialViaProtocol has no appearance or required rule, so it is shown and optional for
        /// every provider type.
        /// </summary>
        [DetailViewLayout("Zugangsdaten")]
        [Index(5)]
        [VisibleInListView(false)]
        [XafDisplayName("Wählen über Protokoll (callto/tel)")]
        [ToolTip("Einschalten, wenn das Wählen über die Telefonanlage bei Ihnen nicht klappt. Elledex wählt dann über das Programm, das Windows für Telefonlinks (callto/tel) eingerichtet hat. Eingehende Anrufe werden weiterhin angezeigt.")]
        public bool DialViaProtocol
        {
            get { return _dialViaProtocol; }
            set { SetPropertyValue(nameof(DialViaProtocol), ref _dialViaProtocol, value); }
        }

        /// <summary>
        /// While this is true, the Extension, UserName and Password required rules all have a false
        /// TargetCriteria and do not fire on save.
        /// </summary>
        [DetailViewLayout("Zugangsdaten")]
        [Index(6)]
        [XafDisplayName("Dauerhaft deaktivieren")]
        [ToolTip("Einschalten, wenn Elledex sich nicht mit der Telefonanlage verbinden soll. Anrufe werden dann nicht angezeigt.")]
        public bool Deactivate
        {
            get { return _deactivate; }
            set { SetPropertyValue(nameof(Deactivate), ref _deactivate, value); }
        }

        /// <summary>
        /// AllowEdit False makes the provider read-only in the UI, so only code sets it. Index 0
        /// places it first in the Zugangsdaten group.
        /// </summary>
        [DetailViewLayout("Zugangsdaten")]
        [Index(0)]
        [ModelDefault("AllowEdit", "False")]
        [XafDisplayName("Provider Typ")]
        public PhoneProviderType ProviderType
        {
            get { return _providerType; }
            set
            {
                // SetPropertyValue returns true only when the stored value actually changed. The
                // IsLoading check skips the extra notification while XPO fills the object from the
                // database.
                if (SetPropertyValue("ProviderType", ref _providerType, value) && !IsLoading)
                {
                    // UserGuide has no backing field to trigger its own notification, so bound
                    // views re-read the help text only because of this call.
                    OnChanged("UserGuide");
                }
            }
        }

        /// <summary>
        /// User is hidden in both views and not editable, so the link to the owning user is set in
        /// code.
        /// </summary>
        [VisibleInListView(false)]
        [VisibleInDetailView(false)]
        [ModelDefault("AllowEdit", "False")]
        [XafDisplayName("Benutzer")]
        public ApplicationUser User
        {
            get { return _user; }
            set { SetPropertyValue("User", ref _user, value); }
        }
    }
}
