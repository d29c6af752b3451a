/*
 * Helpers for adding entries to a task shown in a WinWindow, plus a path builder.
 * TaskWindowAddBefore commits the task and records the entries grid's scroll and focus position in
 * its out parameters. TaskWindowAddAfter takes those two numbers and restores the position once
 * the caller has added entries. The calls must come in that order.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq.Expressions;
using System.Windows.Forms;
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.ReportsV2;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Win;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.ExpressApp.Xpo;
using DevExpress.Map.Drawing;
using DevExpress.Persistent.Validation;
using DevExpress.RichEdit.Export.OpenXml;
using DevExpress.Utils;
using DevExpress.Utils.Design;
using DevExpress.Utils.Drawing;
using DevExpress.Utils.Extensions;
using DevExpress.Utils.Html;
using DevExpress.Utils.Html.Internal;
using DevExpress.Utils.Win;
using DevExpress.XtraBars;
using DevExpress.XtraBars.Docking2010;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraLayout.Utils;
using DevExpress.XtraReports.Templates;
using DevExpress.XtraScheduler;
using DevExpress.XtraScheduler.Drawing;
using DevExpress.XtraSpellChecker;
using DevExpress.XtraTab;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Nodes;
using Elledex.Module;
using Elledex.Module.BusinessObjects;
using Microsoft.Extensions.DependencyInjection;
using Microsoft365 = OutlookApi.Microsoft365;

namespace Elledex.Extensions;

public static class MiscellaneousExtensionsWin
{
    public static void TaskWindowAddBefore(this WinWindow window, out IObjectSpace osWindow, out Task taskWindow,
        out int topRowIndex, out int dataSourceRowIndex)
    {
        // Assumes the window's view shows a Task; the cast throws for any other current object.
        taskWindow = (Task)window.View.CurrentObject;
        osWindow = window.View.ObjectSpace;

        // Validating the form's child controls before committing makes pending edits count.
        window.Form.ValidateChildren();

        // When the value manager context is inactive, the task is reloaded into a new non-secured
        // object space. osWindow and taskWindow then refer to that space, not to the window's own
        // object space.
        if (!AmbientContext.ValueManagerContext.IsActive)
        {
            var osf = window.Application.ServiceProvider.GetRequiredService<INonSecuredObjectSpaceFactory>();

            osWindow = osf.CreateNonSecuredObjectSpace<Task>();
            taskWindow = (Task)osWindow.GetObject(taskWindow);
        }

        osWindow.CommitChangesWithConflictCheck(taskWindow, window.GetMasterFrame());

        var gv = window.GetTaskEntriesGridViewFromWindow();
        topRowIndex = gv.TopRowIndex;
        // The data source index is kept instead of the row handle because handles follow the
        // grid's visible order. TaskWindowAddAfter maps the index back with GetRowHandle.
        dataSourceRowIndex = gv.GetDataSourceRowIndex(gv.FocusedRowHandle);

        // TaskWindowAddAfter sets the focused row explicitly afterwards.
        gv.OptionsBehavior.KeepFocusedRowOnUpdate = false;
        gv.PostEditor();
    }

    public static void TaskWindowAddAfter(this WinWindow window, int topRowIndex, int dataSourceRowIndex)
    {
        // With the context inactive, the grid position is not restored at all.
        if (!AmbientContext.ValueManagerContext.IsActive)
            return;

        var gv = window.GetTaskEntriesGridViewFromWindow();
        gv.ClearSelection();

        // Focuses and selects the row that is now at the recorded data source index, and scrolls
        // the grid back to the recorded top row.
        var newRowHandle = gv.GetRowHandle(dataSourceRowIndex);
        gv.TopRowIndex = topRowIndex;
        gv.FocusedRowHandle = newRowHandle;
        gv.SelectRow(newRowHandle);
    }

    /// <summary>
    /// Builds a path under the user's roaming ApplicationData folder, inside two fixed subfolders,
    /// with fileName as the last segment. The file or folder is not created.
    /// </summary>
    public static string GetLocalElledexFileOrFolderPath(this string fileName)
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            $"Pelnenix Software",
            $"Elledex.Win",
            fileName);
    }
}
