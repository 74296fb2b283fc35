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
    /// Gates are static and keyed by scope fingerprint plus command id, so executions of one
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
        var gate = Gates.GetOrAdd($"{scope.Fingerprint}:{commandId}", _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                ct,
                snapshot.Lifetime
            );
            var intent = await store.ReadIntentAsync(scope, commandId, linked.Token);
            // Retry and cancel count as writes, so they also need a writable service and the
            // archive and phone checks.
            CoreDirectoryExecutor.Rights(snapshot, intent, retry || cancel);
            // A retry of an uncertain send never resends blindly; it first looks for evidence of
            // whether the earlier request took effect.
            if (retry && intent.TransportUncertain)
            {
                CoreRequest mapped;
                string path;
                if (intent.Method == "POST")
                {
                    // The protected request is built only so its identity can be matched against
                    // listed records below.
                    mapped = CoreTransportMapper.Protect(intent, transport);
                    var safeIdentityError = await CoreWriteFollowUpReader
                        .FindCreateErrorByCommandAsync(
                            transport,
                            intent.Family,
                            intent.CommandId,
                            linked.Token
                        );
                    // A create error already recorded for this command id settles the outcome
                    // without listing anything.
                    if (safeIdentityError is not null)
                    {
                        return await Resolve(intent, safeIdentityError, snapshot, linked.Token);
                    }
                    // The intent is marked pending and denied before probing, so if the probe ends
                    // early the stored state no longer claims a write.
                    intent = await Save(
                        intent,
                        intent with {
                            State = CoreDirectoryIntentState.Pending,
                            Revision = intent.Revision + 1,
                            BackendWriteInfo = "denied"
                        },
                        snapshot,
                        linked.Token
                    );
                    path = $"/api/v1/{intent.Family}";
                    string? pageCursor = null;
                    var pagesInspected = 0;
                    // At most 32 pages are read. If the cap is reached the intent stays pending
                    // and uncertain, so a later retry can look again.
                    for (; pagesInspected < 32; pagesInspected++)
                    {
                        if (
                            !CoreWriteFollowUpReader.TryQueryPath(
                                path,
                                pageCursor,
                                out var requestPath,
                                out var query
                            )
                        )
                        {
                            // A path or cursor that cannot form a query stops the probe and leaves
                            // the intent uncertain.
                            return intent;
                        }
                        var followUp = await transport.SendAsync(
                            snapshot.ApiOrigin,
                            new CoreRequest(
                                "GET",
                                requestPath,
                                true,
                                false,
                                0,
                                query: query
                            ),
                            linked.Token
                        );
                        if (followUp.Ok)
                        {
                            var probe = CoreTransportMapper.IdentityProbeMatches(
                                followUp.Body,
                                mapped,
                                "GET",
                                intent.TouchesPhone
                            );
                            if (probe is not null)
                            {
                                if (probe.Value.Missing)
                                {
                                    // A record lacking identity data is skipped and the loop moves
                                    // on to the next page.
                                    continue;
                                }
                                if (probe.Value.Matches)
                                {
                                    return await Resolve(
                                        intent,
                                        CoreTransportMapper.AppliedReceipt(
                                            followUp.Body,
                                            "GET",
                                            intent
                                        ),
                                        snapshot,
                                        linked.Token
                                    );
                                }
                            }
                            // A page that neither matches nor lacks identity ends the search, and
                            // the write is treated as not applied.
                            break;
                        }
                        // Only 404 and 5xx may carry a create error; any other failure leaves the
                        // intent as it is.
                        if (followUp.Status is not 404 and not (>= 500 and <= 599))
                        {
                            return intent;
                        }
                        var safeCreateError = CoreWriteFollowUpReader.ClassifyCreateError(
                            followUp.Body
                        );
                        // An empty identity counts as proof of absence, so the create may be
                        // resent.
                        if (safeCreateError == "empty_identity")
                        {
                            break;
                        }
                        if (safeCreateError is not null)
                        {
                            return await Resolve(
                                intent,
                                JsonSerializer.SerializeToElement(
                                    new Dictionary<string, object?> {
                                        ["state"] = safeCreateError,
                                        ["family"] = intent.Family,
                                        ["entityId"] = null,
                                        ["version"] = 1
                                    }
                                ),
                                snapshot,
                                linked.Token
                            );
                        }
                        if (
                            !CoreWriteFollowUpReader.NextPageCursor(
                                followUp.Body,
                                pageCursor,
                                out var nextCursor
                            )
                        )
                        {
                            break;
                        }
                        pageCursor = nextCursor;
                    }
                    // Reaching the cap is read as uncertain, not absent; only a probe that ended
                    // early clears the flag.
                    if (pagesInspected == 32)
                    {
                        return intent;
                    }
                    intent = await Save(
                        intent,
                        intent with {
                            TransportUncertain = false,
                            BackendWriteInfo = null
                        },
                        snapshot,
                        linked.Token
                    );
                    // Clearing retry lets execution fall through to a fresh send of the create.
                    retry = false;
                }
                else if (CoreTransportMapper.Names.TryGetValue(intent.Method, out var suffix))
                {
                    var entityId = intent.EntityId;
                    if (string.IsNullOrWhiteSpace(entityId))
                    {
                        return intent;
                    }
                    // Other methods check their effect on the existing entity through its suffix
                    // endpoint, so an entity id is required.
                    path = $"/api/v1/{intent.Family}/{Uri.EscapeDataString(entityId)}/{suffix}";
                    var followUp = await transport.SendAsync(
                        snapshot.ApiOrigin,
                        new CoreRequest("GET", path, true),
                        linked.Token
                    );
                    if (!followUp.Ok)
                    {
                        // The pending copy is returned without being stored, so the stored intent
                        // stays uncertain and a retry can probe again.
                        return followUp.Status is 404 or (>= 500 and <= 599)
                            ? intent with {
                                State = CoreDirectoryIntentState.Pending,
                                Revision = intent.Revision + 1,
                                BackendWriteInfo = "denied"
                            }
                            : intent;
                    }
                    // A cemetery-specific message takes precedence over generic classification.
                    var message =
                        CoreCemeteryReceipt.TryMessage(followUp.Body, intent)
                            ?? CoreTransportMapper.Classify(intent.Family, followUp.Body);
                    return await Resolve(
                        intent,
                        message.Valid
                            ? CoreTransportMapper.AppliedReceipt(followUp.Body, intent.Method, intent)
                            : JsonSerializer.SerializeToElement(
                                new Dictionary<string, object?> {
                                    ["state"] = "applied_invalid",
                                    ["family"] = intent.Family,
                                    ["entityId"] = entityId,
                                    ["version"] = 1
                                }
                            ),
                        snapshot,
                        linked.Token
                    );
                }
                else
                {
                    return intent;
                }
            }
            // Reaching here with retry or cancel means the previous send was not uncertain, so its
            // effect cannot be resolved by a new send.
            if (retry || cancel)
            {
                throw new CoreApiException("effect_uncertain");
            }
            // Verifying is persisted before the send, so a crash during the request leaves a
            // record that the request may have gone out.
            intent = await Save(
                intent,
                intent with {
                    State = CoreDirectoryIntentState.Verifying,
                    Revision = intent.Revision + 1,
                    TransportUncertain = false
                },
                snapshot,
                linked.Token
            );
            var result = await transport.SendAsync(
                snapshot.ApiOrigin,
                CoreTransportMapper.Protect(intent, transport),
                linked.Token
            );
            if (!result.Ok)
            {
                if (cancel)
                {
                    throw new CoreApiException(
                        string.IsNullOrWhiteSpace(result.Code) ? "cancel_rejected" : result.Code
                    );
                }
                return await Save(
                    intent,
                    intent with {
                        State = result.Status is 409 or 412
                            ? CoreDirectoryIntentState.Conflict
                            : CoreDirectoryIntentState.Rejected,
                        Revision = intent.Revision + 1,
                        TransportUncertain = false,
                        BackendWriteInfo = "denied"
                    },
                    snapshot,
                    linked.Token
                );
            }
            var message2 = CoreCemeteryReceipt.TryMessage(result.Body, intent)
                ?? CoreTransportMapper.Classify(
                    intent.Family,
                    result.Body,
                    createResponse: intent.Method == "POST"
                );
            if (message2.Valid)
            {
                return await Resolve(
                    intent,
                    CoreTransportMapper.AppliedReceipt(result.Body, intent.Method, intent),
                    snapshot,
                    linked.Token
                );
            }
            // A cancel that gets back an invalid receipt reports its state as an error and stores
            // nothing.
            if (cancel)
            {
                throw new CoreApiException(
                    message2.Message.GetProperty("state").GetString()!
                );
            }
            return await Save(
                intent,
                intent with {
                    TransportUncertain = false,
                    State = message2.Message.GetProperty("state").GetString() switch {
                        "unknown" => CoreDirectoryIntentState.Unknown,
                        "invalid" => CoreDirectoryIntentState.Invalid,
                        _ => CoreDirectoryIntentState.Conflict,
                    },
                    Revision = intent.Revision + 1,
                    BackendWriteInfo = "denied"
                },
                snapshot,
                linked.Token
            );
        } finally {
            gate.Release();
        }
    }

    async Task<CoreDirectoryIntent> Resolve(
        CoreDirectoryIntent intent,
        JsonElement receipt,
        CoreSnapshot snapshot,
        CancellationToken ct
    ) {
        await session.ValidateAsync(snapshot, ct);
        var state = State(receipt);
        // An unknown receipt leaves the intent unchanged so a later retry can resolve it.
        if (state == "unknown")
        {
            return intent;
        }
        if (
            intent.Family == "cemeteries"
            && state is "applied" or "pending"
        )
        {
            // Cemetery receipts are normalised and saved without the family, entity and version
            // checks below, and a normalised pending state stays pending.
            receipt = CoreCemeteryReceipt.Normalize(intent, receipt, preferMutation: true);
            state = State(receipt);
            return await Save(
                intent,
                intent with {
                    State = state == "pending"
                        ? CoreDirectoryIntentState.Pending
                        : CoreDirectoryIntentState.Verified,
                    Revision = intent.Revision + 1,
                    ReceiptJson = receipt.GetRawText()
                },
                snapshot,
                ct
            );
        }
        if (
            Text(receipt, "family") != intent.Family
            || Text(receipt, "entityId") != intent.EntityId
            || state is not ("applied" or "cancelled")
            || (state == "applied" && Version(receipt) <= intent.BaseVersion)
        ) {
            throw new CoreApiException("invalid_receipt");
        }
        // A cancellation not yet requested locally is first recorded as CancelRequested together
        // with a recovery body, then marked rejected.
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
        return await Save(
            intent,
            intent with {
                State = state == "applied"
                    ? CoreDirectoryIntentState.Verified
                    : CoreDirectoryIntentState.Rejected,
                Revision = intent.Revision + 1,
                ReceiptJson = receipt.GetRawText()
            },
            snapshot,
            ct
        );
    }

    /// <summary>
    /// Every state change is a compare-exchange against the exact previous intent, and the session
    /// is validated both before and after it, so concurrent changes or an expired session abort it.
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
            // The deleted flag is read from the request body, so only roles allowed to archive may
            // send a cemetery delete.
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

    static string? Text(JsonElement value, string key) =>
        value.ValueKind == JsonValueKind.Object
            && value.TryGetProperty(key, out var item)
            && item.ValueKind == JsonValueKind.String
            ? item.GetString()
            : null;

    static string? State(JsonElement value) => Text(value, "state");

    /// <summary>
    /// The version must be a positive 32-bit integer; a missing, zero or fractional version makes
    /// the receipt invalid.
    /// </summary>
    static int Version(JsonElement value) =>
        value.TryGetProperty("version", out var item)
            && item.ValueKind == JsonValueKind.Number
            && item.TryGetInt32(out var version)
            && version > 0
            ? version
            : throw new CoreApiException("invalid_receipt");
}
