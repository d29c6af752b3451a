/*
 * Adds a list-view action that sets the due date of the selected tasks through a date editor in
 * the toolbar. When the toolbar control is built, the controller hooks the calendar's popup
 * events. Before each popup opens, it shows a badge and asynchronously loads blocked dates and
 * per-day counts for the tasks' user into two shared fields. Those fields then decide which
 * calendar days are disabled, how each day cell is drawn and which day is preselected. Choosing a
 * date and closing the popup normally runs the action, which writes the date to each selected task
 * whose start date and deadline allow it.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.Utils;
using DevExpress.Utils.Extensions;
using DevExpress.Utils.VisualEffects;
using DevExpress.XtraBars;
using DevExpress.XtraBars.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Calendar;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Popup;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Win.Editors;
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Elledex.Extensions;



namespace Elledex.Module.Controllers
{
    public class TaskPostponeController : BusinessObjectListViewController<Task>
    {
        public TaskPostponeController()
        {
            // Root nesting keeps the action off nested list views, such as lists embedded in
            // detail views.
            TargetViewNesting = DevExpress.ExpressApp.Nesting.Root;
            // A DateTime parameter type makes the framework render a date editor in the toolbar,
            // and RequireMultipleObjects enables the action when one or more objects are selected.
            TaskPostpone = new ParametrizedAction(this, this.GetActionID(nameof(TaskPostpone)), DevExpress.Persistent.Base.PredefinedCategory.View, typeof(DateTime))
            {
                Caption = "Fällig ändern",
                ImageName = "GoToDate",
                SelectionDependencyType = SelectionDependencyType.RequireMultipleObjects,
                NullValuePrompt = "Fällig ändern auf...",
            };
            TaskPostpone.ShortCaption = "Fällig ändern";
            // Execute runs both when the parameter is submitted in the toolbar and when
            // Dateedit_Closed calls DoExecute.
            TaskPostpone.Execute += TaskPostPone_Execute;
            // CustomizeControl fires when the toolbar item is created, so calendar options and
            // handlers are attached to its repository item there.
            TaskPostpone.CustomizeControl += TaskPostPone_CustomizeControl;



        }

        ParametrizedAction TaskPostpone;
        AdornerUIManager adorner;
        /// <summary>
        /// Token source of the current data load; it is replaced on each BeforePopup and cancelled
        /// on close and deactivation, so a load started for an earlier popup can be stopped.
        /// </summary>
        CancellationTokenSource popupCts;
        /// <summary>
        /// Submenu form hosting the editor; it is closed after a date has been applied.
        /// </summary>
        SubMenuControlForm _lastPopup;
        /// <summary>
        /// blockedDates and listCounts are replaced together after each load and read by the
        /// disable, draw and next-free-day helpers; until the first load finishes they are empty.
        /// </summary>
        ConcurrentBag<DateTime> blockedDates = new ConcurrentBag<DateTime>();
        ConcurrentDictionary<DateTime, int> listCounts = new ConcurrentDictionary<DateTime, int>();


        // ----------------------------------------------------
        // CUSTOMIZE CONTROL
        // ----------------------------------------------------
        private void TaskPostPone_CustomizeControl(object sender, CustomizeControlEventArgs e)
        {
            try
            {
                // Only a BarEditItem with a date repository is customized; any other control is
                // left untouched.
                if (e.Control is not BarEditItem barEdit) return;
                if (barEdit.Edit is not RepositoryItemDateEdit repo) return;

                // Basisoptionen
                repo.ShowWeekNumbers = true;
                repo.CalendarTimeEditing = DefaultBoolean.True;
                // Two rows make the calendar show two months at once.
                repo.RowCount = 2;
                repo.AllowNullInput = DefaultBoolean.True;

                // Zentrale Events einmalig anmelden (keine Lambdas => genau 1x, sauber entfernbar)
                repo.BeforePopup -= Repo_BeforePopup;
                repo.BeforePopup += Repo_BeforePopup;

                repo.Popup -= Repo_Popup;
                repo.Popup += Repo_Popup;

                repo.Closed -= Repo_Closed;
                repo.Closed += Repo_Closed;

                repo.DisableCalendarDate -= Repo_DisableCalendarDate;
                repo.DisableCalendarDate += Repo_DisableCalendarDate;

                repo.DrawItem -= Repo_DrawItem;
                repo.DrawItem += Repo_DrawItem;
            }
            catch (Exception ex)
            {
                ex.Save();
            }
        }

        private void Repo_Popup(object? sender, EventArgs e)
        {
            try
            {
                if (sender is not DateEdit edit) return;

                // 1) Adorner-Badge
                DueDatePropertyEditorUiHelpers.SetBadgeOffset(adorner);

                // 2) Dateedit_Closed (auf der PopupEdit-Instanz)
                edit.Closed -= Dateedit_Closed;
                edit.Closed += Dateedit_Closed;

                var task = View?.CurrentObject as Elledex.Module.BusinessObjects.Task;
                if (edit.GetPopupEditForm() is PopupDateEditForm popup && task != null)
                {
                    // 3) nächster freier Tag
                    if (task.DueDate.HasValue && task.DueDate.Value < new DateTime(2000, 1, 1))
                    {
                        popup.Calendar.DateTime = DueDateEditorHelper.GetNextFreeDayFromData(listCounts,
                            blockedDates,
                            task,
                            task.DueDate.Value.AddDays(30));
                    }
                }


                try
                {
                    // Walks editor, container, submenu form; if the hierarchy differs, the result
                    // is null and the later Close is skipped.
                    _lastPopup = edit?.Parent?.Parent as SubMenuControlForm;
                }
                catch { }

            }
            catch (Exception ex)
            {
                ex.Save();
            }
        }

        private void Dateedit_Closed(object sender, ClosedEventArgs e)
        {
            try
            {
                if (sender is not DateEdit edit) return;

                edit.Closed -= Dateedit_Closed;

                // Only a normal close with a value applies the date; cancelling or closing with no
                // date changes nothing.
                if (e.CloseMode == PopupCloseMode.Normal && edit.EditValue != null)
                {
                    TaskPostpone.DoExecute(edit.EditValue);
                    _lastPopup?.Close();
                }
            }
            catch (Exception ex)
            {
                ex.Save();
            }
        }

        private void Repo_Closed(object? sender, ClosedEventArgs e)
        {
            try
            {
                // Cancels the load belonging to the popup that just closed.
                popupCts?.Cancel();
                popupCts?.Dispose();
                popupCts = null;

                if (sender is not DateEdit edit) return;

                edit.Closed -= Dateedit_Closed;
            }
            catch { /* bewusst leer */ }
        }

        private async void Repo_BeforePopup(object? sender, EventArgs e)
        {
            DateEdit edit = sender as DateEdit;
            // Handles are forced before display so the badge can be attached to the popup form
            // while the data is still loading.
            edit.EnsureCreateHandle();
            var popup = edit?.GetPopupEditForm();
            popup.EnsureCreateHandle();
            if (adorner == null)
                adorner = new AdornerUIManager();

            DueDatePropertyEditorUiHelpers.CreateBadge(adorner, popup, edit);



            // The previous token source is cancelled before a new one is created, so a
            // still-running earlier load ends.
            popupCts?.Cancel();
            popupCts?.Dispose();
            popupCts = new CancellationTokenSource();
            var ct = popupCts.Token;

            try
            {
                var thisObject = View?.CurrentObject as Elledex.Module.BusinessObjects.Task
                                 ?? View?.ObjectSpace.GetObject(View?.CurrentObject) as Elledex.Module.BusinessObjects.Task;

                ApplicationUser user = null;
                // With several tasks selected, data is loaded for their user only if all share one
                // user. Tasks of A and A give A; tasks of A and B give null, which the helper
                // receives as-is.
                if (View?.SelectedObjects?.Count > 1)
                {
                    var distinctUsers = View.SelectedObjects
                        .Cast<object>()
                        .Select(x => View.ObjectSpace.GetObject(x) as Elledex.Module.BusinessObjects.Task)
                        .Where(x => x != null)
                        .ToList()
                        .Select(x => x.User)
                        .Distinct()
                        .ToList();

                    user = distinctUsers.Count == 1 ? distinctUsers[0] : null;
                }
                else
                {
                    user = thisObject?.User;
                }

                (blockedDates, listCounts) = await DueDateEditorHelper.LoadDueDateDataAsync(Application, user, ct);

                // The badge stays visible only while loading.
                DueDatePropertyEditorUiHelpers.RemoveBadges(adorner);


                var repo = edit?.Properties;
                if (repo != null)
                {
                    repo.DrawItem -= Repo_DrawItem;
                    repo.DrawItem += Repo_DrawItem;
                }


                // Redraws the open popup so day cells pick up the freshly loaded data.
                edit?.GetPopupEditForm()?.Refresh();
            }
            catch (Exception ex)
            {

                ex.Save();
            }
        }

        private void Repo_DisableCalendarDate(object? sender, DisableCalendarDateEventArgs e)
        {
            try
            {
                // Only day cells in month view are checked; other calendar views stay enabled.
                if (e.View != DateEditCalendarViewType.MonthInfo) return;

                e.IsDisabled = DueDateEditorHelper.IsDayBlockedAliasDisabled(e.Date, blockedDates, listCounts);
            }
            catch (Exception ex)
            {
                ex.Save();
            }
        }

        private void Repo_DrawItem(object sender, CustomDrawDayNumberCellEventArgs e)
        {
            try
            {
                var thisObject = View?.CurrentObject as Elledex.Module.BusinessObjects.Task
                                 ?? View?.ObjectSpace.GetObject(View?.CurrentObject) as Elledex.Module.BusinessObjects.Task;

                // With several tasks selected the reference date for cell info is today, otherwise
                // the current task's due date, which may be null.
                DateTime? dueDateForHelper = View?.SelectedObjects?.Count > 1
                    ? DateTime.Today
                    : thisObject?.DueDate;

                var info = DueDateEditorHelper.GetDayInfo(
                    e.Date,
                    listCounts,
                    blockedDates,
                    dueDateForHelper);

                DueDatePropertyEditorUiHelpers.ApplyDayInfoToDrawEvent(e, info);
            }
            catch (Exception ex)
            {
                // Fallback: Zelle nicht zerstören
                try
                {
                    // Resets the style so a failed lookup leaves a plain cell rather than
                    // half-applied styling.
                    e.Style.BackColor = System.Drawing.Color.Transparent;
                    e.Style.FontStyleDelta = System.Drawing.FontStyle.Regular;
                }
                catch { }

                ex.Save();
            }
        }

        // ----------------------------------------------------
        // EXECUTE
        // ----------------------------------------------------
        private void TaskPostPone_Execute(object sender, ParametrizedActionExecuteEventArgs e)
        {
            // A cleared editor value only shows a toast and changes nothing.
            if (e.ParameterCurrentValue == null)
            {
                Application.ShowToastMsg("Bitte geben Sie ein Fälligkeitsdatum an!");
                return;
            }

            // A separate object space holds the edits, and each selected task is re-fetched into
            // it before changing.
            using (IObjectSpace obj = Application.CreateObjectSpace(typeof(Task)))
            {
                DateTime duedate = (DateTime)e.ParameterCurrentValue;

                foreach (var itm in e.SelectedObjects)
                {
                    Task x = (Task)obj.GetObject(itm);

                    // A task is skipped silently when its start date is not IsNull and lies after
                    // the chosen date, or its deadline is not IsNull and lies before it. Start
                    // 10th, deadline 20th: the 15th is applied, the 25th skipped.
                    if (!x.StartDate.IsNull() && !(x.StartDate <= duedate))
                        continue;

                    if (!x.Deadline.IsNull() && !(x.Deadline >= duedate))
                        continue;

                    x.DueDate = duedate;

                    // Committing inside the loop saves each task as soon as it is changed.
                    obj.CommitChanges();
                }
            }

            // Reloads the list so the new dates appear, then clears the toolbar editor for the
            // next use.
            View.RefreshDataSource();
            TaskPostpone.Value = null;
        }

        protected override void OnDeactivated()
        {
            try
            {
                // Deactivation stops any pending load; the adorner is nulled so a reactivated
                // controller builds a new one in BeforePopup.
                popupCts?.Cancel();
                popupCts?.Dispose();
                popupCts = null;


            }
            catch { }

            // Adorner entfernen / disposen
            adorner?.DisposeSafely();
            adorner = null;

            base.OnDeactivated();
        }

    }
}
