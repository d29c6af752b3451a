/*
 * Configures the shared filter base for appointments. The active filter keeps every appointment
 * whose BillingStatus is not Billed, and the all-items filter also shows billed ones. The
 * overridden properties only supply captions, tooltips and the criteria text for the base class.
 * On activation the clear-filter action is switched off in scheduler editors. A view captioned
 * like the all-items filter then triggers the base's complete-filter action.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Xpo;
using DevExpress.ExpressApp.Actions;
using DevExpress.Xpo;
using System.Linq;
using System;
using DevExpress.ExpressApp.Updating;
using DevExpress.Data.Filtering;

namespace Elledex.Time.Module.Controllers;

using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.BusinessObjects.Config;

public class AppointmentFilterController : FilterExtendedControllerBase<Appointment>
{
	public const string Caption_All_Items_Const = "Alle Termine";

	public override string Caption_All_Items
	{
		get
		{
			return AppointmentFilterController.Caption_All_Items_Const;
		}
	}

	public override string Caption_Active_Items
	{
		get
		{
			return "Alle aktiven Termine";
		}
	}

	public override string ToolTip_All_Items
	{
		get
		{
			return "Zeigt auch abgerechnete Termine an.";
		}
	}

	public override string ToolTip_Active_Items
	{
		get
		{
			return "Zeigt nur alle aktiven (nicht abgerechneten) Termine an.";
		}
	}

	public override string AllActiveItems
	{
		get
		{
			// This is a criteria-language enum literal, giving the type name and then the member;
			// it compares against AppointmentBillingStatus.Billed.
			return "[BillingStatus] <> ##Enum#Elledex.Module.BusinessObjects.AppointmentBillingStatus,Billed#";
		}
	}

	public override string NameOfPropertyFromAllActiveItems
	{
		get
		{
			return nameof(Appointment.BillingStatus);
		}
	}
	public AppointmentFilterController()
	{
	}

	protected override void OnActivated()
	{
		base.OnActivated();
		if (!this.SetActive<TimeModule>()) { return; }
		try
		{
			// The editor is matched by its type name. Any exception during this check is ignored,
			// so activation continues.
			if (this.View.Editor.GetType().Name.Contains("SchedulerListEditor"))
			{
				this.ClearFilter.Active.SetItemValue("Disabled in Schedulers", false);
			}
		}
		catch
		{ }
		if (this.View.Caption == this.Caption_All_Items && this.SetFilterItemsActiveComplete.Caption == this.Caption_All_Items)
		{
			this.SetFilterItemsActiveComplete.DoExecute();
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

}
