/*
 * Three list view controllers for tasks, task entries and contacts each hand the shared base class
 * a list of property paths through GetNeededAdditionalDisplayableProperties. What is done with the
 * paths is left to the base class; these overrides only choose them per object type.
 */
using Elledex.Module.BusinessObjects;
using System.Collections.Generic;
using DevExpress.Xpo;

namespace Elledex.Module.Controllers;

[System.Diagnostics.CodeAnalysis.SuppressMessage("Redundancy", "RCS1213:Remove unused member declaration.", Justification = "<Pending>")]
public class AdditionalDisplayablePropertiesTaskListViewController : BaseControllers.AdditionalDisplayablePropertiesControllerBase<Task>
{
    public AdditionalDisplayablePropertiesTaskListViewController() : base()
    {
    }

    protected override IEnumerable<string> GetNeededAdditionalDisplayableProperties()
    {
        // Each path to a related branch is paired with the same path ending in its Oid key, so
        // both the reference and its key are named.
        return ["Contact.Branch", "Contact.Branch.Oid"];
    }
}

[System.Diagnostics.CodeAnalysis.SuppressMessage("Redundancy", "RCS1213:Remove unused member declaration.", Justification = "<Pending>")]
public class AdditionalDisplayablePropertiesTaskEntryListViewController : BaseControllers.AdditionalDisplayablePropertiesControllerBase<TaskEntry>
{
    public AdditionalDisplayablePropertiesTaskEntryListViewController() : base()
    {
    }

    protected override IEnumerable<string> GetNeededAdditionalDisplayableProperties()
    {
        // Task entries reach the branch through their task rather than through a contact, so the
        // paths start at Task.
        return ["Task.Branch", "Task.Branch.Oid"];
    }
}

[System.Diagnostics.CodeAnalysis.SuppressMessage("Redundancy", "RCS1213:Remove unused member declaration.", Justification = "<Pending>")]
public class AdditionalDisplayablePropertiesContactListViewController : BaseControllers.AdditionalDisplayablePropertiesControllerBase<Contact>
{
    public AdditionalDisplayablePropertiesContactListViewController() : base()
    {
    }

    protected override IEnumerable<string> GetNeededAdditionalDisplayableProperties()
    {
        // An empty sequence is returned, so contacts get no extra paths, while the controller for
        // the Contact type still exists.
        return [];
    }
}
