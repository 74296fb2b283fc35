using System.Security.Cryptography;
using System.Text.Json;

namespace FuneralCRM.Application.CoreApi;

/// <summary>
/// The client signature of an order: how the order carries it, where it is written, and the
/// texts the order card shows around it.
/// </summary>
public static class CoreClientSignatureFlow
{
    /// <summary>Largest signature image accepted for upload, 2 MiB.</summary>
    public const int MaxPngBytes = 2 * 1024 * 1024;

    /// <summary>
    /// The signature an order carries under "clientSignature"; null when it has none or the entry
    /// is not a complete signature record.
    /// </summary>
    public static CoreClientSignature? ReadOrder(JsonElement order)
    {
        if (order.ValueKind != JsonValueKind.Object || !order.TryGetProperty("clientSignature", out var s) || s.ValueKind != JsonValueKind.Object)
            return null;
        string? Text(string key) => s.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() is { Length: > 0 } t ? t : null;
        int? Size(string key) => s.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) && n > 0 ? n : null;
        if (Text("fileId") is not { } file || Text("updatedAt") is not { } updated || Text("contentPath") is not { } content
            || !s.TryGetProperty("version", out var version) || version.ValueKind != JsonValueKind.Number || !version.TryGetInt64(out var v) || v < 1)
            return null;
        return new CoreClientSignature(file, v, Size("width"), Size("height"), updated, content);
    }

    public static bool IsPng(byte[]? bytes) =>
        bytes is { Length: > 8 } && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47
        && bytes[4] == 0x0D && bytes[5] == 0x0A && bytes[6] == 0x1A && bytes[7] == 0x0A;

    /// <summary>The order's signature record; both identifiers are checked before they enter the path.</summary>
    public static string SignaturePath(string tenant, string orderId)
    {
        CoreOrderIntent.Id(tenant);
        CoreOrderIntent.Id(orderId);
        return $"/v1/tenants/{tenant}/orders/{orderId}/client-signature";
    }

    /// <summary>Lower-case hex SHA-256 of the image, the identity of a pending upload.</summary>
    public static string Sha256(byte[] png) => Convert.ToHexString(SHA256.HashData(png)).ToLowerInvariant();

    public static string MenuTitle(bool hasSignature) => hasSignature ? "Заменить подпись заказчика" : "Подпись заказчика";

    public static string Message(Exception error) => (error as CoreApiException)?.Code switch
    {
        "invalid_signature_image" => "Подпись не распознана. Нарисуйте её ещё раз.",
        "signature_version_conflict" or "version_conflict" => "Подпись уже изменили. Обновите заказ и повторите.",
        "forbidden" or "permission_denied" => "Нет права сохранять подпись заказчика.",
        "service_read_only" or "tenant_read_only" => "Доступен только просмотр. Подпись не сохранена.",
        _ => "Не удалось сохранить подпись заказчика. Повторите.",
    };
}
