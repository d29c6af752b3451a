/*
 * Base for controllers on nested TaskEntry views. It offers an IgnoreNoFile flag and two
 * deactivation reason keys to subclasses. Its lifecycle overrides only pass through to the base
 * class.
 */
using Elledex.Module.BusinessObjects;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.Persistent.Base;
using Elledex.Extensions;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers.BaseControllers;

public abstract class NestedTaskEntryFileControllerBaseWin : BusinessObjectViewController<TaskEntry>
{
    /// <summary>
    /// Public flag for subclasses and callers. Nothing in this class reads it.
    /// </summary>
    public bool IgnoreNoFile;

    /// <summary>
    /// Reason keys for SetActiveForKey-style calls, one for a missing task and one for a missing
    /// file.
    /// </summary>
    public const string deactivatedActionKeyNoTask = "NoTask";
    public const string deactivatedActionKeyNoFile = "NoFile";
    
    public NestedTaskEntryFileControllerBaseWin()
    {
        TargetViewNesting = Nesting.Nested;
    }

    protected override void OnActivated()
    {
        base.OnActivated();
    }
    protected override void OnDeactivated()
    {
        base.OnDeactivated();
    }
    protected override void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();
    }
}
