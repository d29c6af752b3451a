/*
 * Colors appointments in scheduler list views of Event objects by their user's color. For each
 * appointment being drawn, the handler maps it back to its source object. An Appointment whose
 * user has a color gets that back color; otherwise an Absence whose user has a color does;
 * otherwise the default look stays. Exceptions while attaching, detaching or coloring are passed
 * to Save and not rethrown.
 */
using Elledex.Extensions;
using DevExpress.ExpressApp;
using DevExpress.Persistent.BaseImpl;
using DevExpress.XtraScheduler;
using DevExpress.XtraTreeList;
using Elledex.Module.BusinessObjects;
using Elledex.Xpo;
using System;
using System.Windows.Forms;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.ExpressApp.Utils;
using DevExpress.ExpressApp.Model;
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Scheduler.Win;
using System.Drawing;
using DevExpress.XtraGrid;
using DevExpress.ExpressApp.TreeListEditors.Win;
using DevExpress.XtraScheduler.Native;

namespace Elledex.Module.Controllers;

public class EventSchedularListViewAppearanceController : ViewController<DevExpress.ExpressApp.ListView>
{
    public EventSchedularListViewAppearanceController() : base()
    {
        TargetViewType = ViewType.ListView;
        // Targets list views whose object type is Event or derived from it.
        TargetObjectType = typeof(DevExpress.Persistent.BaseImpl.Event);
    }

    protected override void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();
        try
        {
            // Only a SchedulerListEditor provides the SchedulerControl; other editors are left
            // unchanged.
            if (View.Editor is SchedulerListEditor editor)
            {
                editor.SchedulerControl.AppointmentViewInfoCustomizing += Scheduler_AppointmentViewInfoCustomizing;
            }
        }
        catch (Exception ex)
        {
            ex.Save();
        }
    }

    protected override void OnDeactivated()
    {
        try
        {
            if (View?.Editor is SchedulerListEditor editor)
            {
                editor.SchedulerControl.AppointmentViewInfoCustomizing -= Scheduler_AppointmentViewInfoCustomizing;
            }
        }
        catch (Exception ex)
        {
            ex.Save();
        }
        base.OnDeactivated();
    }

    private void Scheduler_AppointmentViewInfoCustomizing(object? sender, AppointmentViewInfoCustomizingEventArgs e)
    {
        try
        {
            if (sender is not SchedulerControl control)
            {
                return;
            }
            // GetSourceObject with the control's DataStorage maps the drawn appointment to its
            // business object; the as cast gives null for other types.
            var appt = e.ViewInfo.Appointment.GetSourceObject(control.DataStorage) as Module.BusinessObjects.Appointment;
            if (appt != null && appt.User != null && appt.User.Color.IsNotNull())
            {
                e.ViewInfo.Appearance.BackColor = appt.User.Color;
            }
            else
            {
                // Checked when the source is not an Appointment with a colored user; for other
                // source types both casts give null and nothing changes.
                var absence = e.ViewInfo.Appointment.GetSourceObject(control.DataStorage) as Absence;
                if (absence != null && absence.User != null && absence.User.Color.IsNotNull())
                {
                    e.ViewInfo.Appearance.BackColor = absence.User.Color;
                }
            }
        }
        catch (Exception ex)
        {
            // Passed to Save and not rethrown, so a failure on one appointment does not interrupt
            // drawing.
            ex.Save();
        }
    }
}
