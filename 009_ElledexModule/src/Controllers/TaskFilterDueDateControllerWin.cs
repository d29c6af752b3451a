/*
 * Adds WinForms behaviour to the inherited due-date filter actions. The control hook sets up the
 * date picker with week numbers, no time editing and two calendar rows. It attaches a Closed
 * handler that runs the action with the picked date and closes the surrounding bar popup.
 * SetFilter turns the minimum and maximum due-date values, each cut to its date, into a filter on
 * the DueDate grid column, or clears that filter when neither is set. Errors are saved, or shown
 * to the user as a message.
 */
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.ExpressApp.Win.SystemModule;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using System;
using System.Linq;
using System.Windows.Forms;

namespace Elledex.Module.Controllers;

public class TaskFilterDueDateControllerWin:TaskFilterDueDateController
{
    public override void SetDueDate_CustomizeControl(object sender, CustomizeControlEventArgs e)
    {
        try
        {
            ((RepositoryItemDateEdit)((BarEditItem)e.Control).Edit).ShowWeekNumbers = true;
            ((RepositoryItemDateEdit)((BarEditItem)e.Control).Edit).CalendarTimeEditing = DevExpress.Utils.DefaultBoolean.False;
            ((RepositoryItemDateEdit)((BarEditItem)e.Control).Edit).RowCount = 2;
            // Captured by the local handler below, which runs this action when the picker closes.
            ParametrizedAction action = sender as ParametrizedAction;
            // Ereignishandler anhängen
            RepositoryItemDateEdit repositoryItem = ((RepositoryItemDateEdit)((BarEditItem)e.Control).Edit);
            if (repositoryItem != null)
            {
                // A local function, so it can name itself when removing itself from the DateEdit's
                // Closed event.
                void RepositoryItem_Closed(object closedSender, ClosedEventArgs closedArgs)
                {
                    try
                    {
                        DateEdit dateEdit = closedSender as DateEdit;
                        if (dateEdit != null)
                            dateEdit.Closed -= RepositoryItem_Closed;
                        // Only a Normal close, meaning a date was picked, runs the action; other
                        // close modes only detach the handler.
                        if (closedArgs.CloseMode == PopupCloseMode.Normal)
                        {
                            action.DoExecute(((BaseEdit)dateEdit).EditValue);
                            try
                            {
                                ((DevExpress.XtraBars.Controls.CustomPopupBarControl)((Control)closedSender).Parent).ClosePopup();
                            }
                            catch { }
                        }
                    }
                    catch (Exception ex) { ex.Save(); }
                }
                repositoryItem.Closed += RepositoryItem_Closed;
            }
        }
        catch (Exception ex) { ex.Save(); }
    }

    public override void SetFilter(object sender, ParametrizedActionExecuteEventArgs e)
    {
        try
        {
            var editor = ((WinColumnsListEditor)View.Editor);
            // First throws when the grid has no DueDate column, which the catch turns into the
            // user message.
            WinGridColumnWrapper wrapper = editor.Columns.First(x => x.PropertyName == nameof(Task.DueDate));
            System.Collections.Generic.List<DevExpress.Data.Filtering.CriteriaOperator> c = new System.Collections.Generic.List<DevExpress.Data.Filtering.CriteriaOperator>();
            if (SetMaxDueDate.Value is DateTime max1) 
            {
                // A maximum with a time of day is cut to midnight, so the bound compares against
                // the start of that day.
                DateTime max = max1.Date;
                c.Add(DevExpress.Data.Filtering.CriteriaOperator.FromLambda<Task>(x => x.DueDate <= max)); 
            }
            if (SetMinDueDate.Value is DateTime min1) 
            {
                DateTime min = min1.Date;
                c.Add(DevExpress.Data.Filtering.CriteriaOperator.FromLambda<Task>(x => x.DueDate >= min)); 
            }
            // With neither bound set, any existing DueDate column filter is removed.
            if (c.Count == 0)
            {
                wrapper.Column.ClearFilter();
                return;
            }
            // With both bounds set, the And combines them into an inclusive range; with one, the
            // filter is open on the other side.
            DevExpress.Data.Filtering.CriteriaOperator criteria = DevExpress.Data.Filtering.CriteriaOperator.And(c);
            wrapper.Column.FilterInfo = new DevExpress.XtraGrid.Columns.ColumnFilterInfo(criteria);
        }
        catch (Exception ex)
        {
            ex.ShowAndThrowUserFriendlyException("Der Filter konnte nicht gesetzt werden. Bitte schließen Sie die Ansicht und versuchen es erneut.", false);
        }
    }
}
