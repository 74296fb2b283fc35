/*
 * Reads and writes each account's salary snapshot through LocalFiles, one file per account, named
 * from the hashed user id plus .salary.json.
 */
using FuneralCRM.Application.Salary;

namespace FuneralCRM.Persistence.Salary;

/// <summary>Each account's last salary snapshot as one JSON file, written whole.</summary>
public sealed class JsonSalaryStore(string root) : ISalaryStore
{
    /// <summary>
    /// A missing or unparsable file gives four empty collections and a default last value.
    /// </summary>
    public async Task<SalarySnapshot> LoadAsync(string userId, CancellationToken cancellationToken)
        => await LocalFiles.ReadJsonAsync<SalarySnapshot>(LocalFiles.UserFile(root, userId, ".salary.json"), cancellationToken).ConfigureAwait(false)
           ?? new SalarySnapshot([], [], [], [], default);

    public Task SaveAsync(string userId, SalarySnapshot snapshot, CancellationToken cancellationToken)
        => LocalFiles.WriteJsonAsync(LocalFiles.UserFile(root, userId, ".salary.json"), snapshot, cancellationToken);
}
