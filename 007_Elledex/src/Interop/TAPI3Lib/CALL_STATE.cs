using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Interop.TAPI3Lib {
    /// <summary>
    /// Values come straight from COM and are compared as integers, so they must not be renumbered.
    /// </summary>
    [TypeIdentifier("21D6D480-A88B-11D0-83DD-00AA003CCABD", "Interop.TAPI3Lib.CALL_STATE")]
    public enum CALL_STATE : int {
        CS_IDLE = 0,
        //
        // Summary:
        //     An outgoing call is in progress.
        CS_INPROGRESS = 1,
        //
        // Summary:
        //     A speaking connection is made.
        CS_CONNECTED = 2,
        //
        // Summary:
        //     The call is disconnected.
        CS_DISCONNECTED = 3,
        //
        // Summary:
        //     An incoming call is waiting to be accepted by the address (Accept).
        CS_OFFERING = 4,
        //
        // Summary:
        //     The call is on hold.
        CS_HOLD = 5,
        //
        // Summary:
        //     The call is queued.
        CS_QUEUED = 6,
        /// <summary>
        /// Has the same value as CS_QUEUED, so a switch over this enum can only list one of the
        /// two.
        /// </summary>
        CS_LASTITEM = 6
    }
}
