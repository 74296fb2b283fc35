using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Security;
using FuneralCRM.Domain.Security;
using FuneralCRM.Domain.Staff;
using FuneralCRM.Infrastructure.Authentication;
using FuneralCRM.Infrastructure.Firestore;

namespace FuneralCRM.Infrastructure.Security;

/// <summary>The organisation's staff: every document of its members collection.</summary>
public sealed class FirestoreStaffDirectorySource(HttpClient httpClient, FirestoreProfileOptions options) : IStaffDirectorySource
{
    public async Task<IReadOnlyList<StaffMember>> DownloadAsync(AuthSession session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        var documents = await FirestoreRest.ListAsync(httpClient, options.Paths, FirestoreTenantPaths.MembersCollection, session.IdToken, cancellationToken).ConfigureAwait(false);
        return documents.Where(document => !document.IsDeleted).Select(ToStaff).ToArray();
    }

    /// <summary>A member without the isActive flag is an active one.</summary>
    internal static StaffMember ToStaff(FirestoreDocument document) => new(
        document.Id,
        StaffDirectory.DisplayNameOf(document.FirstString("name", "displayName", "fullName"), document.FirstString("email")),
        document.FirstString("email"),
        UserRoleParser.Parse(document.FirstString("role", "roleCode")),
        document.Boolean("isActive") ?? true);
}
