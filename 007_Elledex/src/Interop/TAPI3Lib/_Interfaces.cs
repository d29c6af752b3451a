using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Interop.TAPI3Lib {
    /// <summary>
    /// Enumerator over TAPI addresses; fetch one at a time and treat pceltFetched of 0 as the end
    /// of the list.
    /// </summary>
    [Guid("1666FCA1-9363-11D0-835C-00AA003CCABD")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeIdentifier]
    public interface IEnumAddress
    {
        // Summary:
        //     Ruft das nächste Element in der Auflistung ab.
        //
        // Parameters:
        //   ppElements:
        //     Ein Zeiger auf eine ITAddress-Schnittstelle.
        //
        //   pceltFetched:
        //     Ein Zeiger auf die Anzahl der abgerufenen Elemente.
        void Next([In] uint celt, [MarshalAs(UnmanagedType.Interface)] out Interop.TAPI3Lib.ITAddress ppElements, [In][Out] ref uint pceltFetched);
    }
}

namespace Interop.TAPI3Lib {
    [Guid("B1EFC386-9355-11D0-835C-00AA003CCABD")]
    [ComImport]
    [TypeIdentifier]
    public interface ITAddress
    {
        /// <summary>
        /// Fills unused vtable slots so the methods below sit at their COM positions; removing or
        /// reordering these shifts every call to the wrong slot.
        /// </summary>
        [SpecialName]
        void _VtblGap1_1();
        // Summary:
        //     Ruft den Namen der Adresse ab.
        //
        // Returns:
        //     Einen Zeiger auf den Adressnamen, einen BSTR-Bezeichner.
        [DispId(65538)]
        string AddressName { [return: MarshalAs(UnmanagedType.BStr)] [DispId(65538)] get; }
        /// <summary>
        /// Two skipped slots before CreateCall; the count has to match the COM interface exactly.
        /// </summary>
        [SpecialName]
        void _VtblGap2_2();
        //
        // Zusammenfassung:
        //     Erstellt einen Anruf.
        [DispId(65541)]
        [return: MarshalAs(UnmanagedType.Interface)]
        ITBasicCallControl CreateCall([In][MarshalAs(UnmanagedType.BStr)] string pDestAddress, [In] int lAddressType, [In] int lMediaTypes);
    }
}

namespace Interop.TAPI3Lib {
    [Guid("B1EFC389-9355-11D0-835C-00AA003CCABD")]
    [ComImport]
    [TypeIdentifier]
    public interface ITBasicCallControl
    {
        // Parameter:
        //   Sync:
        //     VARIANT_TRUE wird im synchronen Modus ausgeführt und VARIANT_FALSE wird im
        //     asynchronen Modus ausgeführt.
        //
        // Summary:
        //     Stellt den Anruf her.
        [DispId(131075)]
        void Connect([In] bool fSync);
    }

    [Guid("350F85D1-1227-11D3-83D4-00C04FB6809F")]
    [ComImport]
    [TypeIdentifier]
    public interface ITCallInfo
    {
        [DispId(65537)]
        ITAddress Address { [return: MarshalAs(UnmanagedType.Interface)] [DispId(65537)] get; }
        [DispId(65538)]
        CALL_STATE CallState { [DispId(65538)] get; }
        /// <summary>
        /// Fills four vtable slots before the string indexer; it must stay in place for the indexer
        /// to reach the right COM method.
        /// </summary>
        [SpecialName]
        void _VtblGap1_4();
        //
        // Zusammenfassung:
        //     Ruft einen Zeichenfolgenwert aus der Anrufinformationsstruktur ab.
        [IndexerName("CallInfoString")]
        [DispId(65542)]
        string this[[In] CALLINFO_STRING CallInfoString] { [return: MarshalAs(UnmanagedType.BStr)] [DispId(65542)] get; [param: In] [param: MarshalAs(UnmanagedType.BStr)] [DispId(65542)] set; }
    }

    [Guid("895801DF-3DD6-11D1-8F30-00C04FB6809F")]
    [ComImport]
    [TypeIdentifier]
    public interface ITCallNotificationEvent
    {
        [DispId(1)]
        ITCallInfo Call { [return: MarshalAs(UnmanagedType.Interface)] [DispId(1)] get; }
    }

    [Guid("62F47097-95C9-11D0-835D-00AA003CCABD")]
    [ComImport]
    [TypeIdentifier]
    public interface ITCallStateEvent
    {
        [DispId(1)]
        ITCallInfo Call { [return: MarshalAs(UnmanagedType.Interface)] [DispId(1)] get; }
        [DispId(2)]
        CALL_STATE State { [DispId(2)] get; }
    }
}
