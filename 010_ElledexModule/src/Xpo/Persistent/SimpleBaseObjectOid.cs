using System.ComponentModel;
using DevExpress.Xpo;

namespace Elledex.Xpo.Persistent;

/// <summary>
/// Lookup list entry with an integer key and a name of at most 100 characters, which is also its
/// caption.
/// </summary>
[NonPersistent]
[DefaultProperty(nameof(Name))]
public class SimpleBaseObjectOid : ElledexBaseObjectOid
{
    public SimpleBaseObjectOid(Session session) : base(session) { }

    private string _name;
    [Size(100)]
    public string Name
    {
        get => _name;
        set => SetPropertyValue(nameof(Name), ref _name, value);
    }

    public override string ToString() => Name;
}
