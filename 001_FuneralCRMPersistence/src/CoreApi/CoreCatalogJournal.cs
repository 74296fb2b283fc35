/*
 * Stores catalog edit drafts, the write commands frozen from them, and copies of retired drafts in
 * one protected JSON file per user and tenant scope. Every public operation runs through Locked,
 * which takes an in-process semaphore and an exclusive lock file, loads and validates the journal,
 * and applies a delegate; when that delegate reports a change, Locked revalidates the journal and
 * atomically replaces the file. A draft is created, saved or rebound, then frozen by FreezeAsync
 * into a prepared command. Command transitions go through Change, which first requires the
 * caller's copy of the command to equal the stored one. An applied settlement retires the frozen
 * draft into a copy, a cancelled one lets ReopenAsync unfreeze it, and restores need an applied
 * archive that is still the latest applied command for its slot.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Persistence.Authentication;

namespace FuneralCRM.Persistence.CoreApi;

/// <summary>
/// The root is resolved to a full path on each call, the protector wraps the serialized bytes on
/// write and unwraps them on read, and the optional hook runs after the temporary file is flushed
/// and before it replaces the journal.
/// </summary>
public sealed class CoreCatalogJournal(string root, ISessionDataProtector protector, Func<Task>? beforeReplace = null) : ICoreCatalogJournal
{
    /// <summary>
    /// 64 MiB, which is 67,108,864 bytes; it is checked on the existing file before reading and on
    /// the protected bytes before writing.
    /// </summary>
    private const long MaxJournalBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Static, so every instance in the process shares one semaphore per journal path; entries are
    /// never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new();
    /// <summary>
    /// Counts successful file replacements per path within this process only: the first write
    /// stores 1 and each later write adds 1. The count is not persisted, so it starts again from 0
    /// when the process restarts.
    /// </summary>
    private static readonly ConcurrentDictionary<string, long> Revisions = new();
    private readonly string rootPath = root;
    private readonly ISessionDataProtector dataProtector = protector;
    private readonly Func<Task>? beforeReplaceHook = beforeReplace;

    public long LocalRevision(CoreDataScope scope)
    {
        // Must build exactly the same path as Locked, from the same full root, scope directory and
        // file name, or the lookup misses; with no write in this process it returns 0.
        var path = Path.Combine(scope.DirectoryUnder(Path.GetFullPath(rootPath)), "catalog-journal.v1.bin");
        return Revisions.GetValueOrDefault(path);
    }

    /// <summary>
    /// Shared by slot building, command validation and draft validation, so an unknown family is
    /// caught both on input and in a loaded journal.
    /// </summary>
    private static void RequireJournalFamily(CoreCatalogFamily family)
    {
        // Any value outside the declared families, negative ones included, is refused.
        if (!Enum.IsDefined(family))
        {
            throw new CoreApiException("invalid_catalog_family");
        }
    }

    /// <summary>
    /// A slot key is the family name, a slash and the id. The id is passed to CoreOrderIntent.Id
    /// only as a check, since its return value is not used.
    /// </summary>
    private static string Slot(CoreCatalogFamily family, string id)
    {
        RequireJournalFamily(family);
        CoreOrderIntent.Id(id);
        return CoreCatalogCommand.FamilyName(family) + "/" + id;
    }

    /// <summary>
    /// Read-only queries still take the lock and validate the file. Because they report no
    /// mutation, the file is not rewritten, and the returned arrays are detached from the journal's
    /// dictionaries.
    /// </summary>
    public Task<IReadOnlyList<CoreCatalogStoredDraft>> DraftsAsync(CoreDataScope scope, CancellationToken ct = default) =>
        Locked(scope, j => ((IReadOnlyList<CoreCatalogStoredDraft>)j.Drafts.Values.ToArray(), false), ct);

    public Task<IReadOnlyList<CoreCatalogStoredCommand>> CommandsAsync(CoreDataScope scope, CancellationToken ct = default) =>
        Locked(scope, j => ((IReadOnlyList<CoreCatalogStoredCommand>)j.Commands.Values.ToArray(), false), ct);

    public Task<IReadOnlyList<CoreCatalogDraftCopy>> CopiesAsync(CoreDataScope scope, CancellationToken ct = default) =>
        Locked(scope, j => ((IReadOnlyList<CoreCatalogDraftCopy>)j.Copies.Values.ToArray(), false), ct);

    /// <summary>
    /// The floor is the highest proof version among applied commands for the slot, or version 0
    /// with no archived flag when none has been applied.
    /// </summary>
    public Task<CoreCatalogReadFloor> FloorAsync(CoreDataScope scope, CoreCatalogFamily family, string id, CancellationToken ct = default) =>
        Locked(scope, j => (Floor(j, Slot(family, id)), false), ct);

    /// <summary>
    /// Starts a draft from a fresh read. The slot must hold no draft and no unresolved command, and
    /// the basis must not be older than the floor. Archived rows are refused because they can only
    /// be restored through CreateRestoreAsync.
    /// </summary>
    public Task<CoreCatalogStoredDraft> CreateAsync(CoreSnapshot current, CoreCatalogBasis original, CancellationToken ct = default) =>
        Locked(original.Scope, j =>
        {
            CoreCatalogWritePlan.ValidateAuthority(current, original);
            if (original.Archived)
            {
                throw new CoreApiException("catalog_archive_proof_required");
            }

            var slot = Slot(original.Family, original.Id);
            Available(j, slot);
            ReadFloor(j, original);
            // The revision continues from the highest revision among retired copies of this slot,
            // so a new draft never repeats a revision number that an earlier draft in the slot
            // used.
            var draft = new CoreCatalogStoredDraft(
                original,
                NextRevision(j, slot),
                CoreCatalogRawForm.From(original),
                Binding(current));
            // Add cannot collide here because Available has already refused an occupied slot.
            j.Drafts.Add(slot, draft);
            return (draft, true);
        }, ct);

    public Task<CoreCatalogStoredDraft> SaveAsync(
        CoreSnapshot current,
        CoreCatalogFamily family,
        string id,
        long revision,
        CoreCatalogRawForm edits,
        CancellationToken ct = default)
    {
        // The scope is derived from the session before the lock is taken, so a call without a
        // session fails without touching the file.
        var scope = Scope(current);
        return Locked(scope, j =>
        {
            // Editable rejects frozen drafts, slots with an unresolved command, and restore drafts
            // whose archive proof no longer holds.
            var draft = Editable(j, Slot(family, id), revision);
            Authority(current, draft.Original);
            if (draft.RestoreFromArchive is not null)
            {
                throw new CoreApiException("catalog_restore_readonly");
            }
            // Independently validate every submitted key under the selected family's own schema.
            // Known-but-wrong columns cannot piggyback on edits to an otherwise valid draft.
            edits.ValidateStorage(family);

            // Existing fields are kept and submitted keys overwrite them. A financial key sent by
            // a user who cannot see financial data is silently skipped, so the stored value stays
            // as it was.
            var form = draft.Form.Fields.ToBuilder();
            var financial = CoreCatalogWriteSchema.CanSeeFinancial(current);
            foreach (var field in edits.Fields)
            {
                if (financial || !CoreCatalogWriteSchema.Financial(field.Key)) form[field.Key] = field.Value;
            }

            // checked makes a revision at long.MaxValue throw OverflowException instead of
            // wrapping to a negative value.
            var saved = draft with { Revision = checked(draft.Revision + 1), Form = new(form.ToImmutable()) };
            j.Drafts[draft.Slot] = saved;
            return (saved, true);
        }, ct);
    }

    /// <summary>
    /// Rebinds a draft for a record not yet created. It is allowed only when the draft's base
    /// version is 0, the draft is not a restore, and no applied command has yet produced a version
    /// for the slot.
    /// </summary>
    public Task<CoreCatalogStoredDraft> BindNewAsync(
        CoreSnapshot current,
        CoreCatalogFamily family,
        string id,
        long revision,
        CancellationToken ct = default)
    {
        var scope = Scope(current);
        return Locked(scope, j =>
        {
            var draft = Editable(j, Slot(family, id), revision);
            Authority(current, draft.Original);
            if (draft.Original.Version != 0 || draft.RestoreFromArchive is not null || Floor(j, draft.Slot).Version != 0)
            {
                throw new CoreApiException("catalog_base_changed");
            }
            var bound = draft with { Revision = checked(draft.Revision + 1), Binding = Binding(current) };
            j.Drafts[draft.Slot] = bound;
            return (bound, true);
        }, ct);
    }

    /// <summary>
    /// Rebinds an existing-record draft after a fresh read. The read must not be older than the
    /// floor and must match the draft's base version and archived flag exactly, so rebinding never
    /// silently moves the draft onto a different base.
    /// </summary>
    public Task<CoreCatalogStoredDraft> BindAsync(
        CoreSnapshot current,
        CoreCatalogBasis fresh,
        long revision,
        CancellationToken ct = default) =>
        Locked(fresh.Scope, j =>
        {
            CoreCatalogWritePlan.ValidateAuthority(current, fresh);
            var draft = Editable(j, Slot(fresh.Family, fresh.Id), revision);
            if (draft.RestoreFromArchive is not null)
            {
                throw new CoreApiException("catalog_archive_proof_required");
            }
            ReadFloor(j, fresh);
            if (fresh.Version != draft.Original.Version || fresh.Archived != draft.Original.Archived)
            {
                throw new CoreApiException("catalog_base_changed");
            }

            var bound = draft with { Revision = checked(draft.Revision + 1), Binding = Binding(current) };
            j.Drafts[draft.Slot] = bound;
            return (bound, true);
        }, ct);

    /// <summary>
    /// Builds a restore draft from an archive command. That command must pass ArchiveProof, and
    /// exactly one copy recorded as applied for it must exist; SingleOrDefault throws
    /// InvalidOperationException if there is more than one.
    /// </summary>
    public Task<CoreCatalogStoredDraft> CreateRestoreAsync(CoreSnapshot current, string archiveCommandId, CancellationToken ct = default)
    {
        var scope = Scope(current);
        return Locked(scope, j =>
        {
            var archiveCommand = ArchiveProof(j, archiveCommandId);
            var copy = j.Copies.Values.SingleOrDefault(c => c.CommandId == archiveCommandId && c.Reason == "applied") ?? throw new CoreApiException("catalog_archive_proof_required");
            Authority(current, copy.Draft.Original);
            Available(j, archiveCommand.Slot);
            var slot = archiveCommand.Slot;
            // The restored draft reuses the form of the draft that the archive froze, and records
            // the archive command id and the version its proof reported, which ValidateRestore
            // later compares.
            var restored = new CoreCatalogStoredDraft(
                copy.Draft.Original,
                NextRevision(j, slot),
                copy.Draft.Form,
                Binding(current),
                new(archiveCommandId, archiveCommand.Proof.Version!.Value));
            j.Drafts.Add(slot, restored);
            return (restored, true);
        }, ct);
    }

    /// <summary>
    /// This overload fixes the family to Categories.
    /// </summary>
    public Task<CoreCatalogStoredDraft> BindRestoreAsync(
        CoreSnapshot current,
        string id,
        long revision,
        CancellationToken ct = default) => BindRestoreAsync(current, CoreCatalogFamily.Categories, id, revision, ct);

    public Task<CoreCatalogStoredDraft> BindRestoreAsync(
        CoreSnapshot current,
        CoreCatalogFamily family,
        string id,
        long revision,
        CancellationToken ct = default)
    {
        var scope = Scope(current);
        return Locked(scope, j =>
        {
            var draft = Editable(j, Slot(family, id), revision);
            Authority(current, draft.Original);
            // Rechecks the archive proof, so a write applied after the archive blocks rebinding.
            ValidateRestore(j, draft);
            var bound = draft with { Revision = checked(draft.Revision + 1), Binding = Binding(current) };
            j.Drafts[draft.Slot] = bound;
            return (bound, true);
        }, ct);
    }

    /// <summary>
    /// An initial quantity is accepted only for products and is rejected before the lock is taken.
    /// </summary>
    public Task<CoreCatalogStoredCommand> FreezeAsync(CoreSnapshot current, CoreCatalogFamily family, string id, long revision,
        string commandId, CoreCatalogOperation operation, CancellationToken ct = default, decimal? initialQuantity = null)
    {
        if (initialQuantity is not null && family != CoreCatalogFamily.Products)
        {
            throw new CoreApiException("invalid_initial_quantity");
        }
        var scope = Scope(current);
        return Locked(scope, j =>
        {
            var draft = Entry(j, Slot(family, id), revision);
            Authority(current, draft.Original);
            // Freezing is idempotent: the same command id returns the stored command and writes
            // nothing, while a different id is refused.
            if (draft.FrozenCommandId is { } frozen)
            {
                if (frozen != commandId)
                {
                    throw new CoreApiException("draft_frozen");
                }
                return (j.Commands[frozen], false);
            }

            NoUnresolved(j, draft.Slot);
            // The draft must be bound to the session's current generation and cache stamp;
            // otherwise one of the Bind methods has to run first.
            if (draft.Binding != Binding(current))
            {
                throw new CoreApiException("catalog_rebind_required");
            }

            // Command ids are unique across the whole journal, not only within the slot.
            if (j.Commands.ContainsKey(commandId))
            {
                throw new CoreApiException("intent_payload_conflict");
            }

            // The basis is stamped with the current generation and authority stamp before the
            // command is built.
            var original = draft.Original with { Generation = current.Generation, AuthorityStamp = current.CacheStamp };
            if (draft.RestoreFromArchive is { } archive)
            {
                // A not-found, version-zero draft is not enough by itself. This is the exclusive
                // restore path: its immediate origin is a completed normal archive command.
                ValidateRestore(j, draft);
                if (operation != CoreCatalogOperation.Restore)
                {
                    throw new CoreApiException("catalog_archive_proof_required");
                }
                // The restore command is built against the archived row, so its base version
                // becomes the version the archive reported and its archived flag becomes true.
                original = original with { Version = archive.Version, Archived = true };
            }
            else
            {
                ReadFloor(j, original);
                // A plausible archived/deleted row is not a restore grant.
                if (operation == CoreCatalogOperation.Restore)
                {
                    throw new CoreApiException("catalog_archive_proof_required");
                }
            }

            // Categories and products have their own write plans, relation families prepare
            // through a relation draft, and any other family is refused.
            var command = family switch
            {
                CoreCatalogFamily.Categories => CoreCatalogWritePlan.Category(current, new(new(original), draft.Revision, draft.Form), commandId, operation),
                CoreCatalogFamily.Products => CoreCatalogWritePlan.Product(
                    current, new(new(original), draft.Revision, draft.Form), commandId, initialQuantity),
                _ when CoreCatalogWriteSchema.IsRelation(family) =>
                    new CoreCatalogRelationDraft(new(original), draft.Revision, draft.Form).Prepare(current, commandId, operation),
                _ => throw new CoreApiException("invalid_catalog_family")
            };
            // Whatever the builder produced must carry the operation the caller asked for.
            if (command.Operation != operation)
            {
                throw new CoreApiException("invalid_catalog_operation");
            }
            // A new command starts as Prepared with 0 attempts, revision 1 and a UTC timestamp;
            // ValidateCommand requires exactly 0 attempts while Prepared.
            var stored = new CoreCatalogStoredCommand(command, CoreCatalogStoredState.Prepared, 0, 1, DateTimeOffset.UtcNow);
            j.Commands.Add(commandId, stored);
            // FrozenRevision keeps the pre-freeze revision, so FrozenRevision equals Revision
            // minus 1. Validate requires this, and SettleAsync relies on it to retire only a draft
            // left untouched since the freeze.
            j.Drafts[draft.Slot] = draft with { Revision = draft.Revision + 1, FrozenCommandId = commandId, FrozenRevision = draft.Revision };
            return (stored, true);
        }, ct);
    }

    /// <summary>
    /// Both Prepared and Unknown may start an attempt, so an uncertain outcome can be retried. For
    /// example, Prepared with 0 attempts becomes Unknown with 1, and a retry gives Unknown with 2.
    /// </summary>
    public Task<CoreCatalogStoredCommand> BeginAttemptAsync(CoreCatalogStoredCommand expected, CancellationToken ct = default) =>
        Change(expected, (j, old) =>
        {
            if (old.State is not (CoreCatalogStoredState.Prepared or CoreCatalogStoredState.Unknown))
            {
                throw new CoreApiException("catalog_attempt_blocked");
            }

            return old with { State = CoreCatalogStoredState.Unknown, Attempts = checked(old.Attempts + 1), Revision = old.Revision + 1 };
        }, ct);

    /// <summary>
    /// Only an attempt whose outcome is still Unknown can be marked as a conflict.
    /// </summary>
    public Task<CoreCatalogStoredCommand> ConflictAsync(CoreCatalogStoredCommand expected, CancellationToken ct = default) =>
        Change(expected, (j, old) =>
        {
            if (old.State != CoreCatalogStoredState.Unknown)
            {
                throw new CoreApiException("invalid_catalog_state");
            }
            return old with { State = CoreCatalogStoredState.Conflict, Revision = old.Revision + 1 };
        }, ct);

    /// <summary>
    /// A repeated cancel request returns the record unchanged, so Change reports no mutation and
    /// the file is not rewritten. The recovery bytes are kept as Base64, which ValidateCommand
    /// compares against the command.
    /// </summary>
    public Task<CoreCatalogStoredCommand> RequestCancelAsync(CoreCatalogStoredCommand expected, CancellationToken ct = default) =>
        Change(expected, (j, old) =>
        {
            if (!old.Unresolved)
            {
                throw new CoreApiException("invalid_catalog_state");
            }
            return old.State == CoreCatalogStoredState.CancelRequested
                ? old
                : old with { State = CoreCatalogStoredState.CancelRequested, Revision = old.Revision + 1, RecoveryBase64 = Convert.ToBase64String(old.Command.RecoveryBytes()) };
        }, ct);

    /// <summary>
    /// A normal write reply is accepted only while the state is Unknown; any other settlement reads
    /// the proof from a read response. An Unknown proof leaves the command unchanged and writes
    /// nothing.
    /// </summary>
    public Task<CoreCatalogStoredCommand> SettleAsync(CoreCatalogStoredCommand expected, JsonElement response, bool normalResponse = false, CancellationToken ct = default) =>
        Change(expected, (j, old) =>
        {
            if (!old.Unresolved || (normalResponse && old.State != CoreCatalogStoredState.Unknown))
            {
                throw new CoreApiException("invalid_catalog_state");
            }
            var proof = normalResponse ? CoreCatalogProof.FromWriteReply(old.Command, response) : CoreCatalogProof.Read(old.Command, response);
            if (proof.State == CoreCatalogProofState.Unknown)
            {
                return old;
            }
            var settled = old with
            {
                State = proof.State == CoreCatalogProofState.Applied ? CoreCatalogStoredState.Applied : CoreCatalogStoredState.Cancelled,
                Revision = old.Revision + 1,
                Proof = proof
            };
            if (settled.State == CoreCatalogStoredState.Cancelled)
            {
                settled = settled with { RecoveryBase64 = Convert.ToBase64String(old.Command.RecoveryBytes()) };
            }
            // The draft is retired only if it is still frozen by this command and untouched since
            // the freeze. Its copy, marked as applied, is what CreateRestoreAsync later looks up
            // by command id.
            if (settled.State == CoreCatalogStoredState.Applied && j.Drafts.TryGetValue(old.Slot, out var draft) && draft.FrozenCommandId == old.Command.CommandId && draft.FrozenRevision == draft.Revision - 1)
            {
                Copy(j, draft, "applied");
                j.Drafts.Remove(old.Slot);
            }
            return settled;
        }, ct);

    /// <summary>
    /// Unfreezes a draft after its command was cancelled, provided no other command in the slot is
    /// still unresolved.
    /// </summary>
    public Task<CoreCatalogStoredDraft> ReopenAsync(CoreSnapshot current, CoreCatalogFamily family, string id, long revision, string commandId, CancellationToken ct = default)
    {
        var scope = Scope(current);
        return Locked(scope, j =>
        {
            var draft = Entry(j, Slot(family, id), revision);
            Authority(current, draft.Original);
            // Only a cancelled command releases its frozen draft. An applied or pending one keeps
            // it frozen.
            if (draft.FrozenCommandId != commandId || !j.Commands.TryGetValue(commandId, out var command) || command.State != CoreCatalogStoredState.Cancelled)
            {
                throw new CoreApiException("draft_frozen");
            }
            NoUnresolved(j, draft.Slot);
            if (draft.RestoreFromArchive is not null)
            {
                ValidateRestore(j, draft);
            }
            // The binding is cleared so the draft must be rebound before it can be frozen again.
            var reopened = draft with { Revision = draft.Revision + 1, FrozenCommandId = null, FrozenRevision = null, Binding = null };
            j.Drafts[draft.Slot] = reopened;
            return (reopened, true);
        }, ct);
    }

    /// <summary>
    /// Discards an unfrozen draft into a copy marked as discarded, which RestoreCopyAsync can bring
    /// back later.
    /// </summary>
    public Task<CoreCatalogDraftCopy> ArchiveAsync(CoreDataScope scope, CoreCatalogFamily family, string id, long revision, CancellationToken ct = default) =>
        Locked(scope, j =>
        {
            var draft = Editable(j, Slot(family, id), revision);
            var copy = Copy(j, draft, "discarded");
            j.Drafts.Remove(draft.Slot);
            return (copy, true);
        }, ct);

    /// <summary>
    /// Replaces the draft with a fresh read no older than its base and not archived. The old draft
    /// is first kept as a copy marked as reloaded, and the revision continues by 1.
    /// </summary>
    public Task<CoreCatalogStoredDraft> ReloadAsync(CoreSnapshot current, CoreCatalogBasis fresh, long revision, CancellationToken ct = default) =>
        Locked(fresh.Scope, j =>
        {
            CoreCatalogWritePlan.ValidateAuthority(current, fresh);
            var draft = Editable(j, Slot(fresh.Family, fresh.Id), revision);
            if (draft.RestoreFromArchive is not null)
            {
                throw new CoreApiException("catalog_restore_readonly");
            }
            ReadFloor(j, fresh);
            if (fresh.Version < draft.Original.Version || fresh.Archived)
            {
                throw new CoreApiException("catalog_readback_stale");
            }
            Copy(j, draft, "reloaded");
            var reloaded = new CoreCatalogStoredDraft(fresh, draft.Revision + 1, CoreCatalogRawForm.From(fresh), Binding(current));
            j.Drafts[draft.Slot] = reloaded;
            return (reloaded, true);
        }, ct);

    /// <summary>
    /// Brings a retired copy back into an empty slot. There are three cases: a restore copy needs a
    /// valid archive proof, a never-created record needs no fresh read and a floor of version 0,
    /// and any other record needs a matching fresh read.
    /// </summary>
    public Task<CoreCatalogStoredDraft> RestoreCopyAsync(CoreSnapshot current, CoreCatalogBasis? fresh, string copyId, CancellationToken ct = default)
    {
        var scope = Scope(current);
        return Locked(scope, j =>
        {
            var copy = j.Copies.GetValueOrDefault(copyId) ?? throw new CoreApiException("draft_missing");
            Authority(current, copy.Draft.Original);
            Available(j, copy.Draft.Slot);
            if (copy.Draft.RestoreFromArchive is not null)
            {
                ValidateRestore(j, copy.Draft);
            }
            else if (copy.Draft.Original.Version == 0)
            {
                if (fresh is not null || Floor(j, copy.Draft.Slot).Version != 0)
                {
                    throw new CoreApiException("catalog_base_changed");
                }
            }
            else
            {
                // The fresh read must match the copy's scope, id, family, version and archived
                // flag.
                if (fresh is null
                    || fresh.Scope != scope
                    || fresh.Id != copy.Draft.Original.Id
                    || fresh.Family != copy.Draft.Original.Family
                    || fresh.Version != copy.Draft.Original.Version
                    || fresh.Archived != copy.Draft.Original.Archived)
                {
                    throw new CoreApiException("catalog_base_changed");
                }
                CoreCatalogWritePlan.ValidateAuthority(current, fresh);
                ReadFloor(j, fresh);
            }

            // NextRevision also counts the copy being restored, which stays in Copies. A copy at
            // revision 5 therefore comes back at revision 6 or higher.
            var draft = copy.Draft with
            {
                Revision = NextRevision(j, copy.Draft.Slot),
                FrozenCommandId = null,
                FrozenRevision = null,
                Binding = Binding(current)
            };
            j.Drafts.Add(draft.Slot, draft);
            return (draft, true);
        }, ct);
    }

    /// <summary>
    /// Uses record equality as an optimistic check, so a caller holding a stale copy gets a
    /// conflict. The command payload itself may never change, and returning the old value unchanged
    /// avoids a write.
    /// </summary>
    private Task<CoreCatalogStoredCommand> Change(
        CoreCatalogStoredCommand expected,
        Func<Journal, CoreCatalogStoredCommand, CoreCatalogStoredCommand> change,
        CancellationToken ct) =>
        Locked(expected.Command.Scope, j =>
        {
            if (!j.Commands.TryGetValue(expected.Command.CommandId, out var old) || old != expected)
            {
                throw new CoreApiException("catalog_command_conflict");
            }
            var updated = change(j, old);
            if (updated.Command != old.Command)
            {
                throw new CoreApiException("intent_payload_conflict");
            }

            ValidateCommand(updated);
            j.Commands[old.Command.CommandId] = updated;
            return (updated, updated != old);
        }, ct);

    /// <summary>
    /// The scope is the session user's id combined with the tenant id.
    /// </summary>
    private static CoreDataScope Scope(CoreSnapshot current)
    {
        CoreAmendmentBase.RequireSession(current);
        return new(current.Credentials.User.Id, current.TenantId);
    }

    private static CoreCatalogBinding Binding(CoreSnapshot current) => new(current.Generation, current.CacheStamp);

    /// <summary>
    /// The basis's stored generation and stamp are replaced with the current ones before
    /// validation, so an older stamp on a stored draft does not fail the check by itself.
    /// </summary>
    private static void Authority(CoreSnapshot current, CoreCatalogBasis basis)
    {
        if (basis.Scope != Scope(current))
        {
            throw new CoreApiException("scope_mismatch");
        }
        CoreCatalogWritePlan.ValidateAuthority(current, basis with { Generation = current.Generation, AuthorityStamp = current.CacheStamp });
    }

    /// <summary>
    /// The caller's revision acts as an optimistic token: any mismatch with the stored draft is a
    /// conflict.
    /// </summary>
    private static CoreCatalogStoredDraft Entry(Journal j, string slot, long revision)
    {
        var draft = j.Drafts.GetValueOrDefault(slot) ?? throw new CoreApiException("draft_missing");
        if (draft.Revision != revision)
        {
            throw new CoreApiException("draft_conflict");
        }
        return draft;
    }

    private static CoreCatalogStoredDraft Editable(Journal j, string slot, long revision)
    {
        var draft = Entry(j, slot, revision);
        if (draft.FrozenCommandId is not null)
        {
            throw new CoreApiException("draft_frozen");
        }
        NoUnresolved(j, slot);
        if (draft.RestoreFromArchive is not null)
        {
            ValidateRestore(j, draft);
        }
        return draft;
    }

    /// <summary>
    /// Scans every command in the journal, not just the commands for this slot.
    /// </summary>
    private static void NoUnresolved(Journal j, string slot)
    {
        if (j.Commands.Values.Any(c => c.Slot == slot && c.Unresolved))
        {
            throw new CoreApiException("catalog_command_unresolved");
        }
    }

    private static void Available(Journal j, string slot)
    {
        if (j.Drafts.ContainsKey(slot))
        {
            throw new CoreApiException("draft_conflict");
        }
        NoUnresolved(j, slot);
    }

    /// <summary>
    /// Takes the highest revision among copies for the slot, plus 1. Copies at revisions 3 and 7
    /// give 8, and no copies give 1. Live drafts are not counted, since callers first make sure the
    /// slot is empty.
    /// </summary>
    private static long NextRevision(Journal j, string slot) => checked(j.Copies.Values
        .Where(c => c.Draft.Slot == slot).Select(c => c.Draft.Revision).DefaultIfEmpty(0).Max() + 1);

    /// <summary>
    /// Picks the applied command whose proof reports the highest version.
    /// </summary>
    private static CoreCatalogStoredCommand? Latest(Journal j, string slot) =>
        j.Commands.Values.Where(c => c.Slot == slot && c.State == CoreCatalogStoredState.Applied)
            .OrderByDescending(c => c.Proof.Version).FirstOrDefault();

    private static CoreCatalogReadFloor Floor(Journal j, string slot)
    {
        var latest = Latest(j, slot);
        return new(latest?.Proof?.Version ?? 0, latest?.Proof?.Archived);
    }

    /// <summary>
    /// A basis older than the floor is stale. For record families, an equal version with a
    /// different archived flag is also stale: with a floor at version 4 archived, a basis at
    /// version 4 not archived is refused.
    /// </summary>
    private static void ReadFloor(Journal j, CoreCatalogBasis basis)
    {
        var floor = Floor(j, Slot(basis.Family, basis.Id));
        if (basis.Version < floor.Version
            || (CoreCatalogWriteSchema.IsRecord(basis.Family)
                && basis.Version == floor.Version
                && floor.Archived is { } archived
                && basis.Archived != archived))
        {
            throw new CoreApiException("catalog_readback_stale");
        }
    }

    private static CoreCatalogStoredCommand ArchiveProof(Journal j, string id)
    {
        var command = j.Commands.GetValueOrDefault(id) ?? throw new CoreApiException("catalog_archive_proof_required");
        // Restore proof must be an applied archive on a record family that reported the record
        // archived. It must also still be the latest applied command for its slot, so a later
        // write invalidates it.
        if (command.State != CoreCatalogStoredState.Applied
            || !CoreCatalogWriteSchema.IsRecord(command.Command.Family)
            || command.Command.Operation != CoreCatalogOperation.Archive
            || command.Proof?.Archived is not true
            || Latest(j, command.Slot)?.Command.CommandId != id)
        {
            throw new CoreApiException("catalog_archive_proof_required");
        }

        return command;
    }

    /// <summary>
    /// The draft's origin must still pass ArchiveProof, name the same slot and the version the
    /// proof reported, and the archive must have been built on the draft's base version.
    /// </summary>
    private static void ValidateRestore(Journal j, CoreCatalogStoredDraft draft)
    {
        var origin = draft.RestoreFromArchive ?? throw new CoreApiException("catalog_archive_proof_required");
        var command = ArchiveProof(j, origin.CommandId);
        if (command.Slot != draft.Slot
            || command.Proof.Version != origin.Version
            || command.Command.BaseVersion != draft.Original.Version)
        {
            throw new CoreApiException("catalog_archive_proof_required");
        }
    }

    /// <summary>
    /// Each copy gets a new GUID id and keeps the draft's frozen command id, if any.
    /// </summary>
    private static CoreCatalogDraftCopy Copy(Journal j, CoreCatalogStoredDraft d, string reason)
    {
        var copy = new CoreCatalogDraftCopy(Guid.NewGuid().ToString(), d, reason, DateTimeOffset.UtcNow, d.FrozenCommandId);
        j.Copies.Add(copy.Id, copy);
        return copy;
    }

    /// <summary>
    /// Checks one stored command for internal consistency and refuses it as corrupt when any rule
    /// fails.
    /// </summary>
    private static void ValidateCommand(CoreCatalogStoredCommand c)
    {
        RequireJournalFamily(c.Command.Family);
        c.Command.Validate();
        // Revision must be at least 1, attempts must not be negative, a Prepared command has
        // exactly 0 attempts, and any recovery text must equal the Base64 of the command's
        // recovery bytes.
        if (c.Revision < 1 || c.Attempts < 0 || !Enum.IsDefined(c.State) || (c.State == CoreCatalogStoredState.Prepared && c.Attempts != 0) || (c.RecoveryBase64 is not null && c.RecoveryBase64 != Convert.ToBase64String(c.Command.RecoveryBytes())))
        {
            throw new CoreApiException("catalog_journal_corrupt");
        }
        // Cancel-requested and cancelled commands always carry recovery bytes, because both
        // transitions set them.
        if ((c.State is CoreCatalogStoredState.CancelRequested or CoreCatalogStoredState.Cancelled) && c.RecoveryBase64 is null)
        {
            throw new CoreApiException("catalog_journal_corrupt");
        }

        if (c.State is CoreCatalogStoredState.Applied or CoreCatalogStoredState.Cancelled)
        {
            if (c.Proof is null || c.Proof.State != (c.State == CoreCatalogStoredState.Applied ? CoreCatalogProofState.Applied : CoreCatalogProofState.Cancelled))
            {
                throw new CoreApiException("catalog_journal_corrupt");
            }
            // The stored proof is checked by rebuilding the reply body it implies and parsing it
            // again. This means a journal entry cannot hold a proof that the reader would not
            // accept.
            var body = new Dictionary<string, object?>
            {
                ["state"] = c.State == CoreCatalogStoredState.Applied ? "applied" : "cancelled",
                ["family"] = CoreCatalogCommand.FamilyName(c.Command.Family),
                ["entityId"] = c.Command.EntityId,
                ["operation"] = CoreCatalogCommand.OperationName(c.Command.Operation)
            };
            if (c.Proof.Version is { } version) body["version"] = version;
            if (c.Proof.Archived is { } archived) body["archived"] = archived;
            // Only the exception matters here; the parsed result is discarded.
            _ = CoreCatalogProof.Read(c.Command, JsonSerializer.SerializeToElement(body));
            return;
        }
        // Prepared, Unknown, Conflict and CancelRequested commands must not carry a proof.
        if (c.Proof is not null)
        {
            throw new CoreApiException("catalog_journal_corrupt");
        }
    }

    /// <summary>
    /// Runs after every load and before every save, so a journal that breaks these rules is neither
    /// used nor written.
    /// </summary>
    private static void Validate(Journal j, CoreDataScope scope)
    {
        if (j.FormatVersion != CoreCatalogJournal.Journal.CurrentFormat || j.Scope != scope || j.Drafts is null || j.Commands is null || j.Copies is null)
        {
            throw new CoreApiException("catalog_journal_corrupt");
        }
        foreach (var stored in j.Commands)
        {
            ValidateCommand(stored.Value);
            if (stored.Key != stored.Value.Command.CommandId || stored.Value.Command.Scope != scope)
            {
                throw new CoreApiException("catalog_journal_corrupt");
            }
        }
        // At most one unresolved command may exist per slot.
        if (j.Commands.Values.Where(c => c.Unresolved).GroupBy(c => c.Slot).Any(g => g.Count() > 1))
        {
            throw new CoreApiException("catalog_journal_corrupt");
        }
        // Validates both live drafts and the drafts held inside copies. The base record is
        // validated only when unfrozen, and the version must stay within 0 to 2^53-1, the largest
        // integer a double holds exactly.
        void Draft(CoreCatalogStoredDraft d)
        {
            RequireJournalFamily(d.Original.Family);
            if (d.FrozenCommandId is null)
            {
                d.Original.Validate();
            }
            CoreOrderIntent.Id(d.Original.Id);
            if (d.Original.Scope != scope || d.Revision < 1 || d.Original.Version < 0 || d.Original.Version > 9007199254740991L)
            {
                throw new CoreApiException("catalog_journal_corrupt");
            }
            d.Form.ValidateStorage(d.Original.Family);
            // Only the exact frozen command can explain a frozen draft. There is no orphan
            // repair and nothing is deleted/cleared here.
            if ((d.FrozenCommandId is null && d.FrozenRevision is not null)
                || (d.FrozenCommandId is not null && (!j.Commands.TryGetValue(d.FrozenCommandId, out var command)
                    || command.Slot != d.Slot
                    || d.FrozenRevision != d.Revision - 1
                    || command.Command.BaseVersion != (d.RestoreFromArchive?.Version ?? d.Original.Version))))
            {
                throw new CoreApiException("catalog_journal_corrupt");
            }
        }
        foreach (var draft in j.Drafts)
        {
            Draft(draft.Value);
            // The dictionary key must equal the draft's slot, and any unresolved command in the
            // slot must be the draft's own frozen command.
            if (draft.Key != draft.Value.Slot || j.Commands.Values.Any(c => c.Slot == draft.Key && c.Unresolved && c.Command.CommandId != draft.Value.FrozenCommandId))
            {
                throw new CoreApiException("catalog_journal_corrupt");
            }
        }
        foreach (var copy in j.Copies)
        {
            Draft(copy.Value.Draft);
            // The dictionary key must equal the copy's own id.
            if (copy.Key != copy.Value.Id)
            {
                throw new CoreApiException("catalog_journal_corrupt");
            }
        }
    }

    /// <summary>
    /// Serializes callers in the process through the semaphore and across processes through the
    /// exclusive lock file. A missing journal file is treated as an empty journal.
    /// </summary>
    private async Task<T> Locked<T>(CoreDataScope scope, Func<Journal, (T Value, bool Mutated)> action, CancellationToken ct)
    {
        var scoped = scope.DirectoryUnder(Path.GetFullPath(rootPath));
        Directory.CreateDirectory(scoped);
        var path = Path.Combine(scoped, "catalog-journal.v1.bin");
        var gate = Gates.GetOrAdd(path, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            // FileShare.None makes a second opener of the lock file fail with IOException rather
            // than wait. The stream is disposed at the end of the try block, before the semaphore
            // is released.
            using var interprocess = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            var journal = new Journal(CoreCatalogJournal.Journal.CurrentFormat, scope, [], [], []);
            if (File.Exists(path))
            {
                // The size limit is checked before reading, so an oversized file is never loaded
                // into memory.
                if (new FileInfo(path).Length > CoreCatalogJournal.MaxJournalBytes)
                {
                    throw new CoreApiException("catalog_journal_full");
                }
                try
                {
                    // Only JSON errors are mapped to corrupt; exceptions thrown while unprotecting
                    // or reading the file propagate as they are.
                    journal = JsonSerializer.Deserialize<Journal>(await dataProtector.UnprotectAsync(await File.ReadAllBytesAsync(path, ct), ct))
                        ?? throw new CoreApiException("catalog_journal_corrupt");
                }
                catch (JsonException)
                {
                    throw new CoreApiException("catalog_journal_corrupt");
                }
                Validate(journal, scope);
            }
            // Checked before the action runs, so a cancelled call changes nothing.
            ct.ThrowIfCancellationRequested();
            // The action mutates the in-memory journal; if it throws, nothing is written and the
            // file keeps its previous content.
            var (value, mutated) = action(journal);
            if (mutated)
            {
                Validate(journal, scope);
                // Revalidating before saving keeps a journal that breaks the rules from ever
                // reaching disk.
                var bytes = await dataProtector.ProtectAsync(JsonSerializer.SerializeToUtf8Bytes(journal), ct);
                if (bytes.Length > CoreCatalogJournal.MaxJournalBytes)
                {
                    throw new CoreApiException("catalog_journal_full");
                }
                // The temporary name is unique, and CreateNew refuses to reuse an existing file.
                var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    await using (var file = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        await file.WriteAsync(bytes, ct);
                        await file.FlushAsync(ct);
                        // Flush(true) also flushes operating-system buffers to disk before the
                        // replace.
                        file.Flush(true);
                    }
                    // Cancellation is checked after the hook, so a cancel that arrives before the
                    // move leaves the old journal in place.
                    if (beforeReplaceHook is not null) await beforeReplaceHook();
                    ct.ThrowIfCancellationRequested();
                    File.Move(tmp, path, true);
                    // The in-process revision counter moves only after the replace succeeds.
                    Revisions.AddOrUpdate(path, 1L, (_, r) => checked(r + 1));
                }
                finally
                {
                    // Removes the temporary file whenever the move did not happen.
                    if (File.Exists(tmp)) File.Delete(tmp);
                }
            }
            return value;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// This is the serialized shape of the file. FormatVersion must equal CurrentFormat and Scope
    /// must equal the caller's scope, or the journal is treated as corrupt.
    /// </summary>
    private sealed record Journal(
        int FormatVersion,
        CoreDataScope Scope,
        Dictionary<string, CoreCatalogStoredDraft> Drafts,
        Dictionary<string, CoreCatalogStoredCommand> Commands,
        Dictionary<string, CoreCatalogDraftCopy> Copies)
    {
        public const int CurrentFormat = 1;
    }
}
