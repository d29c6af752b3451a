using System.ComponentModel;
using DevExpress.Xpo;

namespace Elledex.Xpo.Persistent;

/// <summary>
/// Entry with a Guid key, a name of at most 100 characters (its caption) and a free description.
/// </summary>
[NonPersistent]
[DefaultProperty(nameof(Name))]
public class SimpleDescriptionBaseObjectGuid : ElledexBaseObjectGuid
{
    public SimpleDescriptionBaseObjectGuid(Session session) : base(session) { }

    private string _name;
    [Size(100)]
    public string Name
    {
        get => _name;
        set => SetPropertyValue(nameof(Name), ref _name, value);
    }

    private string _description;
    [Size(SizeAttribute.Unlimited)]
    public string Description
    {
        get => _description;
        set => SetPropertyValue(nameof(Description), ref _description, value);
    }

    public override string ToString() => Name;
}
