// Stand-in for small DevExpress helper namespaces (DevExpress.Compression, DevExpress.Security.Resources, DevExpress.XtraReports.Security,
// DevExpress.AIIntegration): only the members Elledex calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace DevExpress.Compression
{
    /// <summary>A zip archive built in memory and written by Save.</summary>
    public partial class ZipArchive : IDisposable
    {
        private readonly List<(string Source, string EntryName)> files = new List<(string, string)>();

        /// <summary>Adds a file under the given folder of the archive ("/" or "" for the root).</summary>
        public void AddFile(string fileName, string relativePath)
        {
            string folder = (relativePath ?? string.Empty).Trim('/', '\\');
            string entry = folder.Length == 0 ? Path.GetFileName(fileName) : folder + "/" + Path.GetFileName(fileName);
            files.Add((fileName, entry));
        }

        public void AddFile(string fileName) => AddFile(fileName, "/");

        public void Save(string fileName)
        {
            if (File.Exists(fileName)) File.Delete(fileName);
            using var stream = File.Create(fileName);
            Save(stream);
        }

        public void Save(Stream stream)
        {
            using var zip = new System.IO.Compression.ZipArchive(stream, ZipArchiveMode.Create, true);
            foreach (var (source, entryName) in files)
            {
                var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
                using var target = entry.Open();
                using var input = File.OpenRead(source);
                input.CopyTo(target);
            }
        }

        public void Dispose() { }
    }
}

namespace DevExpress.Security.Resources
{
    public partial class UriValidatedEventArgs : EventArgs
    {
        public UriValidatedEventArgs(Uri uri, bool valid)
        {
            Uri = uri;
            Valid = valid;
        }

        public Uri Uri { get; }
        public bool Valid { get; set; }
    }

    /// <summary>Which external resources (URLs, files) documents may load; UriValidated can allow or deny each one.</summary>
    public static partial class AccessSettings
    {
        public static event EventHandler<UriValidatedEventArgs> UriValidated;

        /// <summary>Asks the UriValidated handlers whether the resource may be loaded (allowed when nobody objects).</summary>
        public static bool IsValid(Uri uri)
        {
            var e = new UriValidatedEventArgs(uri, true);
            UriValidated?.Invoke(null, e);
            return e.Valid;
        }
    }
}

namespace DevExpress.XtraReports.Security
{
    public enum ExecutionMode { Unrestricted, Deny, Custom }

    /// <summary>Whether report scripts may run.</summary>
    public partial class ScriptPermissionManager
    {
        public ScriptPermissionManager(ExecutionMode executionMode) { ExecutionMode = executionMode; }

        public static ScriptPermissionManager GlobalInstance { get; set; } = new ScriptPermissionManager(ExecutionMode.Unrestricted);

        public ExecutionMode ExecutionMode { get; }
    }
}

namespace DevExpress.AIIntegration
{
    using Microsoft.Extensions.AI;

    /// <summary>Holds the chat client that DevExpress AI-powered features use.</summary>
    public partial class AIExtensionsContainerDesktop
    {
        public static AIExtensionsContainerDesktop Default { get; } = new AIExtensionsContainerDesktop();

        public IChatClient ChatClient { get; private set; }

        public static void RegisterChatClient(AIExtensionsContainerDesktop container, IChatClient client) => container.ChatClient = client;
    }
}
