/*
 * Keeps at most one pending knowledge command per data scope in memory, with every access under a
 * single lock. PrepareAsync stores the proposed command, or returns the existing one if it matches
 * and throws if it does not. BeginAttemptAsync marks the command as attempted, and RemoveAsync
 * deletes it only when the command id still matches.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FuneralCRM.Application.CoreApi;

public sealed class CoreMemoryKnowledgeCommandStore : ICoreKnowledgeCommandStore
{
    private readonly Dictionary<CoreDataScope, CoreKnowledgeCommand> rows = [];
    private readonly object gate = new();
    public Task<CoreKnowledgeCommand?> GetAsync(CoreDataScope scope, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        lock (gate) return Task.FromResult(rows.GetValueOrDefault(scope));
    }
    public Task<CoreKnowledgeCommand> PrepareAsync(CoreDataScope scope, CoreKnowledgeCommand proposed, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        lock (gate)
        {
            if (rows.TryGetValue(scope, out var current))
            {
                if (!current.Matches(proposed)) throw new CoreApiException("knowledge_pending_changed");
                return Task.FromResult(current);
            }
            rows[scope] = proposed;
            return Task.FromResult(proposed);
        }
    }
    public Task<bool> BeginAttemptAsync(CoreDataScope scope, string commandId, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        lock (gate)
        {
            if (!rows.TryGetValue(scope, out var current) || current.CommandId != commandId)
                throw new CoreApiException("knowledge_command_changed");
            rows[scope] = current with { Attempted = true };
            // Returns the flag from before this call, so the first attempt sees false and every
            // later one sees true, which marks a replay.
            return Task.FromResult(current.Attempted);
        }
    }
    public Task RemoveAsync(CoreDataScope scope, string commandId, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // An absent row or a different id leaves the store untouched, so removing a finished
        // command cannot drop a newer one.
        lock (gate) if (rows.TryGetValue(scope, out var current) && current.CommandId == commandId) rows.Remove(scope);
        return Task.CompletedTask;
    }
}
