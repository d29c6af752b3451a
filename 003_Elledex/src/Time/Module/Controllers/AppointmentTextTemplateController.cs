/*
 * Hooks TimerTextTemplate texts into appointment detail views through TextTemplateControllerBase.
 * This class only decides where a chosen text is written, and it activates itself through
 * SetActive<TimeModule>.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Xpo;
using DevExpress.ExpressApp.Actions;
using DevExpress.Xpo;
using DevExpress.Data.Filtering;

namespace Elledex.Time.Module.Controllers;

using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Controllers;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.BusinessObjects.Config;

public class AppointmentTextTemplateController : TextTemplateControllerBase<DetailView, Appointment, TimerTextTemplate>
{
	public AppointmentTextTemplateController()
	{
		
	}

	protected override void OnActivated()
	{
		base.OnActivated();
		this.SetActive<TimeModule>();
	}

	protected override void OnViewControlsCreated()
	{
		base.OnViewControlsCreated();
	}

	protected override void OnDeactivated()
	{
		base.OnDeactivated();
	}

	/// <summary>
	/// Appends the template text, after ToClearText, to the end of BillingText, keeping the
	/// existing text. A null BillingText simply becomes the new text. Nothing happens when there is
	/// no current object.
	/// </summary>
	public override void AddTextToObject(TextTemplateControllerBase<DetailView, Appointment, TimerTextTemplate>.TextTemplateBase txtToAdd, DevExpress.ExpressApp.Actions.SingleChoiceActionExecuteEventArgs e)
	{
		if (this.CurrentObject != null)
		{
			this.CurrentObject.BillingText += txtToAdd.Text.ToClearText();
		}
	}
}
