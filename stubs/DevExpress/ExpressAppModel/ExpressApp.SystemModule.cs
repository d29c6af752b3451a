// Stand-in for the platform-independent XAF system module (DevExpress.ExpressApp.SystemModule): the system
// controllers Elledex looks up or subclasses, their event args, the list view model extensions and attributes;
// only the members Elledex uses.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Model;

namespace DevExpress.ExpressApp.SystemModule
{
    /// <summary>The system module every XAF application requires.</summary>
    public sealed partial class SystemModule : ModuleBase
    {
    }

    /// <summary>What a ModificationsController does with unsaved changes when a view closes.</summary>
    public enum ModificationsHandlingMode
    {
        Confirmation,
        AutoCommit,
        AutoRollback
    }

    /// <summary>Save, Save and Close, Save and New for object views.</summary>
    public partial class ModificationsController : ViewController
    {
        /// <summary>What happens with unsaved changes when the view closes.</summary>
        public ModificationsHandlingMode ModificationsHandlingMode { get; set; } = ModificationsHandlingMode.Confirmation;

        public ModificationsController()
        {
            SaveAction = new SimpleAction(this, "Save", "Save");
            SaveAction.Execute += (s, e) => Save();
            SaveAndCloseAction = new SimpleAction(this, "SaveAndClose", "Save");
            SaveAndCloseAction.Execute += (s, e) =>
            {
                Save();
                View?.Close();
            };
            SaveAndNewAction = new SingleChoiceAction(this, "SaveAndNew", "Save");
            SaveAndNewAction.Execute += (s, e) => Save();
            CancelAction = new SimpleAction(this, "Cancel", "Save");
            CancelAction.Execute += (s, e) => ObjectSpace?.Rollback();
        }

        public SimpleAction SaveAction { get; }
        public SimpleAction SaveAndCloseAction { get; }
        public SingleChoiceAction SaveAndNewAction { get; }
        public SimpleAction CancelAction { get; }

        /// <summary>Commits the view's object space.</summary>
        protected virtual void Save()
        {
            ObjectSpace?.CommitChanges();
        }
    }

    /// <summary>The Delete action of object views.</summary>
    public partial class DeleteObjectsViewController : ViewController
    {
        public DeleteObjectsViewController()
        {
            DeleteAction = new SimpleAction(this, "Delete", "Edit");
            DeleteAction.Execute += (s, e) => Delete(e);
        }

        public SimpleAction DeleteAction { get; }

        /// <summary>Deletes the selected objects and commits when the view is a root view.</summary>
        protected virtual void Delete(SimpleActionExecuteEventArgs args)
        {
            if (View == null || ObjectSpace == null)
                return;
            var objects = View.SelectedObjects?.Cast<object>().ToList() ?? new List<object>();
            if (objects.Count == 0 && View.CurrentObject != null)
                objects.Add(View.CurrentObject);
            foreach (var obj in objects)
                ObjectSpace.Delete(obj);
            if (View.IsRoot)
                ObjectSpace.CommitChanges();
        }
    }

    /// <summary>The New action of object views.</summary>
    public partial class NewObjectViewController : ViewController
    {
        public NewObjectViewController()
        {
            NewObjectAction = new SingleChoiceAction(this, "New", "ObjectsCreation");
            NewObjectAction.Execute += (s, e) => New(e);
        }

        public SingleChoiceAction NewObjectAction { get; }
    }

    /// <summary>Args of ListViewProcessCurrentObjectController.CustomProcessSelectedItem.</summary>
    public partial class CustomProcessListViewSelectedItemEventArgs : HandledEventArgs
    {
        public CustomProcessListViewSelectedItemEventArgs(SimpleActionExecuteEventArgs innerArgs)
        {
            InnerArgs = innerArgs;
        }

        public SimpleActionExecuteEventArgs InnerArgs { get; }
    }

    /// <summary>Opens the selected object of a list view (double click / Enter).</summary>
    public partial class ListViewProcessCurrentObjectController : ViewController
    {
        public ListViewProcessCurrentObjectController()
        {
            ProcessCurrentObjectAction = new SimpleAction(this, "ListViewShowObject", "ListView");
            ProcessCurrentObjectAction.Execute += (s, e) => ProcessCurrentObject(e);
        }

        public SimpleAction ProcessCurrentObjectAction { get; }

        public event EventHandler<CustomProcessListViewSelectedItemEventArgs> CustomProcessSelectedItem;

        /// <summary>Raises CustomProcessSelectedItem; when nobody handles it, the default is left to the host.</summary>
        protected virtual void ProcessCurrentObject(SimpleActionExecuteEventArgs e)
        {
            var args = new CustomProcessListViewSelectedItemEventArgs(e);
            CustomProcessSelectedItem?.Invoke(this, args);
            if (!args.Handled)
                ShowObject(e);
        }
    }

    /// <summary>Args of WindowTemplateController.CustomizeWindowStatusMessages.</summary>
    public partial class CustomizeWindowStatusMessagesEventArgs : EventArgs
    {
        public CustomizeWindowStatusMessagesEventArgs(XafApplication application, View view, List<string> statusMessages)
        {
            Application = application;
            View = view;
            StatusMessages = statusMessages ?? new List<string>();
        }

        public XafApplication Application { get; }
        public View View { get; }
        public List<string> StatusMessages { get; }
        public object PopupWindowViewCurrentObject { get; set; }
    }

    /// <summary>Updates the window caption and status messages.</summary>
    public partial class WindowTemplateController : WindowController
    {
        public event EventHandler<CustomizeWindowStatusMessagesEventArgs> CustomizeWindowStatusMessages;

        /// <summary>The status messages computed by the last update.</summary>
        public IList<string> StatusMessages { get; private set; } = new List<string>();

        /// <summary>Recomputes the status messages (raising CustomizeWindowStatusMessages).</summary>
        public void UpdateWindowStatusMessage()
        {
            var args = new CustomizeWindowStatusMessagesEventArgs(Application, Frame?.View, new List<string>());
            CustomizeWindowStatusMessages?.Invoke(this, args);
            StatusMessages = args.StatusMessages;
            StatusMessagesChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Raised after UpdateWindowStatusMessage; the Win host shows StatusMessages in the window's status line.</summary>
        public event EventHandler StatusMessagesChanged;

        public void UpdateWindowCaption()
        {
            // The Win template sets its form caption from the view caption.
        }
    }

    /// <summary>Args of ShowNavigationItemController.CustomShowNavigationItem.</summary>
    public partial class CustomShowNavigationItemEventArgs : HandledEventArgs
    {
        public CustomShowNavigationItemEventArgs(SingleChoiceActionExecuteEventArgs actionArguments)
        {
            ActionArguments = actionArguments;
        }

        public SingleChoiceActionExecuteEventArgs ActionArguments { get; }
    }

    /// <summary>The navigation (ShowNavigationItem action) of the main window.</summary>
    public partial class ShowNavigationItemController : WindowController
    {
        public ShowNavigationItemController()
        {
            ShowNavigationItemAction = new SingleChoiceAction(this, "ShowNavigationItem", "ViewsNavigation");
            ShowNavigationItemAction.Execute += (s, e) => ShowNavigationItem(e);
        }

        public SingleChoiceAction ShowNavigationItemAction { get; }

        public event EventHandler<CustomShowNavigationItemEventArgs> CustomShowNavigationItem;

        /// <summary>Rebuilds the navigation items from the model.</summary>
        public void RecreateNavigationItems()
        {
            FillNavigationItems();
        }

        protected virtual void ShowNavigationItem(SingleChoiceActionExecuteEventArgs args)
        {
            var custom = new CustomShowNavigationItemEventArgs(args);
            CustomShowNavigationItem?.Invoke(this, custom);
            if (!custom.Handled)
                ShowNavigationItemView(args);
        }
    }

    /// <summary>Filters of list views (predefined filters and full text search).</summary>
    public partial class FilterController : ViewController
    {
        public FilterController()
        {
            SetFilterAction = new SingleChoiceAction(this, "SetFilter", "Filters");
            FullTextFilterAction = new ParametrizedAction(this, "FullTextSearch", "FullTextSearch", typeof(string));
        }

        public SingleChoiceAction SetFilterAction { get; }
        public ParametrizedAction FullTextFilterAction { get; }
    }

    /// <summary>Next/previous object navigation in detail views.</summary>
    public partial class RecordsNavigationController : ViewController
    {
        public RecordsNavigationController()
        {
            PreviousObjectAction = new SimpleAction(this, "PreviousObject", "RecordsNavigation");
            NextObjectAction = new SimpleAction(this, "NextObject", "RecordsNavigation");
        }

        public SimpleAction PreviousObjectAction { get; }
        public SimpleAction NextObjectAction { get; }
    }

    /// <summary>Fills the action containers of a window template with the frame's actions.</summary>
    public partial class FillActionContainersController : WindowController
    {
    }

    /// <summary>Refreshes the current view.</summary>
    public partial class RefreshController : ViewController
    {
        public RefreshController()
        {
            RefreshAction = new SimpleAction(this, "Refresh", "View");
            RefreshAction.Execute += (s, e) => Refresh();
        }

        public SimpleAction RefreshAction { get; }

        protected virtual void Refresh()
        {
            ObjectSpace?.Refresh();
        }
    }

    /// <summary>The link between a nested (or dock panel) list view and its parent frame.</summary>
    public partial class LinkToListViewController : WindowController
    {
        private Link link;

        public Link Link
        {
            get => link;
            set
            {
                if (ReferenceEquals(link, value))
                    return;
                link = value;
                LinkChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler LinkChanged;
    }

    /// <summary>Holds the list view a frame is linked to.</summary>
    public partial class Link
    {
        public Link(ListView listView)
        {
            ListView = listView;
        }

        public ListView ListView { get; }
    }

    /// <summary>Resets the current view's model settings.</summary>
    public partial class ResetViewSettingsController : ViewController
    {
        public ResetViewSettingsController()
        {
            ResetViewSettingsAction = new SimpleAction(this, "ResetViewSettings", "View");
            ResetViewSettingsAction.Execute += (s, e) => ResetViewSettings();
        }

        public SimpleAction ResetViewSettingsAction { get; }

        /// <summary>Drops the view's model differences and recreates the view.</summary>
        protected virtual void ResetViewSettings()
        {
            // Left out by the stand-in: remove the user's differences of View.Model and reopen the view.
        }
    }

    /// <summary>Exports and imports model differences.</summary>
    public partial class ModelDifferenceViewController : ViewController
    {
        public ModelDifferenceViewController()
        {
            ExportModelDifferencesAction = new SimpleAction(this, "ExportModelDifferences", "Tools");
            ExportModelDifferencesAction.Execute += (s, e) => ExportModelDifferences();
        }

        public SimpleAction ExportModelDifferencesAction { get; }

        /// <summary>The folder the model differences are exported to.</summary>
        public string ExportedModelDifferencesPath { get; set; }

        protected virtual void ExportModelDifferences()
        {
            // Left out by the stand-in: write the user's model differences (Model.xafml) into ExportedModelDifferencesPath.
        }
    }

    /// <summary>Args of ExportController.CustomExport.</summary>
    public partial class CustomExportEventArgs : HandledEventArgs
    {
        public CustomExportEventArgs(DevExpress.XtraPrinting.ExportTarget exportTarget, System.IO.Stream stream, DevExpress.XtraPrinting.ExportOptionsBase exportOptions)
        {
            ExportTarget = exportTarget;
            Stream = stream;
            ExportOptions = exportOptions;
        }

        public DevExpress.XtraPrinting.ExportTarget ExportTarget { get; }
        public System.IO.Stream Stream { get; set; }
        public DevExpress.XtraPrinting.ExportOptionsBase ExportOptions { get; set; }
    }

    /// <summary>Exports list views (Excel, CSV, ...).</summary>
    public partial class ExportController : ViewController
    {
        public ExportController()
        {
            ExportAction = new SingleChoiceAction(this, "Export", "Export");
        }

        public SingleChoiceAction ExportAction { get; }

        public event EventHandler<CustomExportEventArgs> CustomExport;

        /// <summary>Raises CustomExport; returns true when a handler did the export.</summary>
        protected virtual bool OnCustomExport(CustomExportEventArgs args)
        {
            CustomExport?.Invoke(this, args);
            return args.Handled;
        }
    }

    /// <summary>Application information shown in the About window.</summary>
    public partial class AboutInfo
    {
        private static AboutInfo instance;

        public static AboutInfo Instance => instance ?? (instance = new AboutInfo());

        public string Version { get; set; }
        public string Copyright { get; set; }
        public string Company { get; set; }
        public string Description { get; set; }
        public string ProductName { get; set; }

        /// <summary>Takes the application's title/company/description from its model.</summary>
        public void Init(XafApplication application)
        {
            var model = application?.Model;
            if (model == null)
                return;
            ProductName = model.Title ?? ProductName;
            Company = model.Company ?? Company;
            Description = model.Description ?? Description;
            Copyright = model.Copyright ?? Copyright;
            if (string.IsNullOrEmpty(Version))
                Version = model.VersionFormat;
        }
    }

    /// <summary>Shows the auto filter row in a list view.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, Inherited = true)]
    public partial class ListViewAutoFilterRowAttribute : Attribute
    {
        public ListViewAutoFilterRowAttribute() : this(true)
        {
        }

        public ListViewAutoFilterRowAttribute(bool showAutoFilterRow)
        {
            ShowAutoFilterRow = showAutoFilterRow;
        }

        public bool ShowAutoFilterRow { get; }
    }

    /// <summary>A predefined filter of a list view (shown in the SetFilter action).</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = true, Inherited = true)]
    public partial class ListViewFilterAttribute : Attribute
    {
        public ListViewFilterAttribute(string id, string criteria) : this(id, criteria, false)
        {
        }

        public ListViewFilterAttribute(string id, string criteria, bool isDefault)
        {
            Id = id;
            Criteria = criteria;
            IsDefault = isDefault;
            Caption = id;
        }

        public ListViewFilterAttribute(string id, string criteria, string caption, bool isDefault) : this(id, criteria, isDefault)
        {
            Caption = caption;
        }

        public string Id { get; }
        public string Criteria { get; }
        public bool IsDefault { get; }
        public string Caption { get; set; }
        public string Description { get; set; }
        public string ImageName { get; set; }
        public int Index { get; set; }
    }
}
