namespace Elledex.Module.BusinessObjects.Config;

/// <summary>
/// A module that is only loaded with a licence for it. Controllers of such a module check with
/// SetActive&lt;TModule&gt;() that the module is loaded.
/// </summary>
public interface ILicModule
{
    /// <summary>
    /// The fixed name of the licence switch for this module (the name of the Lhc property, e.g. "ModulTime").
    /// </summary>
    string LicModuleName { get; }
}
