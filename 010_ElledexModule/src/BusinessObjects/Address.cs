using System.ComponentModel;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Xpo;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Xpo;

namespace Elledex.Module.BusinessObjects;

/// <summary>
/// A postal address of a contact or user (business, home or other). FullAddress is built from
/// the format set by SetFullAddressFormat; the matching persistent alias lets queries filter and
/// sort on it.
/// </summary>
[DefaultProperty(nameof(FullAddress))]
[XafDisplayName("Adresse")]
[CalculatedPersistentAlias(nameof(FullAddress), nameof(FullAddressPersistentAlias))]
public class Address : BaseObject
{
    private const string defaultFullAddressFormat = "{Street}, {ZipPostal} {City}, {Country.Name}";
    private const string defaultFullAddressPersistentAlias = "concat(Street, ', ', ZipPostal, ' ', City, ', ', Iif(IsNull(Country), '', Country.Name))";
    private static string fullAddressFormat = defaultFullAddressFormat;
    private static string fullAddressPersistentAlias = defaultFullAddressPersistentAlias;

    private string _street;
    private string _city;
    private string _stateProvince;
    private string _zipPostal;
    private Country _country;

    public Address(Session session) : base(session) { }

    /// <summary>
    /// Sets the {Member} pattern FullAddress is formatted with and the criteria expression that
    /// computes the same text in the database. Both must name the same members.
    /// </summary>
    public static void SetFullAddressFormat(string format, string persistentAlias)
    {
        fullAddressFormat = string.IsNullOrEmpty(format) ? defaultFullAddressFormat : format;
        fullAddressPersistentAlias = string.IsNullOrEmpty(persistentAlias) ? defaultFullAddressPersistentAlias : persistentAlias;
    }

    [Browsable(false)]
    public static string FullAddressPersistentAlias => fullAddressPersistentAlias;

    [XafDisplayName("Straße")]
    public string Street
    {
        get => _street;
        set => SetPropertyValue(nameof(Street), ref _street, value);
    }

    [XafDisplayName("PLZ")]
    public string ZipPostal
    {
        get => _zipPostal;
        set => SetPropertyValue(nameof(ZipPostal), ref _zipPostal, value);
    }

    [XafDisplayName("Ort")]
    public string City
    {
        get => _city;
        set => SetPropertyValue(nameof(City), ref _city, value);
    }

    [XafDisplayName("Bundesland")]
    public string StateProvince
    {
        get => _stateProvince;
        set => SetPropertyValue(nameof(StateProvince), ref _stateProvince, value);
    }

    [XafDisplayName("Land")]
    public Country Country
    {
        get => _country;
        set => SetPropertyValue(nameof(Country), ref _country, value);
    }

    /// <summary>
    /// The address in one line; empty parts are dropped together with their delimiter.
    /// </summary>
    [XafDisplayName("Adresse")]
    public string FullAddress => ObjectFormatter.Format(fullAddressFormat, this, EmptyEntriesMode.RemoveDelimiterWhenEntryIsEmpty);

    public override string ToString() => FullAddress;
}
