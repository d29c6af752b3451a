/*
 * Changes double-click handling in task entry list views at any nesting level so that it opens the
 * object an entry refers to instead of the entry itself. The entry is reloaded into a new object
 * space, and its type decides the target: the linked task, the email draft, or the appointment in
 * a modal popup. Two virtual hooks let subclasses open email drafts or appointments another way,
 * and here neither does anything. Where e.Handled stays false, the default processing continues.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.XtraRichEdit.Import.OpenXml;
using DevExpress.ExpressApp.SystemModule;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using DevExpress.ExpressApp.Model;
using Elledex.Module.Controllers.BaseControllers;
using System;
using System.Threading.Tasks;

namespace Elledex.Module.Controllers;

public class TaskEntryDoubleClickController : DoubleClickController<TaskEntry>
{
	public TaskEntryDoubleClickController()
	{
		TargetViewNesting = Nesting.Any;
	}

	protected override void CustomProcessSelectedItem(object sender, CustomProcessListViewSelectedItemEventArgs e)
	{
		var objectSpace = this.Application.CreateObjectSpace(typeof(TaskEntry));
		// If the entry cannot be found in the new object space, the method returns without setting
		// Handled.
		var item = objectSpace.GetObject(CurrentObject);
		if (item.IsNull())
		{
			return;//bypass
		}
		switch (CurrentObject.Type)
		{
			case EntryType.Task:
				{
					if (item.TaskLink.IsNotNull())
					{
						// Task entries open the linked task. Without a link the default processing
						// is left alone.
						Application.CreateDetailView(item.TaskLink, e.InnerArgs);
						e.Handled = true;
					}
					break;
				}
			case EntryType.Email:
				{
					//E-Mail Entwürfe als E-Mail öffnen
					if (item.EmailDraftDocument.IsNotNull())
					{
						// The hook returns false here, so the draft opens in a new window as a
						// detail view in the new object space.
						if (TryOpenEmailDraftAsEmail(item) is false)
						{
							e.InnerArgs.ShowViewParameters.TargetWindow = TargetWindow.NewWindow;
							e.InnerArgs.ShowViewParameters.Context = TemplateContext.View;
							e.InnerArgs.ShowViewParameters.CreatedView = Application.CreateDetailView(objectSpace, item.EmailDraftDocument);
						}
						e.Handled = true;
					}
					break;
				}
			case EntryType.Appointment:
				{
					if (item.Appointment.IsNotNull())
					{
						e.InnerArgs.ShowViewParameters.TargetWindow = TargetWindow.NewModalWindow;
						e.InnerArgs.ShowViewParameters.Context = TemplateContext.PopupWindow;
						// Appointments open modally in the named timer detail view, in the same
						// object space as the reloaded entry.
						e.InnerArgs.ShowViewParameters.CreatedView = Application.CreateDetailView(objectSpace, "Appointment_Timer_DetailView", true, item.Appointment);
						//dock panel gibts hier nicht, auch wenn sie rauskommt
						e.InnerArgs.ShowViewParameters.Controllers.RemoveWhere(x => x.Name.ContainsEquivalenceTo("DockPanel"));
						//dialog controller hinzufügen, sonst kann der TimeActivity Wert nicht in eine Zeit umgesetzt werden
						var dc = Application.CreateController<DialogController>();
						dc.SaveOnAccept = true;
						e.InnerArgs.ShowViewParameters.Controllers.Add(dc);
						e.Handled = true;
					}
					else
					{
						// Without an appointment the hook is called, and since it does nothing
						// here, Handled stays false.
						OpenAppointmentWithProcessStart(e);
					}
					break;
				}
			default: break;
		}
	}

	protected virtual void OpenAppointmentWithProcessStart(CustomProcessListViewSelectedItemEventArgs args)
	{
		
	}

	protected virtual bool TryOpenEmailDraftAsEmail(TaskEntry entry)
	{
		return false;
	}
}
