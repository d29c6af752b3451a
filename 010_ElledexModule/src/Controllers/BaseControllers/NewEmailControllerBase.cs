/*
 * Adds an "E-Mail" single-choice action with one item to views of a business-object type and
 * leaves the email logic to derived classes. `CanCreateEmail` is checked on the first activation
 * and the result is cached. When it is false, the controller is deactivated under the `NoOutlook`
 * reason. Executing the action calls the abstract `CreateEmail` with the execute args.
 */
using DevExpress.ExpressApp.Actions;
using Elledex.Module.BusinessObjects;

namespace Elledex.Module.Controllers.BaseControllers;

public abstract class NewEmailControllerBase<TObjectType> : BusinessObjectViewController<TObjectType> where TObjectType : class
{
    public SingleChoiceAction NewEmailParent;
    public ChoiceActionItem NewEmail;
    public const string NoOutlookDeactivateReason = "NoOutlook";
    /// <summary>
    /// Static fields in a generic class exist once per closed type. All controllers built on the
    /// same `TObjectType` therefore share one cached result.
    /// </summary>
    private static bool CanCreateEmailChecked;
    private static bool CanCreateEmailValue;

    protected abstract bool CanCreateEmail();
    protected abstract void CreateEmail(SingleChoiceActionExecuteEventArgs e);

    public NewEmailControllerBase() : base()
    {
        // Deriving the action id from `GetType().Name` gives each derived controller a distinct
        // action id.
        NewEmailParent = new SingleChoiceAction(this, GetType().Name + ".NewEmailParent", DevExpress.Persistent.Base.PredefinedCategory.RecordEdit)
        {
            Caption = "E-Mail",
            ImageName = "glyph_mail",
            ItemType = SingleChoiceActionItemType.ItemIsOperation
        };
        NewEmailParent.Execute += OnNewEmailExecuted;

        // The item reuses the parent's caption and image. Its `Data` is `MailReplyOption.None`,
        // which `CreateEmail` can read from the selected item.
        NewEmail = new ChoiceActionItem(NewEmailParent.Caption, null)
        {
            ImageName = NewEmailParent.ImageName,
            Data = MailReplyOption.None
        };
        NewEmailParent.Items.Add(NewEmail);
    }

    protected override void OnActivated()
    {
        base.OnActivated();
        // `CanCreateEmail` runs only once per closed generic type, on the first activation. Later
        // activations reuse the cached value.
        if (!CanCreateEmailChecked)
        {
            CanCreateEmailValue = CanCreateEmail();
            CanCreateEmailChecked = true;
        }

        if (!CanCreateEmailValue)
        {
            // Because the value is cached, a false result keeps this deactivation reason on every
            // later activation.
            Active.SetItemValue(NoOutlookDeactivateReason, false);
        }
    }

    protected override void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();
    }

    protected override void OnDeactivated()
    {
        base.OnDeactivated();
    }

    protected virtual void OnNewEmailExecuted(object sender, SingleChoiceActionExecuteEventArgs e)
    {
        // The execute args, including the chosen item and its `Data`, are passed on unchanged.
        CreateEmail(e);
    }
}
