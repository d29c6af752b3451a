using Elledex.Xpo.Persistent;

namespace Elledex.Module.BusinessObjects;

/// <summary>
/// Save state of a business object, asked from its own session: IsNewObject while the object was
/// never saved, IsObjectToSave while it has changes waiting for the next commit.
/// </summary>
public static class ObjectStateExtensions
{
    extension(ElledexBaseObjectGuid obj)
    {
        /// <summary>True while the object has not been saved to the database yet.</summary>
        public bool IsNewObject => obj.Session.IsNewObject(obj);

        /// <summary>True while the object is marked to be saved with the next commit.</summary>
        public bool IsObjectToSave => obj.Session.IsObjectToSave(obj);
    }
}
