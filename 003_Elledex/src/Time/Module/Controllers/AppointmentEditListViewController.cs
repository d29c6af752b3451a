/*
 * Adds an Edit-category choice action to appointment list views that sets the billing status of
 * every selected appointment at once. The constructor fills the action's items from the
 * AppointmentBillingStatus enum, with Approved first. Picking an item runs the execute handler,
 * which reads the enum value back from the item's Data, writes it to each selected appointment,
 * commits and refreshes the view. The controller ties its activation to SetActive<TimeModule>.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Xpo;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Utils;
using DevExpress.Persistent.Base;
using DevExpress.Xpo;
using System;
using System.Collections;
using System.Collections.Generic;
using DevExpress.ExpressApp.Updating;
using DevExpress.Data.Filtering;

namespace Elledex.Time.Module.Controllers;

using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.BusinessObjects.Config;

public class AppointmentEditListViewController : BusinessObjectListViewController<Appointment>
{
	private SingleChoiceAction SetBillingStatusAction;

	public AppointmentEditListViewController()
    {
		// ItemIsOperation makes each choice item run Execute directly rather than act as a stored
		// selection.
		this.SetBillingStatusAction = new SingleChoiceAction(this, this.GetActionID("SetBillingStatusAction"), PredefinedCategory.Edit)
		{
			Caption = "Abrechnungsstatus",
			ImageName = "Actions_CheckCircled",
			ItemType = SingleChoiceActionItemType.ItemIsOperation,
			ToolTip = "Den Status der markierten Termine setzen"
		};
		this.SetBillingStatusAction.Execute += this.SetBillingStatusAction_Execute;
		this.FillItemWithEnumValues(this.SetBillingStatusAction, typeof(AppointmentBillingStatus), AppointmentBillingStatus.Approved);
    }

	/// <summary>
	/// Puts firstvalue at the top, then every other enum value in EnumDescriptor order. Values are
	/// compared by ToString, so firstvalue is not added a second time. Each item's Data holds the
	/// enum value itself, which SetBillingStatusAction_Execute casts back. Example: with firstvalue
	/// Approved, the list starts with Approved, followed by the remaining members.
	/// </summary>
	private void FillItemWithEnumValues(SingleChoiceAction parentItem, Type enumType, object firstvalue)
	{
		try
		{
			EnumDescriptor enums = new EnumDescriptor(enumType);
			ChoiceActionItem lastused = new ChoiceActionItem(enums.GetCaption(firstvalue), firstvalue);
			lastused.ImageName = ImageLoader.Instance.GetEnumValueImageName(firstvalue);
			parentItem.Items.Add(lastused);
			foreach (object enumValue in enums.Values)
			{
				if (enumValue.ToString() != firstvalue.ToString())
				{
					ChoiceActionItem actionItem = new ChoiceActionItem(enums.GetCaption(enumValue), enumValue);
					actionItem.ImageName = ImageLoader.Instance.GetEnumValueImageName(enumValue);
					parentItem.Items.Add(actionItem);
				}
			}
		}
		catch (Exception ex)
		{
			ex.Save("", false, false);
		}
	}

	private void SetBillingStatusAction_Execute(object sender, SingleChoiceActionExecuteEventArgs e)
	{
		try
		{
			IObjectSpace objectSpace = this.View != null ? this.View.ObjectSpace : this.Application.CreateObjectSpace(typeof(Appointment));
			// Copies the selection into a separate list, so the loop works on a fixed snapshot.
			System.Collections.ArrayList markedAppointments = new System.Collections.ArrayList((System.Collections.ICollection)e.SelectedObjects);
			foreach (object markedAppointment in markedAppointments)
			{
				// GetObject maps each selected object into objectSpace, so the change is made on
				// the instance that objectSpace later commits.
				var appPersitent = (Appointment)objectSpace.GetObject(markedAppointment);
				appPersitent.BillingStatus = (AppointmentBillingStatus)e.SelectedChoiceActionItem.Data;
			}
			// One commit covers all selected appointments. The refresh then reloads the view's
			// object space, so the list shows the new statuses.
			objectSpace.CommitChanges();
			this.View.ObjectSpace.Refresh();
		}
		catch (Exception ex)
		{
			ex.ShowAndThrowUserFriendlyException("Es ist ein unerwarteter Fehler aufgetreten. Bitte starten Sie Elledex neu.", false);
		}
	}

	protected override void OnActivated()
	{
		base.OnActivated();
		this.SetActive<TimeModule>();
	}

	protected override void OnDeactivated()
	{
		base.OnDeactivated();
	}
}
