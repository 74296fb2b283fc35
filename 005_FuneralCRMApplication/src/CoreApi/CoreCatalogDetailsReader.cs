/*
 * Refreshes the catalog details snapshot through a CoreReadCoordinator, checking the session
 * against the presentation context before, during and after the read. A result is rejected when
 * its data scope differs from the current user and tenant.
 */
using FuneralCRM.Application.Presentation;

namespace FuneralCRM.Application.CoreApi;

public sealed class CoreCatalogDetailsReader
{
  private CoreApiSession session;
  private ICoreCatalogDetailsSource source;
  private ICoreSnapshotStore<CoreCatalogDetailsSnapshot> store;

  public CoreCatalogDetailsReader(
    CoreApiSession session,
    ICoreCatalogDetailsSource source,
    ICoreSnapshotStore<
      CoreCatalogDetailsSnapshot
    > store
  )
  {
    this.session = session;
    this.source = source;
    this.store = store;
  }

  public async Task<
    CoreCatalogDetailsSnapshot
  > RefreshAsync(
    PresentationContext context,
    CancellationToken ct = default
  )
  {
    var initial =
      await session.SnapshotAsync(ct);
    context.Validate(initial);
    var result = await new
    CoreReadCoordinator<
      CoreCatalogDetailsSnapshot
    >(
      session,
      store,
      "catalog_details",
      async (s, c) =>
      {
        // The loader receives its own snapshot s from the coordinator, so it validates and
        // compares scope against that snapshot rather than the initial one.
        context.Validate(s);
        var details = await source
          .ReadAsync(s, c);
        if (details.Scope
          != new CoreDataScope(
            s.Credentials.User.Id,
            s.TenantId
          ))
        {
          throw new
          CoreApiException(
            "scope_mismatch"
          );
        }
        return details;
      }
    ).RefreshAsync(ct);
    // The session can change while the read awaits, so the result is returned only if it still
    // matches the final user and tenant.
    var final =
      await session.SnapshotAsync(ct);
    context.Validate(final);
    if (result.Scope != new
      CoreDataScope(
        final.Credentials.User.Id,
        final.TenantId
      ))
    {
      throw new
      CoreApiException(
        "scope_mismatch"
      );
    }
    return result;
  }
}
