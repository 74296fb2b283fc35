using System.Globalization;
using System.Text.Json;
using FuneralCRM.Application.CoreApi;

namespace FuneralCRM.Infrastructure.CoreApi;

public sealed partial class CoreSupplierApplicationsClient
{
    /// <summary>
    /// The tenant's supplier application as the server returns it; JSON null means none has been
    /// filed yet. An application of another tenant, a repeated field or a missing one is refused.
    /// </summary>
    internal static CoreSupplierApplication? Parse(JsonElement root, CoreSnapshot scope)
    {
        if (root.ValueKind == JsonValueKind.Null) return null;
        if (root.ValueKind != JsonValueKind.Object) throw new CoreApiException("invalid_response");
        EnsureNoDuplicateFields(root);
        if (RequiredString(root, "tenantId") != scope.TenantId) throw new CoreApiException("scope_mismatch");
        if (!root.TryGetProperty("details", out var details) || details.ValueKind != JsonValueKind.Object)
            throw new CoreApiException("invalid_response");
        EnsureNoDuplicateFields(details);
        var note = root.TryGetProperty("reviewNote", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString()! : "";
        if (!DateTimeOffset.TryParse(RequiredString(root, "updatedAt"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var updated))
            throw new CoreApiException("invalid_response");
        return new CoreSupplierApplication(
            scope.TenantId!,
            RequiredInt(root, "version"),
            RequiredString(root, "status"),
            new CoreSupplierDetails(
                RequiredString(details, "displayName"), RequiredString(details, "contactName"),
                RequiredString(details, "email"), RequiredString(details, "phone"), RequiredString(details, "deliveryTerms")),
            note,
            updated,
            RequiredInt(root, "placementFee"),
            RequiredInt(root, "commission"));
    }
}
