/*
 * Defines an authentication-mode choice and the telephone systems a configuration can target.
 * XafDisplayName supplies each value's UI caption.
 */
using DevExpress.ExpressApp.DC;

namespace Elledex.Module.BusinessObjects {
	public enum PhoneAuthMode {
		[XafDisplayName("Lokaler Benutzer")]
		Local = 0,
		[XafDisplayName("Active Directory")]
		ActiveDirectory = 1
	}

	/// <summary>
	/// PhoneProviderUserConfig's criteria name these members, such as _3CX and Agfeo. Renaming a
	/// member breaks those rules.
	/// </summary>
	public enum PhoneProviderType {
		[XafDisplayName("Keine")]
		None = 0,
		[XafDisplayName("FritzBox")]
		FritzBox = 1,
		[XafDisplayName("3CX")]
		_3CX = 2,
		[XafDisplayName("Siemens HiPath")]
		SiemensHiPath = 3,
		[XafDisplayName("Asterisk")]
		Asterisk = 4,
		[XafDisplayName("Wildix")]
		Wildix = 5,
		[XafDisplayName("Starface")]
		Starface = 6,
		[XafDisplayName("AGFEO TK-Suite/Dashboard")]
		Agfeo = 7
	}
}
