/*
 * Serves as an abstract base for objects that refer to a file on disk instead of storing its
 * contents. It uses IFileData to record only the name and size, and its FullName property holds
 * the path. Static helpers copy a file into a stream in fixed-size chunks and open a file with the
 * program the system associates with it. Subclasses can react to user edits of the file name by
 * overriding a hook method.
 */
using System.ComponentModel;
using System.IO;
using DevExpress.Xpo;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.DC;
using DevExpress.Persistent.Base;

using Elledex.Xpo.Persistent;
using DevExpress.ExpressApp.Utils;
using System.Diagnostics;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Model;

namespace Elledex.Module.BusinessObjects
{
    /// <summary>
    /// NonPersistent on this base class gives it no table of its own, so its properties are stored
    /// with each derived class.
    /// </summary>
    [NonPersistent]
    [DefaultProperty(nameof(FileName))]
    public abstract class FileLinkObject : ElledexBaseObjectGuid, IFileData, ISupportFullName
    {
        public FileLinkObject(Session session) : base(session) { }
        [XafDisplayName("Name"), Size(500), ModelDefault("AllowEdit", "False")]
        public string FileName
        {
            get => GetPropertyValue<string>(nameof(FileName));
            set
            {
                SetPropertyValue(nameof(FileName), value);
                // The hook runs only for changes made outside loading and saving, so reading
                // objects from the database does not trigger it.
                if (!IsLoading && !IsSaving)
                {
                    OnFileNameChanged();
                }
            }
        }
        protected virtual void OnFileNameChanged() {}
        /// <summary>
        /// Resets the size to 0 and sets an empty name through the setter, so the name-change hook
        /// also fires.
        /// </summary>
        void IFileData.Clear()
        {
            Size = 0;
            FileName = string.Empty;
        }

        /// <summary>
        /// Only the stream length and the name are kept, and the contents are not read.
        /// </summary>
        void IFileData.LoadFromStream(string fileName, Stream source)
        {
            Size = (int)source.Length;
            FileName = fileName;
        }

        /// <summary>
        /// Writes nothing, because no file contents are held by this object.
        /// </summary>
        void IFileData.SaveToStream(Stream destination)
        {
        }
        [PersistentAttribute, Browsable(false)]
        public int Size
        {
            get => GetPropertyValue<int>(nameof(Size));
            set => SetPropertyValue<int>(nameof(Size), value);
        }

        [XafDisplayName("Pfad"), Size(500), ModelDefault("AllowEdit", "False"), Indexed]
        public string FullName
        {
            get => GetPropertyValue<string>(nameof(FullName));
            set => SetPropertyValue<string>(nameof(FullName), value);
        }

        public override string ToString()
        {
            // Falls back to the base text when FullName is empty.
            return FullName.IfEmpty(base.ToString());
        }

        /// <summary>
        /// Sets the buffer size for every CopyStream call. A value of 0 makes the first Read return
        /// 0, so nothing would be copied.
        /// </summary>
        public static int ReadBytesSize = 4096;
        public static void CopyFileToStream(string sourceFileName, Stream destination)
        {
            // An empty name or a null destination returns without opening any file.
            if (string.IsNullOrEmpty(sourceFileName) || destination == null)
                return;
            using (Stream source = File.OpenRead(sourceFileName))
            {
                FileLinkObject.CopyStream(source, destination);
            }
        }
        public static void OpenFileWithDefaultProgram(string sourceFileName)
        {
            Guard.ArgumentNotNullOrEmpty(sourceFileName, "sourceFileName");
            // UseShellExecute lets the operating system choose the program associated with the
            // file instead of running it as an executable.
            Process.Start(new ProcessStartInfo(sourceFileName) { UseShellExecute = true });
        }
        public static void CopyStream(Stream source, Stream destination)
        {
            if (source == null || destination == null)
                return;
            byte[] buffer = new byte[FileLinkObject.ReadBytesSize];
            int bytesRead;
            // Read returns 0 at the end of the stream. Only bytesRead bytes are written, so a
            // 10000-byte file is copied as chunks of 4096, 4096 and 1808 bytes.
            while ((bytesRead = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                destination.Write(buffer, 0, bytesRead);
            }
        }


    }
}
