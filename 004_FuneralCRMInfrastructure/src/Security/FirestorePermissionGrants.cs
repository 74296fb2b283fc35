using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Security;
using FuneralCRM.Domain.Security;
using FuneralCRM.Infrastructure.Authentication;
using FuneralCRM.Infrastructure.Firestore;
using FuneralCRM.Infrastructure.Outbox;

namespace FuneralCRM.Infrastructure.Security;

/// <summary>
/// Grant rows in the organisation's permission_grants collection: one document per member (its
/// uid), holding the phone and the finance flag.
/// </summary>
public sealed class FirestorePermissionGrantsSource(HttpClient httpClient, FirestoreProfileOptions options) : IPermissionGrantsSource
{
    internal const string Collection = "permission_grants";
    internal const string PhoneField = AccessPolicy.SeeClientPhonePerm;
    internal const string FinanceField = "canSeeFinancials";

    /// <summary>No row means no grant.</summary>
    public async Task<PermissionGrants> LoadOwnAsync(AuthSession session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        var row = await FirestoreRest.GetAsync(httpClient, options.Paths.DocumentUrl(Collection, session.UserId), session.IdToken, cancellationToken).ConfigureAwait(false);
        return row is null || row.IsDeleted
            ? PermissionGrants.None
            : new PermissionGrants(row.Boolean(PhoneField) == true, row.Boolean(FinanceField) == true);
    }

    public Task<IReadOnlySet<string>> ListPhoneGrantsAsync(AuthSession session, CancellationToken cancellationToken)
        => ListAsync(session, PhoneField, cancellationToken);

    public Task<IReadOnlySet<string>> ListFinanceGrantsAsync(AuthSession session, CancellationToken cancellationToken)
        => ListAsync(session, FinanceField, cancellationToken);

    private async Task<IReadOnlySet<string>> ListAsync(AuthSession session, string field, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        var rows = await FirestoreRest.ListAsync(httpClient, options.Paths, Collection, session.IdToken, cancellationToken).ConfigureAwait(false);
        return rows.Where(row => !row.IsDeleted && row.Boolean(field) == true)
            .Select(row => row.FirstString("uid") ?? row.Id)
            .ToHashSet(StringComparer.Ordinal);
    }
}

/// <summary>Sets one grant flag on the member's row; the other flag is left as it is.</summary>
public sealed class FirestorePermissionGrantsWriter(HttpClient httpClient, FirestoreProfileOptions options) : IPermissionGrantsWriter
{
    public Task SetPhoneAsync(AuthSession session, string targetUid, bool granted, CancellationToken cancellationToken)
        => SetAsync(session, targetUid, FirestorePermissionGrantsSource.PhoneField, granted, cancellationToken);

    public Task SetFinanceAsync(AuthSession session, string targetUid, bool granted, CancellationToken cancellationToken)
        => SetAsync(session, targetUid, FirestorePermissionGrantsSource.FinanceField, granted, cancellationToken);

    private Task SetAsync(AuthSession session, string targetUid, string field, bool granted, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetUid);
        var write = FirestoreWriteBuilder.Update(
            FirestoreWriteBuilder.DocumentPath(options.Paths, FirestorePermissionGrantsSource.Collection, targetUid),
            new Dictionary<string, object?> { ["uid"] = targetUid, [field] = granted },
            options.Paths.TenantId);
        return FirestoreRest.CommitAsync(httpClient, options.Paths, [write], session.IdToken, cancellationToken);
    }
}
