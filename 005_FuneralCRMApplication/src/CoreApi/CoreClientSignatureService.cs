using System.Text.Json;

namespace FuneralCRM.Application.CoreApi;

/// <summary>
/// Saves a client signature in two steps: the PNG is uploaded as a file, then the order's
/// signature record is pointed at it. The upload is journaled first (image hash and upload command
/// id), so a retry after a lost answer sends the same upload again instead of a second file.
/// </summary>
public sealed class CoreClientSignatureService(ICoreClientSignatureWire wire, ICoreClientSignatureStore store)
{
    public async Task SaveAsync(string orderId, byte[] png, CoreClientSignature? current, CancellationToken ct = default)
    {
        CoreOrderIntent.Id(orderId);
        if (!CoreClientSignatureFlow.IsPng(png) || png.Length > CoreClientSignatureFlow.MaxPngBytes)
            throw new CoreApiException("invalid_signature_image");
        var sha = CoreClientSignatureFlow.Sha256(png);
        // The same image keeps its upload command; a different one replaces the pending attempt.
        var pending = store.Read(orderId) is { } prior && prior.Sha256 == sha
            ? prior
            : new CoreClientSignaturePending(orderId, sha, Guid.NewGuid().ToString());
        store.Write(pending);
        try
        {
            var uploaded = await wire.UploadAsync(new Dictionary<string, string>
            {
                ["filename"] = "client-signature.png",
                ["commandId"] = pending.UploadCommand,
                ["purpose"] = "client_signature",
                ["folder"] = orderId,
                ["category"] = "client_signature",
            }, png, ct);
            var fileId = uploaded.ValueKind == JsonValueKind.Object && uploaded.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String
                ? id.GetString()! : throw new CoreApiException("invalid_response");
            var body = JsonSerializer.SerializeToUtf8Bytes(new { fileId, expectedVersion = current?.Version ?? 0 });
            await wire.PutAsync(orderId, body, ct);
        }
        catch (CoreApiException e) when (e.Status is >= 400 and < 500)
        {
            // A refused upload or record write did not happen, so nothing is left pending.
            store.Clear(orderId);
            throw;
        }
        store.Clear(orderId);
    }

    public Task<byte[]> ImageAsync(string orderId, CancellationToken ct = default) => wire.ContentAsync(orderId, ct);
}
