/*
 * Shows a secondary XAF view inside a dock panel of the main window and keeps it in step with this
 * controller's current object. On activation it subscribes to document activation on the main
 * form's DocumentManager, registers the host view id and panel id with
 * DockPanelVisibilityController, and builds the panel content when the main form has a dock
 * manager. The content is rebuilt when the current object changes (except in list views) and when
 * this controller's own document form becomes active. Panels are found by the Guid parsed from
 * DockPanelID. ClearComponents tears down the nested frame and view, and deactivation calls it
 * before unsubscribing.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Templates;
using DevExpress.ExpressApp.Win;
using DevExpress.ExpressApp.Win.SystemModule;
using DevExpress.ExpressApp.Win.Templates;
using DevExpress.ExpressApp.Win.Templates.Ribbon;
using DevExpress.Utils;
using DevExpress.XtraBars.Docking;
using DevExpress.XtraBars.Docking2010;
using DevExpress.XtraBars.Docking2010.Views;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using Elledex.Module.Controllers.BaseControllers;
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using ListView = DevExpress.ExpressApp.ListView;
using IDocumentsHostWindow = DevExpress.ExpressApp.Win.Templates.IDocumentsHostWindow;

namespace Elledex.Module.Win.Controllers.BaseControllers {
    /// <summary>
    /// The first two type arguments describe the host view and its object. The last two describe
    /// the view shown in the panel, which CreateDockPanelView builds.
    /// </summary>
    public abstract class DockPanelViewControllerBase<TView, TObjectType, TDockPanelView, TDockPanelViewObjectType> : BusinessObjectViewController<TView, TObjectType> where TView : ObjectView where TObjectType : class
                                                                                                                                                        where TDockPanelView : ObjectView where TDockPanelViewObjectType : class {
        #region Constructors
        public DockPanelViewControllerBase() { }
        #endregion
        #region Fields
        /// <summary>
        /// Parsed once from DockPanelID. Every panel lookup compares against it, so each distinct
        /// DockPanelID gets its own panel in the dock manager.
        /// </summary>
        Guid _dockPanelGuid;
        DocumentManager _documentManager;
        /// <summary>
        /// The object the panel content was last built for. It lets CreateControlOnDockPanel return
        /// early when the panel already shows dockPanelView for that same object.
        /// </summary>
        TObjectType _lastCurrentObject;
        #endregion
        #region Properties
        protected abstract string DockPanelID { get; }
        protected abstract string DockPanelImageUri { get; }
        protected abstract string DockPanelText { get; }
        protected Frame dockPanelFrame = null;
        protected TDockPanelView dockPanelView = null;
        #endregion
        #region Methods
        /// <summary>
        /// Called with an empty string each time a new nested frame gets its template. The result
        /// becomes dockPanelView and is then placed into that frame.
        /// </summary>
        protected abstract TDockPanelView CreateDockPanelView( string defaultDetailViewId );
        protected override void OnAfterConstruction() {
            base.OnAfterConstruction();
            // This runs before activation because GetDockPanel and CreateDockPanel rely on the
            // Guid. new Guid throws a FormatException if DockPanelID is not in Guid form.
            _dockPanelGuid = new Guid(DockPanelID);
        }
        protected override void OnActivated() {
            base.OnActivated();
            // Stays null when the main form is not an IDocumentsHostWindow. In that case there is
            // no document-activation subscription and rebuilds come only from activation and
            // current-object changes.
            _documentManager = ((WinWindow)Application.MainWindow).Form as IDocumentsHostWindow is null ? null : ((IDocumentsHostWindow)((WinWindow)Application.MainWindow).Form).DocumentManager;
            if( _documentManager.IsNotNull() ) {
                _documentManager.DocumentActivate += DocManager_DocumentActivate;
            }
            DockPanelVisibilityController.AddDockPanelViewId(View.Id, DockPanelID);
            var dockManager = GetDockManager();
            if( dockManager.IsNotNull() ) {
                dockManager.DockingOptions.HidePanelsImmediately = DevExpress.XtraBars.Docking.Helpers.HidePanelsImmediatelyMode.GroupContainer | DevExpress.XtraBars.Docking.Helpers.HidePanelsImmediatelyMode.EmptyContainer;
                // Content is only built when the main form exposes a dock manager.
                CreateControlOnDockPanel();
            }
        }
        protected override void OnDeactivated() {
            ClearComponents();
            // The handler is not removed when the document manager is already being disposed.
            if( _documentManager is not null && !_documentManager.IsDisposing ) {
                _documentManager.DocumentActivate -= DocManager_DocumentActivate;
            }
            base.OnDeactivated();
        }
        protected override void OnCurrentObjectChanged(TView view, CurrentObjectChangedEventArgs<TObjectType> args) {
            base.OnCurrentObjectChanged(view, args);
            // In list views the panel is not rebuilt on selection changes here, only on activation
            // and document activation.
            if( View is not ListView ) {
                CreateControlOnDockPanel();
            }
        }
        protected override void OnViewControlsCreated() {
            base.OnViewControlsCreated();
        }
        protected DockManager GetDockManager() {
            return ((Application.MainWindow as WinWindow)?.Form as IDockManagerHolder)?.DockManager;
        }
        protected DockPanel GetDockPanel() {
            var dockManager = GetDockManager();
            // Finds the panel by Guid and creates it when it is missing. The result is null only
            // when there is no dock manager.
            var dockPanel = dockManager?.Panels.FirstOrDefault(x => x.ID == _dockPanelGuid);
            if( dockPanel is null ) {
                dockPanel = CreateDockPanel();
            }
            return dockPanel;
        }
        protected virtual DockingStyle DefaultDockingStyle => DockingStyle.Bottom;
        protected virtual DockVisibility DefaultDockVisibility => DockVisibility.AutoHide;
        protected virtual DockPanel CreateDockPanel() {
            var dockManager = GetDockManager();
            if( dockManager is not null ) {
                dockManager.SerializationOptions.RestoreDockPanelsText = true;
                var dockPanel = dockManager.Panels.FirstOrDefault(x => x.ID == _dockPanelGuid);
                if( dockPanel is null ) {
                    dockPanel = dockManager.AddPanel(DefaultDockingStyle);
                    // Worked example for a 1920×1080 primary screen: width 1920/5 − 1920/20 = 384
                    // − 96 = 288, and height 216 − 54 = 162. The values are null only when there
                    // is no primary screen, which leads to the 300 and 600 fallbacks.
                    var widthDelta = (Screen.PrimaryScreen?.Bounds.Width / 5) - (Screen.PrimaryScreen?.Bounds.Width / 20);
                    var heightDelta = (Screen.PrimaryScreen?.Bounds.Height / 5) - (Screen.PrimaryScreen?.Bounds.Height / 20);
                    // Only the dimension across the docking side is set. Other docking styles keep
                    // the default size.
                    if( DefaultDockingStyle.HasAnyValue(DockingStyle.Top, DockingStyle.Bottom) ) {
                        dockPanel.Size = new Size(dockPanel.Width, heightDelta ?? 300);
                    }
                    else if( DefaultDockingStyle.HasAnyValue(DockingStyle.Left, DockingStyle.Right) ) {
                        dockPanel.Size = new Size(widthDelta ?? 600, dockPanel.Height);
                    }
                    dockPanel.ID = _dockPanelGuid;
                    // A new panel starts hidden, and CreateControlOnDockPanel then chooses its
                    // visibility.
                    dockPanel.Visibility = DockVisibility.Hidden;
                    // Drops any nested frame and view left from before, so the new panel gets
                    // fresh content.
                    ClearComponents();
                }
                // Text, image and options are applied on every call, including to a panel that
                // already existed, for example one restored from a saved layout.
                dockPanel.Text = DockPanelText;
                dockPanel.ImageOptions.SvgImageSize = new Size(16, 16);
                dockPanel.ImageOptions.ImageUri = DockPanelImageUri;
                SetDockPanelOptions(dockPanel.Options);
                return dockPanel;
            }
            return null;
        }
        protected virtual void SetDockPanelOptions(DockPanelOptions options) {
            options.ShowCloseButton = false;
            options.ShowMinimizeButton = false;
            options.ShowMaximizeButton = false;
        }
        protected virtual void OnBeforeAddControlOnDockPanel() { }
        protected virtual void CreateControlOnDockPanel() {
            // There is nothing to show without a frame and without a current object.
            if( dockPanelFrame is null && CurrentObject is null ) { return; }
            var dockPanel = GetDockPanel();
            if( dockPanel is not null ) {
                if( dockPanel.Visibility == DockVisibility.Hidden ) {
                    // The panel already exists, so this returns the same panel with its text and
                    // options re-applied. A panel with no saved container gets
                    // DefaultDockVisibility. If its saved container id equals
                    // DockPanelGuids.DPVisibilityAutoHide, it becomes auto-hide. Any other id
                    // leaves it hidden.
                    dockPanel = CreateDockPanel();
                    if( dockPanel.SavedDockingContainerId == Guid.Empty ) {
                        dockPanel.Visibility = DefaultDockVisibility;
                    }
                    else {
                        if( dockPanel.SavedDockingContainerId == new Guid("{B229A411-3FBA-49FA-A69E-87634C3DC27D}")) {
                            dockPanel.Visibility = DockVisibility.AutoHide;
                        }
                    }
                }
                else if( dockPanel.Text.IsEmpty() ) {
                    // A visible panel with empty text gets its text, image and options re-applied.
                    dockPanel = CreateDockPanel();
                }
            }
            else { return; }
            // If the panel holds some other view, it is cleared and the old frame and view are
            // disposed. If it holds dockPanelView for the same object, nothing needs rebuilding.
            if( dockPanel.ControlContainer.Controls.Count > 0 ) {
                if( (dockPanel.ControlContainer.Controls[0] as IViewHolder)?.View != dockPanelView ) {
                    dockPanel.ControlContainer.Controls.Clear();
                    ClearComponents();
                }
                else {
                    if( _lastCurrentObject == CurrentObject ) { return; }
                }
            }
            _lastCurrentObject = CurrentObject;
            if( dockPanelFrame is null ) {
                dockPanelFrame = Application.CreateFrame(TemplateContext.NestedFrame);
            }
            // The template and view are created once per frame. Because ClearComponents nulls the
            // frame, the next call builds a new frame and a new view.
            if( dockPanelFrame.Template is null ) {
                dockPanelFrame.CreateTemplate();
                dockPanelView = CreateDockPanelView(string.Empty);
                // The host view is stored in the panel view's Tag.
                dockPanelView.Tag = View;
                dockPanelFrame.SetView(dockPanelView);
                (dockPanelFrame.Template as Control).Dock = DockStyle.Fill;
            }
            // This hook runs before the template is added to the panel, every time the method gets
            // this far.
            OnBeforeAddControlOnDockPanel();
            // The template is added only to an empty container, so a reused frame is never added
            // twice.
            if( dockPanel.ControlContainer.Controls.Count == 0 ) {
                dockPanel.ControlContainer.Controls.Add((Control)dockPanelFrame.Template);
            }
        }
        protected virtual void ClearComponents() {
            if( dockPanelView is not null && dockPanelView.IsControlCreated ) {
                // The model is saved only for a grid control that has views, and only when its
                // controls exist.
                if( ((dockPanelView.Control as GridControl)?.Views.Count ?? 0) > 0 ) {
                    dockPanelView.SaveModel();
                }
            }
            // The view is closed first, then the frame and the view are disposed. Both fields are
            // set to null, so the next build starts from scratch.
            dockPanelView?.Close();
            dockPanelFrame?.Dispose();
            dockPanelFrame = null;
            dockPanelView?.Dispose();
            dockPanelView = null;
            // A full garbage collection is queued on the thread pool rather than run on the UI
            // thread.
            Task.Run(GC.Collect);
        }
        void DocManager_DocumentActivate(object sender, DocumentEventArgs e) {
            // Reacts only when the activated document is this controller's own form.
            if( IsActiveDocument(e.Document) ) {
                CreateControlOnDockPanel();
            }
        }
        bool IsActiveDocument() {
            return IsActiveDocument(_documentManager?.View?.ActiveDocument);
        }
        bool IsActiveDocument(BaseDocument document) {
            if( Frame is null || document is null ) {
                return false;
            }
            // A match needs both sides to be DetailRibbonFormV2 and to be the same instance.
            // Documents hosting any other form type never match.
            var documentForm = document.Control as DetailRibbonFormV2;
            var currentForm = Frame?.Template as DetailRibbonFormV2;
            return documentForm is not null && documentForm == currentForm;
        }
        #endregion
    }
}
