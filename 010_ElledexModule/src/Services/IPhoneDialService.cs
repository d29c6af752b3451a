using System.Threading.Tasks;

namespace Elledex.Module.Services;

/// <summary>
/// Dials a phone number through the configured telephony provider.
/// </summary>
public interface IPhoneDialService
{
    /// <summary>True when the call was started.</summary>
    Task<bool> DialAsync(string number);
}
