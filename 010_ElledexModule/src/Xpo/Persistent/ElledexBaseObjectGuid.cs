using DevExpress.Xpo;

namespace Elledex.Xpo.Persistent;

/// <summary>
/// Persistent base class of the Elledex business objects with a Guid key ("Oid"). The key is
/// created when the object is constructed, in the order XpoHelper.SetGuidGenerationSettings chose
/// for the database.
/// </summary>
[NonPersistent]
public class ElledexBaseObjectGuid : XPCustomObject
{
    public ElledexBaseObjectGuid(Session session) : base(session) { }

    private Guid _oid = Guid.Empty;
    [Key(false), Persistent("Oid")]
    public Guid Oid
    {
        get => _oid;
        set => SetPropertyValue(nameof(Oid), ref _oid, value);
    }

    /// <summary>
    /// True while the object has not been saved to the database yet (its session reports it as new).
    /// </summary>
    [System.ComponentModel.Browsable(false)]
    public bool IsNewObject => Session.IsNewObject(this);

    public override void AfterConstruction()
    {
        base.AfterConstruction();
        if (_oid == Guid.Empty)
        {
            _oid = XpoHelper.NewGuid();
        }
    }
}
