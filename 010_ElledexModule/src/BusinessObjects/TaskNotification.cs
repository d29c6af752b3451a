/*
 * Persists a reminder that belongs to a task and a user and is exposed to XAF notifications
 * through ISupportNotifications. Assigning a task derives the first alarm time from its due date.
 * A repeat interval is anchored at IntervalStart, and GetNextAlarmTime asks
 * ReminderIntervalCalculator for the next occurrence after the current alarm or the present time,
 * bounded by IntervalEnd. Dismiss advances to that occurrence and Postpone moves the alarm to a
 * chosen time. Both go through MoveAlarmTime so that the AlarmTime setter keeps the anchor instead
 * of resetting it.
 */
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Model;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.Base.General;
using DevExpress.Xpo;
using Elledex.Module.BusinessObjects.BaseObjects;
using Elledex.Module.BusinessObjects.MasterData;
using System;
using System.ComponentModel;

namespace Elledex.Module.BusinessObjects
{
    /// <summary>
    /// With deferred deletion off, rows are removed from the table instead of being marked as
    /// deleted.
    /// </summary>
    [DeferredDeletion(false)]
    [XafDisplayName("Erinnerung")]
    [ImageName("TaskNotification")]
    public class TaskNotification : CUBaseObject, ISupportNotifications
    {
        private Task _task;
        private ApplicationUser _user;
        private bool _isPostponed;
        private DateTime? _alarmTime;
        private ReminderInterval _interval;
        private DateTime? _intervalStart;
        private DateTime? _intervalEnd;
        /// <summary>
        /// This flag is true only while MoveAlarmTime runs.
        /// </summary>
        private bool _isAlarmTimeMovedByReminder;

        public TaskNotification(Session session) : base(session) { }

        public override void AfterConstruction()
        {
            base.AfterConstruction();
            // The user defaults to the creator.
            User = CreatedBy;
        }

        [Association("Task-TaskNotifications"),
            ModelDefault("AllowEdit", "False"), VisibleInListView(false), VisibleInDetailView(false)]
        public Task Task
        {
            get => _task;
            set
            {
                SetPropertyValue(nameof(Task), ref _task, value);
                if (!IsLoading && !IsSaving && value != null)
                {

                    // Example: a due time of 06:30 gives an alarm at 08:00 on the due day, 14:00
                    // stays 14:00, and a date without a time gives 08:00. Without a due date the
                    // alarm is one hour from now.
                    if (value.DueDate.HasValue)
                    {
                        var due = value.DueDate.Value;
                        var time = due.TimeOfDay;
                        if (time.Hours < 8)
                        {
                            time = new TimeSpan(8, 00, 00);
                        }
                        AlarmTime = due.Date.Add(time);
                    }
                    else
                    {
                        AlarmTime = DateTime.Now.AddHours(1);
                    }
                }
            }
        }

        [XafDisplayName("Erinnerungszeit"), ModelDefault("DisplayFormat", "g"), ModelDefault("EditMask", "g"),
            DevExpress.Xpo.OptimisticLockingIgnored]
        public DateTime? AlarmTime
        {
            get => _alarmTime;
            set
            {
                // Clearing the alarm also clears the postponed flag.
                if (!value.HasValue) IsPostponed = false;
                SetPropertyValue(nameof(AlarmTime), ref _alarmTime, value);
                // Edits from the user or from the Task setter move the interval anchor to the new
                // alarm. Moves made by Dismiss or Postpone do not.
                if (!IsLoading && !IsSaving && !_isAlarmTimeMovedByReminder)
                {
                    IntervalStart = value;
                }
            }
        }

        [XafDisplayName("Intervall"), ToolTip("Wiederholt die Erinnerung. Beim Schließen rückt sie auf den nächsten " +
            "Termin vor, statt gelöscht zu werden."), DevExpress.Xpo.OptimisticLockingIgnored]
        public ReminderInterval Interval
        {
            get => _interval;
            set
            {
                SetPropertyValue(nameof(Interval), ref _interval, value);
                // Turning on an interval without an anchor takes the current alarm time as the
                // anchor.
                if (!IsLoading && !IsSaving
                    && value != ReminderInterval.None
                    && !IntervalStart.HasValue)
                {
                    IntervalStart = AlarmTime;
                }
            }
        }

        [XafDisplayName("Ende"), ToolTip("Letzter Tag der Wiederholung. Leer: ohne Ende."),
            ModelDefault("DisplayFormat", "d"), ModelDefault("EditMask", "d"),
            DevExpress.Xpo.OptimisticLockingIgnored]
        public DateTime? IntervalEnd
        {
            get => _intervalEnd;
            // Only the date part is stored, so the end day itself is still allowed when compared
            // with next.Value.Date.
            set => SetPropertyValue(nameof(IntervalEnd), ref _intervalEnd, value?.Date);
        }

        [Browsable(false), DevExpress.Xpo.OptimisticLockingIgnored]
        public DateTime? IntervalStart
        {
            get => _intervalStart;
            set => SetPropertyValue(nameof(IntervalStart), ref _intervalStart, value);
        }

        [XafDisplayName("Benutzer")]
        [DevExpress.Xpo.OptimisticLockingIgnored]
        public ApplicationUser User
        {
            get { return _user; }
            set { SetPropertyValue(nameof(User), ref _user, value); }
        }

        /// <summary>
        /// Both aliases feed the notification contract: the Oid is the identifier and the task
        /// subject is the message.
        /// </summary>
        [PersistentAlias("Oid"), Browsable(false)]
        public object UniqueId { get { return EvaluateAlias(nameof(UniqueId)); } }

        [PersistentAlias("Task.Subject"), Browsable(false)]
        public string NotificationMessage { get { return EvaluateAlias(nameof(NotificationMessage)) as string; } }

        [Browsable(false), DevExpress.Xpo.OptimisticLockingIgnored]
        public bool IsPostponed
        {
            get => _isPostponed;
            set => SetPropertyValue(nameof(IsPostponed), ref _isPostponed, value);
        }

        /// <summary>
        /// Nächster Alarmzeitpunkt nach dem Intervall, oder <c>null</c>, wenn kein Intervall
        /// gesetzt ist oder die Wiederholung nach dem Ende läge.
        /// </summary>
        public DateTime? GetNextAlarmTime(DateTime now)
        {
            if (Interval == ReminderInterval.None)
            {
                return null;
            }

            // When no anchor has been set yet, the current alarm time serves as the anchor.
            var start = IntervalStart ?? AlarmTime;
            if (!start.HasValue)
            {
                return null;
            }

            // The search starts after the later of the alarm and now. This skips occurrences that
            // were missed and avoids returning a future alarm again. A null AlarmTime makes the
            // comparison false, so now is used.
            var after = AlarmTime > now
                ? AlarmTime.Value
                : now;
            var next = ReminderIntervalCalculator.GetNextOccurrence(
                start.Value, Interval, after);
            // Example: if the next occurrence falls on the day after IntervalEnd, the result is
            // null; if it falls on the end day itself, it is kept.
            return next.HasValue && IntervalEnd.HasValue && next.Value.Date > IntervalEnd.Value
                ? null
                : next;
        }

        /// <summary>Schließen: rückt auf das nächste Intervall vor, oder <c>false</c>,
        /// wenn nichts folgt.</summary>
        public bool Dismiss(DateTime now)
        {
            var next = GetNextAlarmTime(now);
            if (!next.HasValue)
            {
                // False tells the caller that no occurrence follows; the alarm and the flags stay
                // unchanged.
                return false;
            }

            MoveAlarmTime(next);
            IsPostponed = false;
            return true;
        }

        public void Postpone(DateTime until)
        {
            // The anchor is fixed before moving, so later occurrences follow the original schedule
            // and not the postponed time.
            if (Interval != ReminderInterval.None && !IntervalStart.HasValue)
            {
                IntervalStart = AlarmTime;
            }

            MoveAlarmTime(until);
            IsPostponed = true;
        }

        private void MoveAlarmTime(DateTime? value)
        {
            // The finally block resets the flag even if the setter throws, so later user edits
            // update the anchor again.
            _isAlarmTimeMovedByReminder = true;
            try
            {
                AlarmTime = value;
            }
            finally
            {
                _isAlarmTimeMovedByReminder = false;
            }
        }
    }
}
