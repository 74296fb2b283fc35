/*
 * Sends a frozen directory command and records each step of its life in the intent store.
 * ExecuteAsync checks session and authority, takes a per-command gate and loads the intent. It
 * then returns a settled intent, asks the server to report on or withdraw an earlier send, or
 * persists Unknown and writes. Resolve turns a server receipt into a stored state, and every
 * change passes through Save's compare-exchange.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using FuneralCRM.Application.Presentation;

namespace FuneralCRM.Application.CoreApi;

public sealed class CoreDirectoryExecutor(
    CoreApiSession session,
    ICoreDirectoryIntentStore store,
    ICoreDirectoryTransport transport
) {
    /// <summary>
    /// Gates are static and keyed by scope directory key plus command id, so executions of one
    /// command are serialised across executor instances. Entries are never removed.
    /// </summary>
    static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new();

    public async Task<CoreDirectoryIntent> ExecuteAsync(
        PresentationContext context,
        string commandId,
        bool retry = false,
        bool cancel = false,
        CancellationToken ct = default
    ) {
        var snapshot = await session.SnapshotAsync(ct);
        context.Validate(snapshot);
        await transport.ValidateAuthorityAsync(snapshot, ct);
        var scope = new CoreDataScope(context.UserId, context.TenantId);
        // Calls for the same command under the same directory key share one semaphore across
        // executor instances, while different commands never wait on each other.
        var gate = Gates.GetOrAdd($"{scope.DirectoryKey}:{commandId}", _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                ct,
                snapshot.Lifetime
            );
            var intent = await store.GetAsync(scope, commandId, linked.Token);
            // A first send, a retry and a cancel count as writes, so they also need a writable
            // service and the archive and phone checks.
            CoreDirectoryExecutor.Rights(snapshot, intent, retry || cancel || intent.State == CoreDirectoryIntentState.Prepared);
            // When Unresolved is false, the stored intent comes back without any server call.
            if (!intent.Unresolved) return intent;
            // A send whose outcome was never learned is not resent blindly: the server is asked
            // for the command's status (or to withdraw it), and only a command it does not know
            // is sent again, on an explicit retry.
            if (intent.State is not CoreDirectoryIntentState.Prepared || cancel)
            {
                // The intent becomes CancelRequested, with its recovery body stored, before the
                // withdraw request, so the cancel is recorded even if recovery fails.
                if (cancel && intent.State != CoreDirectoryIntentState.CancelRequested)
                    intent = await Save(intent, intent with
                    {
                        State = CoreDirectoryIntentState.CancelRequested,
                        Revision = intent.Revision + 1,
                        RecoveryBodyBase64 = Convert.ToBase64String(intent.RecoveryBytes())
                    }, snapshot, linked.Token);
                // The withdraw flag is also set for an intent already in CancelRequested, so a
                // later plain call keeps withdrawing instead of asking for status.
                var recovered = await transport.RecoverAsync(snapshot, intent, cancel || intent.State == CoreDirectoryIntentState.CancelRequested, linked.Token);
                // A resend needs all three: an unknown status, retry set, and an intent not in
                // CancelRequested. A cancel always returns here, because its intent is
                // CancelRequested by now.
                if (State(recovered) != "unknown" || !retry || intent.State == CoreDirectoryIntentState.CancelRequested)
                    return await Resolve(intent, recovered, snapshot, linked.Token);
            }
            else if (retry)
            {
                // A command that was never sent has no earlier effect to resolve.
                throw new CoreApiException("effect_uncertain");
            }
            // Unknown is persisted before the send, so a crash during the request leaves a record
            // that the request may have gone out.
            intent = await Save(
                intent,
                intent with {
                    State = CoreDirectoryIntentState.Unknown,
                    Attempts = intent.Attempts + 1,
                    Revision = intent.Revision + 1
                },
                snapshot,
                linked.Token
            );
            JsonElement result;
            // Any failure other than the handled 4xx escapes with the intent left Unknown, so the
            // next call recovers instead of sending fresh. For example, a Prepared intent at
            // revision 4 becomes Unknown at 5, and a 409 reply leaves it Conflict at 6.
            try
            {
                result = await transport.WriteAsync(snapshot, intent, linked.Token);
            }
            catch (CoreApiException e) when (e.Status is >= 400 and < 500 and not 401)
            {
                // The server refused the write, so it did not take effect.
                return await Save(
                    intent,
                    intent with {
                        State = e.Status is 409 or 412
                            ? CoreDirectoryIntentState.Conflict
                            : CoreDirectoryIntentState.Rejected,
                        Revision = intent.Revision + 1
                    },
                    snapshot,
                    linked.Token
                );
            }
            result = CoreCemeteryReceipt.Normalize(intent, result, false);
            return await Resolve(intent, result, snapshot, linked.Token);
        } finally {
            gate.Release();
        }
    }

    /// <summary>
    /// An unknown state returns the intent unsaved, so it stays open for a later call.
    /// </summary>
    async Task<CoreDirectoryIntent> Resolve(
        CoreDirectoryIntent intent,
        JsonElement receipt,
        CoreSnapshot snapshot,
        CancellationToken ct
    ) {
        await session.ValidateAsync(snapshot, ct);
        var state = State(receipt);
        if (state == "unknown")
        {
            return intent;
        }
        if (state is "applied" or "pending")
        {
            // Applied receipts are normalised (which checks family, entity and version against the
            // intent) and saved; a normalised pending state, a cemetery proposal, stays pending.
            receipt = CoreCemeteryReceipt.Normalize(intent, receipt, true);
            state = State(receipt);
            return await Save(
                intent,
                intent with {
                    State = state == "pending"
                        ? CoreDirectoryIntentState.Pending
                        : CoreDirectoryIntentState.Applied,
                    Revision = intent.Revision + 1,
                    ReceiptJson = receipt.GetRawText()
                },
                snapshot,
                ct
            );
        }
        // Applied and pending returned above, so only a cancelled receipt whose family and entity
        // id match the intent gets past. A missing or other state throws invalid_receipt.
        if (
            Text(receipt, "family") != intent.Family
            || Text(receipt, "entityId") != intent.EntityId
            || state is not ("applied" or "cancelled")
            || (state == "applied" && Version(receipt) <= intent.BaseVersion)
        ) {
            throw new CoreApiException("invalid_receipt");
        }
        // A server-reported cancel still goes through CancelRequested first, giving the same two
        // saves, one revision apart, as an explicit cancel.
        if (state == "cancelled" && intent.State != CoreDirectoryIntentState.CancelRequested)
        {
            intent = await Save(
                intent,
                intent with {
                    State = CoreDirectoryIntentState.CancelRequested,
                    Revision = intent.Revision + 1,
                    RecoveryBodyBase64 = Convert.ToBase64String(intent.RecoveryBytes())
                },
                snapshot,
                ct
            );
        }
        // Only cancelled receipts reach here, so the stored state is Rejected, carrying the
        // receipt JSON.
        return await Save(
            intent,
            intent with {
                State = state == "applied"
                    ? CoreDirectoryIntentState.Applied
                    : CoreDirectoryIntentState.Rejected,
                Revision = intent.Revision + 1,
                ReceiptJson = receipt.GetRawText()
            },
            snapshot,
            ct
        );
    }

    /// <summary>
    /// The store replaces old with next only while it still holds old, so a concurrent change
    /// raises intent_changed. Callers pass the returned next as the following old, so chained saves
    /// each add one revision.
    /// </summary>
    async Task<CoreDirectoryIntent> Save(
        CoreDirectoryIntent old,
        CoreDirectoryIntent next,
        CoreSnapshot snapshot,
        CancellationToken ct
    ) {
        await session.ValidateAsync(snapshot, ct);
        if (!await store.CompareExchangeAsync(old, next, ct))
        {
            throw new CoreApiException("intent_changed");
        }
        await session.ValidateAsync(snapshot, ct);
        return next;
    }

    /// <summary>
    /// Role and phone checks run on every call, while the writable-service and cemetery archive
    /// checks run only for writes.
    /// </summary>
    public static void Rights(CoreSnapshot snapshot, CoreDirectoryIntent intent, bool write) {
        var organization = snapshot.Context.Organization;
        if (write && !organization.Service.CanWrite)
        {
            throw new CoreApiException("service_read_only");
        }
        if (
            organization.Role is not("OWNER" or "ADMIN" or "MANAGER" or "AGENT" or "EMPLOYEE")
        )
        {
            throw new CoreApiException("forbidden", 403);
        }
        if (write && intent.Family == "cemeteries")
        {
            // Only data.deleted equal to JSON true needs the archive right, and a body without
            // data makes GetProperty throw.
            using var document = JsonDocument.Parse(intent.BodyBytes());
            if (
                document.RootElement.GetProperty("data").TryGetProperty(
                    "deleted",
                    out var deleted
                )
                && deleted.ValueKind == JsonValueKind.True
                && !CoreDirectoryRules.CanArchiveCemetery(organization.Role)
            ) {
                throw new CoreApiException("forbidden", 403);
            }
        }
        if (
            intent.TouchesPhone
            && !organization.Perms.Contains("canSeeClientPhone")
        )
        {
            throw new CoreApiException("phone_permission_required", 403);
        }
    }

    /// <summary>
    /// Yields null for a non-object, a missing key or a non-string value, so a numeric state fails
    /// the receipt checks.
    /// </summary>
    static string? Text(JsonElement value, string key) =>
        value.ValueKind == JsonValueKind.Object
            && value.TryGetProperty(key, out var item)
            && item.ValueKind == JsonValueKind.String
            ? item.GetString()
            : null;

    static string? State(JsonElement value) => Text(value, "state");

    /// <summary>
    /// Only a positive int passes, so 0, -1, 2.5 or a string throw invalid_receipt.
    /// </summary>
    static int Version(JsonElement value) =>
        value.TryGetProperty("version", out var item)
            && item.ValueKind == JsonValueKind.Number
            && item.TryGetInt32(out var version)
            && version > 0
            ? version
            : throw new CoreApiException("invalid_receipt");
}
