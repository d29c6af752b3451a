namespace Elledex.Mapi
{
    /// <summary>
    /// Callbacks the host application registers, so this library can log exceptions and convert
    /// documents to PDF without depending on the modules that implement it.
    /// </summary>
    public static class ActionHolder
    {
        /// <summary>
        /// Logs an exception: (exception, additional text, write debug line if text is not empty,
        /// log as information only). Null while nothing is registered.
        /// </summary>
        public static Action<Exception, string, bool, bool> SaveException { get; private set; }

        /// <summary>
        /// Converts a file to PDF: (source path, destination path, subject). Null while nothing is
        /// registered.
        /// </summary>
        public static Action<string, string, string> ConvertToPdf { get; private set; }

        public static void RegisterSaveExceptionAction(Action<Exception, string, bool, bool> saveException)
        {
            SaveException = saveException;
        }

        public static void RegisterConvertToPdfAction(Action<string, string, string> convertToPdf)
        {
            ConvertToPdf = convertToPdf;
        }
    }
}
