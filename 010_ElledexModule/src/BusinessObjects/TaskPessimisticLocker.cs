/*
 * Keeps per-user lock records on tasks in their own table, with extensions to take, release, renew
 * and purge them. Each write opens a separate UnitOfWork, reloads the task and user by key there,
 * and commits at once. Locks older than one day count as stale: Lock removes them before taking a
 * lock, and Unlock removes them afterwards.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DevExpress.ExpressApp;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Xpo;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects.MasterData;

#pragma warning disable CA1416 // This call site is reachable on all platforms. Platform compatibility
namespace Elledex.Module.BusinessObjects
{
    [MapInheritance(MapInheritanceType.OwnTable)]
    [MemberDesignTimeVisibility(false)]
    [OptimisticLocking(false)]
    public class TaskPessimisticLocker : PessimisticLocker
    {
        [PersistentAlias("_Task")]  public Task Task => _Task;

        [Persistent("Task")] [NoForeignKey]  private Task _Task;

        public TaskPessimisticLocker(Session session) : base(session) { }

        public TaskPessimisticLocker(Session session, Task task, ApplicationUser holder) : base(session, holder)
        {
            _Task = task;
        }
    }

    public static class TaskPessimisticLockerExtensions
    {
        /// <summary>
        /// Queries the session the task belongs to, so the holder passed in should come from that
        /// same session, as Lock and Unlock arrange.
        /// </summary>
        public static async Task<TaskPessimisticLocker?> GetLocker(this Task task, ApplicationUser holder)
        {
             return await task.Session!.Query<TaskPessimisticLocker>().FirstOrDefaultAsync(x => x.Task == task && x.Holder == holder); 
        }

        /// <summary>
        /// A null task gives an empty sequence instead of a query.
        /// </summary>
        public static IEnumerable<TaskPessimisticLocker> GetLockers(this Task task)
        {
            return task?.Session.Query<TaskPessimisticLocker>().Where(x => x.Task == task) ?? Enumerable.Empty<TaskPessimisticLocker>();
        }

        public static async System.Threading.Tasks.Task Lock(this Task task, IDataLayer dataLayer)
        {
            await task.Lock(task.GetCurrentUser(), dataLayer);
        }

        /// <summary>
        /// If the holder already has a lock on the task, only its LockDate is refreshed, which
        /// keeps it out of the one-day purge. Otherwise a new locker is created. Both branches
        /// commit the separate unit of work immediately.
        /// </summary>
        public static async System.Threading.Tasks.Task Lock(this Task task, ApplicationUser holder, IDataLayer dataLayer)
        {
            if (task is null)
                return;

            await task.UnlockOldLocks(dataLayer);
           

            using var lockSession = new UnitOfWork(task.Session.DataLayer);
            var lockingTask = await lockSession.GetObjectByKeyAsync<Task>(task.Oid);
            if (lockingTask is null)
                return;

            // The holder is loaded again in the lock session, so the new locker and the query
            // refer to objects of one session.
            var lockingHolder = await lockSession.GetObjectByKeyAsync<ApplicationUser?>(holder.Oid);
            var locker = await lockingTask.GetLocker(lockingHolder);
            if (locker is null)
            {
                locker = new TaskPessimisticLocker(lockSession, lockingTask, lockingHolder);
                await lockSession.CommitChangesAsync();

            }
            else
            {
                locker.LockDate = DateTime.Now;
                await lockSession.CommitChangesAsync();
            }
        }

        public static async System.Threading.Tasks.Task Unlock(this Task task, IDataLayer dataLayer)
        {
            await task.Unlock(task.GetCurrentUser(), dataLayer);
        }

        public static async System.Threading.Tasks.Task Unlock(this Task task, ApplicationUser holder, IDataLayer dataLayer)
        {
            if (task is null)
                return;
            {
                using var lockSession = new UnitOfWork(dataLayer);
                var lockingTask = await lockSession.GetObjectByKeyAsync<Task>(task.Oid);
                if (lockingTask is null)
                    return;
                var lockingHolder = await lockSession.GetObjectByKeyAsync<ApplicationUser>(holder.Oid);
                var locker = await lockingTask.GetLocker(lockingHolder);
                if (locker is not null)
                {
                    locker.Delete();
                    await lockSession.CommitChangesAsync();
                }
            }
            await task.UnlockOldLocks(dataLayer);
        }

        public static void UnlockAllExceptCurrentUser(this Task task)
        {
            task.UnlockAllExceptHolder(task.GetCurrentUser());
        }

        /// <summary>
        /// Runs synchronously and deletes every lock on the task whose holder is not the given
        /// user. A null task or holder does nothing.
        /// </summary>
        public static void UnlockAllExceptHolder(this Task task, ApplicationUser holder)
        {
            if (task.IsNull() || holder.IsNull())
                return;

            using var lockSession = new UnitOfWork(task.Session.DataLayer);
            var lockingTask = lockSession.GetObjectByKey<Task>(task.Oid);
            if (lockingTask is null)
                return;

            // ToArray fixes the list before any Delete, so the query is not enumerated while its
            // results are being removed.
            foreach (var x in lockingTask.GetLockers().Where(x => x.Holder.Oid != holder?.Oid).ToArray())
            {
                x.Delete();
            }
            lockSession.CommitChanges();
        }

        /// <summary>
        /// Deletes the task's locks dated more than one day back. At 10:00, a lock from 09:59 the
        /// day before is removed, and one from 10:01 stays. Exceptions go to Save and are not
        /// rethrown.
        /// </summary>
        public static async System.Threading.Tasks.Task UnlockOldLocks(this Task task, IDataLayer dataLayer)
        {
            try
            {
                if (task is null)
                    return;

                using var lockSession = new UnitOfWork(dataLayer);
                var lockingTask = await lockSession.GetObjectByKeyAsync<Task>(task.Oid);
                foreach (var x in lockingTask.GetLockers().Where(x => x.LockDate < DateTime.Now.AddDays(-1)).ToArray()) x.Delete();
                await lockSession.CommitChangesAsync();
            }
            catch (Exception e)
            {
                e.Save();
            }

        }

        /// <summary>
        /// Removes this user's locks on every task in one commit. Exceptions go to Save and are not
        /// rethrown.
        /// </summary>
        public static async System.Threading.Tasks.Task UnlockAllCurrentUserLocks(this ApplicationUser user, IDataLayer dataLayer)
        {
            try
            {
                if (user is null)
                    return;

                using var lockSession = new UnitOfWork(dataLayer);
                foreach (var x in lockSession.Query<TaskPessimisticLocker>().Where(x => x.Holder.Oid == user.Oid).ToArray())
                    x.Delete();

                await lockSession.CommitChangesAsync();
            }
            catch (Exception e)
            {
                e.Save();
            } 
        }

        /// <summary>
        /// Lists the other holders' names: first and last name joined by a space and trimmed, with
        /// the user name passed to IfEmpty for holders without either name, then all joined with a
        /// comma and a space.
        /// </summary>
        public static string GetLockerHolderNamesExceptHolder(this Task task, ApplicationUser holder)
        {
            return task.GetLockers()
                .Where(x => x.Holder.Oid != holder?.Oid)
                .Select(x => x.Holder)
                .Select(x => (x.FirstName + " " + x.LastName).Trim().IfEmpty(x.UserName))
                .ConcatWith(", ");
        }
    }
}
#pragma warning restore CA1416 // This call site is reachable on all platforms. Platform compatibility
