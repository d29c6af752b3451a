using Elledex.Xpo.Persistent;

namespace Elledex.Module.BusinessObjects;

/// <summary>
/// Save state of a business object, asked from its own session: IsObjectToSave while it has
/// changes waiting for the next commit (IsNewObject is a member of ElledexBaseObjectGuid).
/// </summary>
public static class ObjectStateExtensions
{
    extension(ElledexBaseObjectGuid obj)
    {
        /// <summary>True while the object is marked to be saved with the next commit.</summary>
        public bool IsObjectToSave => obj.Session.IsObjectToSave(obj);
    }
}
