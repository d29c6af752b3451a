// Stand-in for DevExpress file-explorer and file-preview helpers (DevExpress.XtraDialogs, .XtraDialogs.FileExplorerExtensions,
// DevExpress.Dialogs.Core.Items, DevExpress.XtraEditors.Base.Controls.Preview): only the members Elledex calls.
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;

namespace DevExpress.Dialogs.Core.Items
{
    /// <summary>A file or folder of the file system.</summary>
    public partial class ShellItem
    {
        public ShellItem(string path) { Path = path; }

        public string Path { get; }
        public string Name => System.IO.Path.GetFileName(Path);
        public string Extension => System.IO.Path.GetExtension(Path);
    }
}

namespace DevExpress.XtraEditors.Base.Controls.Preview
{
    using DevExpress.Dialogs.Core.Items;

    /// <summary>Creates the control that previews one file; Load is called with the file before CreatePreviewControl.</summary>
    public abstract partial class WinPreviewHandlerBase : IDisposable
    {
        public string FilePath { get; private set; }
        public ShellItem Item { get; private set; }

        public virtual bool Load(string file, ShellItem shellItem)
        {
            FilePath = file;
            Item = shellItem;
            return true;
        }

        public abstract Control CreatePreviewControl();

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) { }
    }
}

namespace DevExpress.XtraDialogs.FileExplorerExtensions
{
    using DevExpress.Dialogs.Core.Items;
    using DevExpress.XtraEditors.Base.Controls.Preview;

    public partial class CustomizePreviewEventArgs : EventArgs
    {
        public CustomizePreviewEventArgs(ShellItem item) { Item = item; }

        public ShellItem Item { get; }
        public WinPreviewHandlerBase CustomPreviewHandler { get; set; }
    }

    /// <summary>Shows the preview of the current file in a host control; CustomizePreview chooses the preview handler.</summary>
    public partial class PreviewPanelExtension : IDisposable
    {
        private readonly Control host;
        private WinPreviewHandlerBase handler;
        private Control previewControl;

        public PreviewPanelExtension(Control host) { this.host = host; }

        public string CurrentPath { get; private set; }

        public event EventHandler<CustomizePreviewEventArgs> CustomizePreview;

        /// <summary>Shows the preview of a file (an empty path clears the preview).</summary>
        public void SetCurrentPath(string path)
        {
            CurrentPath = path;
            ClearPreview();
            if (string.IsNullOrEmpty(path) || !File.Exists(path) || host == null || host.IsDisposed) return;
            var item = new ShellItem(path);
            var args = new CustomizePreviewEventArgs(item);
            CustomizePreview?.Invoke(this, args);
            handler = args.CustomPreviewHandler;
            if (handler == null || !handler.Load(path, item)) return;
            previewControl = handler.CreatePreviewControl();
            if (previewControl == null) return;
            previewControl.Dock = DockStyle.Fill;
            host.Controls.Add(previewControl);
            previewControl.BringToFront();
        }

        private void ClearPreview()
        {
            if (previewControl != null)
            {
                previewControl.Parent?.Controls.Remove(previewControl);
                previewControl.Dispose();
                previewControl = null;
            }
            handler?.Dispose();
            handler = null;
        }

        public void Dispose() => ClearPreview();
    }
}

namespace DevExpress.XtraDialogs
{
    using DevExpress.XtraDialogs.FileExplorerExtensions;

    /// <summary>Attaches file-explorer features (here: the preview panel) to controls.</summary>
    public partial class FileExplorerAssistant : Component
    {
        public bool IsDesignMode => DesignMode;

        public PreviewPanelExtension Attach(Control control, Action<PreviewPanelExtension> settings)
        {
            var extension = new PreviewPanelExtension(control);
            settings?.Invoke(extension);
            return extension;
        }
    }
}
