/*
 * Scheduler list editor for Event views, registered but not as the default, that hands its base
 * class a fixed list of four event types: Task, Appointment365, Appointment and Absence.
 */
using System;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Model;

namespace Elledex.Module.Win.Editors {
    [ListEditor(typeof(DevExpress.Persistent.BaseImpl.Event), false)]
    public class SchedulerListEditorRessourcesAllAppointments : SchedulerListEditorRessources {
        public SchedulerListEditorRessourcesAllAppointments(IModelListView info)
            : base(info) {
        }
        static readonly Type[] eventTypes = new Type[] {
            typeof(BusinessObjects.Task),
            typeof(BusinessObjects.Appointment365),
            typeof( BusinessObjects.Appointment),
            typeof(BusinessObjects.Absence),
        };
        protected override Type[] EventTypes => eventTypes;
    }
}
