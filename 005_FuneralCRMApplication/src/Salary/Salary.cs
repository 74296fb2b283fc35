namespace FuneralCRM.Application.Salary;

using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Salary;

/// <summary>
/// Reads per-order salary inputs.
/// </summary>
public interface IOrderSalarySource
{
    /// Summed contribution per product type along with the order's
    /// amount and close timestamp (the desktop's SalarySnapshot).
    Task<ProductSalaryTotals> TotalsAsync(
        AuthSession session, long orderId, CancellationToken cancellationToken);

    /// The order's total and its burial time (null when not set): the
    /// base and the date of the percentage pay.
    Task<(long TotalPrice, DateTimeOffset? BurialAt)> OrderAsync(
        AuthSession session, long orderId, CancellationToken cancellationToken);
}

/// <summary>
/// Writes salary matrix rows.
/// </summary>
public interface ISalaryRecordWriter
{
    /// Create/rewrite one matrix row. A manual spawn is id == 0 (the
    /// backend mints the predecessor-style ms-epoch id); a recount
    /// spawn upserts an existing click AND its settled time, which no
    /// other surface touches.
    Task SaveAsync(AuthSession session, SalaryRecord record, CancellationToken cancellationToken);
    /// <summary>
    /// Removes one row by its id.
    /// </summary>
    Task DeleteAsync(AuthSession session, long recordId, CancellationToken cancellationToken);
}

/// <summary>
/// Backend reader of salary data.
/// </summary>
public interface ISalaryRemoteSource
{
    Task<SalarySnapshot> DownloadAsync(AuthSession session, CancellationToken cancellationToken);
}

/// <summary>
/// Per-user salary cache.
/// </summary>
public interface ISalaryStore
{
    /// <summary>
    /// Loads the salary snapshot cached for this user.
    /// </summary>
    Task<SalarySnapshot> LoadAsync(string userId, CancellationToken cancellationToken);
    /// <summary>
    /// Replaces this user's cached salary snapshot.
    /// </summary>
    Task SaveAsync(string userId, SalarySnapshot snapshot, CancellationToken cancellationToken);
}

/// <summary>
/// Reads and writes order assignments.
/// </summary>
public interface IAssignmentsSource
{
    /// One order's assignments (the desktop's scopes.listen).
    Task<IReadOnlyList<OrderAssignment>> OfOrderAsync(
        AuthSession session, long orderId, CancellationToken cancellationToken);

    /// Every assignment whose subject_id is the staff uuid, converted to
    /// OrderAssignment (subject_type staff throughout).
    Task<IReadOnlyList<OrderAssignment>> OfStaffAsync(
        AuthSession session, string staffId, CancellationToken cancellationToken);

    /// <summary>
    /// Saves one assignment row.
    /// </summary>
    Task SaveAsync(AuthSession session, OrderAssignment assignment, CancellationToken cancellationToken);
    /// <summary>
    /// Deletes one assignment by id.
    /// </summary>
    Task DeleteAsync(AuthSession session, long assignmentId, CancellationToken cancellationToken);
}
