/*
 * Runs journaled catalog commands against the server, checking the session around each step. Guard
 * validates the session, then the wire, then the session again. Settle wraps the journal's
 * settling of a server reply in Guard on both sides. ExecuteAsync finds the command by id among
 * the journal's commands for the current user and tenant, then cancels it, queries its status or
 * sends it. The static rights methods decide whether the session's organization may write that
 * catalog family.
 */
using System.Text.Json;

namespace FuneralCRM.Application.CoreApi;

public sealed class CoreCatalogExecutor
{
  private CoreApiSession session;
  private ICoreCatalogJournal journal;
  private ICoreCatalogWire wire;

  public CoreCatalogExecutor(
    CoreApiSession session,
    ICoreCatalogJournal journal,
    ICoreCatalogWire wire
  )
  {
    this.session = session;
    this.journal = journal;
    this.wire = wire;
  }

  private async Task Guard(CoreSnapshot s, CancellationToken ct)
  {
    await session.ValidateAsync(s, ct);
    await wire.ValidateAsync(s, ct);
    await session.ValidateAsync(s, ct);
  }

  /// <summary>
  /// Besides validation, this fails with stale_session when the current snapshot's generation,
  /// scope or cache stamp differs from s.
  /// </summary>
  private async Task LocalGuard(CoreSnapshot s, CancellationToken ct)
  {
    await session.ValidateAsync(s, ct);
    CoreSnapshot cur = await session.SnapshotAsync(ct);
    if (
      cur.Generation != s.Generation
      || cur.Scope != s.Scope
      || cur.CacheStamp != s.CacheStamp
    )
    {
      throw new CoreApiException("stale_session");
    }
  }

  private async Task<CoreCatalogStoredCommand> Settle(
    CoreSnapshot s,
    CoreCatalogStoredCommand value,
    JsonElement reply,
    bool normal,
    CancellationToken ct
  )
  {
    await Guard(s, ct);
    var stored = await journal.SettleAsync(
      value,
      reply,
      normal,
      ct
    );
    await Guard(s, ct);
    return stored;
  }

  /// <summary>
  /// Sends a frozen catalog command, or settles one whose outcome is open. A Prepared command is
  /// sent once; any other unresolved command is first checked against the server ("status"), and
  /// resent only on an explicit retry when the server does not know it. Cancel asks the server to
  /// withdraw the command and settles it from the answer.
  /// </summary>
  public async Task<CoreCatalogStoredCommand> ExecuteAsync(
    CoreSnapshot s,
    string commandId,
    bool retry = false,
    bool cancel = false,
    CancellationToken ct = default
  )
  {
    await Guard(s, ct);
    // A snapshot without a tenant cannot form a data scope and is rejected as a scope mismatch.
    var scope = new CoreDataScope(s.Credentials.User.Id, s.TenantId ?? throw new CoreApiException("scope_mismatch"));
    var command = (await journal.CommandsAsync(scope, ct)).SingleOrDefault(c => c.Command.CommandId == commandId)
      ?? throw new CoreApiException("catalog_command_missing");
    // Resolved commands are returned unchanged, with no server call.
    if (!command.Unresolved) return command;
    if (cancel)
    {
      Rights(s, command.Command);
      command = await journal.RequestCancelAsync(command, ct);
      return await Settle(s, command, await wire.SendAsync(s, command, "cancel", ct), false, ct);
    }
    if (command.State != CoreCatalogStoredState.Prepared)
    {
      // Reading the outcome needs no write permission.
      var status = await wire.SendAsync(s, command, "status", ct);
      var settled = await Settle(s, command, status, false, ct);
      // The call ends here when the state moved, when no retry was asked, or when a cancel is
      // pending. Only an unchanged, non-cancel state with retry set falls through to a resend.
      if (settled.State != command.State || !retry || command.State == CoreCatalogStoredState.CancelRequested) return settled;
    }
    Rights(s, command.Command);
    command = await journal.BeginAttemptAsync(command, ct);
    JsonElement reply;
    try
    {
      reply = await wire.SendAsync(s, command, null, ct);
    }
    catch (CoreApiException e) when (e.Status is 409 or 412)
    {
      return await journal.ConflictAsync(command, ct);
    }
    // normal is true only for this regular send, while status and cancel replies settle with
    // false.
    return await Settle(s, command, reply, true, ct);
  }

  public static void Rights(
    CoreSnapshot s,
    CoreCatalogCommand c
  )
  {
    CoreAmendmentBase.RequireSession(s);
    // A read-only service is refused with 403 before any per-family check.
    if (!s.Context.Organization.Service.CanWrite)
    {
      throw new CoreApiException(
        "service_read_only",
        status: 403
      );
    }
    OperationRights(s, c);
  }

  public static void OperationRights(
    CoreSnapshot s,
    CoreCatalogCommand c
  ) => OperationRights(
    s,
    c.Family,
    c.TouchesFinancial
  );

  public static void OperationRights(
    CoreSnapshot s,
    CoreCatalogFamily family,
    bool touchesFinancial = false
  )
  {
    CoreAmendmentBase.RequireSession(s);
    CoreCatalogWriteSchema.RequireHeadless(family);
    var org = s.Context.Organization;
    bool manage = org.Perms.Contains(
      "canManageCatalog"
    );
    // canManageCatalog implies size-group editing. For example, a user holding only
    // canEditSizeGroups may write SizeGroups and SizeOptions but not Products.
    bool sizes = manage
      || org.Perms.Contains(
        "canEditSizeGroups"
      );
    bool allowed = family switch
    {
      CoreCatalogFamily.Categories
      or CoreCatalogFamily.Subcategories
      or CoreCatalogFamily.ProductSubcategories
      or CoreCatalogFamily.ProductSizeGroupLinks
      or CoreCatalogFamily.ProductAutoAdd => manage,
      CoreCatalogFamily.SizeGroups
      or CoreCatalogFamily.SizeOptions => sizes,
      CoreCatalogFamily.Products => manage,
      _ => false,
    };
    if (!allowed)
    {
      throw new CoreApiException(
        "forbidden",
        status: 403
      );
    }
    // Financial fields need a further visibility check even when the family is allowed.
    if (touchesFinancial
      && !CoreCatalogWriteSchema.CanSeeFinancial(s))
    {
      throw new CoreApiException(
        "financial_permission_required",
        status: 403
      );
    }
  }
}
