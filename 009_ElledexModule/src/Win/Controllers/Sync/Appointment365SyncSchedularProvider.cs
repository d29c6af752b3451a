/*
 * Keeps one shared DevExpress SchedulerStorage, built on the first call to GetInstance and handed
 * back unchanged on every later call. Building it maps four custom appointment fields to the named
 * data members and maps resources by Oid and DisplayName. It then fills the resources with one
 * entry per ApplicationUser that exists at that moment.
 */
using DevExpress.ExpressApp;
using DevExpress.XtraScheduler;
using Elledex.Module.BusinessObjects.MasterData;

namespace Elledex.Module.Win.Controllers.Sync
{
    public class Appointment365SyncSchedularProvider
    {
        /// <summary>
        /// Null until the first GetInstance call, then fixed for the life of the process.
        /// </summary>
        private static Appointment365SyncSchedularProvider instance;

        public SchedulerStorage Storage { get; private set; }

        private Appointment365SyncSchedularProvider(XafApplication app)
        {
            Storage = new SchedulerStorage();
            // Each mapping pairs a custom-field name with a data member name on the bound
            // appointment objects.
            Storage.Appointments.CustomFieldMappings.Add(new AppointmentCustomFieldMapping("outlook365_calendar_id", "ForeignCalenderID"));
            Storage.Appointments.CustomFieldMappings.Add(new AppointmentCustomFieldMapping("outlook365_event_id", "ForeignID"));
            Storage.Appointments.CustomFieldMappings.Add(new AppointmentCustomFieldMapping("outlook365_event_ICalUId", "ForeignUniquePublicID"));
            Storage.Appointments.CustomFieldMappings.Add(new AppointmentCustomFieldMapping("outlook365_lastChangedUTC", "ForeignLastChangedDateTime"));
            Storage.Resources.Mappings.Id = "Oid";
            Storage.Resources.Mappings.Caption = "DisplayName";

            // The object space is disposed once the loop ends, so users added afterwards never
            // appear as resources.
            using (IObjectSpace objectSpace = app.CreateObjectSpace(typeof(ApplicationUser)))
            {
                foreach (ApplicationUser user in objectSpace.GetObjects<ApplicationUser>())
                {
                    Resource resource = Storage.CreateResource(user.Oid);
                    resource.Caption = user.DisplayName;
                    Storage.Resources.Add(resource);
                }
            }
        }

        /// <summary>
        /// The app argument is used only when the instance is first built; later calls ignore it.
        /// </summary>
        public static Appointment365SyncSchedularProvider GetInstance(XafApplication app)
        {
            if (instance == null)
                instance = new Appointment365SyncSchedularProvider(app);
            return instance;
        }
    }
}
