/*
 * Abstract base for task list controllers that filter by a due-date range. The constructor creates
 * two DateTime parameter actions, one for the lower bound and one for the upper bound. It routes
 * their Execute events through SetFilter_Intern, which calls the subclass's SetFilter and turns
 * any exception into a user-facing message through ShowAndThrowUserFriendlyException. Their
 * CustomizeControl events go straight to the subclass's SetDueDate_CustomizeControl.
 */
using Elledex.Extensions;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Model;
using System;
using System.Linq.Expressions;
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Xpo;
using DevExpress.Persistent.Base;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;

namespace Elledex.Module.Controllers;

public abstract class TaskFilterDueDateController : BusinessObjectListViewController<Task>
{
    public abstract void SetDueDate_CustomizeControl(object sender,
        CustomizeControlEventArgs e);
    public abstract void SetFilter(object sender,
        ParametrizedActionExecuteEventArgs e);

    /// <summary>
    /// Public so that TaskFilterController can reset both bounds by setting Value directly.
    /// </summary>
    public ParametrizedAction SetMinDueDate;
    public ParametrizedAction SetMaxDueDate;
    public TaskFilterDueDateController()
    {
        SetMinDueDate = new(this, this.GetActionID(nameof(SetMinDueDate)),
            PredefinedCategory.Tools, typeof(DateTime))
        {
            Caption = "Fällig ab",
            ImageName = "Actions_Calendar",
            NullValuePrompt = "Fällig ab ..."
        };
        // Both actions share this handler, and SetFilter receives the triggering action as sender.
        SetMinDueDate.Execute += SetFilter_Intern;
        SetMinDueDate.CustomizeControl += SetDueDate_CustomizeControl;

        SetMaxDueDate = new(this, this.GetActionID(nameof(SetMaxDueDate)),
            PredefinedCategory.Tools, typeof(DateTime))
        {
            Caption = "Fällig bis",
            ImageName = "Actions_Calendar",
            NullValuePrompt = "Fällig bis ..."
        };
        SetMaxDueDate.Execute += SetFilter_Intern;
        SetMaxDueDate.CustomizeControl += SetDueDate_CustomizeControl;
    }
    private void SetDueDate_CustomizeControl_Intern(object sender,
        CustomizeControlEventArgs e)
    {
        try
        {
            this.SetDueDate_CustomizeControl(sender, e);
        }
        catch (Exception ex)
        {
            ex.ShowAndThrowUserFriendlyException("Die Operation konnte nicht ausgeführt werden.");
        }
    }
    private void SetFilter_Intern(object sender,
        ParametrizedActionExecuteEventArgs e)
    {
        try
        {
            this.SetFilter(sender, e);
        }
        catch (Exception ex)
        {
            ex.ShowAndThrowUserFriendlyException("Die Operation konnte nicht ausgeführt werden.");
        }
    }
}
