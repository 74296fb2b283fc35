/*
 * Validates stock change requests, turns them into bodies and fingerprints through CoreStockBody,
 * and saves each one as a pending command in the store before handing it to DeliverAsync. The
 * store is read and written per product id, so each product has at most one pending command.
 * Repeating a change with the same fingerprint reuses the saved command and its command id. A
 * different fingerprint makes the older command go out first, and the newer one is refused while
 * the older one stays stuck. RetryAsync resends saved commands later, DiscardAsync drops them, and
 * the outcome and conflict records turn the results into user-facing text.
 */
using System.Globalization;

namespace FuneralCRM.Application.CoreApi;

/// <summary>Local stock command pending on the device.</summary>
public sealed record CoreStockPendingCommand(
    string ProductId,
    string Fingerprint,
    string CommandId,
    string Body,
    int Attempts,
    DateTimeOffset NextAttemptAt);

/// <summary>Result of committing a stock command and trying it once.</summary>
public sealed record CoreStockOutcome(
    CoreStockOutcomeKind Kind,
    string? Code = null,
    decimal? Quantity = null,
    int? Version = null)
{
    /// <summary>
    /// Returned for a zero delta, when nothing is stored or sent.
    /// </summary>
    public static readonly CoreStockOutcome Nothing = new(CoreStockOutcomeKind.Nothing);

    /// <summary>
    /// Only Stuck, Blocked and Rejected produce text; for Rejected, related backend codes share one
    /// message, and any unlisted code is shown inside a generic message.
    /// </summary>
    public string? Message => Kind switch
    {
        CoreStockOutcomeKind.Stuck => "Изменение остатка не отправлено. Приложение повторит отправку само; можно повторить сейчас или отменить его.",
        CoreStockOutcomeKind.Blocked => "Предыдущее изменение этого товара ещё не отправлено. Повторите его или отмените.",
        CoreStockOutcomeKind.Rejected => Code switch
        {
            "insufficient_stock" or "negative_stock" or "invalid_adjustment" => "Остаток не может стать отрицательным.",
            "forbidden" or "permission_denied" => "Недостаточно прав для изменения склада.",
            "service_read_only" => "Доступ организации только для чтения.",
            "not_found" or "inventory_not_configured" => "Сначала явно настройте складской учёт товара.",
            _ => $"Сервер отклонил изменение остатка ({Code}).",
        },
        _ => null,
    };
}

/// <summary>Conflict with a change made on another device.</summary>
public sealed record CoreStockConflict(
    string ProductId,
    string Name,
    decimal? Delta,
    decimal FreshQuantity)
{
    public const string Title = "Остаток уже изменён";
    public const string Retry = "Повторить";

    /// <summary>
    /// Out-of-stock retries (no delta) are always allowed; an adjustment is allowed only if it
    /// leaves a non-negative quantity. For example, fresh 5 with delta -3 gives 2 and can be
    /// retried, while fresh 2 with delta -3 gives -1 and cannot.
    /// </summary>
    public bool CanRetry => Delta is not { } delta || FreshQuantity + delta >= 0;

    public string Message
    {
        get
        {
            var common = $"«{Name}» уже изменили на другом устройстве: сейчас {CoreStockProjection.QuantityText(FreshQuantity)}.";
            if (Delta is not { } delta)
            {
                return common + " Повторить «Нет в наличии»?";
            }

            var resulting = FreshQuantity + delta;
            // Mirrors CanRetry, so the text never offers a retry that CanRetry refuses.
            if (resulting < 0)
            {
                return common + $" Изменение на {CoreStockProjection.QuantityText(delta)} теперь невозможно.";
            }
            // A "+" is prepended only for positive deltas. For example, fresh 4 with delta 2 asks
            // about +2 and states that the result will be 6.
            return common + $" Повторить изменение на {(delta > 0 ? "+" : "")}{CoreStockProjection.QuantityText(delta)}? Станет {CoreStockProjection.QuantityText(resulting)}.";
        }
    }
}

/// <summary>
/// Stock changes with at most one pending command per product.
/// A command that could not be sent is kept locally and retried later.
/// </summary>
public sealed partial class CoreStockWorkflow
{
    private readonly ICoreStockCommandStore commandStore;
    private readonly TimeProvider clock;

    public CoreStockWorkflow(ICoreStockCommandStore store, TimeProvider? time = null)
    {
        commandStore = store;
        // An injected TimeProvider lets tests control the due times that RetryAsync compares
        // against.
        clock = time ?? TimeProvider.System;
    }

    public ICoreStockCommandStore Store => commandStore;

    /// <summary>
    /// Apply a positive or negative change.
    /// An earlier pending change of the same product with a different fingerprint is sent first.
    /// </summary>
    public Task<CoreStockOutcome> AdjustAsync(
        CoreDataScope scope,
        ICoreStockTransport transport,
        string productId,
        int version,
        decimal delta,
        string reason,
        CancellationToken ct = default)
    {
        // Validation runs before the zero check, so a bad id, version or reason throws
        // CoreApiException even when the delta is zero.
        var id = ProductId(productId);
        Version(version);
        var text = Reason(reason);
        if (delta == 0)
        {
            return Task.FromResult(CoreStockOutcome.Nothing);
        }
        var direction = delta < 0 ? -1 : 1;
        // The magnitude is normalized and the sign reapplied, so increases and decreases are
        // treated the same way. The normalized amount goes into both the fingerprint and the body,
        // which keeps the two consistent.
        var amount = CoreQuantity.Normalize(decimal.Abs(delta)) * direction;
        return SendAsync(
            scope,
            transport,
            id,
            CoreStockBody.Fingerprint("adjust", version, amount.ToString(CultureInfo.InvariantCulture), text),
            command => CoreStockBody.Adjust(command, version, amount, text),
            ct);
    }

    /// <summary>«Нет в наличии»: marks the product out of stock.</summary>
    public Task<CoreStockOutcome> MarkOutOfStockAsync(
        CoreDataScope scope,
        ICoreStockTransport transport,
        string productId,
        int version,
        string reason = CoreStockBody.ReasonOutOfStock,
        CancellationToken ct = default)
    {
        var id = ProductId(productId);
        Version(version);
        var text = Reason(reason);
        return SendAsync(
            scope,
            transport,
            id,
            CoreStockBody.Fingerprint("out", version, text),
            command => CoreStockBody.OutOfStock(command, version, text),
            ct);
    }

    /// <summary>
    /// Send pending stock commands whose retry time is due, or all when forced.
    /// Commands not yet due are reported as stuck.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, CoreStockOutcome>> RetryAsync(
        CoreDataScope scope,
        ICoreStockTransport transport,
        string? onlyProductId = null,
        bool force = false,
        CancellationToken ct = default)
    {
        // Keyed by product id, with one outcome for each pending command that matches the filter.
        var result = new Dictionary<string, CoreStockOutcome>(StringComparer.Ordinal);
        var now = clock.GetUtcNow();
        foreach (var pending in await commandStore.AllAsync(scope, ct))
        {
            if (onlyProductId is not null && pending.ProductId != onlyProductId)
            {
                continue;
            }
            // New commands are saved due immediately, so only commands whose NextAttemptAt has
            // moved into the future are skipped here and reported as Stuck without sending; force
            // ignores the due time.
            if (!force && pending.NextAttemptAt > now)
            {
                result[pending.ProductId] = new CoreStockOutcome(CoreStockOutcomeKind.Stuck);
                continue;
            }
            result[pending.ProductId] = await DeliverAsync(scope, transport, pending, ct);
        }
        return result;
    }

    /// <summary>Product ids that have a pending stock command.</summary>
    public async Task<IReadOnlySet<string>> StuckAsync(CoreDataScope scope, CancellationToken ct = default) =>
        (await commandStore.AllAsync(scope, ct)).Select(p => p.ProductId)
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>Cancel a pending stock change.</summary>
    public async Task DiscardAsync(CoreDataScope scope, string productId, CancellationToken ct = default)
    {
        var id = ProductId(productId);
        // The removal passes the command id of the command just read, alongside the product id.
        if (await commandStore.GetAsync(scope, id, ct) is { } pending)
        {
            await commandStore.RemoveAsync(scope, id, pending.CommandId, ct);
        }
    }

    // ---- Internals ----

    private async Task<CoreStockOutcome> SendAsync(
        CoreDataScope scope,
        ICoreStockTransport transport,
        string productId,
        string fingerprint,
        Func<string, string> body,
        CancellationToken ct)
    {
        var pending = await commandStore.GetAsync(scope, productId, ct);
        // An identical fingerprint skips this branch, so the saved command is delivered again with
        // its original command id and body.
        if (pending is not null && pending.Fingerprint != fingerprint)
        {
            var earlier = await DeliverAsync(scope, transport, pending, ct);
            if (earlier.Kind == CoreStockOutcomeKind.Stuck)
            {
                // The new command is not saved, so the older one remains the product's only
                // pending command.
                return new CoreStockOutcome(CoreStockOutcomeKind.Blocked);
            }
            // Once the older command has gone through delivery without staying stuck, a fresh
            // command is created. The older command's outcome is not returned to the caller.
            pending = null;
        }
        if (pending is null)
        {
            var command = Guid.NewGuid().ToString();
            pending = new CoreStockPendingCommand(
                productId,
                fingerprint,
                command,
                body(command),
                0,
                clock.GetUtcNow());
            // Saving before delivery keeps the command in the store for RetryAsync if the send
            // fails.
            await commandStore.SaveAsync(scope, pending, ct);
        }
        return await DeliverAsync(scope, transport, pending, ct);
    }

    /// <summary>
    /// The delay is 5 × 2^attempt seconds, with the attempt clamped to 0..10 and the result capped
    /// at 300. For example, attempt 0 gives 5s, 3 gives 40s, 5 gives 160s, and 6 gives 320, which
    /// is capped to 300. A negative attempt counts as 0.
    /// </summary>
    public static TimeSpan Backoff(int attempt) =>
        TimeSpan.FromSeconds(Math.Min(300, 5 * Math.Pow(2, Math.Clamp(attempt, 0, 10))));

    public static bool IsVersionConflict(CoreApiException e) => e.Status == 409 && e.Code == "version_conflict";

    /// <summary>
    /// Whether the command was refused for good, locally or by the backend.
    /// Auth, request timeout and rate limits are not.
    /// </summary>
    public static bool IsDefinitiveRejection(CoreApiException e)
    {
        // Without an HTTP status the error was raised locally, and it is definitive only if its
        // code is in LocalRejections.
        if (e.Status is not { } status)
        {
            return LocalRejections.Contains(e.Code);
        }
        // For example, 400, 403, 404 and 409 are definitive, while 401, 408, 429 and any 5xx
        // status are not.
        return status is >= 400 and <= 499 and not 401 and not 408 and not 429;
    }

    private static readonly HashSet<string> LocalRejections = new(StringComparer.Ordinal)
    {
        "service_read_only", "scope_mismatch", "invalid_url", "service_unavailable",
    };

    /// <summary>
    /// Only the hyphenated 36-character "D" form is accepted, and it is re-emitted by Guid.ToString
    /// in lowercase. Ids that differ only in letter case therefore map to the same store key and
    /// fingerprint.
    /// </summary>
    private static string ProductId(string value) =>
        Guid.TryParseExact(value, "D", out var id) ? id.ToString()
            : throw new CoreApiException("invalid_product_id");

    private static void Version(int version)
    {
        // Zero is an accepted version; only negative values are refused.
        if (version < 0)
        {
            throw new CoreApiException("invalid_version");
        }
    }

    private static string Reason(string reason)
    {
        // A null reason is treated as empty. The trimmed text must be 1 to 1000 characters, and it
        // is this trimmed text that goes into the fingerprint and the body.
        var t = (reason ?? "").Trim();
        return t.Length is > 0 and <= 1000 ? t : throw new CoreApiException("reason_required");
    }
}
