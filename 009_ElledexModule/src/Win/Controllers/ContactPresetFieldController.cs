/*
 * Adds editor behaviour to the Contact detail view. When its controls are created or the current
 * contact changes, it looks up the editors for Email1Address, WebPage and FirstName and attaches
 * handlers to them. Double-clicking the web page opens it through the shell, and leaving the first
 * name capitalises a name typed all in lower case. Entering an empty e-mail or web page field
 * fills it with a proposal built from the other fields. Those proposals are switched on only by
 * executing the two actions, which attach the Enter handlers, and RemoveEvents detaches the
 * handlers on deactivation.
 */
using System.Windows.Forms;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Win.Editors;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers;

public partial class ContactPresetFieldController : BusinessObjectDetailViewController<Contact>
{
    /// <summary>
    /// Executing this action attaches the Enter handler that proposes an e-mail address; InitEvents
    /// runs it, and the web page action below, whenever they are available.
    /// </summary>
    private SimpleAction RegisterEmailPreset;
    private SimpleAction RegisterWebPagePreset;
    /// <summary>
    /// These editors are found by field name; each is null when the view has no such editor or it
    /// is not a StringEdit, and every use checks for that.
    /// </summary>
    private StringEdit ctrlmail;
    private StringEdit ctrlwww;
    private StringEdit ctrlFirstName;

    public ContactPresetFieldController()
    {
        RegisterEmailPreset = new SimpleAction(this, this.GetActionID(nameof(RegisterEmailPreset)), nameof(ContactPresetFieldController))
        {
            Caption = "Vorbelegung E-Mail"
        };
        RegisterEmailPreset.Execute += RegisterEmailPreset_Execute;
        RegisterWebPagePreset = new SimpleAction(this, this.GetActionID(nameof(RegisterWebPagePreset)), nameof(ContactPresetFieldController))
        {
            Caption = "Vorbelegung Webseite"
        };
        RegisterWebPagePreset.Execute += RegisterWebPagePreset_Execute;
    }

    private void RegisterWebPagePreset_Execute(object sender, SimpleActionExecuteEventArgs e)
    {
        // Without the editor there is nothing to attach to, so executing the action then has no
        // effect.
        if (ctrlwww is not null)
        {
            ctrlwww.Enter += Ctrlwww_Enter;
        }
    }

    private void RegisterEmailPreset_Execute(object sender, SimpleActionExecuteEventArgs e)
    {
        if (ctrlmail is not null)
        {
            ctrlmail.Enter += Ctrlmail_Enter;
        }
    }

    protected override void OnActivated()
    {
        base.OnActivated();
    }

    protected override void OnDeactivated()
    {
        // Detaches from the editors before the base deactivation, so the controls no longer call
        // into this controller.
        RemoveEvents();
        base.OnDeactivated();
    }

    protected override void OnCurrentObjectChanged(DetailView view, CurrentObjectChangedEventArgs<Contact> args)
    {
        base.OnCurrentObjectChanged(view, args);
        InitEvents();
    }

    protected override void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();
        // Controls exist only from here on, so this is the first point at which the editors can be
        // looked up; the call after a current object change relies on the early return in
        // InitEvents.
        InitEvents();
    }

    private void InitEvents()
    {
        // Once the e-mail editor has been found, the handlers are in place and the method stops;
        // while it is still missing, each call searches again.
        if (ctrlmail is not null) return;
        try
        {
            // Clears handlers from editors found in an earlier attempt, so a repeated search
            // doesn't leave the WebPage and FirstName handlers attached twice.
            RemoveEvents();
            ctrlmail = View.GetControlByFieldName("Email1Address") as StringEdit;
            ctrlwww = View.GetControlByFieldName("WebPage") as StringEdit;
            ctrlFirstName = View.GetControlByFieldName("FirstName") as StringEdit;

            if (ctrlwww is not null)
            {
                ctrlwww.DoubleClick += Ctrlwww_DoubleClick;
            }
            if (ctrlFirstName is not null)
            {
                ctrlFirstName.Leave += CtrlFirstName_Leave;
            }

            // An action that is deactivated or disabled leaves its field without a proposal.
            if (RegisterEmailPreset.Available)
            {
                RegisterEmailPreset.DoExecute();
            }
            if (RegisterWebPagePreset.Available)
            {
                RegisterWebPagePreset.DoExecute();
            }
        }
        catch { }
    }

    private void RemoveEvents()
    {
        if (ctrlmail is not null)
        {
            ctrlmail.Enter -= Ctrlmail_Enter;
        }
        if (ctrlwww is not null)
        {
            ctrlwww.Enter -= Ctrlwww_Enter;
        }
        if (ctrlwww is not null)
        {
            ctrlwww.DoubleClick -= Ctrlwww_DoubleClick;
        }
        if (ctrlFirstName is not null)
        {
            ctrlFirstName.Leave -= CtrlFirstName_Leave;
        }
    }

    private void Ctrlwww_DoubleClick(object sender, System.EventArgs e)
    {
        // The editor text decides whether anything opens, but the address opened is the one stored
        // in CurrentObject.WebPage.
        if (sender is StringEdit ctrl && ctrl.EditValue is not null && !ctrl.EditValue.ToString().IsEmptyOrWhiteSpace())
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(CurrentObject.WebPage) { UseShellExecute = true });
            }
            catch
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(CurrentObject.WebPage.EnsureStartsWith("https://")) { UseShellExecute = true });
                }
                catch { }
            }
        }
    }

    private void Ctrlwww_Enter(object sender, System.EventArgs e)
    {
        try
        {
            // The double negation means the proposal is made only while the field is empty or
            // whitespace.
            if (CurrentObject is not null && sender is StringEdit ctrl && (ctrl.EditValue is null || !ctrl.EditValue.ToString().IsNotEmptyOrWhiteSpace()))
            {
                // The first of the three e-mail fields that contains an @ supplies everything
                // after its first @. With @ at index 4 of a 12-character value, Substring(5) keeps
                // the last 7 characters. If no field has an @, the web page stays empty.
                if (CurrentObject.Email1Address.IfEmpty("").Contains("@"))
                {
                    ctrl.EditValue = CurrentObject.Email1Address.Substring(CurrentObject.Email1Address.IndexOf("@") + 1);
                }
                else if (CurrentObject.Email2Address.IfEmpty("").Contains("@"))
                {
                    ctrl.EditValue = CurrentObject.Email2Address.Substring(CurrentObject.Email2Address.IndexOf("@") + 1);
                }
                else if (CurrentObject.Email3Address.IfEmpty("").Contains("@"))
                {
                    ctrl.EditValue = CurrentObject.Email3Address.Substring(CurrentObject.Email3Address.IndexOf("@") + 1);
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// A first name typed in lower case only gets capital initials when the field is left, also
    /// after a hyphen or space (e.g. "hans-peter" becomes "Hans-Peter"); other spellings are kept.
    /// </summary>
    private void CtrlFirstName_Leave(object sender, System.EventArgs e)
    {
        try
        {
            if (CurrentObject is null || sender is not StringEdit ctrl) return;
            var firstName = ctrl.EditValue?.ToString()?.Trim();
            // The ToLower comparison lets only all-lower-case names through: "maria" is
            // capitalised, while "Maria" or "maRia" returns unchanged.
            if (firstName.IsEmptyOrWhiteSpace() || firstName != firstName.ToLower()) return;

            var chars = firstName.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                // A character is raised when it starts the string or follows a hyphen or space; in
                // "anna-lena" that is index 0 and index 5.
                if (i == 0 || chars[i - 1] == '-' || chars[i - 1] == ' ')
                    chars[i] = char.ToUpper(chars[i]);
            }
            // The trimmed result is written to the Contact property, not to the editor text.
            CurrentObject.FirstName = new string(chars);
        }
        catch { }
    }

    private void Ctrlmail_Enter(object sender, System.EventArgs e)
    {
        try
        {
            if (CurrentObject is not null && sender is StringEdit ctrl && (ctrl.EditValue is null || !ctrl.EditValue.ToString().IsNotEmptyOrWhiteSpace()))
            {
                // A proposal needs at least one of first name, last name or web page.
                if (CurrentObject.FirstName.IsNotEmptyOrWhiteSpace()
                    || CurrentObject.LastName.IsNotEmptyOrWhiteSpace()
                    || CurrentObject.WebPage.IsNotEmptyOrWhiteSpace())
                {

                    string myDomain = System.Text.RegularExpressions.Regex.Replace(CurrentObject.WebPage ?? "", @"^\s*https?:[\\/]*", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();
                    // The proposal is FirstName.LastName@domain; empty parts stay empty, so a
                    // contact with only a web page of "host" gets ".@host".
                    ctrl.EditValue = $"{CurrentObject.FirstName}.{CurrentObject.LastName}@{myDomain}";
                }
            }
        }
        catch { }
    }
}
