/*
 * Lists the string fields of a TAPI call's information that an indexer can read or write. Each
 * field is identified to the COM side by its integer value.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Interop.TAPI3Lib {
    /// <summary>
    /// TypeIdentifier makes this local enum stand in for the type library's enum of the same
    /// identity, so every member must keep the number shown.
    /// </summary>
    [TypeIdentifier("21D6D480-A88B-11D0-83DD-00AA003CCABD", "Interop.TAPI3Lib.CALLINFO_STRING")]
    public enum CALLINFO_STRING : int {
        CIS_CALLERIDNAME = 0,
        CIS_CALLERIDNUMBER = 1,
        CIS_CALLEDIDNAME = 2,
        CIS_CALLEDIDNUMBER = 3,
        CIS_CONNECTEDIDNAME = 4,
        CIS_CONNECTEDIDNUMBER = 5,
        CIS_REDIRECTIONIDNAME = 6,
        CIS_REDIRECTIONIDNUMBER = 7,
        CIS_REDIRECTINGIDNAME = 8,
        CIS_REDIRECTINGIDNUMBER = 9,
        CIS_CALLEDPARTYFRIENDLYNAME = 10,
        CIS_COMMENT = 11,
        CIS_DISPLAYABLEADDRESS = 12,
        CIS_CALLINGPARTYID = 13
    }
}
