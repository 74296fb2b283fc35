/*
 * Gives string identifiers stable positive numbers within each data scope and records the pairs in
 * a JSON map in the scope's directory. MapAsync numbers unseen ids after the current maximum. It
 * holds both an in-process semaphore and an exclusive lock file while doing so, and rewrites the
 * map only when something was added. ResolveAsync finds the id that has a given number within one
 * kind. Numbers stay unique across all kinds in a map, and loading rejects a map that breaks this
 * or belongs to another scope.
 */
using FuneralCRM.Application.CoreApi;
using System.Collections.Concurrent;
using System.Text.Json;

namespace FuneralCRM.Persistence.CoreApi;

public sealed class CoreOpaqueIds(string root) : ICoreOpaqueIds
{
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new();
    private readonly string baseDirectory = Path.GetFullPath(root);

    /// <summary>
    /// Builds the key "kind/id", such as ("case", "a-1") → "case/a-1". Cemetery ids are checked
    /// only by CoreSettingsIdentity.Cemetery. Other kinds need ASCII letters, digits or
    /// underscores, and ids need 1 to 128 of those or hyphens.
    /// </summary>
    private static string Key(string kind, string id)
    {
        if (kind == "settings_cemeteries")
        {
            CoreSettingsIdentity.Cemetery(id);
            return kind + '/' + id;
        }
        if (string.IsNullOrWhiteSpace(kind) || kind.Any(x => !char.IsAsciiLetterOrDigit(x) && x != '_')
            || string.IsNullOrWhiteSpace(id) || id.Length > 128
            || id.Any(x => !char.IsAsciiLetterOrDigit(x) && x != '_' && x != '-'))
        {
            throw new CoreApiException("invalid_identifier");
        }
        return kind + '/' + id;
    }

    private static async Task<State> Load(string path, CoreDataScope scope, CancellationToken ct)
    {
        if (!File.Exists(path))
        {
            // A missing map loads as empty and stamped with the caller's scope; nothing is written
            // here.
            return new(scope.Backend, scope.UserId, scope.TenantId, []);
        }
        try
        {
            FileInfo file = new(path);
            // Maps larger than 32 MiB are refused before they are read.
            if (file.Length > 32L * 1024 * 1024)
            {
                throw new CoreApiException("id_map_corrupt");
            }
            State? state = JsonSerializer.Deserialize<State>(await File.ReadAllTextAsync(path, ct));
            if (state is null || state.Backend != scope.Backend || state.UserId != scope.UserId || state.TenantId != scope.TenantId
                || state.Values is null || state.Values.Values.Any(x => x <= 0) || state.Values.Values.Distinct().Count() != state.Values.Count)
            {
                throw new CoreApiException("id_map_corrupt");
            }
            foreach (string key in state.Values.Keys)
            {
                string[] parts = key.Split('/');
                // Each stored key must split into exactly two parts and rebuild to itself. Bad
                // characters surface as Key's own invalid_identifier.
                if (parts.Length != 2 || Key(parts[0], parts[1]) != key)
                {
                    throw new CoreApiException("id_map_corrupt");
                }
            }
            return state;
        }
        catch (JsonException)
        {
            throw new CoreApiException("id_map_corrupt");
        }
    }

    public async Task<IReadOnlyDictionary<string, long>> MapAsync(CoreDataScope scope, string kind, IEnumerable<string> ids, CancellationToken ct)
    {
        // Duplicates are removed and every id is validated before any directory or file is
        // touched.
        string[] requested = ids.Distinct(StringComparer.Ordinal).ToArray();
        foreach (string id in requested)
        {
            Key(kind, id);
        }
        string directory = scope.DirectoryUnder(baseDirectory);
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, "opaque-ids.v1.json");
        SemaphoreSlim gate = Gates.GetOrAdd(path, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            // The lock file is held with FileShare.None for the whole update, keeping other
            // processes out while the semaphore covers this one.
            await using FileStream _ = new(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            State state = await Load(path, scope, ct);
            // Numbering continues from the maximum, so stored {3, 7} gives two new ids 8 and 9;
            // checked arithmetic throws at long.MaxValue.
            long next = state.Values.Count == 0 ? 1 : checked(state.Values.Values.Max() + 1);
            bool changed = false;
            foreach (string id in requested)
            {
                if (!state.Values.ContainsKey(Key(kind, id)))
                {
                    state.Values.Add(Key(kind, id), next);
                    next = checked(next + 1);
                    changed = true;
                }
            }
            if (changed)
            {
                // The temp name is fixed, so it depends on the two locks above to keep writers of
                // this map apart.
                string temp = path + ".tmp";
                await using (FileStream file = new(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await JsonSerializer.SerializeAsync(file, state, cancellationToken: ct);
                    await file.FlushAsync(ct);
                    file.Flush(true);
                }
                File.Move(temp, path, true);
            }
            // Results are keyed by the caller's ids, each found under its full key.
            return requested.ToDictionary(id => id, id => state.Values[Key(kind, id)], StringComparer.Ordinal);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<string> ResolveAsync(CoreDataScope scope, string kind, long localId, CancellationToken ct)
    {
        // Only the kind is validated, using a placeholder id; this method takes the semaphore but
        // not the lock file.
        Key(kind, "check");
        string path = Path.Combine(scope.DirectoryUnder(baseDirectory), "opaque-ids.v1.json");
        SemaphoreSlim gate = Gates.GetOrAdd(path, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            // Load guarantees unique numbers, so at most one entry matches. A missing map or
            // unknown number leaves a null key and throws, and "case/a-1" resolves to "a-1".
            var entry = (await Load(path, scope, ct)).Values.SingleOrDefault(p => p.Value == localId && p.Key.StartsWith(kind + '/', StringComparison.Ordinal));
            return entry.Key is { } key ? key[(kind.Length + 1)..] : throw new CoreApiException("unknown_local_id");
        }
        finally
        {
            gate.Release();
        }
    }

    private sealed record State(string Backend, string UserId, string TenantId, Dictionary<string, long> Values);
}
