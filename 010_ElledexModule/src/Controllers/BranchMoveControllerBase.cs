/*
 * Adds a "Bereich ändern" drop-down action to root list views of TObject, offering three items:
 * start a move, show the move log and show the help page. Subclasses supply how a move starts, how
 * help is shown, an extra filter and a count; the base supplies helpers to work out the target
 * records, build a modal options dialog, run validate, ask and run on its accept button, execute
 * the move and refresh the list afterwards. The move item is disabled while the move service
 * reports IsRunning. The isRunStarter flag, set only inside RunMoveAsync, stops this view from
 * closing during a move this controller started. The log item is shown only once log files are
 * found in the central or local log folder.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.Xpo;
using Elledex.Extensions;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Services;
using Elledex.Module.Services.BranchMoveLog;
using Elledex.Xpo.Persistent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace Elledex.Module.Controllers
{
    public abstract class BranchMoveControllerBase<TObject> : BusinessObjectListViewController<TObject>
        where TObject : ElledexBaseObjectGuid
    {
        /// <summary>
        /// Key for the log item's Active state; it starts false, so the item stays hidden until
        /// RefreshShowLogItem finds log files.
        /// </summary>
        private const string NoLogKey = "KeinProtokoll";
        /// <summary>
        /// Key for the move item's Enabled state, set false while the move service is running.
        /// </summary>
        private const string RunningKey = "Lauf";
        /// <summary>
        /// Used as the caption of the whole action.
        /// </summary>
        private const string HelpCaption = "Bereich ändern";

        private readonly BranchMoveTexts texts;

        /// <summary>
        /// Built in the constructor because its caption and tooltip come from the injected texts.
        /// </summary>
        private readonly ChoiceActionItem moveToBranchItem;

        private readonly ChoiceActionItem showLogItem = new ChoiceActionItem("ShowLog", "Protokoll anzeigen", null)
        {
            ImageName = "BO_Report"
        };

        private readonly ChoiceActionItem showHelpItem = new ChoiceActionItem("ShowHelp", "Anleitung anzeigen", null)
        {
            ImageName = "BindingEditorHelpIcon",
            BeginGroup = true
        };

        /// <summary>
        /// True only while RunMoveAsync awaits a move; View_QueryCanClose reads it to keep the view
        /// open.
        /// </summary>
        private bool isRunStarter;

        protected abstract Task StartMoveToBranchAsync();

        protected abstract void ShowHelpDocument(string title, string html);

        /// <summary>
        /// Extra criterion that GetCombinedCriteria ANDs onto the list's own criteria; null means
        /// no extra filter.
        /// </summary>
        protected abstract DevExpress.Data.Filtering.CriteriaOperator? GetFilterCriteria();

        /// <summary>
        /// Count used by GetTargetCount when fewer than two records are selected; it should match
        /// the oids GetTargetOids returns in that case.
        /// </summary>
        protected abstract int GetFilteredCount();

        public SingleChoiceAction BranchMoveAction { get; }

        protected BranchMoveControllerBase(BranchMoveTexts texts, string? targetViewId = null)
        {
            this.texts = texts;

            // Root views only, so nested list views inside detail views do not get the action.
            TargetViewNesting = Nesting.Root;
            if (targetViewId is not null)
            {
                TargetViewId = targetViewId;
            }

            moveToBranchItem = new ChoiceActionItem("MoveToBranch", texts.MoveItemCaption, null)
            {
                ImageName = "Open2",
                ToolTip = texts.MoveItemToolTip
            };

            // ItemIsOperation with ShowItemsOnClick makes the button open the item list, and
            // Execute then runs for the chosen item.
            BranchMoveAction = new SingleChoiceAction(this, this.GetActionID(nameof(BranchMoveAction)), DevExpress.Persistent.Base.PredefinedCategory.Tools)
            {
                Caption = HelpCaption,
                ToolTip = texts.ActionToolTip,
                ImageName = "Open2",
                ItemType = SingleChoiceActionItemType.ItemIsOperation,
                ShowItemsOnClick = true
            };

            showLogItem.ToolTip = "Zeigt die Dateien, die beim Ändern des Bereichs nicht verschoben wurden";
            // Hidden until the asynchronous log-file check in RefreshShowLogItem finds files.
            showLogItem.Active.SetItemValue(NoLogKey, false);

            showHelpItem.ToolTip = "Zeigt die Anleitung zu \"Bereich ändern\"";

            BranchMoveAction.Items.Add(moveToBranchItem);
            BranchMoveAction.Items.Add(showLogItem);
            BranchMoveAction.Items.Add(showHelpItem);
            BranchMoveAction.Execute += BranchMoveAction_Execute;
        }

        protected string MessageCaption => texts.MessageCaption;

        /// <summary>
        /// Both services are read from the application's service provider on each access.
        /// </summary>
        protected IMessagingService MessagingService => Application.ServiceProvider.MessagingService;

        protected ITaskBranchMoveService MoveService => Application.ServiceProvider.TaskBranchMoveService;

        protected override void OnActivated()
        {
            base.OnActivated();

            MoveService.IsRunningChanged += MoveService_IsRunningChanged;
            View.QueryCanClose += View_QueryCanClose;

            // Syncs with a move that may already be running before this view opened.
            // RefreshShowLogItem is async void and returns before its check finishes.
            UpdateRunningState();
            RefreshShowLogItem();
        }

        protected override void OnViewControlsCreated()
        {
            base.OnViewControlsCreated();
        }

        protected override void OnDeactivated()
        {
            // Null-conditional access because Application or its service provider may already be
            // gone while the controller deactivates.
            var moveService = Application?.ServiceProvider?.TaskBranchMoveService;
            if (moveService is not null)
            {
                moveService.IsRunningChanged -= MoveService_IsRunningChanged;
            }

            if (View is not null)
            {
                View.QueryCanClose -= View_QueryCanClose;
            }

            base.OnDeactivated();
        }

        private void MoveService_IsRunningChanged(object? sender, System.EventArgs e)
        {
            UpdateRunningState();
        }

        private void UpdateRunningState()
        {
            // The state is read from the move service, so a run reported by the service disables
            // the item whether or not this controller started it.
            moveToBranchItem.Enabled.SetItemValue(RunningKey, !MoveService.IsRunning);
        }

        private void View_QueryCanClose(object? sender, CancelEventArgs e)
        {
            // Only the controller that started the run blocks closing; other views showing the
            // same list can still close.
            if (!isRunStarter)
            {
                return;
            }

            e.Cancel = true;
            Application.ShowInfoBox(texts.CloseMessage, MessageCaption);
        }

        /// <summary>
        /// async void event handler: there is no task to carry exceptions, so the catch shows them
        /// to the user.
        /// </summary>
        private async void BranchMoveAction_Execute(object? sender, SingleChoiceActionExecuteEventArgs e)
        {
            try
            {
                if (e.SelectedChoiceActionItem == moveToBranchItem)
                {
                    await StartMoveToBranchAsync().ConfigureAwait(true);
                }
                else if (e.SelectedChoiceActionItem == showLogItem)
                {
                    ShowLog(e);
                }
                else if (e.SelectedChoiceActionItem == showHelpItem)
                {
                    ShowHelp();
                }
            }
            catch (System.Exception ex)
            {
                ex.ShowWithoutThrowException(this.Application, "Die Aktion \"Bereich ändern\" konnte nicht gestartet werden.");
            }
        }

        protected async void RefreshShowLogItem()
        {
            try
            {
                // Falls back to a default BranchMoveLogFolders instance when no
                // IBranchMoveLogFolders service is registered.
                var folders = Application.ServiceProvider?.GetService(typeof(IBranchMoveLogFolders)) as IBranchMoveLogFolders
                    ?? new BranchMoveLogFolders();

                // The folder scan runs on the thread pool so the UI stays responsive.
                // ConfigureAwait(true) brings the result back to the UI context before the item is
                // changed.
                bool hasLogFiles = await Task.Run(() => BranchMoveLogReader.HasLogFiles(
                    new[] { folders.CentralFolder, folders.LocalFolder })).ConfigureAwait(true);

                // The view may have closed while the scan ran; in that case the item is left
                // alone.
                if (View is not null)
                {
                    showLogItem.Active.SetItemValue(NoLogKey, hasLogFiles);
                }
            }
            catch (System.Exception ex)
            {
                ex.ShowWithoutThrowException(this.Application, "Das Protokoll von \"Bereich ändern\" konnte nicht geprüft werden.");
            }
        }

        private void ShowHelp()
        {
            try
            {
                ShowHelpDocument("Bereich ändern – Anleitung",
                    Elledex.Module.Services.Help.HelpDocuments.GetHtmlDocument("BereichAendern_Bedienung.md"));
            }
            catch (System.Exception ex)
            {
                ex.ShowWithoutThrowException(this.Application, "Die Anleitung konnte nicht angezeigt werden.");
            }
        }

        /// <summary>
        /// Zeigt die Protokoll-Einträge als Liste an.
        /// </summary>
        private void ShowLog(SingleChoiceActionExecuteEventArgs e)
        {
            // Uses its own object space and list view for BranchMoveLogEntry, shown in the current
            // window in place of the moved list.
            IObjectSpace objectSpace = Application.CreateObjectSpace(typeof(Elledex.Module.BusinessObjects.BranchMoveLogEntry));
            string viewId = Application.FindListViewId(typeof(Elledex.Module.BusinessObjects.BranchMoveLogEntry));
            var collectionSource = Application.CreateCollectionSource(objectSpace, typeof(Elledex.Module.BusinessObjects.BranchMoveLogEntry), viewId);
            e.ShowViewParameters.CreatedView = Application.CreateListView(viewId, collectionSource, true);
            e.ShowViewParameters.TargetWindow = TargetWindow.Current;
        }

        private DevExpress.Data.Filtering.CriteriaOperator? GetCombinedCriteria()
        {
            // ANDs every criterion on the list's collection source with the subclass criterion and
            // drops nulls. For example, a list criterion A plus a null subclass criterion gives
            // And(A).
            return DevExpress.Data.Filtering.CriteriaOperator.And(
                View.CollectionSource.Criteria.Values
                    .Append(GetFilterCriteria())
                    .Where(x => x is not null));
        }

        /// <summary>
        /// Mehrere markierte Datensätze haben Vorrang, sonst alle im aktuellen Filter der Liste.
        /// </summary>
        protected IReadOnlyList<System.Guid> GetTargetOids()
        {
            // Exactly one selected record counts as no selection: with 3 selected the 3 oids are
            // returned, but with 1 selected every record matching the list filter is returned.
            System.Guid[] selected = SelectedObjectsOids.ToArray();
            if (selected.Length > 1)
            {
                return selected;
            }

            using IObjectSpace objectSpace = Application.CreateObjectSpace(typeof(TObject));
            // The temporary object space is disposed when the method returns; only the oid array
            // leaves it.
            return objectSpace.GetOids<TObject>(GetCombinedCriteria()).ToArray();
        }

        /// <summary>
        /// Uses the same "more than one selected" rule as GetTargetOids and GetTargetCount, so the
        /// caption and count match the oids.
        /// </summary>
        protected bool IsTargetTheSelection => SelectedObjectsOids.Count() > 1;

        protected int GetTargetCount()
        {
            int selectedCount = SelectedObjectsOids.Count();
            return selectedCount > 1 ? selectedCount : GetFilteredCount();
        }

        protected (DetailView dv, TOptions opt) CreateOptionsView<TOptions>()
            where TOptions : Elledex.Module.BusinessObjects.BranchMoveOptionsBase
        {
            // A separate object space for DocumentPathConfig is attached as an additional space,
            // so the non-persistent options object can reach persistent configuration objects.
            IObjectSpace? psSpace = Application.CreateObjectSpace(typeof(Elledex.Module.BusinessObjects.Config.DocumentPathConfig));

            // The cast throws InvalidCastException if the application does not return a
            // NonPersistentObjectSpace for TOptions.
            var os = (NonPersistentObjectSpace)Application.CreateObjectSpace(typeof(TOptions));
            os.AdditionalObjectSpaces.Add(psSpace);

            var opt = os.CreateObject<TOptions>();
            opt.CanSeePaths = PathDisclosure.CanSeePaths(Application);

            var dv = Application.CreateDetailView(os, opt, false);
            dv.ViewEditMode = ViewEditMode.Edit;

            // The extra object space is disposed along with the detail view. Setting it to null
            // keeps a second Disposing call from disposing it twice.
            dv.Disposing += (s, args) =>
            {
                if (psSpace is not null)
                {
                    psSpace.Dispose();
                    psSpace = null;
                }
            };

            return (dv, opt);
        }

        protected DialogController CreateDialogController()
        {
            var dialog = Application.CreateController<DialogController>();
            // Accepting does not commit the options object space; the options are read by the
            // accept handler only.
            dialog.SaveOnAccept = false;
            return dialog;
        }

        protected void ShowDialog(DetailView dv, DialogController dialog)
        {
            // Shown as a modal popup. The ShowViewSource ties it to this frame and to
            // BranchMoveAction.
            var svp = new ShowViewParameters(dv)
            {
                TargetWindow = TargetWindow.NewModalWindow,
                Context = TemplateContext.PopupWindow
            };
            svp.Controllers.Add(dialog);

            Application.ShowViewStrategy.ShowView(svp, new ShowViewSource(Frame, BranchMoveAction));
        }

        /// <summary>
        /// Three-stage check: validate -> ask -> run.
        /// Without a confirmation text a successful validation runs immediately without asking.
        /// </summary>
        protected void AttachConfirmation(
            DialogController dialog,
            System.Func<bool> validate,
            System.Func<string>? buildConfirmationText,
            System.Action onAccepted)
        {
            // Per-dialog state captured by the Accepting handler: confirmed lets the re-raised
            // accept pass, and asking blocks repeat clicks while the question is open.
            bool confirmed = false;
            bool asking = false;

            // Flow with a confirmation text: the first Accept is cancelled; if validation passes,
            // the question is shown. A "yes" sets confirmed and calls DoExecute, which raises
            // Accepting again and reaches onAccepted. A "no" leaves the dialog open.
            dialog.Accepting += (s, args) =>
            {
                if (confirmed)
                {
                    onAccepted();
                    return;
                }

                // Without a confirmation text, one Accept validates and runs immediately, or stays
                // open if validation fails.
                if (buildConfirmationText is null)
                {
                    if (!validate())
                    {
                        args.Cancel = true;
                    }
                    else
                    {
                        onAccepted();
                    }
                    return;
                }

                // Cancelled before asking because the question is awaited asynchronously; the
                // dialog must stay open until the answer arrives.
                args.Cancel = true;
                if (asking || !validate())
                {
                    return;
                }

                asking = true;
                async void Run()
                {
                    try
                    {
                        confirmed = await MessagingService.GetUserChoiceAsync(buildConfirmationText(), MessageCaption).ConfigureAwait(true);
                        if (confirmed)
                        {
                            // Re-runs the accept action; confirmed is now true, so the handler
                            // goes straight to onAccepted and the dialog can close.
                            dialog.AcceptAction.DoExecute();
                        }
                    }
                    catch (System.Exception ex)
                    {
                        confirmed = false;
                        ex.ShowWithoutThrowException(this.Application, "Die Bestätigung konnte nicht angezeigt werden.");
                    }
                    finally
                    {
                        // Reset even after an error, so the user can press Accept again.
                        asking = false;
                    }
                }

                Run();
            };
        }

        /// <summary>
        /// Reports the first problem found in an info box and returns false; rootPathRequired adds
        /// a check that the target has a non-blank root path.
        /// </summary>
        protected bool ValidateTarget(Elledex.Module.BusinessObjects.BranchMoveOptionsBase options, bool rootPathRequired)
        {
            if (options.Target is null)
            {
                Application.ShowInfoBox("Bitte einen neuen Bereich / Ordner auswählen.", MessageCaption);
                return false;
            }

            if (rootPathRequired && options.Target.RootPath.IsEmptyOrWhiteSpace())
            {
                Application.ShowInfoBox("Der gewählte Eintrag hat keinen Root Pfad.", MessageCaption);
                return false;
            }

            return true;
        }

        /// <summary>
        /// async void so callers such as onAccepted can start a move without awaiting it. The
        /// finally block clears isRunStarter even when run throws, so the view can close again.
        /// </summary>
        protected async void RunMoveAsync(System.Func<Task> run)
        {
            isRunStarter = true;
            try
            {
                await run().ConfigureAwait(true);
            }
            finally
            {
                isRunStarter = false;
            }
        }

        protected void RefreshAfterRun()
        {
            try
            {
                // Reloads the object space before redrawing the view, so records moved by the run
                // are shown with their new data.
                View.ObjectSpace.Refresh();
                View.Refresh();
            }
            catch (System.Exception ex)
            {
                ex.ShowWithoutThrowException(this.Application, "Die Liste konnte nicht aktualisiert werden.");
            }

            // Runs even if the refresh failed, because a run may have written new log files.
            RefreshShowLogItem();
        }
    }
}
