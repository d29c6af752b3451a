namespace Interop.TAPI3Lib {
    /// <summary>
    /// TAPI 3 integer constants passed to the COM interfaces (ITMediaSupport.QueryMediaType,
    /// ITAddress.CreateCall); the values are fixed by TAPI and must not be renumbered.
    /// </summary>
    public static class TapiConstants {
        /// <summary>Address type of a dialable phone number (LINEADDRESSTYPE_PHONENUMBER).</summary>
        public const int LINEADDRESSTYPE_PHONENUMBER = 0x1;
        /// <summary>Audio media type (TAPIMEDIATYPE_AUDIO), same value as TAPIMEDIATYPES.TAPIMEDIATYPE_AUDIO.</summary>
        public const int TAPIMEDIATYPE_AUDIO = 0x8;
    }
}
