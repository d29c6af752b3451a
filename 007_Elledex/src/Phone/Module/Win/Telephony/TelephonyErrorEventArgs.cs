using System;

namespace Elledex.Phone.Module.Win.Telephony;

/// <summary>
/// Event data raised when an error occurs during TAPI call processing or line operations.
/// Use this for robust error handling in your application.
/// </summary>
public sealed class TelephonyErrorEventArgs : EventArgs
{
    /// <summary>
    /// Gets the exception that occurred.
    /// </summary>
    public Exception Error { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="TelephonyErrorEventArgs"/> class.
    /// </summary>
    /// <param name="error">The exception that occurred.</param>
    public TelephonyErrorEventArgs(Exception error)
    {
        // The exception is stored as given; a null value is not rejected here.
        Error = error;
    }
}
