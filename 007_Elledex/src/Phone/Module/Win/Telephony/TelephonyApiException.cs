/*
 * Exception carrying an error category, the name of the failing operation and an optional
 * HTTP-style status code alongside the message.
 */
using System;

namespace Elledex.Phone.Module.Win.Telephony;

public sealed class TelephonyApiException(TelephonyApiError kind, string operation, string message,
    int? statusCode = null, Exception? innerException = null) : Exception(message, innerException)
{
    public TelephonyApiError Kind { get; } = kind;
    public string Operation { get; } = operation;
    public int? StatusCode { get; } = statusCode;
}
