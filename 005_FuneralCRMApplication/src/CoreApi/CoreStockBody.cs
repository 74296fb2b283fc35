/*
 * Builds the compact JSON request bodies for stock commands and a lowercase hex SHA-256
 * fingerprint that tells one command's content from another's. Adjust and OutOfStock each pass a
 * callback that writes their fields to Write, which wraps those fields in a single object and
 * returns the UTF-8 text.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace FuneralCRM.Application.CoreApi;

/// <summary>Body and fingerprint for explicit stock changes.</summary>
public static class CoreStockBody
{
    public const string ReasonIncrease = "MANUAL_INC";

    public const string ReasonDecrease = "MANUAL_DEC";

    public const string ReasonSet = "MANUAL_SET";

    /// <summary>
    /// Default reason for OutOfStock, which MarkOutOfStockAsync also uses as its own default.
    /// </summary>
    public const string ReasonOutOfStock = "Нет в наличии";

    /// <summary>
    /// Positive adds and negative removes.
    /// </summary>
    public static string Adjust(string commandId, int version, decimal delta, string reason) =>
        Write(w =>
        {
            w.WriteString("commandId", commandId);
            w.WriteNumber("version", version);
            // The sign lives in the number itself, so a single body shape covers both increases
            // and decreases.
            w.WriteNumber("delta", delta);
            w.WriteString("reason", reason);
        });

    /// <summary>Sets the backend's out-of-stock flag.</summary>
    public static string OutOfStock(string commandId, int version, string reason = ReasonOutOfStock) =>
        Write(w =>
        {
            w.WriteString("commandId", commandId);
            w.WriteNumber("version", version);
            w.WriteBoolean("outOfStock", true);
            w.WriteString("reason", reason);
        });

    private static string Write(Action<Utf8JsonWriter> body)
    {
        using var buffer = new MemoryStream();
        using var json = new Utf8JsonWriter(
            buffer,
            new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        json.WriteStartObject();
        body(json);
        json.WriteEndObject();
        // Flush moves the writer's buffered bytes into the stream; without it, ToArray could
        // return an incomplete object.
        json.Flush();
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>
    /// Stable lowercase SHA-256 over culture-independent parts.
    /// </summary>
    public static string Fingerprint(params object?[] parts) =>
        Convert.ToHexString(
            SHA256.HashData(
                Encoding.UTF8.GetBytes(
                    string.Join(
                        "\0",
                        parts.Select(p => Convert.ToString(p, CultureInfo.InvariantCulture))))))
            .ToLowerInvariant();
}
