/*
 * Implements ICoreTelegramConfigurationStore by forwarding every call unchanged to one
 * CoreTelegramMetadataFile built from the same root and protector, which holds all storage
 * behaviour.
 */
using System.Text.Json;
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Persistence.Authentication;

namespace FuneralCRM.Persistence.CoreApi;

public sealed class CoreTelegramConfigurationStore(string root, ISessionDataProtector protector) : ICoreTelegramConfigurationStore
{
    /// <summary>
    /// Created once per store instance and shared by all of its calls.
    /// </summary>
    private readonly CoreTelegramMetadataFile file = new(root, protector);

    public Task<CoreTelegramConfigurationPending> ReadAsync(CoreDataScope scope, CancellationToken ct) =>
        file.Read(scope, ct);

    public Task WriteAsync(CoreDataScope scope, CoreTelegramConfigurationPending value, CancellationToken ct) =>
        file.Write(scope, value, ct);

    public Task RemoveAsync(CoreDataScope scope, string id, CancellationToken ct) =>
        file.Remove(scope, id, ct);

    public Task<bool> BeginAttemptAsync(CoreDataScope scope, string id, CancellationToken ct) =>
        file.Attempt(scope, id, ct);
}
