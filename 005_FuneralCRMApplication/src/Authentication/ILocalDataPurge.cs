namespace FuneralCRM.Application.Authentication;

/// <summary>
/// Erases the finished order history that was mirrored on this device for one
/// signed account.
/// </summary>
public interface ILocalDataPurge
{
    /// <summary>
    /// Scoped to one userId, so only that account's mirrored history is erased.
    /// </summary>
    Task PurgeAsync(string userId, CancellationToken cancellationToken);
}
