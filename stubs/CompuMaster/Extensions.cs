// Stand-in for CompuMaster.Extensions (stream, file and secure-string helpers): only the extension methods
// Elledex calls, with the behaviour their names describe.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;

namespace CompuMaster.Extensions
{
    public static partial class StreamExtensions
    {
        /// <summary>The rest of the stream copied into a new MemoryStream positioned at its start.</summary>
        public static MemoryStream CopyToMemory(this Stream stream)
        {
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            ms.Position = 0;
            return ms;
        }
    }

    public static partial class FileSystemExtensions
    {
        /// <summary>Moves (move true) or copies the file to the destination, overwriting it; the folder is created.</summary>
        public static void MoveOrCopyFile(this string sourceFilePath, string destinationFilePath, bool move)
        {
            var directory = Path.GetDirectoryName(destinationFilePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            if (move)
            {
                if (File.Exists(destinationFilePath)) File.Delete(destinationFilePath);
                File.Move(sourceFilePath, destinationFilePath);
            }
            else
                File.Copy(sourceFilePath, destinationFilePath, true);
        }
    }

    public static partial class SecureStringExtensions
    {
        public static SecureString ToSecureString(this string value, bool makeReadOnly = false)
        {
            var secure = new SecureString();
            foreach (var c in value ?? string.Empty) secure.AppendChar(c);
            if (makeReadOnly) secure.MakeReadOnly();
            return secure;
        }

        public static string ToUnsecureString(this SecureString value)
        {
            if (value == null) return null;
            var ptr = IntPtr.Zero;
            try
            {
                ptr = Marshal.SecureStringToGlobalAllocUnicode(value);
                return Marshal.PtrToStringUni(ptr);
            }
            finally
            {
                if (ptr != IntPtr.Zero) Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }
    }
}
