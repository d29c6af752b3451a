// Stand-in for the DevExpress XAF File Attachments module for WinForms (DevExpress.ExpressApp.FileAttachments.Win): only the members Elledex calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.ApplicationBuilder;
using DevExpress.ExpressApp.Win.ApplicationBuilder;
using DevExpress.ExpressApp.Win.SystemModule;
using DevExpress.Persistent.Base;

namespace DevExpress.ExpressApp.FileAttachments.Win
{
    [ToolboxItemFilter("Xaf.Platform.Win")]
    public sealed partial class FileAttachmentsWindowsFormsModule : ModuleBase
    {
        public FileAttachmentsWindowsFormsModule()
        {
            RequiredModuleTypes.Add(typeof(SystemWindowsFormsModule));
        }

        /// <summary>Raised before a file is opened with its default program; handlers may open it themselves.</summary>
        public event EventHandler<CustomFileOperationEventArgs> CustomOpenFileWithDefaultProgram;

        /// <summary>Raised before files are saved to disk; handlers may save them themselves.</summary>
        public event EventHandler<CustomFileListOperationEventArgs> CustomSaveFiles;

        /// <summary>Lets handlers open the file; returns true when one of them did.</summary>
        public bool OnCustomOpenFileWithDefaultProgram(IFileData fileData)
        {
            var args = new CustomFileOperationEventArgs(fileData);
            CustomOpenFileWithDefaultProgram?.Invoke(this, args);
            return args.Handled;
        }

        /// <summary>Lets handlers save the files; returns true when one of them did.</summary>
        public bool OnCustomSaveFiles(IList<IFileData> fileDataList)
        {
            var args = new CustomFileListOperationEventArgs(fileDataList);
            CustomSaveFiles?.Invoke(this, args);
            return args.Handled;
        }
    }

    public partial class CustomFileOperationEventArgs : HandledEventArgs
    {
        public CustomFileOperationEventArgs(IFileData fileData)
        {
            FileData = fileData;
        }

        public IFileData FileData { get; }
    }

    public partial class CustomFileListOperationEventArgs : HandledEventArgs
    {
        public CustomFileListOperationEventArgs(IList<IFileData> fileDataList)
        {
            FileDataList = fileDataList;
        }

        public IList<IFileData> FileDataList { get; }
    }

    public static partial class FileAttachmentsApplicationBuilderExtensions
    {
        public static IModuleBuilder<IWinApplicationBuilder> AddFileAttachments(this IModuleBuilder<IWinApplicationBuilder> builder)
        {
            return builder.Add<FileAttachmentsWindowsFormsModule>();
        }
    }

    /// <summary>Open, save-to and add-from-file actions for file data properties.</summary>
    public partial class FileAttachmentController : ViewController
    {
        public FileAttachmentController()
        {
            OpenAction = new SimpleAction(this, "Open", "RecordEdit");
            SaveToAction = new SimpleAction(this, "SaveTo", "RecordEdit");
        }

        public SimpleAction OpenAction { get; }

        public SimpleAction SaveToAction { get; }
    }

    /// <summary>Adds files dropped on a list view of file attachments.</summary>
    public partial class FileAttachmentListViewController : ViewController<ListView>
    {
        /// <summary>Raised while files are dragged over the list; handlers may set the drop effect.</summary>
        public event EventHandler<CustomDragOverEventArgs> CustomDragOver;

        /// <summary>Raised with the names of the dropped files; handlers may change the list.</summary>
        public event EventHandler<CustomizeDragDropFileNamesEventArgs> CustomizeDragDropFileNames;

        /// <summary>Raised for each attachment object created from a dropped file.</summary>
        public event EventHandler<CustomizeFileAttachmentObjectCreatedEventArgs> CustomizeFileAttachmentObjectCreated;

        private Control control;

        /// <summary>Files dragged over the list view's control raise CustomDragOver, dropped ones CustomizeDragDropFileNames
        /// (the stand-in makes no attachment objects of the names the handlers leave in the list).</summary>
        protected override void OnViewControlsCreated()
        {
            base.OnViewControlsCreated();
            if (control != null || !(View.Control is Control viewControl)) return;
            control = viewControl;
            control.AllowDrop = true;
            control.DragOver += Control_DragOver;
            control.DragDrop += Control_DragDrop;
        }

        protected override void OnDeactivated()
        {
            if (control != null)
            {
                control.DragOver -= Control_DragOver;
                control.DragDrop -= Control_DragDrop;
                control = null;
            }
            base.OnDeactivated();
        }

        private void Control_DragOver(object sender, DragEventArgs e) => OnCustomDragOver(new CustomDragOverEventArgs(e));

        private void Control_DragDrop(object sender, DragEventArgs e)
        {
            if (e.Data?.GetData(DataFormats.FileDrop) is string[] fileNames)
                OnCustomizeDragDropFileNames(new CustomizeDragDropFileNamesEventArgs(new List<string>(fileNames)));
        }

        protected virtual void OnCustomDragOver(CustomDragOverEventArgs e) => CustomDragOver?.Invoke(this, e);

        protected virtual void OnCustomizeDragDropFileNames(CustomizeDragDropFileNamesEventArgs e) => CustomizeDragDropFileNames?.Invoke(this, e);

        protected virtual void OnCustomizeFileAttachmentObjectCreated(CustomizeFileAttachmentObjectCreatedEventArgs e) => CustomizeFileAttachmentObjectCreated?.Invoke(this, e);
    }

    public partial class CustomDragOverEventArgs : HandledEventArgs
    {
        public CustomDragOverEventArgs(DragEventArgs dragEventArgs)
        {
            DragEventArgs = dragEventArgs;
        }

        public DragEventArgs DragEventArgs { get; }
    }

    public partial class CustomizeDragDropFileNamesEventArgs : EventArgs
    {
        public CustomizeDragDropFileNamesEventArgs(IList<string> fileNames)
        {
            FileNames = fileNames;
        }

        public IList<string> FileNames { get; }
    }

    public partial class CustomizeFileAttachmentObjectCreatedEventArgs : EventArgs
    {
        public CustomizeFileAttachmentObjectCreatedEventArgs(object fileAttachmentObject, string fileName)
        {
            FileAttachmentObject = fileAttachmentObject;
            FileName = fileName;
        }

        public object FileAttachmentObject { get; }

        public string FileName { get; }
    }
}
