using DevExpress.Xpo;

namespace Elledex.Xpo.Persistent;

/// <summary>
/// Persistent base class of the Elledex business objects with an integer key ("Oid") that the
/// database counts up when the object is first saved.
/// </summary>
[NonPersistent]
public class ElledexBaseObjectOid : XPCustomObject
{
    public ElledexBaseObjectOid(Session session) : base(session) { }

    private int _oid = -1;
    [Key(true), Persistent("Oid")]
    public int Oid
    {
        get => _oid;
        set => SetPropertyValue(nameof(Oid), ref _oid, value);
    }
}
