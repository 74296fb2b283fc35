namespace FuneralCRM.Application.CoreApi;

/// <summary>
/// Current account agent defaults: fixed amount in cents, percent of order as a 0…1
/// share, whether the config is active, and its version.
/// </summary>
public sealed record CoreAgentConfig(long FixedCents, double PercentOfOrder, bool IsActive, long Version);
