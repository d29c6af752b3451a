/*
 * Brings each requested task on screen. An already open detail view window for that task is
 * focused; otherwise the task is loaded into a new object space and shown in a new detail view.
 * Duplicate keys are handled once. A failure for one task is saved through ex.Save and the loop
 * continues with the next task.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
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
using Microsoft365 = OutlookApi.Microsoft365;

namespace Elledex.Extensions;

public static class OpenTaskExtensions
{
    public static void OpenTasks(this XafApplication app, IEnumerable<Guid> taskOids)
    {
        foreach (var taskOid in taskOids.Distinct())
        {
            try
            {
                // The search matches open detail-view windows by the task's Oid.
                var window = app.GetWinApplication().GetWindows().FirstOrDefaultWindowDetailViewFromTaskID(taskOid);

                if (window.IsNotNull())
                {
                    ((Control)window.Form)?.Focus();
                    continue;
                }

                // Each task gets its own object space. Once shown, the space belongs to the detail
                // view; it is disposed here only when the task is not found or creating or showing
                // the view throws.
                var os = app.CreateObjectSpace(typeof(Task));
                try
                {
                    var task = os.GetObjectByKey<Task>(taskOid);

                    // A key with no matching task is skipped without notice.
                    if (task == null)
                    {
                        os.Dispose();
                        continue;
                    }

                    var dv = app.CreateDetailView(os, task);
                    app.ShowViewStrategy.ShowViewFromCommonView(dv);
                }
                catch
                {
                    os.Dispose();
                    // The exception is rethrown after disposing the object space, so the outer
                    // handler saves it and moves on to the next task.
                    throw;
                }
            }
            catch (Exception ex)
            {
                ex.Save();
                continue;
            }
        }
    }
}
