using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Security;
using FuneralCRM.Domain.Security;
using FuneralCRM.Infrastructure.Authentication;
using FuneralCRM.Infrastructure.Firestore;
using FuneralCRM.Infrastructure.Outbox;

namespace FuneralCRM.Infrastructure.Security;

/// <summary>
/// Grant rows of the organisation, one document per member (its uid) and grant: phone_permissions
/// with canSeeClientPhone, financial_permissions with canSeeFinancials. A row that exists grants.
/// </summary>
public sealed class FirestorePermissionGrantsSource(HttpClient httpClient, FirestoreProfileOptions options) : IPermissionGrantsSource
{
    internal static readonly (string Collection, string Field) Phone = ("phone_permissions", AccessPolicy.SeeClientPhonePerm);
    internal static readonly (string Collection, string Field) Finance = ("financial_permissions", "canSeeFinancials");

    /// <summary>No row means no grant.</summary>
    public async Task<PermissionGrants> LoadOwnAsync(AuthSession session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        return new PermissionGrants(await OwnAsync(session, Phone, cancellationToken).ConfigureAwait(false),
            await OwnAsync(session, Finance, cancellationToken).ConfigureAwait(false));
    }

    public Task<IReadOnlySet<string>> ListPhoneGrantsAsync(AuthSession session, CancellationToken cancellationToken)
        => ListAsync(session, Phone, cancellationToken);

    public Task<IReadOnlySet<string>> ListFinanceGrantsAsync(AuthSession session, CancellationToken cancellationToken)
        => ListAsync(session, Finance, cancellationToken);

    private async Task<bool> OwnAsync(AuthSession session, (string Collection, string Field) grant, CancellationToken cancellationToken)
    {
        var row = await FirestoreRest.GetAsync(httpClient, options.Paths.DocumentUrl(grant.Collection, session.UserId), session.IdToken, cancellationToken).ConfigureAwait(false);
        return row is not null && !row.IsDeleted && row.Boolean(grant.Field) == true;
    }

    private async Task<IReadOnlySet<string>> ListAsync(AuthSession session, (string Collection, string Field) grant, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        var rows = await FirestoreRest.ListAsync(httpClient, options.Paths, grant.Collection, session.IdToken, cancellationToken).ConfigureAwait(false);
        return rows.Where(row => !row.IsDeleted && row.Boolean(grant.Field) == true)
            .Select(row => row.FirstString("uid") ?? row.Id)
            .ToHashSet(StringComparer.Ordinal);
    }
}

/// <summary>Gives a grant by writing the member's row and takes it away by deleting the row.</summary>
public sealed class FirestorePermissionGrantsWriter(HttpClient httpClient, FirestoreProfileOptions options) : IPermissionGrantsWriter
{
    public Task SetPhoneAsync(AuthSession session, string targetUid, bool granted, CancellationToken cancellationToken)
        => SetAsync(session, targetUid, FirestorePermissionGrantsSource.Phone, granted, cancellationToken);

    public Task SetFinanceAsync(AuthSession session, string targetUid, bool granted, CancellationToken cancellationToken)
        => SetAsync(session, targetUid, FirestorePermissionGrantsSource.Finance, granted, cancellationToken);

    private Task SetAsync(AuthSession session, string targetUid, (string Collection, string Field) grant, bool granted, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetUid);
        var path = FirestoreWriteBuilder.DocumentPath(options.Paths, grant.Collection, targetUid);
        var write = granted
            ? FirestoreWriteBuilder.Update(path, new Dictionary<string, object?> { ["uid"] = targetUid, [grant.Field] = true }, options.Paths.TenantId)
            : FirestoreWriteBuilder.Delete(path);
        return FirestoreRest.CommitAsync(httpClient, options.Paths, [write], session.IdToken, cancellationToken);
    }
}
