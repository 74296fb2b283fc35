using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Catalog;

namespace FuneralCRM.Application.Catalog;

/// <summary>
/// Size chart, read WITHOUT the <c>deleted</c> filter rather than with one.
/// The office repository selects with <c>deleted: false</c>; Android does not,
/// and keeps <c>deleted</c> as display data. A tombstoned group and a tombstoned
/// option are how an operator deletes — and how they undelete — a name, so this
/// list is also their only maintenance surface.
///
/// Groups and their options are read and written independently.
/// </summary>
public interface ISizeGroupsSource
{
    /// <summary>
    /// Includes deleted groups and options, because they are shown as data rather than filtered
    /// out.
    /// </summary>
    Task<SizeGroupsSnapshot> DownloadAsync(AuthSession session, CancellationToken cancellationToken);

    /// <summary>
    /// Groups are written separately from their options, so saving a group does not touch its
    /// sizes.
    /// </summary>
    Task SaveGroupAsync(AuthSession session, SizeGroup group, CancellationToken cancellationToken);

    /// <summary>
    /// Deleting is a tombstone, so the same group can later be undeleted.
    /// </summary>
    Task DeleteGroupAsync(AuthSession session, long groupId, CancellationToken cancellationToken);

    /// <summary>
    /// An option whose <c>deleted</c> is false is live; replacing one with itself
    /// without that field silently restores any name that was removed, which is
    /// not what an operator asked for.
    /// </summary>
    Task SaveOptionAsync(AuthSession session, SizeOption option, CancellationToken cancellationToken);

    /// <summary>
    /// Removes one size from one group outright — the proxy's <c>arrayRemove</c>
    /// on that group's <c>sizes</c>, and the graceful answer to a group written
    /// before the array is a list. Unlike a price, a size has no separate record
    /// per group, so this is all the removal there is.
    /// </summary>
    Task DeleteOptionAsync(AuthSession session, long groupId, string sizeName, CancellationToken cancellationToken);
}
