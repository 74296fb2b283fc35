using System.Text.Json;

namespace FuneralCRM.Domain.Outbox;

/// <summary>
/// The one JSON form of queued payloads, shared by the code that queues an operation and the
/// senders that read it back.
/// </summary>
public static class OutboxPayloadJson
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public static string Serialize<T>(T payload) => JsonSerializer.Serialize(payload, Options);

    /// <summary>A blank or unreadable body gives null instead of throwing.</summary>
    public static T? TryDeserialize<T>(string? json) where T : class
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            return JsonSerializer.Deserialize<T>(json, Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
