/*
 * Declares a flags type holding the single TAPI audio media bit and a call state enum whose
 * members are each a distinct power of two. Several states can therefore be combined into one mask
 * and tested bit by bit.
 */
using DevExpress.ExpressApp.SystemModule;
using Interop.TAPI3Lib;
using System;

namespace Elledex.Module.Win.Controllers
{
    [FlagsAttribute]
    public enum TAPIMEDIATYPES
    {
        TAPIMEDIATYPE_AUDIO = 8
    }
    public enum CallState
    {
        None = 0x0,
        Idle = 0x1,
        Offering = 0x2,
        Accepted = 0x4,
        Dialtone = 0x8,
        Dialing = 0x10,
        Ringback = 0x20,
        Busy = 0x40,
        SpecialInfo = 0x80,
        Connected = 0x100,
        Proceeding = 0x200,
        OnHold = 0x400,
        Conferenced = 0x800,
        OnHoldPendingConference = 0x1000,
        OnHoldPendingTransfer = 0x2000,
        Disconnected = 0x4000,
        Unknown = 0x8000
    }
}
