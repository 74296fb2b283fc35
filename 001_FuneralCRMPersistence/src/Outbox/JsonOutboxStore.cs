using System.Globalization;
using FuneralCRM.Application.Outbox;
using FuneralCRM.Domain.Outbox;

namespace FuneralCRM.Persistence.Outbox;

/// <summary>Each account's queue as one JSON file under the folder, replaced whole and atomically.</summary>
public sealed class JsonOutboxStore(string root) : IOutboxStore
{
    public async Task<OutboxQueue> LoadAsync(string userId, CancellationToken cancellationToken)
        => await LocalFiles.ReadJsonAsync<OutboxQueue>(LocalFiles.UserFile(root, userId, ".outbox.json"), cancellationToken).ConfigureAwait(false)
           ?? OutboxQueue.Empty;

    public Task SaveAsync(string userId, OutboxQueue queue, CancellationToken cancellationToken)
        => LocalFiles.WriteJsonAsync(LocalFiles.UserFile(root, userId, ".outbox.json"), queue, cancellationToken);
}

/// <summary>This device's id: made once, kept in a text file, the same on every launch.</summary>
public sealed class FileDeviceIdentity(string path) : IDeviceIdentity
{
    private readonly Lazy<string> id = new(() =>
    {
        if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } stored) return stored;
        var created = Guid.NewGuid().ToString("N");
        LocalFiles.WriteAtomicallyAsync(path, created, CancellationToken.None).GetAwaiter().GetResult();
        return created;
    });

    public string DeviceId => id.Value;
}

/// <summary>The highest id minted on this device, as text in one file.</summary>
public sealed class JsonIdWatermarkStore(string path) : IIdWatermarkStore
{
    public async Task<long> LoadAsync(CancellationToken cancellationToken)
        => File.Exists(path)
           && long.TryParse((await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false)).Trim(),
               NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : 0;

    public Task SaveAsync(long value, CancellationToken cancellationToken)
        => LocalFiles.WriteAtomicallyAsync(path, value.ToString(CultureInfo.InvariantCulture), cancellationToken);
}
