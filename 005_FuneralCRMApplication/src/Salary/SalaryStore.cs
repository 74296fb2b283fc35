using FuneralCRM.Domain.Salary;

namespace FuneralCRM.Application.Salary;

/// <summary>Immutable snapshot of salary data.</summary>
public sealed record SalarySnapshot(
    IReadOnlyList<SalaryRecord> Records,
    IReadOnlyList<SalaryConfig> Configs,
    IReadOnlyList<StaffSalarySettings> StaffSettings,
    IReadOnlyList<PenaltyReason> PenaltyReasons,
    DateTimeOffset SynchronizedAtUtc);

/// <summary>Result wrapper for salary operations.</summary>
public sealed record SalaryView(SalarySnapshot Snapshot, bool FromCache, string? ErrorMessage = null);

/// <summary>Salary command result.</summary>
public sealed record SalaryCommandResult(bool Success, string? ErrorMessage = null);
