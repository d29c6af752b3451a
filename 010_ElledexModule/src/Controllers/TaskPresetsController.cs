/*
 * Applies master-data presets while a task is edited in a detail view. It subscribes to the
 * current task's Changed event and starts its actual work timer on activation and whenever the
 * current object changes. A change to Branch or to one of Index1 to Index6 looks up the first
 * matching preset record and applies it through TrySetDefaultIndexValue. Subject and Contact
 * changes call the task's own preset methods. The isSetDefaultIndexValue flag keeps preset
 * application from re-entering itself.
 */
using Elledex.Extensions;
using BOExtensions = Elledex.Extensions.BOExtensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Controllers.BaseControllers;
using DevExpress.ExpressApp;
using DevExpress.Xpo;
using System.Linq;

namespace Elledex.Module.Controllers;

public class TaskPresetsController : BusinessObjectDetailViewController<Task>
{
    /// <summary>
    /// True only while SetDefaultIndexValue is applying a preset; it is also passed to
    /// SetSubjectPresets, so a subject change made during that pass is handled with the flag set.
    /// </summary>
    bool isSetDefaultIndexValue = false;
    public TaskPresetsController() : base()
    {
    }
    protected override void OnActivated()
    {
        base.OnActivated();
        if (this.CurrentObject.IsNotNull())
        {
            this.CurrentObject.Changed += CurrentObjectProperty_Changed;
            this.CurrentObject.StartActualWorkTimer();
        }
    }
    protected override void OnCurrentObjectChanged(DetailView view,
        CurrentObjectChangedEventArgs<Task> args)
    {
        base.OnCurrentObjectChanged(view, args);

        if (this.CurrentObject.IsNotNull())
        {
            this.CurrentObject.Changed += CurrentObjectProperty_Changed;
            this.CurrentObject.StartActualWorkTimer();
        }
    }
    protected override void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();
    }
    protected override void OnDeactivated()
    {
        // Only the object that is current at deactivation is unsubscribed.
        if (this.CurrentObject.IsNotNull())
        {
            this.CurrentObject.Changed -= CurrentObjectProperty_Changed;
        }
        base.OnDeactivated();
    }

    private void CurrentObjectProperty_Changed(object sender, ObjectChangeEventArgs e)
    {
        // Only property assignments trigger presets; other change reasons are ignored.
        if (e.Reason == ObjectChangeReason.SetPropertyValue)
        {
            switch (e.PropertyName)
            {
                case nameof(Task.Branch):
                    // FirstOrDefault yields null when no preset matches the new value, and
                    // SetDefaultIndexValue then does nothing.
                    SetDefaultIndexValue(this.ObjectSpace.FirstOrDefault<BranchPresets>(x => x.Branch == this.CurrentObject.Branch));
                    break;
                case nameof(Task.Index1):
                    SetDefaultIndexValue(this.ObjectSpace.FirstOrDefault<Index1Presets>(x => x.Index1 == this.CurrentObject.Index1));
                    break;
                case nameof(Task.Index2):
                    SetDefaultIndexValue(this.ObjectSpace.FirstOrDefault<Index2Presets>(x => x.Index2 == this.CurrentObject.Index2));
                    break;
                case nameof(Task.Index3):
                    SetDefaultIndexValue(this.ObjectSpace.FirstOrDefault<Index3Presets>(x => x.Index3 == this.CurrentObject.Index3));
                    break;
                case nameof(Task.Index4):
                    SetDefaultIndexValue(this.ObjectSpace.FirstOrDefault<Index4Presets>(x => x.Index4 == this.CurrentObject.Index4));
                    break;
                case nameof(Task.Index5):
                    SetDefaultIndexValue(this.ObjectSpace.FirstOrDefault<Index5Presets>(x => x.Index5 == this.CurrentObject.Index5));
                    break;
                case nameof(Task.Index6):
                    SetDefaultIndexValue(this.ObjectSpace.FirstOrDefault<Index6Presets>(x => x.Index6 == this.CurrentObject.Index6));
                    break;
                case nameof(Task.Subject):
                    this.CurrentObject.SetSubjectPresets(this.ObjectSpace, this.isSetDefaultIndexValue);
                    break;
                case nameof(Task.Contact):
                    this.CurrentObject.SetContactPresets(this.ObjectSpace);
                    this.View.Refresh();
                    break;
            }
        }
    }

    private void SetDefaultIndexValue(IndexPresetsBase presets)
    {
        // Example: setting Branch applies BranchPresets with the flag true; if
        // TrySetDefaultIndexValue assigns Index1, the nested Changed event arrives here and
        // returns at once, so one preset never triggers another.
        if (this.isSetDefaultIndexValue == true)
            return;

        if (presets.IsNull())
            return;

        this.isSetDefaultIndexValue = true;
        this.CurrentObject.TrySetDefaultIndexValue(presets);
        this.isSetDefaultIndexValue = false;
    }
}
