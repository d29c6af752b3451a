/*
 * Changes the text shown for each appointment in a scheduler list view of events, based on the
 * business object behind it. When the view's controls are created, it registers two custom field
 * mappings on the scheduler storage and hooks InitAppointmentDisplayText. That handler finds the
 * business object at the same position in the storage's data source list and rewrites the text.
 * Errors in either step are saved and do not propagate.
 */
using System;
using System.Collections;

using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Scheduler.Win;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Persistent.BaseImpl.PermissionPolicy;
using DevExpress.XtraScheduler;

using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;

using Appointment = Elledex.Module.BusinessObjects.Appointment;

namespace Elledex.Module.Win.Controllers
{
    /// <summary>
    /// Ergänzt den Terminkalender um objektbezogene Anzeigetexte:
    /// Vorgänge mit [V], Termine in der Ressourcenansicht aller Termine mit [ZN] sowie sonst den Benutzer des Termins in eckigen Klammern.
    /// </summary>
    public class EventSchedulerListViewCaptionController : BusinessObjectListViewController<Event>
    {
        public EventSchedulerListViewCaptionController()
        {
            TargetViewType = ViewType.ListView;
        }

        protected override void OnViewControlsCreated()
        {
            base.OnViewControlsCreated();
            try
            {
                // Only a SchedulerListEditor provides a SchedulerControl; with any other editor,
                // nothing is hooked.
                SchedulerControl control = View.Editor is SchedulerListEditor editor ? editor.SchedulerControl : null;
                if (control != null)
                {
                    SchedulerStorage storage = control.Storage;
                    storage.Appointments.CustomFieldMappings.Add(new AppointmentCustomFieldMapping("ObjectType", "ObjectType"));
                    // Maps the custom field "UserName" to the member path "User.UserName" of the
                    // business object.
                    storage.Appointments.CustomFieldMappings.Add(new AppointmentCustomFieldMapping("UserName", $"{nameof(Appointment.User)}.{nameof(PermissionPolicyUser.UserName)}"));
                    control.InitAppointmentDisplayText += Scheduler_InitAppointmentDisplayText;
                }
            }
            catch (Exception ex)
            {
                ex.Save();
            }
        }

        private void Scheduler_InitAppointmentDisplayText(object sender, AppointmentDisplayTextEventArgs e)
        {
            try
            {
                var storage = (View.Editor as SchedulerListEditor)?.SchedulerControl?.Storage;
                if (storage == null)
                {
                    return;
                }
                // The appointment's position in the storage is used as the index into the data
                // source list, so both must keep the same order.
                int index = storage.Appointments.Items.IndexOf(e.Appointment);
                if (index < 0)
                {
                    return;
                }
                var source = ((PersistentObjectStorage<DevExpress.XtraScheduler.Appointment>)storage.Appointments).DataSource as IList;
                if (source == null || index >= source.Count)
                {
                    return;
                }
                object businessObject = source[index];
                string subject = e.Appointment.Subject;
                // A blank subject leaves the scheduler's default text unchanged.
                if (subject.IsEmptyOrWhiteSpace())
                {
                    return;
                }

                string text = subject;
                switch (businessObject)
                {
                    case Task _:
                        text = $"[V]: {subject}";
                        break;
                    // This case must come before the general Appointment case, so in the
                    // all-appointments resource editor or a subclass of it, the user prefix is
                    // replaced by "[ZN]".
                    case Appointment appointment when View is { Editor: var editor } && typeof(Win.Editors.SchedulerListEditorRessourcesAllAppointments).IsAssignableFrom(editor.GetType()):
                        text = $"[ZN]: {subject}";
                        break;
                    case Appointment appointment:
                        {
                            string userName = (appointment.User as PermissionPolicyUser)?.UserName;
                            // With user "admin" and subject "Meeting", the text becomes "[admin] -
                            // Meeting"; with no user name, only the subject is shown.
                            text = userName.IsNotEmptyOrWhiteSpace() ? $"[{userName}] - {subject}" : subject;
                        }
                        break;
                    default:
                        text = subject;
                        break;
                }
                e.Text = text;
            }
            catch (Exception ex)
            {
                // A failure is saved, and e.Text stays as it was because it is assigned only at
                // the end.
                ex.Save();
            }
        }
    }
}
