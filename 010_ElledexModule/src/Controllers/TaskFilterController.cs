/*
 * Filters the task list view in two independent ways: the base class switches between active and
 * all tasks by status, and a toggle action limits the list to the tasks of one contact or of that
 * contact's company. The contact comes from a provider that an embedding controller registers
 * through EnableContactScope, or else from the current object of the parent view held in View.Tag.
 * SetScope builds the criteria through BuildScopeCriteria and stores them under a per-type key in
 * the collection source. It then flips the action's caption and raises ScopeChanged. Without a
 * provider, the scope choice is written to the user task settings, and in a nested preview frame
 * so is the completed-tasks choice.
 */
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Model;
using System;
using System.Linq;
using System.Linq.Expressions;
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Xpo;

namespace Elledex.Module.Controllers;

public class TaskFilterController : FilterExtendedControllerBase<Task>                        
{
    #region Contact-Scope

    /// <summary>
    /// Scope of the tasks shown for a contact:
    ///  • None    – no scope criteria on the view source.
    ///  • Contact – only the tasks of the contact.
    ///  • Company – the tasks of the contact and of all contacts with the same company name.
    /// </summary>
    public enum ContactScope
    {
        None,
        Contact,
        Company
    }

    /// <summary>
    /// Last scope applied by SetScope and reset to None by ClearAllFilterExtendedExecute; a
    /// SetScope call that finds no contact leaves it unchanged.
    /// </summary>
    public ContactScope CurrentScope { get; private set; } = ContactScope.None;

    /// <summary>
    /// Raised after the scope changed or was cleared.
    /// </summary>
    public event EventHandler ScopeChanged;

    // True when completed tasks are shown.
    public bool ShowsCompleted => SetFilterItemsActiveComplete?.ImageName != Image_Complete;

    /// <summary>
    /// Toggle action whose caption names the scope the next click applies; the Execute handler
    /// reads the caption back to choose between Company and Contact, so captions must stay in step
    /// with SetActionValues.
    /// </summary>
    public SimpleAction SetContactFilterInTaskView;
    private const string Image_FilterPerson = "Employees";
    private const string Image_FilterCompany = "BO_Organization";
    private const string Action_Caption_Person = "Vorgänge zum Kontakt";
    private const string Action_ToolTip_Person = "Zeigt nur die Vorgänge zum Kontakt an.";
    private const string Action_Caption_Company = "Vorgänge zur Firma";
    private const string Action_ToolTip_Company = "Zeigt alle Vorgänge zur Firma an.";
    /// <summary>
    /// Key of the Active item that hides the action outside preview frames unless a contact
    /// provider is set.
    /// </summary>
    private const string ActiveKey_NotPreview = "TaskFilterController_IsNot_Preview";
    /// <summary>
    /// Key of the Enabled item that disables the action when the contact has no company name and
    /// the contact scope is applied.
    /// </summary>
    private const string EnabledKey_NoCompany = "NoCompany";
    /// <summary>
    /// Set in OnActivated when the frame context is a TemplateContext named NestedFrameContext.
    /// </summary>
    private bool isPreviewTab = false;
    /// <summary>
    /// Null unless EnableContactScope supplied one; a non-null provider also keeps SetScope and the
    /// completed-tasks toggle from writing user settings.
    /// </summary>
    private Func<Contact> contactProvider = null;

    #endregion
    #region FilterExtendedControllerBase
    public override string Caption_All_Items => "Alle Vorgänge";
    public override string Caption_Active_Items => "Alle aktiven Vorgänge";
    public override string ToolTip_All_Items => "Zeigt auch erledigte Vorgänge an.";
    public override string ToolTip_Active_Items => "Zeigt nur aktive Vorgänge an.";
    /// <summary>
    /// Base criteria for the active-only filter: every task whose Status is not Completed, written
    /// in the enum-literal syntax of the criteria parser.
    /// </summary>
    public override string AllActiveItems => "[Status] <> ##Enum#Elledex.Module.BusinessObjects.TaskStatus,Completed#";
    public override string NameOfPropertyFromAllActiveItems => nameof(Task.Status);

    #endregion
    public override void InitExtendedButtons()
    {
        base.InitExtendedButtons();
        // OnActivated uses this action without a null check, so this method must have run before
        // activation.
        SetContactFilterInTaskView = new SimpleAction(this, this.GetActionID(nameof(SetContactFilterInTaskView)), DevExpress.Persistent.Base.PredefinedCategory.Tools);
        // Starts with the person caption, so the first click requests the contact scope.
        SetActionValues(false, false);
        SetContactFilterInTaskView.Execute += this.SetContactFilterInTaskView_Execute;

    }
    protected override void OnActivated()
    {
        base.OnActivated();
        // Detached on deactivation, so attached again here.
        SetContactFilterInTaskView.Execute -= this.SetContactFilterInTaskView_Execute;
        SetContactFilterInTaskView.Execute += this.SetContactFilterInTaskView_Execute;
        this.isPreviewTab = base.Frame.Context.IsOfType<TemplateContext>() && base.Frame.Context.Name == "NestedFrameContext";
        var settings = base.Application.GetUserSettings().Task;
        // Completed tasks are shown when the list view model node asks for them or when the user
        // setting for this kind of frame (preview or normal) is set; a model without the node
        // counts as false.
        bool showCompletedTasks = ((View?.Model as IModelListViewTaskFilter)?.ShowTasksCompleted ?? false)
            || (isPreviewTab ? settings.PreviewShowTasksCompleted : settings.ShowTasksCompleted);

        // Runs the base completed-tasks action as if the user had clicked it; when the flag is
        // false the action is left untouched.
        if (showCompletedTasks)
            SetFilterItemsActiveComplete.DoExecute();
    }
    protected override void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();
        if (this.isPreviewTab)
        {
            // Preview frames always offer the scope action under this key, whether or not a
            // provider is set.
            SetContactFilterInTaskView.Active.SetItemValue("TaskFilterController_Is_Preview", true);
            if (this.contactProvider == null)
            {
                // Without a provider, the caption comes from the saved setting, and true shows the
                // company caption; nothing is saved because nothing has changed yet.
                var settings = base.Application?.GetUserSettings()?.Task.PreviewShowContactTasks;
                this.SetActionValues(settings ?? false, false);
            }
            // Only preview frames persist the completed-tasks toggle; OnDeactivated detaches this
            // handler again.
            SetFilterItemsActiveComplete.Executed += this.SetFilterItemsActiveComplete_Executed;
        }
        else
        {
            // Outside previews the action appears only once EnableContactScope has set a provider;
            // EnableContactScope writes the same key, so either call order ends in the same state.
            SetContactFilterInTaskView.Active.SetItemValue(TaskFilterController.ActiveKey_NotPreview, this.contactProvider != null);
        }
    }

    /// <summary>
    /// Lets an embedding controller supply the contact the contact/company scope is built from.
    /// With a provider set, the scope choice is not saved in the user settings.
    /// </summary>
    public void EnableContactScope(Func<Contact> provider)
    {
        this.contactProvider = provider;
        this.SetContactFilterInTaskView.Active.SetItemValue(TaskFilterController.ActiveKey_NotPreview, provider != null);
    }
    protected override void OnDeactivated()
    {
        if (this.SetContactFilterInTaskView != null)
        {
            this.SetContactFilterInTaskView.Execute -= this.SetContactFilterInTaskView_Execute;
        }
        if (this.SetFilterItemsActiveComplete != null)
        {
            this.SetFilterItemsActiveComplete.Executed -= this.SetFilterItemsActiveComplete_Executed;
        }
        base.OnDeactivated();
    }

    /// <summary>
    /// Shows the company image, caption and tooltip when toCompany is true, else the contact ones;
    /// with saveSetting it stores toCompany in PreviewShowContactTasks, which OnViewControlsCreated
    /// reads back for preview frames.
    /// </summary>
    private void SetActionValues(bool toCompany, bool saveSetting)
    {
        if (toCompany)
        {
            this.SetContactFilterInTaskView.ImageName = TaskFilterController.Image_FilterCompany;
            this.SetContactFilterInTaskView.Caption = TaskFilterController.Action_Caption_Company;
            this.SetContactFilterInTaskView.ToolTip = TaskFilterController.Action_ToolTip_Company;
        }
        else
        {
            this.SetContactFilterInTaskView.ImageName = TaskFilterController.Image_FilterPerson;
            this.SetContactFilterInTaskView.Caption = TaskFilterController.Action_Caption_Person;
            this.SetContactFilterInTaskView.ToolTip = TaskFilterController.Action_ToolTip_Person;
        }
        if (saveSetting)
        {
            base.Application.GetUserSettings().Task.PreviewShowContactTasks = toCompany;
            this.Application.SaveModelChanges();
        }
    }

    /// <summary>
    /// Determines the contact the scope is built from:
    ///  - With an embedding provider: the provided contact.
    ///  - Otherwise the current object of the parent view: a contact is used directly,
    ///    a task delivers its contact.
    /// Returns null when no valid contact exists.
    /// </summary>
    private Contact GetScopeContact()
    {
        if (this.contactProvider != null)
            return this.contactProvider();

        // GetObject maps the parent view's current object into this controller's ObjectSpace
        // before the type switch, so the returned contact belongs to the same object space as the
        // task list.
        return this.ObjectSpace.GetObject((this.View.Tag as View)?.CurrentObject) switch
        {
            Contact contact => contact,
            Task task => task?.Contact,
            _ => null
        };
    }

    private void SetContactFilterInTaskView_Execute(object sender, SimpleActionExecuteEventArgs e)
    {
        // Any caption other than the person caption means the company caption was shown, so the
        // click requests Company; otherwise it requests Contact.
        this.SetScope(this.SetContactFilterInTaskView.Caption != TaskFilterController.Action_Caption_Person ? ContactScope.Company : ContactScope.Contact);
    }

    /// <summary>
    /// Applies the tasks filter (Contact or Company scope) and remembers the resulting scope.
    /// Returns the scope that was actually applied (a company request without a company
    /// name falls back to the contact scope), or the current scope when no contact exists.
    /// </summary>
    public ContactScope SetScope(ContactScope scope)
    {
        var contact = this.GetScopeContact();
        // Without a contact nothing changes: no criteria, no caption update and no ScopeChanged.
        if (contact == null)
            return this.CurrentScope;

        bool hasCompanyOrganization = contact.CompanyName.IsNotEmptyOrWhiteSpace();

        var criteria = BuildScopeCriteria(scope, contact.Oid, contact.CompanyName,
            out ContactScope appliedScope);
        // Null criteria come only from ContactScope.None and remove the scope entry from the
        // collection source.
        if (criteria == null)
            RemoveViewSourceCriteria();
        else
            this.SetViewSourceCriteria(criteria);

        this.CurrentScope = appliedScope;
        // After Contact the action offers Company and the other way round, so repeated clicks
        // alternate; settings are saved only when there is no provider.
        this.SetActionValues(appliedScope == ContactScope.Contact, this.contactProvider == null);
        // Example: for a contact with a blank company name, a Company request is applied as
        // Contact and hasCompanyOrganization is false, so the action, now offering Company, is
        // disabled; any non-blank name keeps it enabled.
        this.SetContactFilterInTaskView.Enabled.SetItemValue(TaskFilterController.EnabledKey_NoCompany, hasCompanyOrganization || appliedScope != ContactScope.Contact);
        this.ScopeChanged?.Invoke(this, EventArgs.Empty);
        return appliedScope;
    }

    /// <summary>
    /// Pure criteria builder of the contact/company scope. A company request without a company
    /// name falls back to the contact scope (out: effectively applied scope).
    /// </summary>
    public static CriteriaOperator BuildScopeCriteria(ContactScope scope, Guid contactOid, string companyName,
        out ContactScope applied)
    {
        // Example: scope Company with companyName "  " gives applied Contact and the criteria
        // Contact.Oid == contactOid; with a company name set, tasks of every contact carrying
        // exactly that name are included as well.
        applied = scope == ContactScope.Company && companyName.IsEmptyOrWhiteSpace()
            ? ContactScope.Contact : scope;
        // None, and any other enum value, maps to null.
        return applied switch
        {
            ContactScope.Contact => CriteriaOperator.FromLambda<Task>(x => x.Contact.Oid == contactOid),
            ContactScope.Company => CriteriaOperator.FromLambda<Task>(x =>
                x.Contact.Oid == contactOid || x.Contact.CompanyName == companyName),
            _ => null
        };
    }

    private void RemoveViewSourceCriteria()
    {
        try
        {
            // Uses the same key as SetViewSourceCriteria; any exception raised here is swallowed.
            this.View.CollectionSource.Criteria.Remove("DP_" + this.View.ObjectTypeInfo.Name);
        }
        catch (Exception) { }
    }

    private void SetViewSourceCriteria(CriteriaOperator criteria)
    {
        // Null falls back to a parsed criterion that compares Oid with Guid.Empty; SetScope never
        // passes null.
        if (criteria == null)
            criteria = CriteriaOperator.Parse($"Oid == '{Guid.Empty}'");
        try
        {
            // The key is first set through SetCriteria with an empty string, then the indexer
            // stores the operator under the same key.
            this.View.CollectionSource.SetCriteria("DP_" + this.View.ObjectTypeInfo.Name, "");
            this.View.CollectionSource.Criteria["DP_" + this.View.ObjectTypeInfo.Name] = criteria;
        }
        catch (Exception)
        {
            // If storing fails, the Guid.Empty criterion is set under the key instead.
            this.View.CollectionSource.SetCriteria("DP_" + this.View.ObjectTypeInfo.Name, $"Oid == '{Guid.Empty}'");
        }
    }

    private void SetFilterItemsActiveComplete_Executed(object sender, ActionBaseEventArgs e)
    {
        // Embedded use with a provider never writes user settings.
        if (this.contactProvider != null)
            return;

        Model.UserSettings.IUserTaskSettingsNode settings = base.Application.GetUserSettings().Task;
        // Stores whether completed tasks are now shown, using the same image comparison as
        // ShowsCompleted.
        settings.PreviewShowTasksCompleted = this.SetFilterItemsActiveComplete.ImageName != Image_Complete;
        this.Application.SaveModelChanges();
    }

    public override void ClearAllFilterExtendedExecute(object sender, SimpleActionExecuteEventArgs e)
    {
        base.ClearAllFilterExtendedExecute(sender, e);
        // Without a provider only the scope flag is reset; with one, the action also returns to
        // its initial contact caption and is enabled again.
        CurrentScope = ContactScope.None;
        if (this.contactProvider != null)
        {
            this.SetActionValues(false, false);
            this.SetContactFilterInTaskView.Enabled.SetItemValue(TaskFilterController.EnabledKey_NoCompany, true);
        }
        // Subscribers are notified whether or not a provider is set.
        this.ScopeChanged?.Invoke(this, EventArgs.Empty);
        try
        {
            var dueDateController = this.Frame.GetController<TaskFilterDueDateController>();
            if (dueDateController != null)
            {
                // Assigning MinValue before null makes the null assignment a real value change
                // even when the bound was already null.
                dueDateController.SetMaxDueDate.Value = DateTime.MinValue;
                dueDateController.SetMaxDueDate.Value = null;
                dueDateController.SetMinDueDate.Value = DateTime.MinValue;
                dueDateController.SetMinDueDate.Value = null;
            }
        }
        catch (Exception exc)
        {
            // Errors are saved and not rethrown, so the clear action itself still completes.
            exc.Save();
        }
    }
}
