/*
 * Declares the amendment store contract, with enums for checkout submit phase, quote intent and
 * stock outcome. Amendments are listed, read, saved, bound, frozen, reopened and archived by data
 * scope and order id, while create, reload and restore-copy start from an amendment base instead.
 * Save, bind, freeze, reopen, archive and reload take an expected revision. Freeze returns an
 * order intent under a command id, and archive returns a copy, which the copy list also returns
 * and restore-copy takes back by copy id.
 */
using System.Collections.Immutable;

namespace FuneralCRM.Application.CoreApi;

public enum CoreCheckoutSubmitPhase { Idle, Submitting, Checking, Done, Failed }

public enum CoreAmendmentQuoteIntent { Preserve, Reprice }

public enum CoreStockOutcomeKind { Applied, Conflict, Rejected, Stuck, Blocked, Nothing }

public interface ICoreAmendmentStore
{
    Task<IReadOnlyList<CoreStoredAmendment>> ListAmendmentsAsync(CoreDataScope scope, CancellationToken ct);
    Task<CoreStoredAmendment> ReadAmendmentAsync(CoreDataScope scope, string orderId, CancellationToken ct);
    Task<CoreStoredAmendment> CreateAmendmentAsync(CoreAmendmentBase original, string timezone, CancellationToken ct);
    /// <summary>
    /// The raw form, the line edits and the canPhone flag are passed together in one call, checked
    /// against a single expected revision.
    /// </summary>
    Task<CoreStoredAmendment> SaveAmendmentAsync(
        CoreDataScope scope, string orderId, long expectedRevision, CoreCheckoutRawForm form,
        ImmutableArray<CoreAmendmentLineEdit> lines, bool canPhone, CancellationToken ct);
    Task<CoreStoredAmendment> BindAmendmentAsync(
        CoreDataScope scope, string orderId, long expectedRevision, CoreSnapshot current, int readVersion,
        CancellationToken ct);
    Task<CoreOrderIntent> FreezeAmendmentAsync(
        CoreDataScope scope, string orderId, long expectedRevision, string commandId,
        CoreSnapshot current, CoreCatalogDetailsSnapshot catalog, CancellationToken ct);
    Task<CoreStoredAmendment> ReopenAmendmentAsync(
        CoreDataScope scope, string orderId, long expectedRevision, string commandId,
        CancellationToken ct);
    Task<CoreAmendmentCopy> ArchiveAmendmentAsync(
        CoreDataScope scope, string orderId, long expectedRevision, CancellationToken ct);
    Task<CoreStoredAmendment> ReloadAmendmentAsync(
        CoreAmendmentBase original, string timezone, long expectedRevision, CancellationToken ct);
    Task<CoreStoredAmendment> RestoreAmendmentCopyAsync(
        CoreAmendmentBase fresh, string copyId, CancellationToken ct);
    Task<IReadOnlyList<CoreAmendmentCopy>> ListAmendmentCopiesAsync(CoreDataScope scope, CancellationToken ct);
}
