#nullable disable
using System.Linq;
using DevExpress.Xpo;
using Elledex.Extensions;
using Elledex.Xpo.Persistent;

namespace Elledex.ContactImport.Module;

public partial class ContactImporter
{
    /// <summary>
    /// Returns the simple master-data object of type T with the given name from the import's unit of
    /// work, creating it when none exists yet. A blank name gives null. The name is trimmed and cut
    /// to 100 characters before the lookup, so the search matches what would be stored.
    /// </summary>
    private static T GetOrCreateSBOOid<T>(string name, UnitOfWork os) where T : SimpleBaseObjectOid
    {
        if (name.IsEmptyOrWhiteSpace())
        {
            return null;
        }

        var trimmed = name.Trim().TrimToMaxLength(100);
        T res = os.Query<T>().FirstOrDefault(x => x.Name == trimmed);
        if (res == null)
        {
            res = (T)os.GetClassInfo<T>().CreateNewObject(os);
            res.Name = trimmed;
        }

        return res;
    }
}
