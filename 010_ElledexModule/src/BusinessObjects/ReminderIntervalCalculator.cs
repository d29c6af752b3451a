/*
 * Works out the next time a repeating reminder fires, strictly after a reference time and anchored
 * at a start time. GetNextOccurrence picks a day-step, month-step or workday helper for the
 * interval and returns null for any interval it does not handle. If the start is still in the
 * future, the day and month helpers return it unchanged.
 */
using System;

namespace Elledex.Module.BusinessObjects
{
    public static class ReminderIntervalCalculator
    {
        /// <summary>
        /// Berechnet das nächste Erinnerungsdatum, das strikt nach <paramref name="after"/> liegt.
        /// Gibt null zurück, wenn das Intervall keinem bekannten Wiederholungsintervall entspricht.
        /// </summary>
        public static DateTime? GetNextOccurrence(DateTime start, ReminderInterval interval, DateTime after)
        {
            return interval switch
            {
                ReminderInterval.Daily      => NextByDays(start, 1, after),
                ReminderInterval.Weekly     => NextByDays(start, 7, after),
                ReminderInterval.Biweekly   => NextByDays(start, 14, after),
                ReminderInterval.Workdays   => NextWorkday(start, after),
                ReminderInterval.Monthly    => NextByMonths(start, 1, after),
                ReminderInterval.Quarterly  => NextByMonths(start, 3, after),
                ReminderInterval.Yearly     => NextByMonths(start, 12, after),
                _                           => null
            };
        }

        private static DateTime NextByDays(DateTime start, int days, DateTime after)
        {
            if (start > after) return start;
            // Jumps close to the target and then steps forward. For example, with start Jan 1
            // 10:00, a step of 7 days and after Jan 20 12:00, n = 2 gives Jan 15 10:00, and one
            // more step gives Jan 22 10:00.
            int n = (int)((after - start).TotalDays / days);
            DateTime next = start.AddDays(n * days);
            while (next <= after) next = next.AddDays(days);
            return next;
        }

        private static DateTime NextByMonths(DateTime start, int months, DateTime after)
        {
            if (start > after) return start;
            int totalIntervals = (after.Year - start.Year) * 12 + after.Month - start.Month;
            // One interval less is used so the jump never passes after, since the days of the
            // month can differ.
            int n = Math.Max(0, totalIntervals / months - 1);
            DateTime next = start.AddMonths(n * months);
            while (next <= after) next = start.AddMonths(++n * months);
            return next;
        }

        private static DateTime NextWorkday(DateTime start, DateTime after)
        {
            // Uses start's time of day on after's date and moves it one day on if it is not later
            // than after.
            DateTime candidate = start > after ? start : after.Date.Add(start.TimeOfDay);
            while (candidate <= after) candidate = candidate.AddDays(1);
            // Weekend days are then skipped, so a start that falls on a Saturday is also moved to
            // Monday.
            while (candidate.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday)
                candidate = candidate.AddDays(1);
            return candidate;
        }
    }
}
