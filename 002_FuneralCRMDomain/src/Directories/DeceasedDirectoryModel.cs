namespace FuneralCRM.Domain.Directories;

/// <summary>Запись справочника умерших.</summary>
public sealed record DeceasedRecord(
    long Id,
    string FullName,
    long? ClientId = null,
    DateTimeOffset? BirthDate = null,
    DateTimeOffset? DeathDate = null,
    string? Religion = null,
    string? RitualNotes = null,
    string? Notes = null,
    DateTimeOffset CreatedAt = default,
    DateTimeOffset UpdatedAt = default);

/// <summary>Снимок справочников клиентов и умерших с моментом синхронизации.</summary>
public sealed record DirectorySnapshot(
    IReadOnlyList<ClientRecord> Clients,
    IReadOnlyList<DeceasedRecord> Deceased,
    DateTimeOffset SynchronizedAtUtc);
