/*
 * Turns order-file JSON returned by the API into CoreOrderFile records and builds the
 * tenant-scoped URL paths for listing files and fetching their content. It also holds role rules
 * for seeing files and editing an order, plus the fixed titles and size limit used alongside them.
 * DecodePage relies on Decode for every row, so one bad row fails the whole page. SafeFileName
 * derives a download name from the stored filename and content type.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace FuneralCRM.Application.CoreApi;

public sealed record CoreOrderFile(string Id, string Type, string Filename, string? ContentType, DateTimeOffset? CreatedAt);

public static class CoreOrderFiles
{
    public const string Title = "Файлы";
    public const string EmptyText = "Файлов пока нет";
    public const string EditTitle = "Редактировать заказ";
    /// <summary>
    /// 15 × 1024 × 1024 = 15,728,640 bytes.
    /// </summary>
    public const long MaxBytes = 15L * 1024 * 1024;

    /// <summary>
    /// The role is trimmed and upper-cased, so " admin" counts as ADMIN; a null or unknown role
    /// falls back to the canSeeClientPhone permission.
    /// </summary>
    public static bool CanSee(string? serverRole, IEnumerable<string> permissions) => (serverRole ?? "").Trim().ToUpperInvariant() switch
    {
        "OWNER" or "ADMIN" => true,
        "WORKER" => false,
        _ => permissions.Contains("canSeeClientPhone")
    };

    public static string TypeTitle(string code) => code switch
    {
        "contract" => "Договор",
        "invoice" => "Счёт-заказ",
        "act" => "Акт выполненных работ",
        "contract_signed" => "Договор (подписан)",
        "invoice_signed" => "Счёт-заказ (подписан)",
        "act_signed" => "Акт (подписан)",
        _ => "Вложение"
    };

    /// <summary>
    /// Only the id is mandatory and must parse as a GUID; it is stored lower-cased. Missing or
    /// blank type and filename get fixed defaults.
    /// </summary>
    public static CoreOrderFile Decode(JsonElement row)
    {
        if (row.ValueKind != JsonValueKind.Object || !row.TryGetProperty("id", out var id) ||
            id.ValueKind != JsonValueKind.String || !Guid.TryParse(id.GetString(), out _)) throw new CoreApiException("invalid_response");
        string? Text(string name) => row.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String &&
            !string.IsNullOrWhiteSpace(value.GetString()) ? value.GetString() : null;
        // A createdAt with no offset is read as UTC, and an unparsable value becomes null instead
        // of an error.
        DateTimeOffset? created = Text("createdAt") is { } raw && DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed) ? parsed : null;
        return new(id.GetString()!.ToLowerInvariant(), Text("type") ?? "attachment", Text("filename") ?? "Документ", Text("contentType"), created);
    }

    public static (IReadOnlyList<CoreOrderFile> Files, string? NextCursor) DecodePage(JsonElement page)
    {
        if (page.ValueKind != JsonValueKind.Object || !page.TryGetProperty("files", out var files) || files.ValueKind != JsonValueKind.Array)
            throw new CoreApiException("invalid_response");
        // A non-string nextCursor is treated as absent, but a string that is not a GUID rejects
        // the page.
        string? next = page.TryGetProperty("nextCursor", out var cursor) && cursor.ValueKind == JsonValueKind.String ? cursor.GetString() : null;
        if (next is not null && !Guid.TryParse(next, out _)) throw new CoreApiException("invalid_response");
        return (files.EnumerateArray().Select(Decode).ToArray(), next);
    }

    /// <summary>
    /// Newest files come first; files without CreatedAt sort last as MinValue, and equal times are
    /// ordered by Id with ordinal comparison.
    /// </summary>
    public static IReadOnlyList<CoreOrderFile> Ordered(IEnumerable<CoreOrderFile> files) =>
        files.OrderByDescending(f => f.CreatedAt ?? DateTimeOffset.MinValue).ThenBy(f => f.Id, StringComparer.Ordinal).ToArray();

    public static string ListPath(string tenantId, string orderId)
    {
        RequireTenant(tenantId); CoreOrderIntent.Id(orderId);
        // Only the tenant id is lower-cased; orderId is inserted as given.
        return $"/v1/tenants/{tenantId.ToLowerInvariant()}/orders/{orderId}/files";
    }
    public static string ContentPath(string tenantId, string orderId, string fileId)
    {
        if (!Guid.TryParse(fileId, out var id)) throw new CoreApiException("invalid_identifier");
        // The fileId is checked before the tenant and order, and "D" formatting emits it as
        // lower-case hyphenated text.
        return ListPath(tenantId, orderId) + "/" + id.ToString("D") + "/content";
    }

    private static void RequireTenant(string tenantId)
    {
        if (!Guid.TryParse(tenantId, out _)) throw new CoreApiException("scope_mismatch");
    }

    public static string SafeFileName(CoreOrderFile file)
    {
        // Keeps only the last path segment, e.g. "C:\docs\act.v2.pdf" becomes "act.v2.pdf" with
        // stem "act.v2".
        var name = (file.Filename ?? "").Replace('\\', '/').Split('/').Last();
        var dot = name.LastIndexOf('.');
        // A leading dot does not count as an extension, so ".pdf" stays whole and then loses its
        // dot in the trim below.
        var stem = dot > 0 ? name[..dot] : name;
        var invalid = new HashSet<char>(Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }));
        var safe = new string(stem.Select(ch => invalid.Contains(ch) || char.IsControl(ch) ? '_' : ch).ToArray()).Trim().Trim('.');
        // When nothing usable is left, the type's title is used as the name.
        if (safe.Length == 0) safe = TypeTitle(file.Type);
        if (safe.Length > 80) safe = safe[..80];
        // The extension comes from ContentType, not from the original name; a missing or unknown
        // type gives ".pdf".
        var extension = (file.ContentType ?? "application/pdf").ToLowerInvariant() switch
        {
            "image/png" => ".png",
            "image/jpeg" => ".jpg",
            _ => ".pdf"
        };
        return safe + extension;
    }

    public static bool CanEdit(bool canWrite, string? serverRole, JsonElement order, string? status)
    {
        // Both write permission and one of the listed roles are required before the order JSON is
        // inspected.
        if (!canWrite || ((serverRole ?? "").Trim().ToUpperInvariant() is not ("OWNER" or "ADMIN" or "MANAGER" or "AGENT" or "EMPLOYEE"))) return false;
        if (order.ValueKind != JsonValueKind.Object || !order.TryGetProperty("businessManaged", out var managed) ||
            managed.ValueKind != JsonValueKind.True) return false;
        var written = order.TryGetProperty("stockWriteOffAppliedAt", out var value) && value.ValueKind == JsonValueKind.String &&
            !string.IsNullOrWhiteSpace(value.GetString());
        // An order that is marked businessManaged is editable while its status is exactly "NEW" or
        // once stockWriteOffAppliedAt holds a non-blank string.
        return string.Equals(status, "NEW", StringComparison.Ordinal) || written;
    }
}
