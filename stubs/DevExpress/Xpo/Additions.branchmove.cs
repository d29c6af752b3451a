// Stand-in for DevExpress XPO (DevExpress.Xpo.PersistentBase): dropping the unsaved changes of an object when the
// object space that changed it rolls back or is disposed without saving, and finding the changed objects a session
// reached through references and loaded collections (a commit saves them too).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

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

        internal bool HasPendingChanges => modifiedMembers.Count > 0;

        /// <summary>The objects this one holds: references (stored values and fields) and the items of its loaded
        /// collections.</summary>
        internal IEnumerable<PersistentBase> GetLoadedReferences()
        {
            foreach (var v in values.Values.OfType<PersistentBase>()) yield return v;
            for (var t = GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(PersistentBase).IsAssignableFrom(field.FieldType) && field.GetValue(this) is PersistentBase p) yield return p;
            foreach (var c in collections.Values.OfType<IEnumerable>().ToList())
                foreach (var p in c.OfType<PersistentBase>().ToList()) yield return p;
        }
    }
}
