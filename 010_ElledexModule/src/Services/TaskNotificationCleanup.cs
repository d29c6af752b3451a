/*
 * Counts and deletes one user's TaskNotification objects through XAF criteria. It can target
 * either the user's notifications for given tasks, or those that have no AlarmTime and are not
 * postponed. An empty task list returns 0 without a query. Delete loads the matches, deletes them,
 * commits the object space and returns how many it removed.
 */
using System;
using System.Collections.Generic;
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using Elledex.Module.BusinessObjects;

namespace Elledex.Module.Services
{
    public static class TaskNotificationCleanup
    {
        /// <summary>
        /// Matches on the Oid of the referenced User.
        /// </summary>
        static CriteriaOperator OwnCriteria(Guid userOid) =>
            new BinaryOperator(nameof(TaskNotification.User) + ".Oid", userOid);

        /// <summary>
        /// Duplicate task Oids are removed before the IN list is built.
        /// </summary>
        static CriteriaOperator OwnOfTasksCriteria(IEnumerable<Guid> taskOids, Guid userOid) =>
            CriteriaOperator.And(OwnCriteria(userOid),
                new InOperator(nameof(TaskNotification.Task) + ".Oid", taskOids.Distinct().ToArray()));

        /// <summary>Wie viele Meldungen diese Aufgaben beim Benutzer hinterlassen haben</summary>
        public static int CountOwn(IObjectSpace objectSpace, IReadOnlyCollection<Guid> taskOids, Guid userOid)
            => taskOids.Count == 0 ? 0 : objectSpace.GetObjectsCount(typeof(TaskNotification), OwnOfTasksCriteria(taskOids, userOid));

        /// <summary>Löscht die Meldungen dieser Aufgaben beim Benutzer</summary>
        public static int DeleteOwn(IObjectSpace objectSpace, IReadOnlyCollection<Guid> taskOids, Guid userOid)
            => taskOids.Count == 0 ? 0 : Delete(objectSpace, OwnOfTasksCriteria(taskOids, userOid));

        /// <summary>
        /// Löscht die Meldungen des Benutzers, die keine Fälligkeit haben und nicht zurückgestellt sind.
        /// </summary>
        public static int DeleteOwnOrphans(IObjectSpace objectSpace, Guid userOid) =>
            Delete(objectSpace, CriteriaOperator.And(OwnCriteria(userOid),
                new NullOperator(nameof(TaskNotification.AlarmTime)),
                new BinaryOperator(nameof(TaskNotification.IsPostponed), false)));

        /// <summary>
        /// CommitChanges saves every pending change of the object space, not only these deletions;
        /// when nothing matches, nothing is committed.
        /// </summary>
        static int Delete(IObjectSpace objectSpace, CriteriaOperator criteria)
        {
            var notifications = objectSpace.GetObjects<TaskNotification>(criteria).ToList();
            if (notifications.Count == 0)
            {
                return 0;
            }

            objectSpace.Delete(notifications);
            objectSpace.CommitChanges();
            return notifications.Count;
        }
    }
}
