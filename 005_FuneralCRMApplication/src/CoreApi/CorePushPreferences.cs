using System.Text.Json;
namespace FuneralCRM.Application.CoreApi;
// presentation mirror of Core PushPreferences; a flag is off only when the server sends an explicit false.
public sealed record CorePushPreferences(bool PushEnabled = true, bool TaskReminders = true, bool Assignments = true, bool IncomingCalls = true)
{
    /// <summary>
    /// A missing property, a non-boolean value or a non-object element all read as true, so only an
    /// explicit false turns a flag off.
    /// </summary>
    public static CorePushPreferences Parse(JsonElement j)
        => new(B(j, "pushEnabled"), B(j, "taskReminders"), B(j, "assignments"), B(j, "incomingCalls"));
    /// <summary>
    /// Property names are camelCase to match the keys Parse reads.
    /// </summary>
    public object Payload() => new
    {
        pushEnabled = PushEnabled, taskReminders = TaskReminders,
        assignments = Assignments, incomingCalls = IncomingCalls
    };
    static bool B(JsonElement j, string k)
        => !(j.ValueKind == JsonValueKind.Object && j.TryGetProperty(k, out var e) &&
             e.ValueKind == JsonValueKind.False);
}
