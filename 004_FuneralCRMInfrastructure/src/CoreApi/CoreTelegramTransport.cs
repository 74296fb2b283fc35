using System.Text.Json;
using FuneralCRM.Application.CoreApi;

namespace FuneralCRM.Infrastructure.CoreApi;

/// <summary>The tenant's Telegram notification queue on the Core API.</summary>
public sealed class CoreTelegramTransport(CoreApiClient api) : ICoreTelegramTransport
{
    public async Task<CoreTelegramCapabilities> CapabilitiesAsync(CoreSnapshot scope, CancellationToken ct)
    {
        var json = await api.RequestAsync<JsonElement>(Root(scope) + "/capabilities", session: scope, ct: ct);
        if (json.ValueKind != JsonValueKind.Object
            || !json.TryGetProperty("configured", out var configured) || configured.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
            || !json.TryGetProperty("enabled", out var enabled) || enabled.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
            || !json.TryGetProperty("channels", out var channels) || channels.ValueKind != JsonValueKind.Array
            || channels.EnumerateArray().Any(c => c.ValueKind != JsonValueKind.String))
            throw new CoreApiException("invalid_response");
        return new CoreTelegramCapabilities(configured.GetBoolean(), enabled.GetBoolean(),
            channels.EnumerateArray().Select(c => c.GetString()!).ToArray());
    }

    /// <summary>The row is created under its own id, so a repeated create names the same row.</summary>
    public Task<JsonElement> CreateAsync(CoreSnapshot scope, CoreTelegramItem item, CancellationToken ct) =>
        api.RequestAsync<JsonElement>(Root(scope) + "/messages", HttpMethod.Post, new
        {
            id = item.Id,
            deviceId = item.DeviceId,
            sourceCommandId = item.SourceCommandId,
            orderId = item.OrderId,
            @event = item.Event,
            channel = item.Channel,
            document = item.Document is { } d ? new { fileId = d.FileId, type = d.Type, filename = d.Filename, sha256 = d.Sha256, byteSize = d.ByteSize } : null,
        }, scope, ct: ct);

    public Task<JsonElement> ReadAsync(CoreSnapshot scope, CoreTelegramItem item, CancellationToken ct) =>
        api.RequestAsync<JsonElement>(Root(scope) + "/messages/" + Id(item.Id), session: scope, ct: ct);

    public Task<JsonElement> RetryAsync(CoreSnapshot scope, CoreTelegramItem item, CancellationToken ct) =>
        api.RequestAsync<JsonElement>(Root(scope) + "/messages/" + Id(item.Id) + "/retry", HttpMethod.Post,
            new { retryId = item.RetryId ?? throw new CoreApiException("telegram_retry_id_required") }, scope, ct: ct);

    private static string Id(string id) => Guid.TryParseExact(id, "D", out var g) ? g.ToString() : throw new CoreApiException("invalid_identifier");

    private static string Root(CoreSnapshot scope) =>
        "/v1/tenants/" + (scope.TenantId ?? throw new CoreApiException("service_unavailable")) + "/telegram";
}

/// <summary>The tenant's Telegram bot configuration on the Core API.</summary>
public sealed class CoreTelegramConfigurationWire(CoreApiClient api) : ICoreTelegramConfigurationWire
{
    public async Task<CoreTelegramConfiguration> ReadAsync(CoreSnapshot s, CancellationToken ct) =>
        CoreTelegramConfiguration.Parse(await api.RequestAsync<JsonElement>(Path(s), session: s, ct: ct));

    /// <summary>The staged bytes go out unchanged, so a resend repeats exactly the same save.</summary>
    public async Task<CoreTelegramConfiguration> SaveAsync(CoreSnapshot s, ReadOnlyMemory<byte> exactBody, CancellationToken ct) =>
        CoreTelegramConfiguration.Parse(await api.RequestExactJsonAsync(Path(s), exactBody, s, ct));

    public Task<JsonElement> CommandAsync(CoreSnapshot s, string id, CancellationToken ct) =>
        api.RequestAsync<JsonElement>("/v1/tenants/" + (s.TenantId ?? throw new CoreApiException("service_unavailable")) + "/commands/"
            + (Guid.TryParseExact(id, "D", out var g) ? g.ToString() : throw new CoreApiException("invalid_identifier")), session: s, ct: ct);

    private static string Path(CoreSnapshot s) =>
        "/v1/tenants/" + (s.TenantId ?? throw new CoreApiException("service_unavailable")) + "/telegram/configuration";
}
