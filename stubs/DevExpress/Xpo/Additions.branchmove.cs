// Stand-in for DevExpress XPO (DevExpress.Xpo.PersistentBase): dropping the unsaved changes of an object when the
// object space that changed it rolls back or is disposed without saving.
using System.Linq;

namespace DevExpress.Xpo
{
    public abstract partial class PersistentBase
    {
        /// <summary>Puts the values remembered since the last save back and forgets the changes. The in-memory store
        /// shares one instance per object between sessions, so this is how a session's unsaved changes are dropped.
        /// TODO(issue 3): sessions with their own copies of the objects.</summary>
        internal void RestoreOldValues()
        {
            if (oldValues.Count == 0) return;
            var old = oldValues.ToList();
            // Twice: a setter may change other members on the way (e.g. indexes following a reference).
            for (int pass = 0; pass < 2; pass++)
                foreach (var pair in old)
                {
                    var property = GetType().GetProperty(pair.Key);
                    if (property?.CanWrite == true) property.SetValue(this, pair.Value);
                    else values[pair.Key] = pair.Value;
                }
            ClearModified();
        }
    }
}
