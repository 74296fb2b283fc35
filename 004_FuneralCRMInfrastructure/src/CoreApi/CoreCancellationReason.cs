using System.Text.Json;
using FuneralCRM.Application.CoreApi;

namespace FuneralCRM.Infrastructure.CoreApi;

/// <summary>
/// The optional reason a cancellation body may carry: {"reason": {"id": guid?, "text": "…"}}.
/// </summary>
public static class CoreCancellationReason
{
    /// <summary>
    /// True for a JSON object with unique names whose reason, if any, is well formed; the reason's
    /// id and text come back (null when absent).
    /// </summary>
    public static bool ExactValid(ReadOnlySpan<byte> body, out string? reasonId, out string? reasonText)
    {
        reasonId = null;
        reasonText = null;
        try
        {
            using var document = JsonDocument.Parse(body.ToArray());
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !UniqueNames(root)) return false;
            if (!root.TryGetProperty("reason", out var reason)) return true;
            if (reason.ValueKind != JsonValueKind.Object || !UniqueNames(reason)
                || reason.EnumerateObject().Any(p => p.Name is not ("id" or "text"))
                || !reason.TryGetProperty("text", out var text) || text.ValueKind != JsonValueKind.String
                || string.IsNullOrWhiteSpace(text.GetString()) || text.GetString()!.Length > 1000)
                return false;
            if (reason.TryGetProperty("id", out var id)
                && (id.ValueKind != JsonValueKind.String || !Guid.TryParseExact(id.GetString(), "D", out _)))
                return false;
            reasonId = reason.TryGetProperty("id", out id) ? id.GetString() : null;
            reasonText = text.GetString();
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>Whether a command's stored history carries the cancellation reason with this id.</summary>
    public static bool MatchesHistory(JsonElement history, string reasonId) =>
        history.ValueKind == JsonValueKind.Object
        && history.TryGetProperty("reason", out var reason) && reason.ValueKind == JsonValueKind.Object
        && reason.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String
        && id.GetString() == reasonId;

    private static bool UniqueNames(JsonElement value) =>
        value.EnumerateObject().Select(p => p.Name).Distinct(StringComparer.Ordinal).Count() == value.EnumerateObject().Count();
}

/// <summary>JSON equality by value: same kinds, same numbers and strings, same names in any order.</summary>
public static class CoreJsonExact
{
    public static bool Match(JsonElement value, ReadOnlySpan<byte> bytes)
    {
        try
        {
            using var document = JsonDocument.Parse(bytes.ToArray());
            return Equal(value, document.RootElement);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static bool Equal(JsonElement a, JsonElement b)
    {
        if (a.ValueKind != b.ValueKind) return false;
        switch (a.ValueKind)
        {
            case JsonValueKind.Object:
                var left = a.EnumerateObject().ToArray();
                var right = b.EnumerateObject().ToDictionary(p => p.Name, p => p.Value, StringComparer.Ordinal);
                return left.Length == right.Count && left.All(p => right.TryGetValue(p.Name, out var other) && Equal(p.Value, other));
            case JsonValueKind.Array:
                return a.GetArrayLength() == b.GetArrayLength() && a.EnumerateArray().Zip(b.EnumerateArray()).All(pair => Equal(pair.First, pair.Second));
            case JsonValueKind.String:
                return a.GetString() == b.GetString();
            case JsonValueKind.Number:
                return a.TryGetDecimal(out var x) && b.TryGetDecimal(out var y) ? x == y : a.GetRawText() == b.GetRawText();
            default:
                return true;
        }
    }
}

/// <summary>Checks the server's answer to a knowledge-base file upload against what was sent.</summary>
public static class CoreKnowledgeValidation
{
    public static void ValidateFile(JsonElement result, string filename, string contentType, byte[] bytes)
    {
        string? Text(string key) => result.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        if (result.ValueKind != JsonValueKind.Object || string.IsNullOrWhiteSpace(Text("id"))
            || (Text("filename") is { } name && name != filename.Trim())
            || (Text("contentType") is { } type && !string.Equals(type, contentType, StringComparison.OrdinalIgnoreCase))
            || (result.TryGetProperty("byteSize", out var size) && (!size.TryGetInt64(out var n) || n != bytes.LongLength)))
            throw new CoreApiException("invalid_response");
    }
}
