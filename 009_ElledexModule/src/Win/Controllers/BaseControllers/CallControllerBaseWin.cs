/*
 * Builds a phone-call choice action for a business-object view and dials numbers through a phone
 * client reached via ElledexControllerActivityManager.IPV7RunningClient. CreateButtonsFromContact
 * fills the action with one item per extra number of a contact, keeping the default item first.
 * Running the action commits pending edits with a conflict check and then hands over to the
 * subclass's StartNewCall. Dial records and commits a PhoneCall activity before handing the number
 * to the phone client. If anything in that sequence throws, the error is shown and the saved call
 * is deleted again.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Elledex.Module.BusinessObjects;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.DC;
using DevExpress.Persistent.Base;
using Elledex.Extensions;
using Elledex.Module.Controllers.BaseControllers;
using Process = System.Diagnostics.Process;

namespace Elledex.Module.Win.Controllers.BaseControllers;

public abstract class CallControllerBaseWin<TView, TObjectType> : BusinessObjectViewController<TView, TObjectType>
    where TView : ObjectView where TObjectType : class
{
    /// <summary>
    /// Executable started when the phone client cannot be reached on the first try.
    /// </summary>
    public const string IPV7ExePath = @"C:\Program Files (x86)\Contoso Tools\Elledex.Phone\Elledex.Phone.exe";
    
    public SingleChoiceAction NewCallParent;
    public ChoiceActionItem NewCall;

    public CallControllerBaseWin()
    {
        // The action id includes the runtime type name, so each derived controller registers its
        // own action. ItemIsOperation makes choosing any item run Execute.
        NewCallParent = new SingleChoiceAction(this, GetType().Name + ".NewCall", DevExpress.Persistent.Base.PredefinedCategory.Tools)
        {
            Caption = "Anruf", ImageName = "BO_Phone", ItemType = SingleChoiceActionItemType.ItemIsOperation
        };
        NewCallParent.Execute += NewCall_Execute;
        NewCallParent.Shortcut = Shortcut.CtrlT.ToString();
        // Default item with no Data, so a handler can tell it apart from the number items added
        // later.
        NewCall = new ChoiceActionItem(NewCallParent.Caption, null) { ImageName = NewCallParent.ImageName };
        NewCallParent.Items.Add(NewCall);
    }
    protected override void OnActivated()
    {
        base.OnActivated();
    }
    protected override void OnDeactivated()
    {
        base.OnDeactivated();
    }

    public void CreateButtonsFromContact(Contact contact)
    {
        try
        {
            if (contact != null)
            {
                // Clearing and re-adding the default item keeps repeated calls from piling up
                // items and keeps the default item first.
                NewCallParent.Items.Clear();
                NewCallParent.Items.Add(NewCall);

                // The dialing number is left out here because the default item stands for it.
                foreach (var phoneNumber in contact.PhoneNumbers.Where(phoneNumber => phoneNumber.Number != contact.DialingPhoneNumber))
                {
                    var label = NewCallParent.Caption;
                    try
                    {
                        // The caption comes from the XafDisplayNameAttribute on the enum member.
                        // If there is no such attribute, indexing [0] throws, the catch swallows
                        // it, and the action caption is used instead.
                        var type = phoneNumber.PhoneType.GetType();
                        label = ((XafDisplayNameAttribute)type.GetMember(type.GetEnumName(phoneNumber.PhoneType))[0].GetCustomAttributes(
                            typeof(XafDisplayNameAttribute), false)[0]).DisplayName;
                    }
                    catch
                    {
                        //ignore
                    }
                    // Data carries the bare number for StartNewCall to use.
                    var newItem = new ChoiceActionItem($"{label}: {phoneNumber.Number}",null)
                    { ImageName = NewCallParent.ImageName, Data = phoneNumber.Number };
                    NewCallParent.Items.Add(newItem);
                }

                NewCall.Caption = $"Telefon Anruf: {contact.DialingPhoneNumber}";
            }
        }
        catch (Exception ex)
        {
        }
    }

    public void Dial(Contact contact)
    {
        // A null contact gives a null number, so the overload below returns at once.
        Dial(contact?.DialingPhoneNumber, contact);
    }
    /// <summary>
    /// The method is async void, so callers cannot await it. Every exception is handled inside.
    /// </summary>
    public async void Dial(string number, Contact contact = null, TaskEntry taskEntry = null)
    {
        if(string.IsNullOrWhiteSpace(number))
            return;

        PhoneCall phoneCall = null;
        try
        {
            //presave in case ipv7 is not running
            phoneCall = await ElledexControllerActivityManager.CreateCallActivity(this.ObjectSpace, number, contact, taskEntry);
            phoneCall.Save();
            this.ObjectSpace.CommitChanges();
            
            // The first send uses the running client. If it fails, the exe is started and the send
            // is retried with the extra flag set. Only when both fail is the message box shown.
            if (!ElledexControllerActivityManager.IPV7RunningClient.SendCopyToClipboard(number))
            {
                var control = ElledexControllerActivityManager.IPV7RunningClient.CreateWindowFromPath(IPV7ExePath);
                if (control && await ElledexControllerActivityManager.IPV7RunningClient.SendCopyToClipboard(number, true))
                    ;
                else
                {
                    ElledexControllerActivityManager.IPV7RunningClient.MessageBox("Es konnte keine Verbindung hergestellt werden");
                }
            }
        }
        catch(Exception e)
        {
            MessageAndExceptionsExtensions.ShowWithoutThrowException(e, this.Application, "Fehler im IPV7");

            // The presaved call is removed so a failed attempt leaves no record. Failures while
            // deleting are ignored.
            if (phoneCall != null)
            {
                try
                {
                    phoneCall.Delete();
                    this.ObjectSpace.CommitChanges();
                }
                catch
                {
                    //ignore
                }
            }
        }
    }

    private void NewCall_Execute(object sender, SingleChoiceActionExecuteEventArgs e)
    {
        try
        {
            // If the commit throws, for example on a conflict, no call is started.
            this.ObjectSpace.CommitChangesWithConflictCheck(this.CurrentObject, this.Frame);
        }
        catch(Exception ex)
        {
            return;
        }

        StartNewCall(e);
    }

    /// <summary>
    /// Subclasses read e.SelectedChoiceActionItem to decide which number to dial.
    /// </summary>
    protected abstract void StartNewCall(SingleChoiceActionExecuteEventArgs e);
}
