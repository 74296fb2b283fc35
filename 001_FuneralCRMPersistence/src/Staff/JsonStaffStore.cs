/*
 * Reads and writes each account's staff list as a JSON array through LocalFiles, in a file named
 * from the hashed user id plus .staff.json.
 */
using FuneralCRM.Application.Security;
using FuneralCRM.Domain.Staff;

namespace FuneralCRM.Persistence.Staff;

/// <summary>Each account's last staff list, one JSON file per account, written whole.</summary>
public sealed class JsonStaffStore(string root) : IStaffStore
{
    /// <summary>
    /// A missing or unparsable file yields an empty list, never null.
    /// </summary>
    public async Task<IReadOnlyList<StaffMember>> LoadAsync(string userId, CancellationToken cancellationToken)
        => await LocalFiles.ReadJsonAsync<StaffMember[]>(LocalFiles.UserFile(root, userId, ".staff.json"), cancellationToken).ConfigureAwait(false)
           ?? [];

    public Task SaveAsync(string userId, IReadOnlyList<StaffMember> staff, CancellationToken cancellationToken)
        => LocalFiles.WriteJsonAsync(LocalFiles.UserFile(root, userId, ".staff.json"), staff, cancellationToken);
}
