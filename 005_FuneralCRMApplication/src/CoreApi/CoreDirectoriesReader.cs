/*
 * Refreshes the directories snapshot (clients, deceased, cemeteries) through a CoreReadCoordinator
 * keyed "directories" and backed by the given store. The presentation context is validated against
 * a session snapshot taken before the read, again inside the read callback, and once more after it
 * returns. A source result whose scope differs from the context's user and tenant throws
 * CoreApiException.
 */
using FuneralCRM.Application.Presentation;

namespace FuneralCRM.Application.CoreApi;

public sealed record CoreDirectoriesSnapshot(
    CoreDataScope Scope,
    IReadOnlyList<CoreDirectoryClient> Clients,
    IReadOnlyList<CoreDirectoryDeceased> Deceased,
    IReadOnlyList<CoreDirectoryCemetery> Cemeteries);

public sealed class CoreDirectoriesReader(
    CoreApiSession session, ICoreDirectoriesSource source,
    ICoreSnapshotStore<CoreDirectoriesSnapshot> store)
{
    public async Task<CoreDirectoriesSnapshot> RefreshAsync(
        PresentationContext context, CancellationToken ct = default)
    {
        var scope = context;
        var beginning = await session.SnapshotAsync(ct);
        scope.Validate(beginning);
        var result = await new CoreReadCoordinator<CoreDirectoriesSnapshot>(
                session, store, "directories", async (s, c) =>
                {
                    context.Validate(s);
                    var built = await source.ReadAsync(s, c);
                    // The built snapshot must belong to this context's user and tenant, otherwise
                    // it is rejected before reaching the coordinator.
                    if (built.Scope != new CoreDataScope(context.UserId, context.TenantId))
                        throw new CoreApiException("scope_mismatch");
                    return built;
                })
            .RefreshAsync(ct);
        var ending = scope;
        // The session is read again after the refresh so that the context is also checked against
        // its latest state.
        beginning = await session.SnapshotAsync(ct);
        ending.Validate(beginning);
        return result;
    }
}
