/*
 * Extension helpers that find windows and views in a WinForms XAF application. Window lists come
 * from the application's ShowViewStrategy. GetOpenViews keeps the windows that have a view, and
 * the detail and list variants narrow that set by view type. TryGetOpenDetailView then picks a
 * view by the Oid of its current object. The Controller overloads only forward to the application.
 * GetWinApplication uses a direct cast, so calling these helpers on an application that is not a
 * WinApplication raises InvalidCastException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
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
using Microsoft365 = OutlookApi.Microsoft365;

namespace Elledex.Extensions;

public static class ExpressAppExtensions
{
    #region WinFormsApplication

    /// <summary>
    /// A null application or a null show-view strategy gives an empty read-only collection. Callers
    /// can therefore enumerate the result without null checks.
    /// </summary>
    public static ReadOnlyCollection<WinWindow> GetWindows(this WinApplication app)
        => app?.ShowViewStrategy?.Windows ?? new ReadOnlyCollection<WinWindow>(Array.Empty<WinWindow>());

    /// <summary>
    /// The first window showing the task with that key in a detail view; null when none does.
    /// </summary>
    public static WinWindow FirstOrDefaultWindowDetailViewFromTaskID(this IEnumerable<WinWindow> windows, Guid taskOid)
        => windows?.FirstOrDefault(x => x?.View is DetailView detailView
            && detailView.CurrentObject is Elledex.Module.BusinessObjects.Task task
            && task.Oid == taskOid);

    /// <summary>
    /// The first window showing in a detail view the task whose Oid (as text) or OITaskID equals
    /// the id; null when none does.
    /// </summary>
    public static WinWindow FirstOrDefaultWindowDetailViewFromTaskID(this IEnumerable<WinWindow> windows, string taskId)
        => string.IsNullOrEmpty(taskId) ? null : windows?.FirstOrDefault(x => x?.View is DetailView detailView
            && detailView.CurrentObject is Elledex.Module.BusinessObjects.Task task
            && (task.Oid.ToString() == taskId || task.OITaskID == taskId));

    // Controller

    public static WinApplication GetWinApplication(this Controller obj)
    {
        // Direct cast: if the controller's Application is not a WinApplication, this throws
        // InvalidCastException instead of returning null.
        return (WinApplication)obj.Application;
    }

    // XafApplication

    public static WinApplication GetWinApplication(this XafApplication obj)
    {
        return (WinApplication)obj;
    }

    public static DocumentManager GetDocumentManager(this XafApplication obj)
    {
        // Returns null when there is no WinWindow main window or when its form is not an
        // IDocumentsHostWindow, that is, when it does not host documents.
        return (GetMainWindow(GetWinApplication(obj))?.Form as IDocumentsHostWindow)?.DocumentManager;
    }

    public static WinWindow GetMainWindow(this XafApplication obj)
    {
        // The 'as' cast gives null for a main window of another type rather than throwing.
        return obj.MainWindow as WinWindow;
    }

    public static IEnumerable<View> GetOpenViews(this Controller obj)
    {
        return obj.Application.GetOpenViews();
    }

    public static IEnumerable<DetailView> GetOpenDetailViews(this Controller obj)
    {
        return obj.Application.GetOpenDetailViews();
    }

    public static IEnumerable<ListView> GetOpenListViews(this Controller obj)
    {
        return obj.Application.GetOpenListViews();
    }

    public static IEnumerable<View> GetOpenViews(this XafApplication obj)
    {
        // Windows are filtered on their View before the projection, so windows without a view add
        // nothing to the sequence.
        return GetWindows(GetWinApplication(obj))
            .Where(x => x.View.IsNotNull())
            .Select(x => x.View, true);
    }

    public static IEnumerable<DetailView> GetOpenDetailViews(this XafApplication obj)
    {
        // The 'as' cast turns views of any other type into null, and IgnoreNulls is then applied
        // to that sequence.
        return obj.GetOpenViews().Select(x => x as DetailView, true).IgnoreNulls();
    }

    public static IEnumerable<ListView> GetOpenListViews(this XafApplication obj)
    {
        return obj.GetOpenViews().Select(x => x as ListView, true).IgnoreNulls();
    }

    public static DetailView TryGetOpenDetailView(this XafApplication obj, Guid oid)
    {
        // Returns the first open detail view whose current object has a public property named Oid
        // equal to the given Guid, or null when none matches. Views with no current object are
        // skipped.
        return obj.GetOpenDetailViews().FirstOrDefault(x =>
        {
            var currentObject = x.CurrentObject;

            if (currentObject == null) return false;

            // This reflection check makes sure GetPropertyValue is only called on types that
            // actually declare an Oid property. Objects without one are simply treated as no
            // match.
            if (!currentObject.GetType().GetProperties().Any(p => p.Name == "Oid")) return false;

            return currentObject.GetPropertyValue<Guid>("Oid") == oid;
        });
    }

    public static DetailView TryGetOpenDetailView(this Controller obj, Guid oid)
    {
        return obj.Application.TryGetOpenDetailView(oid);
    }

    #endregion
}
