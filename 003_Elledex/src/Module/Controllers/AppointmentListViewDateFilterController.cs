/*
 * Adds four toolbar actions to root Appointment list views that narrow the list to the current or
 * the previous calendar month or quarter. Each action works out an inclusive first and last day
 * from today's date and passes them to ApplyPeriodFilter. That method writes one StartOn criterion
 * under a fixed key of the collection source, so a later click replaces the earlier period instead
 * of adding to it.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.Controllers.BaseControllers;
using System;

namespace Elledex.Module.Controllers {
    public class AppointmentListViewDateFilterController : BusinessObjectListViewController<Appointment> {
        public SimpleAction FilterCurrentMonth;
        public SimpleAction FilterLastMonth;
        public SimpleAction FilterCurrentQuarter;
        public SimpleAction FilterLastQuarter;

        /// <summary>
        /// Key in CollectionSource.Criteria; reusing it makes each period filter overwrite the
        /// previous one, while criteria stored under other keys stay in place.
        /// </summary>
        private const string PeriodCriteriaKey = "PeriodFilter";

        public AppointmentListViewDateFilterController() : base() {
            // Root only: the actions do not appear in list views nested inside a detail view.
            this.TargetViewNesting = Nesting.Root;

            FilterCurrentMonth = new SimpleAction(this, this.GetType().Name + ".FilterCurrentMonth", DevExpress.Persistent.Base.PredefinedCategory.Edit) {
                Caption = "Aktueller Monat",
                ImageName = "Action_Filter"
            };
            FilterCurrentMonth.Execute += (s, e) => ApplyCurrentMonth();

            FilterLastMonth = new SimpleAction(this, this.GetType().Name + ".FilterLastMonth", DevExpress.Persistent.Base.PredefinedCategory.Edit) {
                Caption = "Letzter Monat",
                ImageName = "Action_Filter"
            };
            FilterLastMonth.Execute += (s, e) => ApplyLastMonth();

            FilterCurrentQuarter = new SimpleAction(this, this.GetType().Name + ".FilterCurrentQuarter", DevExpress.Persistent.Base.PredefinedCategory.Edit) {
                Caption = "Aktuelles Quartal",
                ImageName = "Action_Filter"
            };
            FilterCurrentQuarter.Execute += (s, e) => ApplyCurrentQuarter();

            FilterLastQuarter = new SimpleAction(this, this.GetType().Name + ".FilterLastQuarter", DevExpress.Persistent.Base.PredefinedCategory.Edit) {
                Caption = "Letztes Quartal",
                ImageName = "Action_Filter"
            };
            FilterLastQuarter.Execute += (s, e) => ApplyLastQuarter();
        }

        private void ApplyCurrentMonth() {
            DateTime d = DateTime.Today;
            DateTime from = new DateTime(d.Year, d.Month, 1);
            // The first day plus one month minus one day gives the month's last day; for example,
            // month 2 of a leap year gives day 29.
            DateTime to = from.AddMonths(1).AddDays(-1);
            ApplyPeriodFilter(from, to);
        }

        private void ApplyLastMonth() {
            DateTime d = DateTime.Today;
            DateTime thisMonthStart = new DateTime(d.Year, d.Month, 1);
            DateTime from = thisMonthStart.AddMonths(-1);
            // The day before this month's first day is the previous month's last day, and
            // AddMonths(-1) on the first of January rolls back to December of the previous year.
            DateTime to = thisMonthStart.AddDays(-1);
            ApplyPeriodFilter(from, to);
        }

        private void ApplyCurrentQuarter() {
            DateTime d = DateTime.Today;
            int quarterIndex = (d.Month - 1) / 3; // 0..3
            // Month 8 gives index (8-1)/3 = 2, so the quarter starts in month 7.
            DateTime from = new DateTime(d.Year, quarterIndex * 3 + 1, 1);
            DateTime to = from.AddMonths(3).AddDays(-1);
            ApplyPeriodFilter(from, to);
        }

        private void ApplyLastQuarter() {
            DateTime d = DateTime.Today;
            int quarterIndex = (d.Month - 1) / 3;
            DateTime thisQuarterStart = new DateTime(d.Year, quarterIndex * 3 + 1, 1);
            // In months 1 to 3 the quarter starts in month 1, so three months back lands in
            // October of the previous year and the range ends on 31 December.
            DateTime from = thisQuarterStart.AddMonths(-3);
            DateTime to = from.AddMonths(3).AddDays(-1);
            ApplyPeriodFilter(from, to);
        }

        private void ApplyPeriodFilter(DateTime from, DateTime to) {
            // to is a midnight value, so the upper bound is the following midnight and is
            // exclusive; comparing with to itself would drop appointments that start during the
            // last day.
            var criteria = DevExpress.Data.Filtering.CriteriaOperator.Parse("StartOn >= ? AND StartOn < ?", from, to.AddDays(1));
            View.CollectionSource.Criteria[PeriodCriteriaKey] = criteria;
        }
    }
}
