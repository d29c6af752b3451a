using DevExpress.ExpressApp;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Helpers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using TaskItem = Elledex.Module.BusinessObjects.Task;
using Feiertag = Elledex.Module.Helpers.Feiertag;

namespace Elledex.Extensions;

public static class DueDateEditorHelper
{
    public static IEnumerable<DateTime> GetDatesInRange(DateTime startDate, DateTime endDate)
    {
        // Swapping lets callers pass the two dates in either order, and the range is still
        // produced forward.
        if (startDate > endDate)
        {
            var tmp = startDate;
            startDate = endDate;
            endDate = tmp;
        }

        // The end date is exclusive and whole days are counted from the full timestamps. For
        // example, start Mon 00:00 and end Wed 00:00 give Days = 2 and numberOfDays = 1, so Mon
        // and Tue are yielded. A start and end on the same day give Days = 0 and yield nothing.
        var numberOfDays = (endDate - startDate).Days - 1;
        for (DateTime date = startDate.Date; date <= startDate.Date.AddDays(numberOfDays); date = date.AddDays(1))
        {
            yield return date;
        }
    }

    #region GPT

    /// <summary>
    /// Erstellt die BlockedDates asynchron.
    /// </summary>
    private static Task<ConcurrentBag<DateTime>> BuildBlockedDatesAsync(XafApplication application, ApplicationUser user, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            // Cancellation is checked before the object space is opened, so a cancelled load does
            // no query.
            cancellationToken.ThrowIfCancellationRequested();

            var blockedDates = new ConcurrentBag<DateTime>();

            using (var calendarObjectSpace = application.CreateObjectSpace<DevExpress.Persistent.BaseImpl.Event>())
            {
                // Today is captured once so the query filter uses a single reference day.
                var today = DateTime.Today;

                // serverseitig: nur relevante Events
                var calendarEventsQuery = calendarObjectSpace.GetObjectsQuery<DevExpress.Persistent.BaseImpl.Event>()
                    .Where(x =>
                        x.AllDay == true &&
                        x.Status > 1 &&
                        (x.StartOn.Date >= today ||
                         x.StartOn.Date < today && x.EndOn.Date > today)); // Mehrtagesereignis, das heute beginnt oder schon angefangen hat

                // grob nach ResourceId eingrenzen (SQL)
                var filteredEvents = calendarEventsQuery
                    .Select(x => new { x.StartOn, x.EndOn, x.ResourceId })
                    .ToArray() // einmal in den Speicher ziehen, um dann speicherbasiert weiterzumachen
                    .Where(x => x.ResourceId != null && x.ResourceId.Contains(user.Oid.ToString(), StringComparison.OrdinalIgnoreCase)); // Snapshot ok

                // = entsprechende Tage bilden
                var allDates = filteredEvents
                    .SelectMany(x => GetDatesInRange(x.StartOn, x.EndOn));

                // = distinct (nach speicher) 
                foreach (var date in allDates.Distinct())
                {
                    // Distinct removes days covered by several events before they go into the bag,
                    // which has no duplicate check of its own.
                    cancellationToken.ThrowIfCancellationRequested();
                    blockedDates.Add(date.Date);
                }
            }

            return blockedDates;
        }, cancellationToken);
    }

    /// <summary>
    /// Erstellt die ListCounts asynchron.
    /// </summary>
    private static Task<ConcurrentDictionary<DateTime, int>> BuildListCountsAsync(XafApplication application, ApplicationUser user, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            var listCounts = new ConcurrentDictionary<DateTime, int>();

            // zusätzliche Einstellungen
            var useTotalWorkTarget = GlobalConfig.Instance.DueDateBlockerUseTotalWorkTarget;
            // The Oid is copied out so the query expression does not hold on to the user object.
            var userOid = user.Oid;

            using (var xpObjectSpace = application.CreateObjectSpace(typeof(TaskItem)))
            {
                // Tasks assigned to the shared "all" user also load every user's days. When that
                // user does not exist, the null check drops the condition.
                var userAllOid = xpObjectSpace.FirstOrDefault<ApplicationUser>(x => x.UserName == MiscellaneousExtensions.UserAll)?.Oid;

                // Die Q-Funktion serverseitig (WHERE/GROUP BY/COUNT/SUM)
                var baseQuery = xpObjectSpace.GetObjectsQuery<TaskItem>()
                    .Where(x => (x.User.Oid == userOid || (userAllOid != null && x.User.Oid == userAllOid))
                        && !x.DateCompleted.HasValue && x.DueDate!.Value.Date > DateTime.Now.Date); // DueDate ist gesetzt

                // Minute mode projects on the server and groups in memory. TotalWorkTarget minutes
                // are summed per day and truncated to int.
                if (useTotalWorkTarget)
                {
                    // S-Funktion: Summiere TotalWorkTarget (serverseitig projektionieren, dann im Speicher gruppieren)
                    var partial = baseQuery
                        .Select(x => new { Date = x.DueDate!.Value.Date, x.TotalWorkTarget })
                        .ToArray()
                        .GroupBy(x => x.Date, (date, group) => new
                        {
                            Key = date,
                            Sum = (int)group.Sum(y => y.TotalWorkTarget.TotalMinutes)
                        });

                    foreach (var item in partial.ToArray())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Keys come from GroupBy, so they are distinct and TryAdd always succeeds.
                        listCounts.TryAdd(item.Key, item.Sum);
                    }
                }
                else
                {
                    // Q-Funktion: Zähle Einträge (GROUP BY in SQL)
                    var grouped = baseQuery
                        .GroupBy(x => x.DueDate!.Value.Date)
                        .Select(g => new { Key = g.Key, Count = g.Count() });

                    // Count mode lets the database do the grouping and counting.
                    foreach (var item in grouped.ToArray())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        listCounts.TryAdd(item.Key, item.Count);
                    }
                }
            }

            return listCounts;
        }, cancellationToken);
    }

    /// <summary>
    /// Berechnet die Anzahl bzw. die Summe der Arbeitsminuten bis einschließlich heute asynchron.
    /// </summary>
    public static Task<int> CalculateCountUntilTodayAsync(XafApplication application, ApplicationUser user, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            var useTotalWorkTarget = GlobalConfig.Instance.DueDateBlockerUseTotalWorkTarget;
            var userOid = user.Oid;

            using (var xpObjectSpace = application.CreateObjectSpace(typeof(TaskItem)))
            {
                var userAllOid = xpObjectSpace.FirstOrDefault<ApplicationUser>(x => x.UserName == MiscellaneousExtensions.UserAll)?.Oid;

                // gleiche Basis wie oben
                var baseQuery = xpObjectSpace.GetObjectsQuery<TaskItem>()
                    .Where(x => (x.User.Oid == userOid || (userAllOid != null && x.User.Oid == userAllOid))
                        && !x.DateCompleted.HasValue && x.DueDate!.Value.Date <= DateTime.Now.Date); // DueDate ist gesetzt

                if (useTotalWorkTarget)
                {
                    // Q-Funktion: Summe der TotalWorkTarget
                    // Serverseitig projizieren, dann im Speicher aufsummieren
                    var projected = baseQuery
                        .Select(x => x.TotalWorkTarget) // TimeSpan-Projektion
                        .ToArray();

                    cancellationToken.ThrowIfCancellationRequested();
                    // Each task's minutes are truncated to int before summing.
                    return projected.Sum(x => (int)x.TotalMinutes);
                }
                else
                {
                    // Q-Funktion: Anzahl der Einträge
                    cancellationToken.ThrowIfCancellationRequested();
                    // Count mode returns the number of open tasks due today or earlier.
                    return baseQuery.Count();
                }
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Lädt listCounts und BlockedDates asynchron - Gesamtmethode.
    /// </summary>
    public static async Task<(ConcurrentBag<DateTime> DueDateBlockerBlockedDates, ConcurrentDictionary<DateTime, int> DueDateBlockerListCounts)> LoadDueDateDataAsync(XafApplication application, ApplicationUser currentUser, CancellationToken ct = default)
    {
        // This object space is used only to resolve the user. Each builder creates its own object
        // space because they run on other threads.
        using var os = application.CreateObjectSpace(typeof(TaskItem));

        var user = ResolveUser(os, currentUser);
        // An unresolvable user gives empty collections, so every future day rates as free.
        if (user == null)
        {
            return (new ConcurrentBag<DateTime>(), new ConcurrentDictionary<DateTime, int>());
        }

        try
        {
            // Tasks starten
            var blockedTask = BuildBlockedDatesAsync(application, user, ct);
            var listCountsTask = BuildListCountsAsync(application, user, ct);
            var untilTodayTask = CalculateCountUntilTodayAsync(application, user, ct);

            // All three queries run in parallel, each on its own object space. They must all
            // finish before any Result is read, and cancellation of any of them ends up in the
            // catch below.
            await Task.WhenAll([blockedTask, listCountsTask, untilTodayTask]);

            var blockedDates = blockedTask.Result ?? new ConcurrentBag<DateTime>();
            var listCounts = listCountsTask.Result ?? new ConcurrentDictionary<DateTime, int>();
            // BuildListCountsAsync only covers due dates after today. The today key is therefore
            // never present before this line, and it takes the total of every open task due today
            // or earlier, overdue ones included.
            listCounts.TryAdd(DateTime.Now.Date, untilTodayTask.Result);

            return (blockedDates, listCounts);
        }
        catch (OperationCanceledException)
        {
            // gewünscht: keine Ausnahme, keine Details
            return (new ConcurrentBag<DateTime>(), new ConcurrentDictionary<DateTime, int>());
        }
    }

    private static int GetCountOrPercentage(ConcurrentDictionary<DateTime, int> listCounts, DateTime dateToCheck, int workingTimeMinutes = 480)
    {
        if (listCounts == null)
            return 0;

        bool DueDateBlockerUseTotalWorkTarget = GlobalConfig.Instance.DueDateBlockerUseTotalWorkTarget;
        if (listCounts.TryGetValue(dateToCheck.Date, out int count))
        {
            // In minute mode the stored value is minutes and is turned into a percentage. In count
            // mode it is returned unchanged, so thresholds must match the mode.
            if (DueDateBlockerUseTotalWorkTarget)
            {
                // Tage, an denen nicht gearbeitet wird, immer lückenlos
                if (dateToCheck.DayOfWeek == DayOfWeek.Saturday || dateToCheck.DayOfWeek == DayOfWeek.Sunday)
                    return 0;

                // Division durch 0
                if (workingTimeMinutes == 0)
                    return 0;

                // The percentage is the planned minutes relative to the working day. For example,
                // 240 minutes / 480 gives 50. Values above 100 are possible.
                return Convert.ToInt32(((double)count / (double)workingTimeMinutes) * 100d);
            }
            return count;
        }
        return 0;
    }

    /// <summary>
    /// Prüft, ob ein Tag gesperrt ist, weil es ThresholdFullCapacity überschreitet bzw. BlockFullCapacity an ist
    /// </summary>
    /// <param name="blockedDates"></param>
    /// <param name="listCounts"></param>
    public static bool IsDayBlockedAliasDisabled(DateTime date, ConcurrentBag<DateTime> blockedDates, ConcurrentDictionary<DateTime, int> listCounts)
    {
        // nichts sperren, wenn die Vollauslastung nicht blockiert werden soll
        if (!GlobalConfig.Instance.DueDateBlockerBlockFullCapacity)
            return false;

        // Any exception makes the day count as not blocked.
        try
        {
            // This compares the task count, or in minute mode the percentage, as GetDayInfo does. It
            // uses a strict greater-than, while GetDayInfo rates a day red from ">=" on the count
            // or percentage.
            int value = GlobalConfig.Instance.DueDateBlockerThresholdFullCapacity;

            // gesperrt: Samstag, Sonntag = Wochenende
            if (date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday)
                return true;

            // gesperrt: Feiertagsgesetz
            if (date.IsFeiertag(Feiertag.Bundesland.Alle))
                return true;

            // gesperrt: durch Serienereignis
            if (blockedDates != null && blockedDates.Contains(date.Date))
                return true;

            // gesperrt: wenn Maximaler Belegung reschritten wird
            if (listCounts != null && GetCountOrPercentage(listCounts, date) > value)
                return true;
            
        }
        catch (Exception)
        {
            // wir wollen hier keinen Stress und auch kein LogFile/XafLog, denn zu häufig und wenig reproduzierbar
        }
        return false;
    }

    /// <summary>
    /// Berechnet den nächsten freien Tag ausgehend vom ersten zu prüfenden Datum
    /// </summary>
    private static DateTime GetNextFreeDay(Func<DateTime, bool> isBlockedFunc, DateTime checkUntilDate, DateTime firstDateToCheck = default)
    {
        var freeDate = firstDateToCheck; // ausgehend vom Fälligkeitsdatum
        // Unset or pre-2000 start dates fall back to today. freeDate is overwritten inside the
        // loop before it is used.
        if (firstDateToCheck == default || firstDateToCheck < new DateTime(2000, 01, 01))
            firstDateToCheck = DateTime.Today;

        try
        {
            // day runs from 0 to 60, so at most 61 consecutive days are checked, starting with the
            // start date itself.
            int day = -1;
            do
            {
                day++; // day wird bei jedem Schleifendurchlauf inkrementiert
                freeDate = firstDateToCheck.AddDays(day); // bei jedem Durchlauf um einen Tag nach vorne
                DateTime anotherDay = freeDate.Date; // Reset der Uhrzeit auf 00:00:00

                // wenn checkUntilDate überschritten ist, kommt das eigene Datum
                if (checkUntilDate.Date < anotherDay)
                {
                    // Once the scan passes checkUntilDate, the caller's start date, with its time
                    // kept, is returned instead of a free day.
                    freeDate = firstDateToCheck; // eigenes Datum
                    return freeDate;
                }
                else
                {
                    // der erste freie Tag ist lückenlos
                    if (!isBlockedFunc(anotherDay))
                    {
                        // A free day is returned without its time, unlike the fallback results.
                        freeDate = firstDateToCheck.AddDays(day).Date; // eigenes Datum + Anzahl zu addierender Tage
                        return freeDate;
                    }
                }
            } while (day < 60); // das erste, das zutrifft
        }
        catch (Exception)
        {
        }
        // kein freier Tag gefunden: eigenes Datum
        return firstDateToCheck;
    }

    /// <summary>
    /// Ermittle das nächste freie Datum von base.Date + FirstDateToCheck
    /// </summary>
    /// <returns></returns>
    public static DateTime GetNextFreeDayFromData(ConcurrentDictionary<DateTime, int> listCounts, ConcurrentBag<DateTime> blockedDates, TaskItem currentTask, DateTime checkUntilDate, DateTime firstDateToCheck = default)
    {
        // Past, orange and free days count as usable. Only blocked, weekend/holiday and red days
        // are skipped.
        return GetNextFreeDay((date) =>
        {
            // wir suchen erst den nächsten roten Tag (=blockiert), hierzu sind zusätzliche Informationen aus der Datenbank (Anzahl bzw. Serienereignis) notwendig
            var dayInfo = GetDayInfo(date, listCounts, blockedDates, currentTask?.DueDate);
            return dayInfo.State == DueDateState.Blocked || dayInfo.State == DueDateState.DisabledOrHoliday || dayInfo.State == DueDateState.Red;
        }, checkUntilDate, firstDateToCheck);
    }

    /// <summary>
    /// Liefert alle Informationen, um den DayInfoState mit Farbe, Durchstreichung, Icon etc. darzustellen.
    /// </summary>
    public static DayInfo GetDayInfo(DateTime date, ConcurrentDictionary<DateTime, int> listCounts, ConcurrentBag<DateTime> blockedDates, DateTime? dueDateOfTask = null)
    {
        var dayInfo = new DayInfo
        {
            Date = date.Date
        };

        try
        {
            // Vergangenheit
            if (date.Date < DateTime.Now.Date)
            {
                dayInfo.State = DueDateState.Past;
                return dayInfo;
            }

            // Belegung (evtl. Prozent vom täglichen Arbeitspensum)
            dayInfo.CountOrPercentage = GetCountOrPercentage(listCounts, date);

            // Heute
            dayInfo.IsToday = date.Date == DateTime.Now.Date;
            dayInfo.IsDueDateOfTask = dueDateOfTask.HasValue && dueDateOfTask.Value.Date == date.Date;

            // Wochenende/Feiertag
            if (date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday || date.IsFeiertag(Feiertag.Bundesland.Alle))
            {
                dayInfo.State = DueDateState.DisabledOrHoliday;
                dayInfo.Strikeout = GlobalConfig.Instance.DueDateBlockerBlockFullCapacity;
                return dayInfo;
            }

            var orange = GlobalConfig.Instance.DueDateBlockerThresholdOrange;
            var red = GlobalConfig.Instance.DueDateBlockerThresholdFullCapacity;
            var blockFullCapacity = GlobalConfig.Instance.DueDateBlockerBlockFullCapacity;

            // Blockiert
            if (blockedDates != null && blockedDates.Contains(date.Date))
            {
                dayInfo.State = DueDateState.Blocked;
                dayInfo.Strikeout = blockFullCapacity;
                return dayInfo;
            }

            // Rot: Max. (nur blocken, wenn Checkbox aktiviert ist)
            if (dayInfo.CountOrPercentage >= red)
            {
                dayInfo.State = DueDateState.Red;
                dayInfo.Strikeout = blockFullCapacity;
                return dayInfo;
            }

            // Orange
            if (dayInfo.CountOrPercentage >= orange)
            {
                dayInfo.State = DueDateState.Orange;
                return dayInfo;
            }

            // Grün
            dayInfo.State = DueDateState.Free;
        }
        catch (Exception)
        {
            // On any error the day falls back to free, so the picker never fails on a single day.
            dayInfo.State = DueDateState.Free;
        }

        return dayInfo;
    }

    private static ApplicationUser ResolveUser(IObjectSpace objectSpace, ApplicationUser user)
    {
        if (user == null)
            return null;

        // Any exception resolves to null, which makes LoadDueDateDataAsync return empty data.
        try
        {
            // Objekt im ObjectSpace nachladen (falls user von außerhalb kommt)
            user = objectSpace?.GetObject(user) ?? user;

            // The shared "all" user stands for the current user, so its own due dates are not used
            // as a personal schedule.
            if (user.UserName == MiscellaneousExtensions.UserAll)
            {
                // If no object space is available, null is returned here rather than the original
                // user.
                return objectSpace?.GetObject(user.GetCurrentUser());
            }
            else if (user.UserName.ContainsEquivalenceTo("Postausgang"))
            {
                // For an outbox account, the rest of the user name is taken as a last name, and
                // the first user with that last name is used. No match returns null.
                var lastName = user.UserName.Replace("Postausgang", "").Trim();
                return objectSpace?.FirstOrDefault<ApplicationUser>(x => x.LastName == lastName);
            }
        }
        catch (Exception)
        {
            // wir wollen hier keinen Stress und auch kein LogFile/XafLog, denn zu häufig und wenig reproduzierbar
            return null;
        }
        return user;
    }

    #endregion GPT
}
