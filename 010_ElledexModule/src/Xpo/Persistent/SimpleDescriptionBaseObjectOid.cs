using DevExpress.Xpo;

namespace Elledex.Xpo.Persistent;

/// <summary>
/// Lookup list entry with an integer key, a name and a free description.
/// </summary>
[NonPersistent]
public class SimpleDescriptionBaseObjectOid : SimpleBaseObjectOid
{
    public SimpleDescriptionBaseObjectOid(Session session) : base(session) { }

    private string _description;
    [Size(SizeAttribute.Unlimited)]
    public string Description
    {
        get => _description;
        set => SetPropertyValue(nameof(Description), ref _description, value);
    }
}
