/*
 * Makes list and detail views of both move-log entry types read-only by switching off edit, new
 * and delete under this controller's own key. Deactivation removes that key, which leaves any
 * other keys on those flags in place.
 */
using DevExpress.ExpressApp;
using Elledex.Module.BusinessObjects;
using System;

namespace Elledex.Module.Controllers
{
    /// <summary>
    /// Das Protokoll ist ein reines Anzeigeobjekt -- sämtliche Bearbeitungsmöglichkeiten
    /// (Ändern, Neu, Löschen) werden in der Ansicht gesperrt.
    /// </summary>
    public class BranchMoveLogReadOnlyController : ViewController<ObjectView>
    {
        private const string LockKey = "BranchMoveLogReadOnlyController";

        /// <summary>
        /// Public and static, so other code can test a type against the same rule.
        /// </summary>
        public static bool AppliesTo(Type type)
        {
            return type == typeof(BranchMoveLogEntry) || type == typeof(BranchMoveLogLinkedEntry);
        }

        protected override void OnActivated()
        {
            base.OnActivated();

            // The controller targets every ObjectView, so views of other types return here
            // untouched.
            var type = View.ObjectTypeInfo?.Type;
            if (type is null || !AppliesTo(type))
            {
                return;
            }

            // These BoolList flags are false when any key is false, so this lock holds whatever
            // other controllers set.
            View.AllowEdit.SetItemValue(LockKey, false);
            View.AllowNew.SetItemValue(LockKey, false);
            View.AllowDelete.SetItemValue(LockKey, false);
        }

        protected override void OnDeactivated()
        {
            if (View is not null)
            {
                // Removes only this controller's key rather than setting true, so locks from other
                // keys stay in force.
                View.AllowEdit.RemoveItem(LockKey);
                View.AllowNew.RemoveItem(LockKey);
                View.AllowDelete.RemoveItem(LockKey);
            }

            base.OnDeactivated();
        }
    }
}
