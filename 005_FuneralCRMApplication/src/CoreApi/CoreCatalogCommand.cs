/*
 * Turns a raw catalog write request into an immutable command record. Capture checks the route,
 * the body's size, shape and version, then stores the body as Base64 with its SHA-256 hash, the
 * tenant-scoped method and path, and whether a product write touches financial fields. Route and
 * the two name helpers map the enums to wire names and endpoints. RecoveryBytes wraps the body in
 * a JSON envelope, and Validate re-runs Capture on the stored body and requires an equal record.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text;
using System.Text.Json;

namespace FuneralCRM.Application.CoreApi;

public sealed record CoreCatalogCommand(CoreDataScope Scope, CoreCatalogFamily Family, string EntityId, string CommandId, CoreCatalogOperation Operation, string Method, string Path, string BodyBase64, string BodyHash, long BaseVersion, bool TouchesFinancial) {
    /// <summary>
    /// 2^53 − 1, the largest integer a JSON number read as a double holds exactly; versions in
    /// bodies and proofs must stay at or below it.
    /// </summary>
    public const long MaxSafeVersion = 9_007_199_254_740_991L;
    public static readonly decimal InitialQuantityMax = 1_000_000_000m;
    /// <summary>
    /// Unknown enum values throw rather than yield a name; these strings appear in paths, recovery
    /// envelopes and proofs.
    /// </summary>
    public static string FamilyName(CoreCatalogFamily family) => family switch { CoreCatalogFamily.Categories => "categories", CoreCatalogFamily.Products => "products", CoreCatalogFamily.Subcategories => "subcategories", CoreCatalogFamily.SizeGroups => "size_groups", CoreCatalogFamily.SizeOptions => "size_options", CoreCatalogFamily.ProductSubcategories => "product_subcats", CoreCatalogFamily.ProductSizeGroupLinks => "product_size_group_links", CoreCatalogFamily.ProductAutoAdd => "product_auto_add", _ => throw new CoreApiException("invalid_catalog_family") };
    public static string OperationName(CoreCatalogOperation operation) => operation switch { CoreCatalogOperation.Save => "save", CoreCatalogOperation.Archive => "archive", CoreCatalogOperation.Restore => "restore", CoreCatalogOperation.Put => "put", CoreCatalogOperation.Patch => "patch", _ => throw new CoreApiException("invalid_catalog_operation") };
    public static (string Method, string Path) Route(CoreCatalogFamily family, CoreCatalogOperation operation, string id) {
        CoreOrderIntent.Id(id);
        // Relation families allow only save, archive and restore, and save posts to the bare id
        // path.
        if (CoreCatalogWriteSchema.IsRelation(family)) {
            if (operation is not CoreCatalogOperation.Save and not CoreCatalogOperation.Archive and not CoreCatalogOperation.Restore) throw new CoreApiException("invalid_catalog_operation");
            return ("POST", "catalog/" + FamilyName(family) + "/" + id + (operation == CoreCatalogOperation.Save ? "" : "/" + OperationName(operation)));
        }
        // For example, Categories, Archive and "c1" give ("POST",
        // "catalog/categories/c1/archive"); products accept only PUT and PATCH, and other
        // non-relation families have no route.
        return family switch {
            CoreCatalogFamily.Categories => operation switch { CoreCatalogOperation.Save => ("POST", "catalog/categories/" + id), CoreCatalogOperation.Archive => ("POST", "catalog/categories/" + id + "/archive"), CoreCatalogOperation.Restore => ("POST", "catalog/categories/" + id + "/restore"), _ => throw new CoreApiException("invalid_catalog_operation") },
            CoreCatalogFamily.Products => operation switch { CoreCatalogOperation.Put => ("PUT", "products/" + id), CoreCatalogOperation.Patch => ("PATCH", "products/" + id), _ => throw new CoreApiException("invalid_catalog_operation") },
            _ => throw new CoreApiException("invalid_catalog_operation")
        };
    }
    public static CoreCatalogCommand Capture(CoreDataScope scope, CoreCatalogFamily family, string entityId, string commandId, CoreCatalogOperation operation, ReadOnlySpan<byte> original) {
        CoreOrderIntent.Id(commandId);
        var route = Route(family, operation, entityId);
        // Bodies must be 1 to 262,144 bytes.
        if (original.Length is > 262_144 or 0) throw new CoreApiException("invalid_catalog_body");
        using var document = ParseBody(original);
        var root = document.RootElement;
        // The body must restate this commandId exactly and carry an integer version in
        // 0..MaxSafeVersion, which becomes BaseVersion.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("commandId", out var command) || command.ValueKind != JsonValueKind.String || command.GetString() != commandId || !root.TryGetProperty("version", out var version) || version.ValueKind != JsonValueKind.Number || !version.TryGetInt64(out var baseVersion) || baseVersion is < 0 or > MaxSafeVersion) throw new CoreApiException("invalid_catalog_body");
        // Every product write, PATCH included, and every save need a data object; archive and
        // restore elsewhere may omit it.
        if (family == CoreCatalogFamily.Products || operation == CoreCatalogOperation.Save) if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object) throw new CoreApiException("invalid_catalog_body");
        if (root.TryGetProperty("initialQuantity", out var quantity)) {
            // initialQuantity is allowed only when creating a product (PUT at version 0) and must
            // be a decimal from 0 to one billion.
            if (family != CoreCatalogFamily.Products || operation != CoreCatalogOperation.Put || baseVersion != 0 || quantity.ValueKind != JsonValueKind.Number || !quantity.TryGetDecimal(out var value) || value < 0 || value > InitialQuantityMax) throw new CoreApiException("invalid_catalog_body");
        }
        Validate(root, 0);
        // Only top-level data property names are compared against the wire names of keys
        // CoreCatalogWriteSchema marks financial.
        var financial = family == CoreCatalogFamily.Products && root.GetProperty("data").EnumerateObject().Any(p => Enum.GetValues<CoreCatalogKey>().Any(k => CoreCatalogWriteSchema.Financial(k) && CoreCatalogWriteSchema.Wire(k) == p.Name));
        // The hash is uppercase hex over the exact original bytes.
        var value2 = new CoreCatalogCommand(scope, family, entityId, commandId, operation, route.Method, "/v1/tenants/" + scope.TenantId + "/" + route.Path, Convert.ToBase64String(original), Convert.ToHexString(SHA256.HashData(original)), baseVersion, financial);
        // Called only for its size check, so an oversized envelope fails at capture time.
        value2.RecoveryBytes();
        return value2;
    }
    /// <summary>
    /// MaxDepth 64 matches the depth limit in the recursive Validate.
    /// </summary>
    private static JsonDocument ParseBody(ReadOnlySpan<byte> bytes) { try { return JsonDocument.Parse(bytes.ToArray(), new JsonDocumentOptions { MaxDepth = 64 }); } catch (JsonException) { throw new CoreApiException("invalid_catalog_body"); } }
    public byte[] RecoveryBytes() {
        CoreOrderIntent.Id(EntityId);
        // The original bytes are copied verbatim as originalBody; Capture has already parsed them
        // as a JSON object.
        var prefix = "{\"family\":\"" + FamilyName(Family) + "\",\"entityId\":\"" + EntityId + "\",\"operation\":\"" + OperationName(Operation) + "\",\"originalBody\":";
        using var stream = new MemoryStream();
        stream.Write(Encoding.UTF8.GetBytes(prefix));
        stream.Write(BodyBytes());
        stream.WriteByte((byte)'}');
        // 263,168 is the 262,144-byte body limit plus 1,024 bytes for the envelope fields.
        if (stream.Length > 263_168) throw new CoreApiException("invalid_catalog_recovery_body");
        return stream.ToArray();
    }
    public void Validate() {
        try {
            // Comparing the whole record catches any field, such as BodyHash, Path or Financial,
            // that no longer matches the stored bytes.
            var recaptured = Capture(Scope, Family, EntityId, CommandId, Operation, BodyBytes());
            if (this != recaptured) throw new CoreApiException("catalog_command_corrupt");
        }
        catch (Exception e) when (e is JsonException or FormatException or InvalidOperationException) { throw new CoreApiException("catalog_command_corrupt"); }
    }
    public byte[] BodyBytes() => Convert.FromBase64String(BodyBase64);
    /// <summary>
    /// Depth past 64 fails, objects may not repeat a name under ordinal comparison, and numbers
    /// must read as finite doubles, so 1e400, which reads as infinity, is rejected.
    /// </summary>
    internal static void Validate(JsonElement value, int depth) {
        if (depth > 64) throw new CoreApiException("invalid_catalog_body");
        if (value.ValueKind == JsonValueKind.Object) {
            var properties = value.EnumerateObject().ToArray();
            if (properties.Select(p => p.Name).Distinct(StringComparer.Ordinal).Count() != properties.Length) throw new CoreApiException("invalid_catalog_body");
            foreach (var property in properties) Validate(property.Value, depth + 1);
        }
        else if (value.ValueKind == JsonValueKind.Array) foreach (var item in value.EnumerateArray()) Validate(item, depth + 1);
        else if (value.ValueKind == JsonValueKind.Number && (!value.TryGetDouble(out var number) || !double.IsFinite(number))) throw new CoreApiException("invalid_catalog_body");
    }
}
