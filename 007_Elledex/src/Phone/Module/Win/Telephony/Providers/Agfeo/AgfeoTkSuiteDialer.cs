/*
 * Places and controls calls by handing URLs to the Windows shell. Dialing opens a tksuite URL;
 * answering and hanging up open adashboard URLs. The needed scheme must exist as a key under
 * HKEY_CLASSES_ROOT, otherwise InvalidOperationException is thrown. Transfer and digit sending
 * always throw NotSupportedException, and each supported call returns a completed task without
 * observing its cancellation token.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Elledex.Module.BusinessObjects.Config;
using Microsoft.Win32;

namespace Elledex.Phone.Module.Win.Telephony.Providers.Agfeo;

/// <summary>
/// Call control over the URL schemes of the AGFEO TK-Suite (<c>tksuite</c>) resp. AGFEO Dashboard
/// (<c>adashboard</c>). The URLs are opened through <see cref="ProcessStartInfo.UseShellExecute"/>.
/// </summary>
/// <remarks>
/// Dial numbers are normalized, <c>#</c> is sent as <c>%23</c>.
/// </remarks>
internal sealed class AgfeoTkSuiteDialer : ICallControlProvider, IAsyncDisposable, ICallActionProvider
{
    internal const string Scheme = "tksuite";
    internal const string DashboardScheme = "adashboard";
    /// <summary>
    /// Passing "current" as the call id, like passing null or blank, leaves out the connectionuid
    /// parameter.
    /// </summary>
    internal const string CurrentCall = "current";

    /// <summary>
    /// Only Answer and HangUp are listed, matching the two commands that do not throw.
    /// </summary>
    public TelephonyCapabilities ActionCapabilities => TelephonyCapabilities.Answer | TelephonyCapabilities.HangUp;

    internal static string BuildCommandUrl(string command, string? callId)
    {
        var url = DashboardScheme + ':' + command;
        // Example: "accept" with id " ab 1" gives "adashboard:accept?connectionuid=ab%201"; with
        // null or "current" it gives "adashboard:accept".
        if (!string.IsNullOrWhiteSpace(callId) && !string.Equals(callId, CurrentCall, StringComparison.OrdinalIgnoreCase))
            url += "?connectionuid=" + Uri.EscapeDataString(callId.Trim());
        return url;
    }

    private static Task Command(string command, string? callId)
    {
        if (!IsSchemeRegistered(DashboardScheme))
            throw new InvalidOperationException("Das URL-Schema 'adashboard' ist nicht registriert. Anrufsteuerung braucht AGFEO Dashboard 2.");
        // The Process object is disposed at once, which releases only the handle and leaves the
        // launched application running.
        using var process = Process.Start(new ProcessStartInfo(BuildCommandUrl(command, callId)) { UseShellExecute = true });
        return Task.CompletedTask;
    }

    public Task AnswerAsync(string? callId, CancellationToken cancellationToken = default)
        => Command("accept", callId);

    public Task HangUpAsync(string? callId, CancellationToken cancellationToken = default)
        => Command("hangup", callId);

    public Task TransferAsync(string? callId, string destination, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("AGFEO: Das Dashboard leitet nur an einen schon gerufenen oder verbundenen Dritten weiter, nicht an eine Zielnummer.");

    public Task SendDigitsAsync(string? callId, string digits, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("AGFEO: Wähltöne sind über das Dashboard nicht vorgesehen.");

    internal AgfeoTkSuiteDialer(string connectionId) => ConnectionId = connectionId;

    public string ConnectionId { get; }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    internal static bool IsSchemeRegistered() => IsSchemeRegistered(Scheme);

    internal static bool IsSchemeRegistered(string scheme)
    {
        try
        {
            // A scheme counts as registered when HKEY_CLASSES_ROOT has a subkey with its name.
            using var key = Registry.ClassesRoot.OpenSubKey(scheme);
            return key is not null;
        }
        catch
        {
            // Any registry exception counts as not registered.
            return false;
        }
    }

    /// <summary>
    /// Example: if the normalized number is "100#", the URL is "tksuite:100%23?call". The '#' is
    /// escaped because it would otherwise start a URL fragment.
    /// </summary>
    internal static string BuildUrl(string number) =>
        Scheme + ':' + PhoneProviderHelper.NormalizeDialNumber(number).Replace("#", "%23") + "?call";

    public Task StartCallAsync(CallStartRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var url = BuildUrl(request.Destination);
        // Dialing checks only the tksuite scheme, unlike Command, which needs adashboard.
        if (!IsSchemeRegistered())
            throw new InvalidOperationException("Das URL-Schema 'tksuite' ist nicht registriert. Ist AGFEO TK-Suite bzw. AGFEO Dashboard installiert?");
        using var process = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        return Task.CompletedTask;
    }
}
