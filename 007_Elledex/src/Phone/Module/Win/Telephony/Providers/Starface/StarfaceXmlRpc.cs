/*
 * Builds XML-RPC requests for Starface UCI methods and decodes the replies into plain .NET values.
 * InvokeAsync prefixes the method name with "ucp.v30.requests." and sends every argument as a
 * string parameter. The injected send function carries the URL and body. Failures come back as
 * IOException for transport errors, InvalidDataException for malformed replies, and
 * StarfaceFaultException for faults with an integer faultCode. Parse converts one value element,
 * recursively, into a string, bool, int, long, double, null, list or dictionary.
 */
using System.Threading.Tasks;
using CompuMaster.Extensions;

using System.Globalization;
using System.IO;
using System.Xml.Linq;





namespace Elledex.Phone.Module.Win.Telephony.Providers.Starface;

/// <summary>XML-RPC-Client für die Starface-UCI-API.</summary>
internal sealed class StarfaceXmlRpc
{
    private readonly string _url;
    // Der Sendeschritt wird von außen injiziert.
    private readonly Func<string, string, CancellationToken, Task<string>> _send;

    internal StarfaceXmlRpc(string url,
        Func<string, string, CancellationToken, Task<string>> send)
    {
        _url = url;
        _send = send;
    }

    /// <summary>Führt einen XML-RPC-Aufruf aus; Werte sind Strings. Ergebnis als <c>object</c> (Dictionary/List).</summary>
    internal async Task<object> InvokeAsync(string method,
        CancellationToken cancellationToken, params string[] args)
    {
        XElement call = new(
            "methodCall",
            new XElement(
                "methodName", "ucp.v30.requests." + method),
            new XElement(
                "params",
                args.Select(a => new XElement(
                    "param",
                    new XElement(
                        "value",
                        new XElement("string", a ?? string.Empty))))));

        string responseXml;
        try
        {
            // Cancellation passes through unchanged, and an IOException that already has the
            // Starface prefix keeps its text. Any other error becomes a generic IOException
            // without the original as inner exception.
            responseXml = await _send(
                _url, call.ToString(SaveOptions.DisableFormatting),
                cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (IOException ex) when (ex.Message.StartsWith(
            "STARFACE-UCI-Transportfehler", StringComparison.Ordinal))
        {
            throw new IOException(ex.Message);
        }
        catch
        {
            throw new IOException("STARFACE-UCI-Transportfehler.");
        }

        XDocument parsed;
        try
        {
            parsed = PhoneProviderHelper.ParseXml(responseXml);
        }
        catch
        {
            throw new InvalidDataException("Ungültige XML-RPC-Antwort.");
        }

        XElement root = parsed.Root;
        // The root must be exactly methodResponse with no namespace.
        if (root == null || root.Name != "methodResponse")
        {
            throw new InvalidDataException("XML-RPC-Antwort fehlt.");
        }

        // Only the integer fault code is carried into StarfaceFaultException. A fault without a
        // faultCode, or with a non-int one such as a string, becomes InvalidDataException instead.
        if (root.Element("fault") is { } fault)
        {
            if (Parse(fault.Element("value"), 0) is
                    Dictionary<string, object> faultValue
                && faultValue.TryGetValue("faultCode", out object? fc)
                && fc is int code)
            {
                throw new StarfaceFaultException(
                    code.ToString(CultureInfo.InvariantCulture));
            }
            throw new InvalidDataException("Ungültiger XML-RPC-Fehler.");
        }

        // Exactly one value is allowed across all params and param elements; zero or several are
        // rejected.
        List<XElement> result = [.. root.Elements("params")
            .Elements("param").Elements("value")];
        if (result.Count != 1)
        {
            throw new InvalidDataException(
                "XML-RPC-Ergebnis fehlt oder ist mehrdeutig.");
        }

        return Parse(result[0], 0);
    }

    internal static object? Parse(XElement? value, int depth = 0)
    {
        // The limit of 64 bounds recursion through nested arrays and structs; a value at depth 65
        // is rejected.
        if (value == null || depth > 64)
        {
            throw new InvalidDataException("Ungültige XML-RPC-Wertstruktur.");
        }

        // A value without a type child is an untyped string, so <value>abc</value> gives "abc" and
        // <value/> gives an empty string.
        if (!value.HasElements)
        {
            return value.Value;
        }
        if (value.Elements().Count() != 1)
        {
            throw new InvalidDataException("Ungültiger XML-RPC-Wert.");
        }

        XElement c = value.Elements().Single();
        switch (c.Name.LocalName)
        {
            case "string":
                return c.Value;
            case "boolean":
                // Only "0" and "1" are accepted; "true" is rejected.
                if (c.Value != "0" && c.Value != "1")
                {
                    throw new InvalidDataException(
                        "Ungültiger XML-RPC-Boolean.");
                }
                return c.Value == "1";
            case "int":
            case "i4":
                // Bad or out-of-range numbers throw the parse methods' own FormatException or
                // OverflowException, not InvalidDataException. For example, i4 "2147483648"
                // overflows.
                return int.Parse(
                    c.Value, CultureInfo.InvariantCulture);
            case "i8":
                return long.Parse(
                    c.Value, CultureInfo.InvariantCulture);
            case "double":
                return double.Parse(
                    c.Value, CultureInfo.InvariantCulture);
            // Both types are returned as their raw text, without decoding.
            case "base64":
            case "dateTime.iso8601":
                return c.Value;
            case "nil":
                return null;
            case "array":
                if (c.Element("data") == null)
                {
                    throw new InvalidDataException("XML-RPC-Array fehlt.");
                }
                // Only value children of data are parsed, each one level deeper; other children
                // are ignored.
                return c.Element("data")!.Elements("value")
                    .Select(v => Parse(v, depth + 1)).ToList();
            case "struct":
                Dictionary<string, object?> obj = new(StringComparer.Ordinal);
                foreach (XElement m in c.Elements("member"))
                {
                    if (m.Element("name") == null)
                    {
                        throw new InvalidDataException(
                            "XML-RPC-Feldname fehlt.");
                    }
                    // Member names are compared ordinally. A repeated name makes Add throw, and a
                    // member without a value element fails in Parse.
                    obj.Add(
                        m.Element("name")!.Value,
                        Parse(m.Element("value"), depth + 1));
                }
                return obj;
            default:
                throw new InvalidDataException("Unbekannter XML-RPC-Datentyp.");
        }
    }
}
