/*
 * A stored country with a name and a phone code. Name is the default property, and ToString
 * returns it for display.
 */
using System.ComponentModel;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Xpo;

namespace Elledex.Module.BusinessObjects;

[DefaultProperty(nameof(Name))]
[ImageName("BO_Country_v92")]
public class Country : BaseObject
{
    private string? _name;
    private string? _phoneCode;

    public Country(Session session) : base(session) { }

    /// <summary>
    /// Returns Name as is, with no formatting and no fallback.
    /// </summary>
    public override string ToString()
    {
        return Name!;
    }

    public string? Name
    {
        get => _name;
        set => SetPropertyValue(nameof(Name), ref _name, value);
    }

    public string? PhoneCode
    {
        get => _phoneCode;
        set => SetPropertyValue(nameof(PhoneCode), ref _phoneCode, value);
    }
}
