/*
 * Checks server replies to cemetery directory intents and turns stored intents into user-facing
 * outcomes. ValidateHttp enforces per-status rules on live responses. For recovery lookups it
 * accepts unknown, cancelled or applied rows. Both paths go through Normalize, which rejects
 * unexpected keys and conflicting flags and rebuilds a canonical receipt of state, family,
 * entityId and version, plus pending, unchanged, deduplicated or cemeteryId where they apply.
 * Describe later reads an Applied or Pending intent's ReceiptJson and request body to pick a
 * message, using IsLegacyTerminal to recognize bare four-field receipts.
 */
using System.Text.Json;
using FuneralCRM.Application.CoreApi;

namespace FuneralCRM.Application.CoreApi;

/// <summary>User-facing cemetery outcome; old-schema receipts never invent having changed a general record.</summary>
public sealed record CoreCemeteryOutcome(string EntityId, string Message, bool Archived, bool Pending, bool HistoricalOnly = false);

/// <summary>Validate and describe cemetery directory receipts.</summary>
public static class CoreCemeteryReceipt
{
    /// <summary>
    /// Matches only receipts whose four properties have four distinct names: state "applied",
    /// family, entityId and a version above BaseVersion. The distinct-name count catches duplicated
    /// keys. Two "state" entries plus family and entityId give four entries but three names, so the
    /// result is false.
    /// </summary>
    public static bool IsLegacyTerminal(CoreDirectoryIntent intent, JsonElement r) => intent.Family == "cemeteries"
        && intent.State == CoreDirectoryIntentState.Applied && r.ValueKind == JsonValueKind.Object
        && r.EnumerateObject().Count() == 4
        && r.EnumerateObject().Select(static p => p.Name).Distinct(StringComparer.Ordinal).Count() == 4
        && r.TryGetProperty("state", out var state) && state.ValueKind == JsonValueKind.String && state.GetString() == "applied"
        && r.TryGetProperty("family", out var f) && f.ValueKind == JsonValueKind.String && f.GetString() == intent.Family
        && r.TryGetProperty("entityId", out var e) && e.ValueKind == JsonValueKind.String && e.GetString() == intent.EntityId
        && r.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.Number
        && v.TryGetInt32(out int version) && version > intent.BaseVersion;

    public static CoreCemeteryOutcome Describe(CoreDirectoryIntent intent)
    {
        // Describe calls intent.Validate before any receipt or body is parsed.
        intent.Validate();
        if (intent.Family != "cemeteries" || intent.State is not (CoreDirectoryIntentState.Applied or CoreDirectoryIntentState.Pending))
            throw new CoreApiException("invalid_receipt");
        using JsonDocument receipt = JsonDocument.Parse(intent.ReceiptJson);
        JsonElement r = receipt.RootElement;
        // A pending intent returns before the request body is read, and its outcome is neither
        // archived nor historical.
        if (intent.State == CoreDirectoryIntentState.Pending)
            return new CoreCemeteryOutcome(intent.EntityId, "Предложение передано оператору. Общая запись пока не изменена.", false, true);
        // A legacy receipt whose version jumped past BaseVersion + 1 is marked HistoricalOnly. For
        // example, base 3 with version 5 is historical, while version 4 falls through to the
        // normal messages.
        if (IsLegacyTerminal(intent, r) && r.GetProperty("version").GetInt32() != intent.BaseVersion + 1)
            return new CoreCemeteryOutcome(intent.EntityId, "Эта команда была подтверждена ранее. Откройте актуальную запись в общем справочнике.", false, false, true);
        // A cemeteryId in the receipt, as Normalize allows with deduplication, replaces the
        // intent's own entity id in the outcome.
        string id = r.TryGetProperty("cemeteryId", out var c) ? c.GetString()! : intent.EntityId;
        using JsonDocument body = JsonDocument.Parse(intent.BodyBytes());
        // GetProperty throws if the request body has no "data" property.
        JsonElement data = body.RootElement.GetProperty("data");
        // Archiving is reported only when "deleted" is the literal true.
        bool deleted = data.TryGetProperty("deleted", out var deletedElement) && deletedElement.ValueKind == JsonValueKind.True;
        // Precedence is deleted, then deduplicated, then unchanged, then a plain saved change.
        // Only the first matching case sets the message.
        string message = deleted ? "Кладбище находится в архиве общего справочника."
            : r.TryGetProperty("deduplicated", out _) ? "Совпадающее кладбище уже есть в общем справочнике."
            : r.TryGetProperty("unchanged", out _) ? "Общая запись уже содержит эти данные."
            : "Изменение сохранено в общем справочнике.";
        return new CoreCemeteryOutcome(id, message, deleted, false);
    }

    public static bool ValidMetadataId(string? id) => id is { Length: > 0 and <= 300 }
        && !id.Any(c => c == '/' || c < ' ')
        && id.Any(c => c is not ('\t' or '\n' or '\v' or '\f' or '\r' or ' ' or '\u00A0' or '\u1680'
            or (>= '\u2000' and <= '\u200A') or '\u2028' or '\u2029' or '\u202F' or '\u205F' or '\u3000' or '\uFEFF'));

    /// <summary>Strict cemetery receipt grammar for HTTP and recovery responses.</summary>
    public static void ValidateHttp(CoreDirectoryIntent intent, JsonElement row, int status, bool recovery)
    {
        // Recovery rows must come with status 200, have no duplicate property names and carry a
        // string "state".
        if (recovery)
        {
            if (status != 200 || row.ValueKind != JsonValueKind.Object
                || row.EnumerateObject().Select(static x => x.Name).Distinct(StringComparer.Ordinal).Count() != row.EnumerateObject().Count()
                || !row.TryGetProperty("state", out var s) || s.ValueKind != JsonValueKind.String)
                throw new CoreApiException("invalid_receipt");
            if (s.GetString() == "unknown")
            {
                // An "unknown" recovery row must contain nothing but its state.
                if (row.EnumerateObject().Count() != 1) throw new CoreApiException("invalid_receipt");
            }
            else if (s.GetString() == "cancelled")
            {
                // A "cancelled" row must have exactly state, family and entityId, and both must
                // match the intent.
                if (row.EnumerateObject().Count() != 3 || !row.TryGetProperty("family", out var f)
                    || f.ValueKind != JsonValueKind.String || f.GetString() != intent.Family
                    || !row.TryGetProperty("entityId", out var e) || e.ValueKind != JsonValueKind.String
                    || e.GetString() != intent.EntityId) throw new CoreApiException("invalid_receipt");
            }
            else
            {
                // Any other state except "applied" fails here, so a recovery row with state
                // "pending" is rejected even though Normalize itself would accept it.
                if (s.GetString() != "applied") throw new CoreApiException("invalid_receipt");
                Normalize(intent, row, true);
            }
            // The normalized recovery receipt is not returned. Callers learn only that the row
            // passed or threw.
            return;
        }
        // Live responses must have status 200, 201 or 202.
        if (status is not (200 or 201 or 202)) throw new CoreApiException("invalid_receipt");
        JsonElement normalized = Normalize(intent, row, false);
        bool pending = normalized.GetProperty("state").GetString() == "pending";
        // A 202 must normalize as pending and also carry status "pending". Nothing stops a 200
        // from being pending.
        if (status == 202 && (!pending || !row.TryGetProperty("status", out var p)
            || p.ValueKind != JsonValueKind.String || p.GetString() != "pending"))
            throw new CoreApiException("invalid_receipt");
        // A 201 is accepted only as a plain creation: BaseVersion 0, not pending, no unchanged,
        // deduplicated or cemeteryId, and version 1.
        if (status == 201 && !(intent.BaseVersion == 0 && !pending
            && !row.TryGetProperty("unchanged", out _) && !row.TryGetProperty("deduplicated", out _)
            && !row.TryGetProperty("cemeteryId", out _) && normalized.GetProperty("version").GetInt32() == 1))
            throw new CoreApiException("invalid_receipt");
    }

    public static JsonElement Normalize(CoreDirectoryIntent intent, JsonElement row, bool recovery)
    {
        // Eqs returns null both when the key is missing and when its value is not a string.
        string? Eqs(string key) => row.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
        // Eqt reads an absent flag as false and a literal true as true. Any other value, including
        // an explicit false, throws.
        bool Eqt(string key) => row.TryGetProperty(key, out var p) ? p.ValueKind == JsonValueKind.True ? true : throw new CoreApiException("invalid_receipt")
            : false;
        if (row.ValueKind != JsonValueKind.Object
            || row.EnumerateObject().Select(static x => x.Name).Distinct(StringComparer.Ordinal).Count() != row.EnumerateObject().Count())
            throw new CoreApiException("invalid_receipt");
        // Recovery rows carry state, family and entityId where live rows carry id. The remaining
        // allowed keys are shared.
        string[] allowed = recovery ? ["state", "family", "entityId", "version", "pending", "proposalId", "status", "unchanged", "deduplicated", "cemeteryId"]
            : ["id", "version", "pending", "proposalId", "status", "unchanged", "deduplicated", "cemeteryId"];
        // In recovery the family, entityId and state must match the intent. In live mode "id" must
        // equal EntityId. In both modes the version must be an Int32 of at least 1.
        if (row.EnumerateObject().Any(x => !allowed.Contains(x.Name))
            || ((recovery ? Eqs("family") != intent.Family || Eqs("entityId") != intent.EntityId
                    || Eqs("state") is not ("applied" or "pending")
                : Eqs("id") != intent.EntityId))
            || !row.TryGetProperty("version", out var version) || version.ValueKind != JsonValueKind.Number
            || !version.TryGetInt32(out int v) || v < 1) throw new CoreApiException("invalid_receipt");
        bool pending = Eqt("pending"), unchanged = Eqt("unchanged"), deduplicated = Eqt("deduplicated");
        // At most one of pending, unchanged and deduplicated may be set.
        if ((pending ? 1 : 0) + (unchanged ? 1 : 0) + (deduplicated ? 1 : 0) > 1) throw new CoreApiException("invalid_receipt");
        string? cemeteryId = Eqs("cemeteryId");
        // A present cemeteryId that is not a string fails, because Eqs yields null and
        // ValidMetadataId(null) is false.
        if (row.TryGetProperty("cemeteryId", out _) && !ValidMetadataId(cemeteryId)) throw new CoreApiException("invalid_receipt");
        var output = new Dictionary<string, object?> { ["state"] = pending ? "pending" : "applied",
            ["family"] = intent.Family, ["entityId"] = intent.EntityId, ["version"] = v };
        if (pending)
        {
            // A pending proposal needs an existing record (BaseVersion ≥ 1) and a version still
            // equal to BaseVersion. Its proposalId must be a hyphenated "D" GUID, and any status
            // must be "pending".
            if (intent.BaseVersion < 1 || v != intent.BaseVersion || !Guid.TryParseExact(Eqs("proposalId"), "D", out _)
                || (row.TryGetProperty("status", out _) && Eqs("status") != "pending")) throw new CoreApiException("invalid_receipt");
            output["pending"] = true; output["proposalId"] = Eqs("proposalId"); output["status"] = "pending";
        }
        else
        {
            // A non-pending receipt must not carry proposalId or status. A recovery state of
            // "pending" without the pending flag is rejected.
            if (row.TryGetProperty("proposalId", out _) || row.TryGetProperty("status", out _) || Eqs("state") == "pending")
                throw new CoreApiException("invalid_receipt");
            // Unchanged keeps the version at BaseVersion. Deduplicated is allowed only on creation
            // and requires cemeteryId. Otherwise the version must advance by exactly one, for
            // example from base 4 to 5.
            if (unchanged) { if (intent.BaseVersion < 1 || v != intent.BaseVersion) throw new CoreApiException("invalid_receipt"); output["unchanged"] = true; }
            else if (deduplicated) { if (intent.BaseVersion != 0 || cemeteryId is null) throw new CoreApiException("invalid_receipt"); output["deduplicated"] = true; }
            else if (v != intent.BaseVersion + 1) throw new CoreApiException("invalid_receipt");
        }
        if (cemeteryId is not null) output["cemeteryId"] = cemeteryId;
        // The dictionary is built in a fixed key order, so equivalent rows serialize to the same
        // element.
        return JsonSerializer.SerializeToElement(output);
    }
}
