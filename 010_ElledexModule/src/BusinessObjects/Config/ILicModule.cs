namespace Elledex.Module.BusinessObjects.Config;

/// <summary>
/// Marks a module that is only loaded with a licence for it; controllers of such a module check
/// with SetActive&lt;TModule&gt;() that the module is loaded.
/// </summary>
public interface ILicModule
{
}
