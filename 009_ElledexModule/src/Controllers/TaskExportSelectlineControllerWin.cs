/*
 * Gives a Task detail view two actions that both stop when the task's contact has no usable main
 * address. The first saves the task and starts a configured external executable with a quoted
 * command line built from task and contact values. The second opens a modal list of the task's
 * unbilled appointments. On accept it exports that grid to an .xlsx file named after the task,
 * adds an info sheet and starts the same executable with the file path. It then marks every listed
 * appointment billed and completes the task. The executable path and export folder are read in
 * OnActivated, and the controller turns itself off if either is blank or the list view model is
 * missing.
 */
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.Spreadsheet;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Win.Controllers.BaseControllers;
using Elledex.Xpo.Persistent;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Elledex.Module.Controllers;

public class TaskExportSelectlineControllerWin : BusinessObjectDetailViewController<Task>
{
    #region Fields and Properties

    /// <summary>
    /// ExportSelectline opens the appointment dialog that leads to the file export; OpenSelectline
    /// starts the external executable directly with positional arguments.
    /// </summary>
    SimpleAction ExportSelectline;
    SimpleAction OpenSelectline;

    /// <summary>
    /// Model id of the appointment list view shown in the export dialog; if it cannot be found,
    /// OnActivated turns the controller off and ExportSelectline_Execute returns early.
    /// </summary>
    private const string viewName = "Appointment_ListView_Selectline";
    private const string appSettingsNameProcessStartExe = "SelectlineProcessStartExe";
    private const string appSettingsNameExportFolderPath = "SelectlineExportFolderPath";

    /// <summary>
    /// Both are filled from GlobalConfig in OnActivated, and a blank value in either turns the
    /// controller off, so the action handlers only run with both set.
    /// </summary>
    string exportProcessStartExe;
    string exportFolderPath;

    /// <summary>
    /// Dialog controller of the open export popup; it is set in ExportSelectline_Execute and
    /// released in Dc_ViewClosing.
    /// </summary>
    DialogController dc;
    #endregion

    #region Constructor
    public TaskExportSelectlineControllerWin()
    {
        CurrentObjectChanged += TaskEntryActionExportSelectline_CurrentObjectChanged;

        ExportSelectline = new(this, this.GetActionID(nameof(ExportSelectline)), DevExpress.Persistent.Base.PredefinedCategory.Unspecified) { Caption = "Abrechnen", ImageName = "Icon_Export" };
        ExportSelectline.Execute += ExportSelectline_Execute;

        OpenSelectline = new(this, this.GetActionID(nameof(OpenSelectline)), DevExpress.Persistent.Base.PredefinedCategory.Unspecified) { Caption = "Selectline", ImageName = "Icon_Export" };
        OpenSelectline.Execute += OpenSelectline_Execute;
    }
    #endregion

    protected override void OnActivated()
    {
        base.OnActivated();
        // Removing first keeps a single subscription, since the constructor already subscribed and
        // activation can happen more than once.
        CurrentObjectChanged -= TaskEntryActionExportSelectline_CurrentObjectChanged;
        CurrentObjectChanged += TaskEntryActionExportSelectline_CurrentObjectChanged;
        // Any exception in the lookup below is swallowed, leaving the activation state as it was
        // at that point.
        try
        {
            // Setting this key to false in the Active list turns the controller off for the
            // current view.
            string timingActivated = nameof(TaskExportSelectlineControllerWin) + ".Active";
            var view = Application.FindModelView(viewName);
            if (view.IsNotNull())
            {
                GlobalConfig config = GlobalConfig.Instance;
                exportProcessStartExe = config.SelectlineProcessStartExe;
                exportFolderPath = config.SelectlineExportFolderPath;
                if (exportFolderPath.IsEmptyOrWhiteSpace() || exportProcessStartExe.IsEmptyOrWhiteSpace())
                {
                    Active.SetItemValue(timingActivated, false);
                }
            }
            else
            {
                Active.SetItemValue(timingActivated, false);
            }
        }
        catch { }
    }

    protected override void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();
    }

    protected override void OnDeactivated()
    {
        base.OnDeactivated();
        // Subscribed again on activation, so the confirmation check still runs after a deactivation.
        CurrentObjectChanged -= TaskEntryActionExportSelectline_CurrentObjectChanged;
    }

    /// <summary>
    /// Ermittelt den Export-Dateinamen mit Pfad anhand des aktuell geladenen Tasks.
    /// </summary>
    /// <returns>Pfad des Export-Dateinamens.</returns>
    private string GetExportFilePath()
    {
        // With OITaskID 4711 and folder C:\Export the result is C:\Export\4711.xlsx; it is null
        // when no task is loaded.
        if (CurrentObject.IsNotNull())
        {
            string fileName = CurrentObject.OITaskID + ".xlsx";
            return Path.Combine(exportFolderPath, fileName);
        }
        return null;
    }

    /// <summary>
    /// Ermittelt die Hauptadresse anhand des aktuell geladenen Tasks.
    /// </summary>
    /// <returns>Hauptadresse als string.</returns>
    private string GetHauptadresse()
    {
        string result = null;
        try
        {
            // Read by member name, and any exception during the lookup is swallowed and treated as
            // no address.
            result = CurrentObject.Contact?.GetMemberValue("UPHauptadresse")?.ToString();
        }
        catch { }
        // A blank value or one equivalent to "0" counts as missing: a warning toast is shown and
        // an empty string is returned, which both action handlers treat as a reason to abort.
        if (result.IsEmptyOrWhiteSpace() || result.EquivalentTo("0"))
        {
            Application.ShowToastMsg("Es konnte keine Selectline-Hauptadresse ermittelt werden!", InformationType.Warning, "Elledex");
            return string.Empty;
        }
        return result;
    }

    private void TaskEntryActionExportSelectline_CurrentObjectChanged(object sender, CurrentObjectChangedEventArgs<Task> e)
    {
        try
        {
            // The overwrite confirmation is assigned only when an export file for this task
            // already exists in the export folder.
            if (CurrentObject.IsNotNull() && GetExportFilePath().IsNotEmptyOrWhiteSpace() && File.Exists(GetExportFilePath()))
            {
                ExportSelectline.ConfirmationMessage = "Soll der vorhandene Export überschrieben werden?";
            }
        }
        catch { }
    }

    private void OpenSelectline_Execute(object sender, SimpleActionExecuteEventArgs e)
    {
        // Checked before anything is saved, so a missing main address leaves the task untouched.
        string hauptadresse = GetHauptadresse();
        if (hauptadresse.IsEmptyOrWhiteSpace())
        {
            return;
        }

        // Validates the form of the open window for this task on the UI thread, so pending editor
        // input reaches the object before the commit below; failures are ignored.
        RunInUIThread(() =>
        {
            try
            {
                MainWinWindowController mainWindowController = FrameMain.GetController<MainWinWindowController>();
                if (mainWindowController != null)
                {
                    mainWindowController.Windows.FirstOrDefaultWindowDetailViewFromTaskID(CurrentObject.Oid).Form.ValidateChildren();
                }
            }
            catch (Exception) { }
        });

        // The task is saved first so the external program reads current data.
        ObjectSpace.CommitChangesWithConflictCheck(CurrentObject, Frame);
        string beleg = CurrentObject.GetMemberValue("UPBeleg")?.ToString();
        string belegtyp = CurrentObject.GetMemberValue("UPBelegtyp")?.ToString();
        string geraeteId = CurrentObject.Contact?.GetMemberValue("UPGeraeteID")?.ToString();
        string mandant = CurrentObject.Contact?.GetMemberValue("UPMandant")?.ToString();
        // Contact and AdrField3 may be missing, like the member values above.
        string adressTyp = CurrentObject.Contact?.AdrField3?.Name;
        // Maps five internal address-type names to four display labels; unknown names and null
        // pass through unchanged.
        adressTyp = adressTyp switch
        {
            "KundeASP" => "Contoso - ASP",
            "Kunde" => "Contoso - Kunde",
            "KundeGeräte" => "Contoso - Geräte",
            "Lieferant" or "LieferantASP" => "Contoso - Lieferant",
            _ => adressTyp
        };
        // The order is positional: document, customer id, task id, main address, address type,
        // device id, user name, client, document type, contact id; null values become empty
        // strings through interpolation.
        string[] arguments =
        {
            $"{beleg}",
            $"{CurrentObject.Contact.CustomerID}",
            $"{CurrentObject.OITaskID}",
            $"{hauptadresse}",
            $"{adressTyp}",
            $"{geraeteId}",
            $"{CurrentObject.User.UserName}",
            $"{mandant}",
            $"{belegtyp}",
            $"{CurrentObject.Contact.OIContactID}"
        };
        // Every argument is quoted by JoinArguments, so values with spaces stay single arguments.
        Process.Start(exportProcessStartExe, JoinArguments(arguments));
    }

    private void ExportSelectline_Execute(object sender, SimpleActionExecuteEventArgs e)
    {
        if (GetHauptadresse().IsEmptyOrWhiteSpace())
        {
            return;
        }

        RunInUIThread(() =>
        {
            try
            {
                MainWinWindowController mainWindowController = FrameMain.GetController<MainWinWindowController>();
                if (mainWindowController != null)
                {
                    mainWindowController.Windows.FirstOrDefaultWindowDetailViewFromTaskID(CurrentObject.Oid).Form.ValidateChildren();
                }
            }
            catch (Exception) { }
        });

        // Saved before the dialog's separate object space loads data, so the list sees the stored
        // task.
        ObjectSpace.CommitChangesWithConflictCheck(CurrentObject, Frame);
        // A separate object space lets billing changes made in the dialog be committed
        // independently of the task's own space.
        IObjectSpace newOsForView = Application.CreateObjectSpace(typeof(Task));
        IModelListView listView = (IModelListView)Application.FindModelView(viewName);
        if (listView.IsNull())
        {
            return;
        }
        var source = Application.CreateCollectionSource(newOsForView, typeof(Appointment), listView.Id);
        // Restricts the list to this task's appointments whose billing status is not yet Billed.
        source.Criteria.Add(
            nameof(Appointment.Task.Oid),
            CriteriaOperator.FromLambda<Appointment>(x =>
                x.Task.Oid == CurrentObject.Oid
                & x.BillingStatus != AppointmentBillingStatus.Billed));

        e.ShowViewParameters.CreatedView = Application.CreateListView(listView, source, true);
        // Cancelling ModelSaving keeps layout changes made in the popup from being stored in the
        // shared list view model.
        e.ShowViewParameters.CreatedView.ModelSaving += CreatedView_ModelSaving;
        e.ShowViewParameters.TargetWindow = TargetWindow.NewModalWindow;
        e.ShowViewParameters.Context = TemplateContext.PopupWindow;
        dc = Application.CreateController<DialogController>();
        dc.SaveOnAccept = true;
        dc.Accepting += StartExportSelectline;
        dc.ViewClosing += Dc_ViewClosing;
        // Only FillActionContainersController and the dialog controller are attached, so other
        // controllers' actions do not appear in the popup.
        e.ShowViewParameters.CreateAllControllers = false;
        e.ShowViewParameters.Controllers.Add(Application.CreateController<FillActionContainersController>());
        e.ShowViewParameters.Controllers.Add(dc);
    }

    private void Dc_ViewClosing(object sender, EventArgs e)
    {
        ((ListView)sender).ObjectSpace.CommitChanges();
        if (dc != null)
        {
            dc.ViewClosing -= Dc_ViewClosing;
            dc = null;
        }
    }

    private void CreatedView_ModelSaving(object sender, System.ComponentModel.CancelEventArgs e)
    {
        e.Cancel = true;
    }

    private void StartExportSelectline(object sender, DialogControllerAcceptingEventArgs e)
    {
        ObjectSpace.CommitChangesWithConflictCheck(CurrentObject, Frame);
        // The dialog's list view is reached through the accept action's selection context.
        var lv = (ListView)((ActionBaseEventArgs)e.AcceptActionArgs).Action.SelectionContext;
        Directory.CreateDirectory(Path.GetDirectoryName(GetExportFilePath()));
        var editor = (DevExpress.ExpressApp.Win.Editors.GridListEditor)lv.Editor;
        // Applying the model first makes the exported columns match the list view model.
        editor.ApplyModel();
        // The grid export writes the file, and the Spreadsheet workbook then reopens it to rename
        // the first sheet and add the info sheet.
        editor.Grid.ExportToXlsx(GetExportFilePath());
        using (Workbook workbook = new Workbook())
        {
            workbook.LoadDocument(GetExportFilePath());
            workbook.Sheets[0].Name = "Sheet";
            // The added sheet gets A1 main address, B1 the document number or "0" when it is
            // blank, not a string or fails to read, C1 address-type name and D1 subject.
            var worksheet = workbook.Worksheets.Add("Info");
            worksheet.Name = "Tabelle1";
            worksheet.Cells["A1"].Value = GetHauptadresse();
            try
            {
                worksheet.Cells["B1"].Value = (CurrentObject.GetMemberValue("UPBeleg") as String)
                    .IfEmptyOrWhiteSpace("0");
            }
            catch
            {
                worksheet.Cells["B1"].Value = "0";
            }
            try
            {
                worksheet.Cells["C1"].Value = CurrentObject.Contact?.AdrField3?.Name;
            }
            catch { }
            try
            {
                worksheet.Cells["D1"].Value = CurrentObject.Subject;
            }
            catch { }
            workbook.SaveDocument(GetExportFilePath());
        }
        // Unlike OpenSelectline, the executable here receives only the quoted path of the saved
        // file.
        Process.Start(exportProcessStartExe, JoinArguments(new[] { GetExportFilePath() }));

        // Selecting all rows first makes every appointment in the grid count as selected, so each
        // one is marked billed, not only the rows the user picked.
        editor.ColumnView.SelectAll();
        foreach (Appointment appointment in lv.SelectedObjects)
        {
            appointment.BillingStatus = AppointmentBillingStatus.Billed;
        }
        // Appointments are committed in the dialog's space before the task is completed and saved
        // in the view's own space.
        lv.ObjectSpace.CommitChanges();
        View.Refresh();
        CurrentObject.Status = TaskStatus.Completed;
        ObjectSpace.CommitChangesWithConflictCheck(CurrentObject, Frame);
    }

    /// <summary>
    /// The arguments as one command line, each in double quotes (inner quotes escaped), as the
    /// argument-list overload of Process.Start passes them.
    /// </summary>
    private static string JoinArguments(IEnumerable<string> arguments)
        => string.Join(" ", arguments.Select(a => "\"" + (a ?? string.Empty).Replace("\"", "\\\"") + "\""));
}
