/*
 * Keeps at most one pending knowledge command per data scope, stored encrypted in a single file
 * and guarded by a per-path semaphore within the process. PrepareAsync stores a proposal only when
 * none is pending and otherwise returns or rejects the stored one. BeginAttemptAsync records that
 * an attempt started, and RemoveAsync deletes the file only for the matching command id. Each read
 * decrypts the file, checks that the envelope belongs to the caller's user and tenant, and
 * revalidates the command.
 */
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Persistence.Authentication;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FuneralCRM.Persistence.CoreApi;

public sealed class CoreKnowledgeCommandStore(string root, ISessionDataProtector protector) : ICoreKnowledgeCommandStore
{
    /// <summary>
    /// Static, so instances built on the same root share one semaphore per file path; entries are
    /// added on first use and kept.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new();
    private readonly ISessionDataProtector protector = protector;
    private readonly string directory = Path.GetFullPath(root);

    private string PathFor(CoreDataScope scope) => Path.Combine(scope.DirectoryUnder(directory), "knowledge-command.v1.bin");

    public Task<CoreKnowledgeCommand?> GetAsync(CoreDataScope scope, CancellationToken ct = default) => Locked(PathFor(scope), () => Read(scope, ct), ct);

    public Task<CoreKnowledgeCommand> PrepareAsync(CoreDataScope scope, CoreKnowledgeCommand proposed, CancellationToken ct = default) => Locked(PathFor(scope), async () =>
    {
        // The proposal is validated before the disk is touched, so an invalid one throws even when
        // a command is already pending.
        Validate(proposed);
        if (await Read(scope, ct) is { } existing)
        {
            // A repeated prepare of an equivalent command returns the stored copy, keeping any
            // Attempted flag; a different pending command blocks the new one.
            if (!existing.Matches(proposed))
            {
                throw new CoreApiException("knowledge_pending_changed");
            }
            return existing;
        }
        // Moving without overwrite makes the write fail if a file appeared despite the lock.
        await Write(scope, proposed, false, ct);
        return proposed;
    }, ct);

    public Task<bool> BeginAttemptAsync(CoreDataScope scope, string commandId, CancellationToken ct = default) => Locked(PathFor(scope), async () =>
    {
        CoreKnowledgeCommand? current = await Read(scope, ct);
        if (current is null || current.CommandId != commandId)
        {
            throw new CoreApiException("knowledge_command_changed");
        }
        // True means an attempt was already recorded before this call; false means this call
        // recorded the first one.
        if (current.Attempted)
        {
            return true;
        }
        // The flag is on disk before false is returned, so an interrupted attempt is still seen as
        // attempted on the next call.
        await Write(scope, current with { Attempted = true }, true, ct);
        return false;
    }, ct);

    private async Task Write(CoreDataScope scope, CoreKnowledgeCommand command, bool replace, CancellationToken ct)
    {
        string path = PathFor(scope);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The envelope binds the command to format 2, the backend tag, user and tenant, which Read
        // checks.
        byte[] cipher = await protector.ProtectAsync(JsonSerializer.SerializeToUtf8Bytes(new Envelope(2, "core-api-v1", scope.UserId, scope.TenantId, command)), ct);
        // A unique temp name per write keeps concurrent writers in other processes from sharing a
        // temp file.
        string temp = path + '.' + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await file.WriteAsync(cipher, ct);
                await file.FlushAsync(ct);
                // Flush(true) pushes the bytes to the disk before the move makes them the current
                // file.
                file.Flush(true);
            }
            File.Move(temp, path, replace);
        }
        finally
        {
            // The temp file remains only when the write or the move failed.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    public Task RemoveAsync(CoreDataScope scope, string commandId, CancellationToken ct = default) => Locked<object?>(PathFor(scope), async () =>
    {
        CoreKnowledgeCommand? command = await Read(scope, ct);
        // A missing command or a different id leaves the file alone and still completes normally.
        if (command?.CommandId == commandId)
        {
            File.Delete(PathFor(scope));
        }
        return null;
    }, ct);

    private async Task<CoreKnowledgeCommand?> Read(CoreDataScope scope, CancellationToken ct)
    {
        string path = PathFor(scope);
        if (!File.Exists(path))
        {
            return null;
        }
        // The 4 MiB cap (4,194,304 bytes) is checked before the file is read or decrypted.
        if (new FileInfo(path).Length > 4 * 1024 * 1024)
        {
            throw new CoreApiException("knowledge_command_corrupt");
        }
        Envelope? envelope;
        try
        {
            // Only JSON errors are mapped to corrupt; other exceptions from decryption or reading
            // pass through unchanged.
            envelope = JsonSerializer.Deserialize<Envelope>(await protector.UnprotectAsync(await File.ReadAllBytesAsync(path, ct), ct));
        }
        catch (JsonException)
        {
            throw new CoreApiException("knowledge_command_corrupt");
        }
        if (envelope is null || envelope.FormatVersion is not (1 or 2) || envelope.Backend != "core-api-v1" || envelope.UserId != scope.UserId || envelope.TenantId != scope.TenantId || envelope.Command is null)
        {
            throw new CoreApiException("knowledge_command_corrupt");
        }
        Validate(envelope.Command);
        // Format 1 commands are always reported as attempted, whatever flag they hold.
        return envelope.FormatVersion == 1 ? envelope.Command with { Attempted = true } : envelope.Command;
    }

    private static void Validate(CoreKnowledgeCommand command)
    {
        // The id must be a hyphenated 36-character GUID, and the body may hold at most 2,097,152
        // characters.
        if (!Guid.TryParseExact(command.CommandId, "D", out _) || command.Draft is null || command.Body.Length > 2 * 1024 * 1024)
        {
            throw new CoreApiException("knowledge_command_corrupt");
        }
        if (command.Delete)
        {
            // A delete needs only an existing draft with a positive version, a known kind and an
            // id of 1 to 128 letters, digits, underscores or hyphens.
            if (command.Draft.IsNew || command.Draft.Version <= 0 || !CoreKnowledgeEditing.Kinds.Contains(command.Draft.Kind) || !Regex.IsMatch(command.Draft.Id, "^[A-Za-z0-9_-]{1,128}$"))
            {
                throw new CoreApiException("knowledge_command_corrupt");
            }
        }
        else
        {
            CoreKnowledgeEditing.Validate(command.Draft);
        }
        try
        {
            using JsonDocument document = JsonDocument.Parse(command.Body);
            JsonElement root = document.RootElement;
            // The body must be an object with exactly commandId and version for a delete, plus
            // data otherwise. Data must match the compact draft JSON character for character, so
            // {"a": 1} fails against {"a":1}.
            if (root.GetProperty("commandId").GetString() != command.CommandId
                || root.GetProperty("version").GetInt64() != command.Draft.Version
                || root.EnumerateObject().Count() != (command.Delete ? 2 : 3)
                || (!command.Delete && root.GetProperty("data").GetRawText() != command.Draft.Data.ToJsonString(new JsonSerializerOptions { WriteIndented = false })))
            {
                throw new CoreApiException("knowledge_command_corrupt");
            }
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or KeyNotFoundException)
        {
            throw new CoreApiException("knowledge_command_corrupt");
        }
    }

    /// <summary>
    /// Cancellation can interrupt only the wait; once the action runs, the gate is released in
    /// finally.
    /// </summary>
    private static async Task<T> Locked<T>(string path, Func<Task<T>> action, CancellationToken ct)
    {
        SemaphoreSlim gate = Gates.GetOrAdd(path, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            return await action();
        }
        finally
        {
            gate.Release();
        }
    }

    private sealed record Envelope(int FormatVersion, string Backend, string UserId, string TenantId, CoreKnowledgeCommand Command);
}
