/*
 * Shows a preview of a task entry's file or text in one dock panel of the main window, which every
 * controller using the same DockPanelID shares. On activation the controller finds or creates that
 * panel by its Guid and builds its own panel control: a file explorer preview that picks a PDF,
 * rich-edit or spreadsheet handler by file extension, plus a hint label. SetPreview turns an entry
 * into a PreviewRequest, RequestPreview drops repeats and pushes it into a Reactive pipeline where
 * PathProbe prepares the path off the UI thread, and ApplyPreview shows the result on the UI
 * thread or a hint when the file cannot be reached. Temporary files from results are deleted once
 * they are replaced, discarded or torn down. On deactivation the whole panel content is cleared
 * only when no more than one inspector window still has this controller type; otherwise only this
 * controller's own parts are released.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Win;
using DevExpress.ExpressApp.Win.SystemModule;
using DevExpress.ExpressApp.Win.Templates.Ribbon;
using DevExpress.Utils;
using DevExpress.XtraBars.Docking;
using DevExpress.XtraBars.Docking.Helpers;
using DevExpress.XtraBars.Docking2010;
using DevExpress.XtraBars.Docking2010.Base;
using DevExpress.XtraBars.Docking2010.Views;
using DevExpress.XtraDialogs;
using DevExpress.XtraDialogs.FileExplorerExtensions;
using DevExpress.XtraEditors;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Win.Preview;
using System.ComponentModel;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Elledex.Module.Win.Controllers.BaseControllers;

/// <summary>
/// Subclasses supply DockPanelID, which must be a Guid string; the parsed Guid is the only link
/// between a controller and its panel in the DockManager.
/// </summary>
public abstract class DockPanelPreviewControllerBase<TView, TObjectType> : BusinessObjectViewController<TView, TObjectType>, IPreviewController 
    where TView : ObjectView
    where TObjectType : class
{
    /// <summary>
    /// Holds the path of the temporary file behind the current preview, or null when the shown
    /// result was not temporary.
    /// </summary>
    private string? _tempFilePath;
    private Guid _dockPanelGuid;

    private DocumentManager? _documentManager;

    #region UI
    private FileExplorerAssistant? fileExplorerAssistant;
    private PreviewPanelExtension? preview;
    private PanelControl? panelControl;
    private LabelControl? hintLabel;

    /// <summary>
    /// Each OnNext starts a new PrepareAsync run in the pipeline built by CreateControlOnDockPanel.
    /// </summary>
    private readonly Subject<PreviewRequest> _previewRequests = new();
    private IDisposable? _previewSubscription;
    private static readonly PreviewPathProbe PathProbe = new();
    /// <summary>
    /// Key of the newest request sent; it drops repeated requests and makes ApplyPreview discard
    /// results for any other key. An empty value with an empty-key request means the clearing
    /// request is skipped.
    /// </summary>
    private string _requestedKey = string.Empty;
    /// <summary>
    /// Path last handed to SetCurrentPath, kept so an unchanged path is not set again.
    /// </summary>
    private string _currentPath = string.Empty;
    /// <summary>
    /// Remembered so the panel can show it again when it expands.
    /// </summary>
    private TaskEntry? _lastEntry;
    protected abstract string DockPanelID { get; }
    #endregion

    public DockPanelPreviewControllerBase()
    {
    }

    protected override void OnAfterConstruction()
    {
        base.OnAfterConstruction();
        // new Guid throws a FormatException when DockPanelID is not a valid Guid string.
        _dockPanelGuid = new Guid(DockPanelID);
    }
    protected override void OnActivated()
    {
        base.OnActivated();

        if (Frame is NestedFrame)
            return;

        // The document manager exists only when the main window form hosts documents; otherwise it
        // stays null and tab activation is not tracked.
        _documentManager = (Application.MainWindow as WinWindow)?.Form is IDocumentsHostWindow idhw 
            ? idhw.DocumentManager
            : default;
            
        if (_documentManager.IsNotNull())
        {
            _documentManager.DocumentActivate += DocManager_DocumentActivate;
        }

        DockPanelVisibilityController.AddDockPanelViewId(View.Id, DockPanelID);
        DockManager dm = GetDockManager();
        if (dm.IsNotNull())
        {
            dm.DockingOptions.HidePanelsImmediately = HidePanelsImmediatelyMode.Yes;
            CreateControlOnDockPanel();
        }
    }

    protected override void OnDeactivated()
    {
        if (Frame is NestedFrame)
        {
            // Nested frames did not set up the shared panel and leave it untouched.
        }
        else if (((WinShowViewStrategyBase)Application.ShowViewStrategy).Inspectors.Count(x => x.GetController<DockPanelPreviewControllerBase<TView, TObjectType>>().IsNotNull()) <= 1)
        {
            ClearComponents();
        }
        else
        {
            // Other windows keep the shared panel; only this controller's parts are released.
            PreviewPathProbe.DeleteInBackground(_tempFilePath);
            _tempFilePath = null;
            DockPanel? dp = GetDockPanel();
            if (dp is not null)
            {
                dp.Expanding -= Dp_Expanding;
                if (panelControl is not null)
                    dp.ControlContainer?.Controls?.Remove(panelControl);
            }
            _previewSubscription?.Dispose();
            _previewSubscription = null;
            _requestedKey = string.Empty;
            _currentPath = string.Empty;
            fileExplorerAssistant?.Dispose();
            panelControl?.Dispose();
            preview?.Dispose();
        }

        // The handler is only removed while the manager is not being disposed.
        if (_documentManager is not null && !_documentManager.IsDisposing)
        {
            _documentManager.DocumentActivate -= DocManager_DocumentActivate;
        }
        base.OnDeactivated();
    }

    protected override void OnCurrentObjectChanged(TView view, CurrentObjectChangedEventArgs<TObjectType> args)
    {
        base.OnCurrentObjectChanged(view, args);
        // In detail views every change of the current object makes sure the panel and this
        // controller's controls exist again.
        if (View as DevExpress.ExpressApp.ListView is null)
        {
            CreateControlOnDockPanel();
        }
    }

    protected override void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();
    }

    #region DockPanel

    protected virtual string DockPanelImageUri => "Preview";
    protected virtual string DockPanelText => "Vorschau";
    protected DockManager GetDockManager()
    {
        return (Application?.GetMainWindow()?.Form as DevExpress.ExpressApp.Win.Templates.IDockManagerHolder)?.DockManager;
    }
    protected DockPanel GetDockPanel()
    {
        DockManager dm = GetDockManager();
        // Falls back to CreateDockPanel when no panel has this Guid; the result is null when the
        // main form holds no DockManager.
        return dm?.Panels.FirstOrDefault(x => x.ID == _dockPanelGuid) ?? CreateDockPanel();
    }
    protected virtual DockingStyle DefaultDockingStyle => DockingStyle.Right;
    protected virtual DockVisibility DefaultDockVisibility => DockVisibility.AutoHide;
    protected virtual DockPanel? CreateDockPanel()
    {
        DockManager dm = GetDockManager();
        if (dm is not null)
        {
            dm.SerializationOptions.RestoreDockPanelsText = true;

            DockPanel? dp = dm.Panels.FirstOrDefault(x => x.ID == _dockPanelGuid);
            if (dp is null)
            {
                dp = dm.AddPanel(DefaultDockingStyle);
                // Width and height are a fifth minus a twentieth of the primary screen, e.g. 1920
                // wide gives 384 - 96 = 288, and 1080 high gives 216 - 54 = 162; without a primary
                // screen 600 or 300 is used.
                int? w = System.Windows.Forms.Screen.PrimaryScreen?.Bounds.Width / 5 - System.Windows.Forms.Screen.PrimaryScreen?.Bounds.Width / 20;
                int? h = System.Windows.Forms.Screen.PrimaryScreen?.Bounds.Height / 5 - System.Windows.Forms.Screen.PrimaryScreen?.Bounds.Height / 20;
                // Only the dimension across the docking side is set: height for top and bottom,
                // width for left and right.
                if (DefaultDockingStyle.HasAnyValue(DockingStyle.Top, DockingStyle.Bottom))
                    dp.Size = new(dp.Width, h ?? 300);
                else if (DefaultDockingStyle.HasAnyValue(DockingStyle.Left, DockingStyle.Right))
                    dp.Size = new(w ?? 600, dp.Height);
                // The ID is assigned before ClearComponents, so its GetDockPanel call finds this
                // panel instead of creating another one.
                dp.ID = _dockPanelGuid;
                dp.Visibility = DockVisibility.Hidden;
                ClearComponents();
            }
            dp.Text = DockPanelText;
            dp.ImageOptions.SvgImageSize = new(16, 16);
            dp.ImageOptions.ImageUri = DockPanelImageUri;
            SetDockPanelOptions(dp.Options);
            // Removing before adding keeps a single subscription of this controller's handler,
            // however often the panel is set up.
            dp.Expanding -= Dp_Expanding;
            dp.Expanding += Dp_Expanding;
            return dp;
        }
        return default;
    }
    private void Dp_Expanding(object sender, DockPanelCancelEventArgs e)
    {
        if (_lastEntry is not null)
        {
            // ignoreDockVisibility is passed so the entry is requested even though the panel is
            // not yet Visible; otherwise SetPreview would send the clearing request.
            SetPreview(_lastEntry, true, e.Panel);
        }
    }
    protected virtual void SetDockPanelOptions(DockPanelOptions options)
    {
        options.ShowCloseButton = false;
        options.ShowMinimizeButton = false;
        options.ShowMaximizeButton = false;
    }
    protected virtual void OnBeforeAddControlOnDockPanel()
    {
    }

    protected virtual void CreateControlOnDockPanel()
    {
        DockPanel? p = GetDockPanel();
        if (p is not null)
        {
            try
            {
                // A hidden panel is set up again and then shown by its saved container: one fixed
                // id restores it, another sets auto-hide, any other saved id leaves it hidden, and
                // no saved id uses DefaultDockVisibility.
                if (p.Visibility == DockVisibility.Hidden)
                {
                    p = CreateDockPanel();
                    if (p.SavedDockingContainerId != Guid.Empty)
                    {
                        if (p.SavedDockingContainerId == new Guid("C1DAD030-FD8A-4C82-88E1-DA4FCAB787CB"))
                            p.Restore();
                        else if (p.SavedDockingContainerId == new Guid("B229A411-3FBA-49FA-A69E-87634C3DC27D"))
                            p.Visibility = DockVisibility.AutoHide;
                    }
                    else
                        p.Visibility = DefaultDockVisibility;
                }   
                else if (p.Text.IsEmpty())
                {
                    p = CreateDockPanel();
                }
            }
            catch (Exception e)
            {
                e.Save();
            }
        }
        else
            return;
        // The Expanding handler, released when a controller deactivates, is attached again.
        p.Expanding -= Dp_Expanding;
        p.Expanding += Dp_Expanding;
        // Several controllers add their own panel controls to the shared container; only this
        // controller's one is left visible.
        foreach (System.Windows.Forms.Control c in p.ControlContainer.Controls)
            c.Visible = c == panelControl;

        // A live panel control is reused, so the controls and the pipeline below are built once
        // per controller until they are disposed.
        if (panelControl.IsNotNull() && !panelControl.IsDisposed) return;

        panelControl = new PanelControl();
        panelControl.Dock = System.Windows.Forms.DockStyle.Fill;
        panelControl.Location = new System.Drawing.Point(0, 0);
        panelControl.Name = "panelControl";
        fileExplorerAssistant = new FileExplorerAssistant();
        if (!fileExplorerAssistant.IsDesignMode)
        {
            preview = fileExplorerAssistant.Attach(panelControl, x =>
            {
                x.CustomizePreview += (s, e) =>
                {
                    string extension = e.Item.Extension;

                    // The first match wins, checked in the order PDF, rich edit, spreadsheet and
                    // compared case-insensitively; a null handler leaves the extension to the
                    // default preview.
                    e.CustomPreviewHandler = extension.EqualsAny(StringComparison.CurrentCultureIgnoreCase, PdfViewerPreviewHandler.GetSupportedFileExtensions())
                        ? new PdfViewerPreviewHandler()
                        : extension.EqualsAny(StringComparison.CurrentCultureIgnoreCase, RichEditPreviewHandler.GetSupportedFileExtensions())
                            ? new RichEditPreviewHandler()
                            : extension.EqualsAny(StringComparison.CurrentCultureIgnoreCase, SpreadsheetPreviewHandler.GetSupportedFileExtensions())
                                ? new SpreadsheetPreviewHandler()
                                : null;
                };
            });
        }

        hintLabel = new LabelControl
        {
            Dock = System.Windows.Forms.DockStyle.Top,
            Visible = false,
            AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical,
            Padding = new System.Windows.Forms.Padding(6)
        };
        hintLabel.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        panelControl.Controls.Add(hintLabel);
        // Sending the label to the back of the z-order makes WinForms dock it first, so it takes
        // the top strip above the filled preview area.
        hintLabel.SendToBack();

        // Switch: Cancels any request older than (and even being worked on by) the last, preventing stale results
        _previewSubscription?.Dispose();
        // ObserveOn moves results to the UI synchronization context so ApplyPreview can touch
        // controls; an error is saved and ends the subscription.
        _previewSubscription = _previewRequests
            .Select(request => Observable.FromAsync(ct => PathProbe.PrepareAsync(request, ct)))
            .Switch()
            .ObserveOn(AsyncOperationManager.SynchronizationContext)
            .Subscribe(ApplyPreview, ex => ex.Save());

        OnBeforeAddControlOnDockPanel();
        p.ControlContainer.Controls.Add(panelControl);
    }
    #endregion

    public virtual void SetPreview(TaskEntry entry)
        => SetPreview(entry, false);

    public void SetPreview(TaskEntry entry, bool ignoreDockVisibility, DockPanel dp = null)
    {
        string filepath = entry?.File?.FullName ?? string.Empty;
        _lastEntry = entry;
        dp ??= GetDockPanel();

        if (dp.IsNotNull() && dp.Visibility == DockVisibility.Visible || ignoreDockVisibility)
        {
            // Entry text is used only when the entry has no file path.
            string? text = filepath.IsEmptyOrWhiteSpace() ? entry?.Text : null;

            if (text.IsNotEmptyOrWhiteSpace())
            {
                // The key is built from length and hash, so the same text again gives the same key
                // and RequestPreview drops it as a repeat.
                RequestPreview(new($"txt:{text.Length}:{text.GetHashCode()}", string.Empty, text));
            }
            else
            {
                RequestPreview(new(filepath, filepath, null));
            }
        }
        else
        {
            // A panel that is not visible gets an empty request, which clears the preview once and
            // is then dropped as a repeat.
            RequestPreview(new(string.Empty, string.Empty, null));
        }
    }

    private void RequestPreview(PreviewRequest request)
    {
        // Before CreateControlOnDockPanel has built the pipeline, requests are dropped and
        // _requestedKey stays unchanged.
        if (_previewSubscription == null) return;     // not yet set up
        if (request.Key.EquivalentTo(_requestedKey)) return;     // already current / pending
        _requestedKey = request.Key;
        _previewRequests.OnNext(request);
    }

    private void ApplyPreview(PreviewResult result)
    {
        // A result for an older key or for torn-down controls is dropped, and its temporary file
        // is deleted so it cannot be left behind.
        if (preview is null || panelControl is null || panelControl.IsDisposed || !result.Key.EquivalentTo(_requestedKey))
        {
            if (result.IsTemp) 
                PreviewPathProbe.DeleteInBackground(result.Path);
            return;
        }

        // The previous temporary file stays on disk until the new path has been set, so the
        // preview never points at a deleted file.
        string? previousTemp = _tempFilePath;
        _tempFilePath = result.IsTemp ? result.Path : null;

        try
        {
            string displayName = result.Responsive
                ? string.Empty
                : PreviewPathProbe.GetDisplayName(result.Path);

            hintLabel.Visible = !result.Responsive;
            hintLabel.Text = result.Responsive
                ? string.Empty
                : displayName.IsEmpty()
                    ? "Datei zurzeit nicht erreichbar"
                    : $"Datei zurzeit nicht erreichbar ({displayName})";

            // Skip the dispose/recreate churn when the target path is unchanged.
            string targetPath = result.Responsive ? result.Path : "";
            if (!targetPath.EquivalentTo(_currentPath))
            {
                preview.SetCurrentPath(targetPath);
                _currentPath = targetPath;
            }
        }
        catch (Exception ex)
        {
            ex.Save();
        }

        if (previousTemp != null && previousTemp != _tempFilePath)
        {
            PreviewPathProbe.DeleteInBackground(previousTemp);
        }

        // Clearing the key after an unreachable result lets a later request for the same entry
        // pass the repeat check and be probed again.
        if (!result.Responsive)
        {
            _requestedKey = string.Empty;
        }
    }

    protected virtual void ClearComponents()
    {
        // Releases everything the panel holds for every controller, including controls other
        // controllers added to the shared container.
        PreviewPathProbe.DeleteInBackground(_tempFilePath);
        _tempFilePath = null;

        DockPanel? dp = GetDockPanel();
        if (dp is not null)
        {
            dp.Expanding -= Dp_Expanding;
        }

        dp?.ControlContainer?.Controls?.Clear();

        _previewSubscription?.Dispose();
        _previewSubscription = null;

        _requestedKey = string.Empty;
        _currentPath = string.Empty;

        fileExplorerAssistant?.Dispose();
        panelControl?.Dispose();
        preview?.Dispose();

        GC.Collect();
    }

    private void DocManager_DocumentActivate(object sender, DocumentEventArgs e)
    {
        // When this window's tab becomes active, the panel is set up again and switched to this
        // controller's panel control.
        if (IsActiveDocument(e.Document))
        {
            CreateControlOnDockPanel();
        }
    }

    private bool IsActiveDocument() => IsActiveDocument(_documentManager?.View?.ActiveDocument);

    private bool IsActiveDocument(BaseDocument document)
    {
        if (Frame is null || document is null) return false;

        // A document belongs to this controller when its control is the detail ribbon form that
        // serves as this frame's template.
        return document.Control is DetailRibbonFormV2 detailRibbonForm 
            && detailRibbonForm == Frame?.Template;
    }
}
