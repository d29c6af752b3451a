/*
 * Configures the Windows Forms side of the application through a module class. The module builds
 * its list of required modules from a fixed set, from optional ones enabled by global
 * configuration, and from types loaded at runtime out of assemblies named in that configuration.
 * Setup swaps in a show-view strategy that always opens new windows separately, stores user model
 * differences in the database unless an import is active, and points the user file path at a local
 * folder after a one-time move of a legacy file. A separate helper turns grid view events into Rx
 * streams that are merged per event kind, throttled, and run on the synchronization context
 * captured when the helper is built, with exceptions saved instead of thrown. Register calls must
 * come before the matching Set…Action call, because each setter subscribes to the stream as it
 * stands at that moment.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Windows.Forms;

using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Scheduler;
using DevExpress.ExpressApp.Updating;
using DevExpress.ExpressApp.Xpo;
using DevExpress.Utils;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;

using Elledex.ContactImport.Module;
using Elledex.Mapi;
using Elledex.Module.BusinessObjects.BaseObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Extensions;
using Elledex.Module.Helpers;
using Elledex.UserProperties.Module;
using Elledex.UserProperties.Module.Win;

using Elledex.Module.Win.Services;

using LlamachantFramework.Module.Win;

using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.FileAttachments.Win;
using DevExpress.ExpressApp.Office;
using DevExpress.ExpressApp.Office.Win;
using DevExpress.ExpressApp.ReportsV2.Win;
using DevExpress.ExpressApp.Scheduler.Win;
using DevExpress.ExpressApp.TreeListEditors.Win;
using DevExpress.ExpressApp.Win;
using DevExpress.ExpressApp.Win.SystemModule;
using DevExpress.ExpressApp.Notifications.Win;
using DevExpress.ExpressApp.Dashboards.Win;
using DevExpress.ExpressApp.Validation.Win;
using DevExpress.Persistent.BaseImpl;

using DateTime = System.DateTime;

namespace Elledex.Module.Win
{
    /// <summary>
    /// MDI show-view strategy that differs from its base only in the window target it picks for
    /// key-driven navigation.
    /// </summary>
    public class MdiShowViewStrategyElledex : MdiShowViewStrategy
    {
        public MdiShowViewStrategyElledex(XafApplication application)
            : base(application)
        {
        }
        public MdiShowViewStrategyElledex(XafApplication application, DevExpress.ExpressApp.Win.Templates.MdiMode mdiMode)
            : base(application, mdiMode)
        {
        }

        /// <summary>
        /// Returns Separate whatever keys are pressed, so the key-dependent target choice always
        /// yields a separate window.
        /// </summary>
        protected override NewWindowTarget GetPreferredNewWindowTargetByKeys()
        {
            return NewWindowTarget.Separate;
        }
    }

    /// <summary>
    /// Each stream field starts empty and grows by Merge on every Register call, and only Dispose
    /// resets it.
    /// </summary>
    public class RxGridViewHelper
    {
        /// <summary>
        /// Captured at construction, so every action later runs on the context that was current
        /// when the helper was created.
        /// </summary>
        private readonly SynchronizationContext synchronizationContext;
        /// <summary>
        /// Holds every subscription made by SetEventAction. Dispose replaces it with a new instance
        /// because a disposed CompositeDisposable immediately disposes anything added to it later.
        /// </summary>
        private System.Reactive.Disposables.CompositeDisposable dispColl = new();
        private IObservable<GridView> _viewClickEvents = System.Reactive.Linq.Observable.Empty<GridView>();
        private IObservable<GridView> _viewDoubleClickEvents = System.Reactive.Linq.Observable.Empty<GridView>();
        private IObservable<GridView> _viewFocusedRowChangedEvents = System.Reactive.Linq.Observable.Empty<GridView>();
        private IObservable<GridView> _viewRowCountChangedEvents = System.Reactive.Linq.Observable.Empty<GridView>();
        private IObservable<GridView> _viewSelectionChangedEvents = System.Reactive.Linq.Observable.Empty<GridView>();
        public RxGridViewHelper()
        {
            synchronizationContext = AsyncOperationManager.SynchronizationContext;
        }

        [Browsable(false)]
        public IObservable<GridView> ViewClickEvents => _viewClickEvents;

        [Browsable(false)]
        public IObservable<GridView> ViewDoubleClickEvents => _viewDoubleClickEvents;

        [Browsable(false)]
        public IObservable<GridView> ViewFocusedRowChangedEvents => _viewFocusedRowChangedEvents;

        [Browsable(false)]
        public IObservable<GridView> ViewRowCountChangedEvents => _viewRowCountChangedEvents;

        [Browsable(false)]
        public IObservable<GridView> ViewSelectionChangedEvents => _viewSelectionChangedEvents;

        /// <summary>
        /// Returns ev merged with the named event of each view, mapped to the sending GridView.
        /// With no views, ev comes back unchanged.
        /// </summary>
        public IObservable<GridView> RegisterEvent(string eventName, IObservable<GridView> ev, params GridView[] views)
        {
            foreach (GridView view in views)
                ev = System.Reactive.Linq.Observable.Merge(ev, System.Reactive.Linq.Observable.FromEventPattern(view, eventName).Select(x => (GridView)x.Sender));

            return ev;
        }

        public IObservable<GridView> RegisterClickEvent(params GridView[] views)
        {
            // The merged stream is stored back so later registrations add to it. Subscriptions
            // made before this call keep the old stream and do not see the new views.
            _viewClickEvents = RegisterEvent(nameof(GridView.Click), _viewClickEvents, views);

            return ViewClickEvents;
        }

        /// <summary>
        /// Collects Enter key releases from each view so that keyboard users reach the same action
        /// as a double click.
        /// </summary>
        public IObservable<GridView> RegisterDoubleClickEvent(params GridView[] views)
        {
            IObservable<GridView> ob = System.Reactive.Linq.Observable.Empty<GridView>();

            foreach (GridView view in views)
                ob = System.Reactive.Linq.Observable.Merge(ob, view.GetEventAsObservable<KeyEventArgs>(nameof(GridView.KeyUp)).Where(x => x.EventArgs.KeyCode == Keys.Enter).Select(x => (GridView)x.Sender));

            _viewDoubleClickEvents = System.Reactive.Linq.Observable.Merge(RegisterEvent(nameof(GridView.DoubleClick), _viewDoubleClickEvents, views), ob);

            return ViewDoubleClickEvents;
        }

        /// <summary>
        /// Builds, without storing, one stream that fires on a focused-row change, a row-count
        /// change or a click in any given view. Because clicks are included, clicking the row that
        /// already has focus still emits.
        /// </summary>
        public IObservable<GridView> GetFocusedRowChangedEvent(params GridView[] views)
        {
            IObservable<GridView> ob = System.Reactive.Linq.Observable.Empty<GridView>();

            foreach (GridView view in views)
                ob = System.Reactive.Linq.Observable.Merge(ob, System.Reactive.Linq.Observable.Merge(System.Reactive.Linq.Observable.FromEventPattern(view, nameof(GridView.FocusedRowChanged)).Select(x => (GridView)x.Sender), System.Reactive.Linq.Observable.Merge(System.Reactive.Linq.Observable.FromEventPattern(view, nameof(GridView.RowCountChanged)).Select(x => (GridView)x.Sender), System.Reactive.Linq.Observable.FromEventPattern(view, nameof(GridView.Click)).Select(x => (GridView)x.Sender))));

            return ob;
        }

        public IObservable<GridView> RegisterFocusedRowChangedEvent(params GridView[] views)
        {
            // The new views' events are merged into the stored stream, as RegisterEvent does for
            // the other kinds.
            _viewFocusedRowChangedEvents = System.Reactive.Linq.Observable.Merge(GetFocusedRowChangedEvent(views), _viewFocusedRowChangedEvents);

            return ViewFocusedRowChangedEvents;
        }

        public IObservable<GridView> RegisterRowCountChangedEvent(params GridView[] views)
        {
            _viewRowCountChangedEvents = RegisterEvent(nameof(GridView.RowCountChanged), _viewRowCountChangedEvents, views);

            return ViewRowCountChangedEvents;
        }

        public IObservable<GridView> RegisterSelectionChangedEvent(params GridView[] views)
        {
            _viewSelectionChangedEvents = RegisterEvent(nameof(GridView.SelectionChanged), _viewSelectionChangedEvents, views);

            return ViewSelectionChangedEvents;
        }

        /// <summary>
        /// Throttle passes an event only after throttle milliseconds with no further event, so a
        /// burst collapses into one call for the last sender. Example: clicks at 0 and 300 ms with
        /// throttle 600 give a single call at about 900 ms. ObserveOn then moves that call onto the
        /// captured context.
        /// </summary>
        public void SetEventAction(IObservable<GridView> ev, Action<GridView> action, int throttle = 0)
        {
            dispColl.Add(ev.Throttle(TimeSpan.FromMilliseconds(throttle)).ObserveOn(synchronizationContext).Subscribe(x => RunAction(action, x)));
        }

        /// <summary>
        /// Exceptions from the action are saved rather than propagated, so one failing handler does
        /// not end the subscription for later events.
        /// </summary>
        private static void RunAction(Action<GridView> action, GridView view)
        {
            try
            {
                action(view);
            }
            catch (Exception ex)
            {
                ex.Save();
            }
        }

        public void SetClickEventAction(Action<GridView> action)
        {
            // Only clicks that leave a non-negative focused row handle reach the action. The 600
            // ms throttle turns the two clicks of a double click into at most one call.
            SetEventAction(ViewClickEvents.Where(x => ((ColumnView)x).FocusedRowHandle > -1), action, 600);
        }

        public void SetDoubleClickEventAction(Action<GridView> action)
        {
            // No throttle argument is given, so the default of 0 applies.
            SetEventAction(ViewDoubleClickEvents.Where(x => ((ColumnView)x).FocusedRowHandle > -1), action);
        }

        public void SetFocusedRowChangedEventAction(Action<GridView> action)
        {
            // With 600 ms, fast keyboard scrolling through rows triggers one call after the user
            // pauses, not one per row.
            SetEventAction(ViewFocusedRowChangedEvents, action, 600);
        }

        public void SetRowCountChangedEventAction(Action<GridView> action)
        {
            // With 100 ms, the rapid row-count changes of a single reload are merged into one
            // call.
            SetEventAction(ViewRowCountChangedEvents, action, 100);
        }

        public void SetSelectionChangedEventAction(Action<GridView> action)
        {
            // With 400 ms, a multi-row selection made step by step reaches the action once it
            // settles.
            SetEventAction(ViewSelectionChangedEvents, action, 400);
        }

        /// <summary>
        /// Ends all action subscriptions and resets every stream to empty, so views can be
        /// registered and actions wired again from scratch.
        /// </summary>
        public void Dispose()
        {
            dispColl.Dispose();

            dispColl = new();

            _viewClickEvents = _viewDoubleClickEvents = _viewFocusedRowChangedEvents = _viewRowCountChangedEvents = _viewSelectionChangedEvents = System.Reactive.Linq.Observable.Empty<GridView>();
        }
    }

    // For more typical usage scenarios, be sure to check out https://docs.devexpress.com/eXpressAppFramework/DevExpress.ExpressApp.Win.WinModule
    [ToolboxItemFilter("Xaf.Platform.Win")]
    public sealed class ElledexWindowsFormsModule : ModuleBase
    {
        /// <summary>
        /// Holds the object returned by LocalSignatureSync.Start during Setup.
        /// </summary>
        private LocalSignatureSync localSignatureSync;
        private IContainer components;

        /// <summary>
        /// Order matters: the fixed modules from InitializeComponent come first, then the Office,
        /// user-properties and framework modules, then the dynamic ones, and last the optional
        /// contact importer.
        /// </summary>
        public ElledexWindowsFormsModule()
        {
            InitializeComponent();

            // Registers the handlers that shared code reaches through ActionHolder for saving
            // exceptions and converting MHTML to PDF.
            ActionHolder.RegisterSaveExceptionAction(MessageAndExceptionsExtensions.Save);
            ActionHolder.RegisterConvertToPdfAction(PDFConverter.ConvertMhtmlToPdf);

            UserPropertiesModule.SetConnectionString(ElledexModule.CS);

            RequiredModuleTypes.Add(typeof(DevExpress.ExpressApp.Office.OfficeModule));
            RequiredModuleTypes.Add(typeof(DevExpress.ExpressApp.Office.Win.OfficeWindowsFormsModule));
            RequiredModuleTypes.Add(typeof(UserPropertiesWinModule));
            RequiredModuleTypes.Add(typeof(LlamachantFrameworkModuleWin));
            // By the time the constructor returns, any dynamically loaded module types are already
            // in RequiredModuleTypes.
            LoadRequiredModulesTypeDynamic();

            string? connectionStringContactImporter = null;

            // If reading configuration fails, the value stays null and the contact importer is
            // simply skipped, so construction does not fail.
            try
            {
                connectionStringContactImporter = GlobalConfig.Instance.ConnectionStringContactImporter;
            }
            catch
            {
                // ignored
            }
            
            // The importer module is added and its connection string set only when the configured
            // value contains more than whitespace.
            if (connectionStringContactImporter.IsNotEmptyOrWhiteSpace())
            {
                RequiredModuleTypes.Add(typeof(ContactImporterModule));
                ContactImporter.SetConnectionString(connectionStringContactImporter);
            }

            // The value is in milliseconds, so tooltips stay visible for 20 seconds.
            ToolTipController.DefaultController.AutoPopDelay = 20000;
        }

        public override IEnumerable<ModuleUpdater> GetModuleUpdaters(IObjectSpace objectSpace, Version versionFromDB)
        {
            // No update code runs for this module, whatever version is stored in the database.
            return ModuleUpdater.EmptyModuleUpdaters;
        }

        public override void Setup(XafApplication application)
        {
            base.Setup(application);
            
            TaskCommitTracer.TryAttach(application);

            // While an import is active this handler is not attached, so no custom store is
            // supplied for user model differences.
            if (!CUBaseObject.IsImportActive)
            {
                application.CreateCustomUserModelDifferenceStore += Application_CreateCustomUserModelDifferenceStore;
            }

            application.CreateCustomLogonParameterStore += Application_CreateCustomLogonParameterStore;

            // Replaces the default strategy, so every window opened through this application
            // follows the Separate target rule.
            application.ShowViewStrategy = new MdiShowViewStrategyElledex(application);

            TemplateFolderCaches.Documents.StartLoading();

            localSignatureSync = LocalSignatureSync.Start(application);

            // App-level registration: fires once per shown AlertControl (child MDI windows reuse
            // the parent MainForm's AlertControl, so no per-View/Frame wiring is needed).
            application.GetWinApplication().ShowViewStrategy.CustomizeAlertControl += (s, e) =>
            {
                // Each alert form can only grow. It starts 100 pixels wider than its default width
                // and 200 pixels high, so a default width of 250 gives 350 by 200. GrowOnly lets
                // content enlarge the form but never shrink it below that size.
                e.AlertControl.AutoHeight = true;
                e.AlertControl.FormLoad += (sender, args) =>
                {
                    args.AlertForm.AutoSize = true;
                    args.AlertForm.AutoSizeMode = AutoSizeMode.GrowOnly;
                    args.AlertForm.Size = new Size(args.AlertForm.Width + 100, 200);
                };
            };
        }

        private void Application_CreateCustomUserModelDifferenceStore(object sender, CreateCustomModelDifferenceStoreEventArgs e)
        {
            // Stores per-user, non-shared model differences in the database as ModelDifference
            // objects under the context name "Win". Setting Handled keeps the default store from
            // being used.
            e.Store = new ModelDifferenceDbStore((XafApplication)sender, typeof(ModelDifference), false, "Win");
            e.Handled = true;
        }

        private void Application_CreateCustomLogonParameterStore(object sender, CreateCustomLogonParameterStoreEventArgs e)
        {
            // Reads the module's Application rather than sender. For an application that is not a
            // WinApplication, nothing happens.
            if (Application is WinApplication win)
            {
                string localPath = MiscellaneousExtensionsWin.GetLocalElledexFileOrFolderPath("");
                // CreateDirectory does nothing if the folder already exists, so this runs safely
                // on every start.
                Directory.CreateDirectory(localPath);

                // One-time migration from the legacy per-user location (%AppData%\Elledex.Win\LogonParameters):
                // copy to the new local folder and remove from Roaming. Only the expected file is handled —
                // the folder is deleted solely if it ends up empty.
                string legacyRoamingDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Elledex.Win");
                // The move runs only when the legacy folder holds exactly one file named
                // LogonParameters, compared ignoring case. Otherwise the folder is left untouched.
                if (Directory.Exists(legacyRoamingDir))
                {
                    string[] legacyFiles = Directory.GetFiles(legacyRoamingDir);
                    if (legacyFiles.Length == 1 && Path.GetFileName(legacyFiles[0]).Equals("LogonParameters", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            // A failed copy is swallowed so the legacy file is still deleted.
                            // Because the copy does not overwrite, an existing local file is never
                            // replaced.
                            try { File.Copy(legacyFiles[0], Path.Combine(localPath, Path.GetFileName(legacyFiles[0]))); } catch { }
                            File.Delete(legacyFiles[0]);
                            // A non-recursive delete fails if subfolders remain. That error is
                            // swallowed by the catch below, and the folder stays in place.
                            Directory.Delete(legacyRoamingDir, recursive: false);
                        }
                        catch { /* ignore migration errors */ }
                    }
                }

                // The handler sets no store on e. It only points the application's user file path
                // at the local folder.
                win.UserModelDifferenceFilePath = localPath;
            }
        }

        /// <summary>
        /// The configured value is split on ';' into entries of the form path|typeName. Entries
        /// that lack exactly two non-empty parts are dropped, so "a.dll|A.M;junk" yields one entry.
        /// Relative paths are resolved against the current directory by Path.GetFullPath.
        /// </summary>
        private void LoadRequiredModulesTypeDynamic()
        {
            try
            {
                string? dynamicModules = null;

                try
                {
                    dynamicModules = GlobalConfig.Instance.DynamicModules;
                }
                catch
                {
                    // ignored
                }
                
                IEnumerable<string>? strModuleDlls = dynamicModules?.Split(";");

                IEnumerable<string[]> moduleDlls
                    = strModuleDlls?.Select(x => x.Split("|"), true)
                        .Where(x => x.Length == 2 && x[0].IsNotEmpty() && x[1].IsNotEmpty());

                // Each entry gets its own try block, so one bad assembly or type does not stop the
                // others from loading.
                if (moduleDlls is not null)
                    foreach (string[] info in moduleDlls)
                    {
                        try
                        {
                            LoadRequiredModuleTypeDynamic(Path.GetFullPath(info[0]), info[1]);
                        }
                        catch (Exception ex)
                        {
                            ex.Save();
                        }
                    }
            }
            catch (Exception ex)
            {
                ex.Save();
            }
        }

        /// <summary>
        /// The assembly is copied to %TEMP%\Elledex and loaded from there, so the source file is
        /// not locked while the app runs. A later copy overwrites the temp file.
        /// </summary>
        private void LoadRequiredModuleTypeDynamic
            (string assemblyFilePath, string typeName)
        {
            try
            {
                // An empty or missing source path returns silently, and no module is added.
                if (assemblyFilePath.IsEmpty())
                    return;

                if (!File.Exists(assemblyFilePath))
                    return;

                string tempFile = "";

                try
                {
                    DirectoryInfo tempDir = new(Path.Combine(Path.GetTempPath(), "Elledex"));
                    tempDir.Create();
                    string assemblyFileName = Path.GetFileName(assemblyFilePath);
                    tempFile = Path.Combine(tempDir.FullName, assemblyFileName);
                    // Overwrites any earlier copy with the same file name in the shared temp
                    // folder.
                    File.Copy(assemblyFilePath, tempFile, true);
                }
                catch (Exception ex)
                {
                    ex.Save();
                }

                // If the copy failed, the source file is not loaded either. The
                // FileNotFoundException names the temp file, or the source file name when no temp
                // path was formed, and the outer catch saves it.
                if (tempFile.IsNotEmpty() && File.Exists(tempFile))
                    assemblyFilePath = tempFile;
                else
                    throw new FileNotFoundException(null, tempFile.DefaultIfNullOrEmpty(Path.GetFileName(assemblyFilePath)));

                // If the type name is not found in the assembly, GetType yields null and the
                // module is silently skipped.
                var typeDynamic = System.Reflection.Assembly.LoadFrom(assemblyFilePath).GetType(typeName);

                if (typeDynamic is null)
                    return;

                RequiredModuleTypes.Add(typeDynamic);
            }
            catch (Exception ex)
            {
                ex.Save();
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Only the designer container is released here, and the base class handles the rest.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Adds the fixed framework and application modules. It runs first in the constructor, so
        /// these come before the optional and dynamic ones.
        /// </summary>
        private void InitializeComponent()
        {
            RequiredModuleTypes.Add(typeof(ElledexModule));
            RequiredModuleTypes.Add(typeof(SystemWindowsFormsModule));
            RequiredModuleTypes.Add(typeof(DashboardsWindowsFormsModule));
            RequiredModuleTypes.Add(typeof(FileAttachmentsWindowsFormsModule));
            RequiredModuleTypes.Add(typeof(NotificationsWindowsFormsModule));
            RequiredModuleTypes.Add(typeof(OfficeWindowsFormsModule));
            RequiredModuleTypes.Add(typeof(ReportsWindowsFormsModuleV2));
            RequiredModuleTypes.Add(typeof(SchedulerWindowsFormsModule));
            RequiredModuleTypes.Add(typeof(TreeListEditorsWindowsFormsModule));
            RequiredModuleTypes.Add(typeof(ValidationWindowsFormsModule));
        }
    }
}
