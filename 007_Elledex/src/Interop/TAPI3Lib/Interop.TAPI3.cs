using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Interop.TAPI3Lib
{
    /// <summary>Representa o enum <strong>TAPI_EVENT</strong>.</summary>
	[TypeIdentifier("21D6D480-A88B-11D0-83DD-00AA003CCABD", "Interop.TAPI3Lib.TAPI_EVENT")]
	public enum TAPI_EVENT
	{
        /// <summary>Representa o campo <strong>TE_TAPIOBJECT</strong> do enum <strong>TAPI_EVENT</strong>.</summary>
        TE_TAPIOBJECT = 1,

        /// <summary>Representa o campo <strong>TE_ADDRESS</strong> do enum <strong>TAPI_EVENT</strong>.</summary>
        TE_ADDRESS = 2,

        /// <summary>Representa o campo <strong>TE_CALLNOTIFICATION</strong> do enum <strong>TAPI_EVENT</strong>.</summary>
        TE_CALLNOTIFICATION = 4,

        /// <summary>Representa o campo <strong>TE_CALLSTATE</strong> do enum <strong>TAPI_EVENT</strong>.</summary>
        TE_CALLSTATE = 8,

        /// <summary>Representa o campo <strong>TE_CALLMEDIA</strong> do enum <strong>TAPI_EVENT</strong>.</summary>
        TE_CALLMEDIA = 16,

        /// <summary>Representa o campo <strong>TE_CALLHUB</strong> do enum <strong>TAPI_EVENT</strong>.</summary>
        TE_CALLHUB = 32,

        /// <summary>Representa o campo <strong>TE_CALLINFOCHANGE</strong> do enum <strong>TAPI_EVENT</strong>.</summary>
        TE_CALLINFOCHANGE = 64,

        /// <summary>Representa o campo <strong>TE_PRIVATE</strong> do enum <strong>TAPI_EVENT</strong>.</summary>
        TE_PRIVATE = 128,

        /// <summary>Representa o campo <strong>TE_REQUEST</strong> do enum <strong>TAPI_EVENT</strong>.</summary>
        TE_REQUEST = 256,

        /// <summary>Representa o campo <strong>TE_AGENT</strong> do enum <strong>TAPI_EVENT</strong>.</summary>
        TE_AGENT = 512,

        /// <summary>Representa o campo <strong>TE_AGENTSESSION</strong> do enum <strong>TAPI_EVENT</strong>.</summary>
        TE_AGENTSESSION = 1024,

        /// <summary>Representa o campo <strong>TE_QOSEVENT</strong> do enum <strong>TAPI_EVENT</strong>.</summary>
        TE_QOSEVENT = 2048,

        /// <summary>Representa o campo <strong>TE_AGENTHANDLER</strong> do enum <strong>TAPI_EVENT</strong>.</summary>
        TE_AGENTHANDLER = 4096,

        /// <summary>Representa o campo <strong>TE_ACDGROUP</strong> do enum <strong>TAPI_EVENT</strong>.</summary>
        TE_ACDGROUP = 8192,

        /// <summary>Representa o campo <strong>TE_QUEUE</strong> do enum <strong>TAPI_EVENT</strong>.</summary>
        TE_QUEUE = 16384,

        /// <summary>Representa o campo <strong>TE_DIGITEVENT</strong> do enum <strong>TAPI_EVENT</strong>.</summary>
        TE_DIGITEVENT = 32768,

        /// <summary>Representa o campo <strong>TE_GENERATEEVENT</strong> do enum <strong>TAPI_EVENT</strong>.</summary>
        TE_GENERATEEVENT = 65536,

        /// <summary>Representa o campo <strong>TE_ASRTERMINAL</strong> do enum <strong>TAPI_EVENT</strong>.</summary>
        TE_ASRTERMINAL = 131072,

        /// <summary>Representa o campo <strong>TE_TTSTERMINAL</strong> do enum <strong>TAPI_EVENT</strong>.</summary>
        TE_TTSTERMINAL = 262144,

        /// <summary>Representa o campo <strong>TE_FILETERMINAL</strong> do enum <strong>TAPI_EVENT</strong>.</summary>
        TE_FILETERMINAL = 524288,

        /// <summary>Representa o campo <strong>TE_TONETERMINAL</strong> do enum <strong>TAPI_EVENT</strong>.</summary>
        TE_TONETERMINAL = 1048576,

        /// <summary>Representa o campo <strong>TE_PHONEEVENT</strong> do enum <strong>TAPI_EVENT</strong>.</summary>
        TE_PHONEEVENT = 2097152,

        /// <summary>Representa o campo <strong>TE_TONEEVENT</strong> do enum <strong>TAPI_EVENT</strong>.</summary>
        TE_TONEEVENT = 4194304,

        /// <summary>Representa o campo <strong>TE_GATHERDIGITS</strong> do enum <strong>TAPI_EVENT</strong>.</summary>
        TE_GATHERDIGITS = 8388608,

        /// <summary>Representa o campo <strong>TE_ADDRESSDEVSPECIFIC</strong> do enum <strong>TAPI_EVENT</strong>.</summary>
        TE_ADDRESSDEVSPECIFIC = 16777216,

        /// <summary>Representa o campo <strong>TE_PHONEDEVSPECIFIC</strong> do enum <strong>TAPI_EVENT</strong>.</summary>
        TE_PHONEDEVSPECIFIC = 33554432,
    }

    /// <summary>Representa a interface <c>ITMediaSupport</c></summary>
	[Guid("B1EFC384-9355-11D0-835C-00AA003CCABD")]
	[ComImport]
	[TypeIdentifier]
	public interface ITMediaSupport
    {
        /// <summary>Obtém o valor da propriedade <c>MediaTypes</c> na interface <c>ITMediaSupport</c>.</summary>
        /// <returns>Um valor do tipo <see cref="System.Int32"/> que representa o valor da propriedade.</returns>
        [DispId(196609)]
        int MediaTypes
        {
            // MediaTypes is the first member, so its getter occupies the first vtable entry after
            // the inherited ones, ahead of QueryMediaType. The property and its getter share
            // DispId 196609, and QueryMediaType follows at 196610. Keep this order when editing.
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(196609)]
            get;
        }

        /// <summary>
        /// Representa o método <c>QueryMediaType</c> na interface <c>ITMediaSupport</c>.
        /// </summary>
        /// <param name="lMediaType">Um valor do tipo <see cref="System.Int32"/> que representa o parâmetro <c>lMediaType</c>.</param>
        /// <returns>Um valor do tipo <see cref="System.Boolean"/> com o valor retornado pelo método.</returns>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(196610)]
        bool QueryMediaType([In] int lMediaType);
    }

    /// <summary>Representa a interface <c>ITTAPIEventNotification</c></summary>
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("EDDB9426-3B91-11D1-8F30-00C04FB6809F")]
	[ComImport]
	[TypeIdentifier]
	public interface ITTAPIEventNotification
    {
        /// <summary>
        /// Representa o método <c>Event</c> na interface <c>ITTAPIEventNotification</c>.
        /// </summary>
        /// <param name="pEvent">Um valor do tipo <see cref="System.Object"/> que representa o parâmetro <c>pEvent</c>.</param>
        /// <param name="TapiEvent">Um valor do tipo <see cref="Interop.TAPI3Lib.TAPI_EVENT"/> que representa o parâmetro <c>TapiEvent</c>.</param>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void Event([In] TAPI_EVENT TapiEvent, [In, MarshalAs(UnmanagedType.IDispatch)] object pEvent);
    }

    /// <summary>Representa a interface <c>ITTAPI</c></summary>
	[Guid("B1EFC382-9355-11D0-835C-00AA003CCABD")]
	[ComImport]
	[TypeIdentifier]
	public interface ITTAPI
    {
        /// <summary>
        /// Representa o método <c>Initialize</c> na interface <c>ITTAPI</c>.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(65549)]
        void Initialize();

        /// <summary>
        /// Representa o método <c>Shutdown</c> na interface <c>ITTAPI</c>.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(65550)]
        void Shutdown();

        /// <summary>
        /// Representa uma posição reservada na interface <c>ITTAPI</c>.
        /// </summary>
        void ReservedSlot1();
        
        /// <summary>
        /// Representa o método <c>EnumerateAddresses</c> na interface <c>ITTAPI</c>.
        /// </summary>
        /// <returns>Um valor do tipo <see cref="Interop.TAPI3Lib.IEnumAddress"/> com o valor retornado pelo método.</returns>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(65538)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IEnumAddress EnumerateAddresses();

        /// <summary>
        /// Representa o método <c>RegisterCallNotifications</c> na interface <c>ITTAPI</c>.
        /// </summary>
        /// <param name="fMonitor">Um valor do tipo <see cref="System.Boolean"/> que representa o parâmetro <c>fMonitor</c>.</param>
        /// <param name="fOwner">Um valor do tipo <see cref="System.Boolean"/> que representa o parâmetro <c>fOwner</c>.</param>
        /// <param name="lCallbackInstance">Um valor do tipo <see cref="System.Int32"/> que representa o parâmetro <c>lCallbackInstance</c>.</param>
        /// <param name="lMediaTypes">Um valor do tipo <see cref="System.Int32"/> que representa o parâmetro <c>lMediaTypes</c>.</param>
        /// <param name="pAddress">Um valor do tipo <see cref="Interop.TAPI3Lib.ITAddress"/> que representa o parâmetro <c>pAddress</c>.</param>
        /// <returns>Um valor do tipo <see cref="System.Int32"/> com o valor retornado pelo método.</returns>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(65539)]
        int RegisterCallNotifications([In, MarshalAs(UnmanagedType.Interface)] ITAddress pAddress, [In] bool fMonitor, [In] bool fOwner, [In] int lMediaTypes, [In] int lCallbackInstance);
        
        /// <summary>
        /// Representam as nove posições reservadas seguintes na interface <c>ITTAPI</c>.
        /// </summary>
        void ReservedSlot2();
        /// <summary>
        /// Each ReservedSlot method only fills one vtable position, so the members after it land at
        /// the right offsets. This interface is ComImport with no InterfaceType attribute, so calls
        /// go through the vtable in declaration order, not by DispId. Removing, reordering or
        /// renaming-and-using these slots shifts EventFilter onto a different native method.
        /// </summary>
        void ReservedSlot3();
        /// <summary>
        /// The nine slots from ReservedSlot2 to ReservedSlot10 sit between
        /// RegisterCallNotifications and EventFilter. Their count must stay at nine, or the
        /// EventFilter accessors bind to the wrong entries.
        /// </summary>
        void ReservedSlot4();
        /// <summary>
        /// Calling a reserved slot invokes whatever native method occupies that position, with a
        /// signature that does not match. The slots exist only for layout.
        /// </summary>
        void ReservedSlot5();
        /// <summary>
        /// The single ReservedSlot1 between Shutdown and EnumerateAddresses serves the same
        /// purpose. It keeps EnumerateAddresses and RegisterCallNotifications at their native
        /// positions, even though their DispIds are out of order.
        /// </summary>
        void ReservedSlot6();
        /// <summary>
        /// Because of TypeIdentifier, these declarations are matched by GUID and name with
        /// equivalent embedded types. The layout must therefore stay compatible with the native
        /// interface, not just with other code in this module.
        /// </summary>
        void ReservedSlot7();
        void ReservedSlot8();
        void ReservedSlot9();
        void ReservedSlot10();

        /// <summary>Obtém/altera o valor da propriedade <c>EventFilter</c> na interface <c>ITTAPI</c>.</summary>
        /// <returns>Um valor do tipo <see cref="System.Int32"/> que representa o valor da propriedade.</returns>
        [DispId(65551)]
        int EventFilter
        {
            // The setter is declared before the getter, as put_EventFilter comes before
            // get_EventFilter in the native interface, so each takes its own vtable entry.
            // The value is a bitmask of TAPI_EVENT flags, and every flag is a distinct power of
            // two. For example, TE_CALLNOTIFICATION | TE_CALLSTATE gives 4 | 8 = 12. Only event
            // kinds whose bits are set here are reported through ITTAPIEventNotification.Event.
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(65551)]
            [param: In]
            set;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(65551)]
            get;
        }
    }
}
