/*
 * Same as the all-appointments scheduler editor but without Task: its base class receives only
 * Appointment365, Appointment and Absence. It is registered for Event views, not as the default.
 */
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Model;
using System;

namespace Elledex.Module.Win.Editors {
    [ListEditor(typeof(DevExpress.Persistent.BaseImpl.Event), false)]
    public class SchedulerListEditorRessourcesAllAppointmentsWithOutTasks : SchedulerListEditorRessources {
        public SchedulerListEditorRessourcesAllAppointmentsWithOutTasks(IModelListView info)
            : base(info) {
        }
        static readonly Type[] eventTypes = new Type[] {
            typeof(BusinessObjects.Appointment365),
            typeof( BusinessObjects.Appointment),
            typeof(BusinessObjects.Absence),
        };
        protected override Type[] EventTypes => eventTypes;
    }
}
