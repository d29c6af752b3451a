using System;

namespace Elledex.Module.Win.Services
{
    /// <summary>
    /// Zeiten der E-Mail-Pipeline. Mit angehängtem Debugger startet die erste
    /// Zustellung sofort, alle übrigen Zeiten bleiben unverändert.
    /// </summary>
    public sealed record MailWorkerTimings(TimeSpan StartDelay, TimeSpan MailBuffer, TimeSpan MailQueueBuffer, TimeSpan FaxConfirmationBuffer, TimeSpan BatchTimeout)
    {
        /// <summary>
        /// With a debugger attached only the start delay drops to zero. The three buffer windows
        /// differ, so mail, delayed mail and fax confirmations are batched at different rates.
        /// </summary>
        public static MailWorkerTimings Default(bool debuggerAttached) => new MailWorkerTimings(StartDelay: debuggerAttached ? TimeSpan.Zero : TimeSpan.FromSeconds(10), MailBuffer: TimeSpan.FromSeconds(2.067), MailQueueBuffer: TimeSpan.FromSeconds(11.103), FaxConfirmationBuffer: TimeSpan.FromSeconds(61.023), BatchTimeout: TimeSpan.FromSeconds(60));
    }
}
