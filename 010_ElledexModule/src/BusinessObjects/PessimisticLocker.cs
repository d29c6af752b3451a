/*
 * Base record for a lock held by an application user. It has a self-generated Guid key, stores the
 * holding user without a foreign key, and sets its lock time to the moment of creation. XPO's
 * optimistic locking is switched off for it.
 */
using System;
using DevExpress.Xpo;
using Elledex.Module.BusinessObjects.MasterData;
using DevExpress.Persistent.Base;

namespace Elledex.Module.BusinessObjects
{
    [MemberDesignTimeVisibility(false)]
    [OptimisticLocking(false)]
    public class PessimisticLocker : XPBaseObject
    {
        [PersistentAlias("_Oid")] public Guid Oid => _Oid;
        [PersistentAlias("_Holder")] public ApplicationUser Holder => _Holder;
        public DateTime LockDate = DateTime.Now;

        [Key(true)] [Persistent("Oid")]  private Guid _Oid = Guid.Empty;
        [Persistent("Holder")][NoForeignKey]  private ApplicationUser _Holder;

        public PessimisticLocker(Session session) : base(session) { }

        public PessimisticLocker(Session session, ApplicationUser holder) : this(session)
        {
            _Holder = holder;
        }
    }
}
