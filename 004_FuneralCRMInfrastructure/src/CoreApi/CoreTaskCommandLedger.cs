using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json.Nodes;

namespace FuneralCRM.Infrastructure.CoreApi;

/// <summary>
/// Remembers, for as long as the writes object lives, which command id stands for which intended
/// change. Repeating the same change (same record, action, version and fields) after a lost answer
/// reuses the id, so the server applies it once; a settled change is forgotten and the next one
/// gets a fresh id. New records get their id the same way, keyed by the form that creates them.
/// </summary>
public sealed class CoreTaskCommandLedger
{
    private readonly ConcurrentDictionary<string, string> commands = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, string> creates = new(StringComparer.Ordinal);

    /// <summary>The identity of one intended change; the fields are compared as their JSON text.</summary>
    public static string Key(string id, string action, int version, JsonObject stable) =>
        string.Join("\n", id, action, version.ToString(CultureInfo.InvariantCulture), stable.ToJsonString());

    public string CommandFor(string key) => commands.GetOrAdd(key, _ => Guid.NewGuid().ToString());

    /// <summary>Forgets a change once its outcome is known, applied or refused.</summary>
    public void Complete(string key) => commands.TryRemove(key, out _);

    /// <summary>The id a create form gives its new record, kept until the create settles.</summary>
    public string TaskIdFor(string formKey) => creates.GetOrAdd(formKey, _ => Guid.NewGuid().ToString());

    public void CompleteCreate(string formKey) => creates.TryRemove(formKey, out _);
}
