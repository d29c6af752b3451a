/*
 * Starts outgoing 3CX calls through the REST call-control API and can check that the configured
 * extension answers. The constructor validates the extension and a timeout between 1 second and 5
 * minutes, then builds one HTTP client that every later request shares. StartCallAsync posts a
 * makecall request for a source line and logs the result. If the reply is 202 or lacks "callid",
 * it starts an unawaited task that logs that line's participant count three seconds later.
 * DisposeAsync sets an integer flag once and disposes the client; Check and the delayed task read
 * that flag before using the client.
 */
using System.Threading.Tasks;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Elledex.Phone.Module.Win.Telephony.Providers.ThreeCx;

/// <summary>
/// Steuert Telefonate ausschließlich über die REST-Call-Control-API von 3CX.
/// Dieser Provider nutzt keine COM-Schnittstelle der 3CX-Desktop-App und keine Windows-Bedienoberfläche.
/// </summary>
internal sealed class ThreeCxCallControlProvider : ICallControlProvider, IAsyncDisposable
{
    private readonly ThreeCxHttpClient _api;
    private readonly string _defaultExtension;
    private readonly TimeSpan _defaultTimeout;
    /// <summary>
    /// 0 while usable and 1 after DisposeAsync; it is read with Volatile and set with Interlocked
    /// so other threads see the change.
    /// </summary>
    private int _disposed;

    public string ConnectionId { get; }

    internal ThreeCxCallControlProvider(ThreeCxConnectionOptions options)
        : this(options, handler: null) { }

    internal ThreeCxCallControlProvider(
        ThreeCxConnectionOptions options,
        System.Net.Http.HttpMessageHandler? handler)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (string.IsNullOrWhiteSpace(options.Extension))
            throw new ArgumentException("Extension is required for call control.");
        if (options.CallControlTimeout < TimeSpan.FromSeconds(1) ||
            options.CallControlTimeout > TimeSpan.FromMinutes(5))
            throw new ArgumentOutOfRangeException(nameof(options.CallControlTimeout));

        ConnectionId = options.ConnectionId;
        // Trimmed so that "1000 " escapes to the same path segment as "1000".
        _defaultExtension = options.Extension.Trim();
        _defaultTimeout = options.CallControlTimeout;
        // Call Control darf nach einem Timeout nicht erneut starten:
        // ein MakeCall vor Ort darf nicht ohne bekannten Status wiederholt werden.
        _api = new ThreeCxHttpClient(options, handler, useArchiveAuthentication: false);
    }

    public async Task StartCallAsync(
        CallStartRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        Check();

        // A null or whitespace-only destination becomes empty and is rejected below.
        var destination = request.Destination?.Trim() ?? string.Empty;
        if (destination.Length == 0)
            throw new ArgumentException("Destination is required.", nameof(request));
        // A blank SourceLine falls back to the configured extension, so the call starts on that
        // line.
        var source = string.IsNullOrWhiteSpace(request.SourceLine)
            ? _defaultExtension : request.SourceLine.Trim();
        // A per-request timeout replaces the default and gets the same 1 second to 5 minute range
        // check as the constructor.
        var timeout = request.Timeout ?? _defaultTimeout;
        if (timeout < TimeSpan.FromSeconds(1) || timeout > TimeSpan.FromMinutes(5))
            throw new ArgumentOutOfRangeException(
                nameof(request), "Call timeout must be between 1 second and 5 minutes.");

        // Die OpenAPI-Beschreibung beschreibt MakeCall ausdrücklich als asynchronen Vorgang:
        // Eine 202-Antwort bestätigt den Start, nicht zwingend einen bereits dargestellten Dialog
        // am Gerät. Die tatsächliche Ringphase erscheint anschließend in den Participants.
        var path = "/callcontrol/" + Uri.EscapeDataString(source) + "/makecall";
        // Seconds are rounded up, so 2.1 s is sent as 3 and 30 s stays 30. Math.Max keeps the
        // value at least 1, which the range check already guarantees.
        var payload = JsonSerializer.Serialize(new
        {
            destination,
            timeout = Math.Max(1, (int)Math.Ceiling(timeout.TotalSeconds))
        });

        PhoneProviderHelper.Log(
            "3CX",
            $"MakeCall: Quelle {source}, Ziel {PhoneProviderHelper.MaskNumber(destination)}, "
            + $"Timeout {timeout.TotalSeconds:0} s");

        try
        {
            var (statusCode, body) = await _api
                .PostJsonAsync(path, payload, cancellationToken).ConfigureAwait(false);
            const string logSource = "3CX";
            PhoneProviderHelper.Log(
                logSource,
                $"MakeCall von 3CX akzeptiert ({path}): HTTP {(int)statusCode}, "
                + $"Antwort {(body.Length == 0 ? "leer" : body.Contains("callid", StringComparison.OrdinalIgnoreCase) ? "mit callid" : "ohne callid")}");
            // Either condition starts the delayed read, so a 200 reply without "callid" also
            // triggers it. The test is a case-insensitive substring match, not a JSON parse.
            if (statusCode == HttpStatusCode.Accepted ||
                !body.Contains("callid", StringComparison.OrdinalIgnoreCase))
            {
                // MakeCall ist laut API asynchron. Wenn 3CX keine Dialog-ID zurückgibt,
                // belegt ein bestätigter Start nicht, dass am Endgerät bereits ein Dialog
                // gestartet wurde. Die Teilnehmer werden daher kurz danach protokolliert.
                PhoneProviderHelper.Log(
                    logSource,
                    "MakeCall ohne callid. Participants werden in 3 s protokolliert.");
                // Not awaited, so StartCallAsync returns without waiting three seconds. The task
                // catches and logs its own exceptions.
                _ = LogParticipantsLaterAsync(source);
            }
        }
        catch (Exception ex)
        {
            PhoneProviderHelper.Log(
                "3CX",
                $"MakeCall fehlgeschlagen ({path}): {ex.Message}");
            // Rethrows after logging so the caller still sees the failure, and the delayed
            // participant read is not started.
            throw;
        }
    }

    private async Task LogParticipantsLaterAsync(string source)
    {
        try
        {
            // No cancellation token is used, so cancelling the caller's token does not stop this
            // read. Only disposal during the delay skips it.
            await Task.Delay(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
            if (Volatile.Read(ref _disposed) != 0) return;
            var path = "/callcontrol/" + Uri.EscapeDataString(source) + "/participants";
            using var document = await _api.GetJsonAsync(
                path, CancellationToken.None).ConfigureAwait(false);
            // A root that is not an array is logged as 0 participants.
            var count = document.RootElement.ValueKind == JsonValueKind.Array
                ? document.RootElement.GetArrayLength()
                : 0;
            PhoneProviderHelper.Log(
                "3CX",
                $"Teilnehmer an {source} nach MakeCall: {count}");
        }
        catch (Exception ex)
        {
            PhoneProviderHelper.Log(
                "3CX",
                $"Participants nach MakeCall nicht lesbar: {ex.Message}");
        }
    }

    /// <summary>
    /// Completes only if the participants GET for the default extension succeeds. The document is
    /// disposed unread, so only success or an exception matters.
    /// </summary>
    internal async Task CheckExtensionAsync(CancellationToken cancellationToken = default)
    {
        Check();
        using var document = await _api.GetJsonAsync(
            "/callcontrol/" + Uri.EscapeDataString(_defaultExtension) + "/participants",
            cancellationToken).ConfigureAwait(false);
    }

    private void Check()
    {
        if (Volatile.Read(ref _disposed) != 0)
            throw new ObjectDisposedException(nameof(ThreeCxCallControlProvider));
    }

    public ValueTask DisposeAsync()
    {
        // Exchange returns the old value, so only the first call disposes the client and later
        // calls just return.
        if (Interlocked.Exchange(ref _disposed, 1) == 0) _api.Dispose();
        return ValueTask.CompletedTask;
    }
}
