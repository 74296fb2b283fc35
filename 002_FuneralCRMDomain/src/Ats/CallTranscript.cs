/*
 * Holds one call's transcript text and quality analysis; only CallId is required.
 */
namespace FuneralCRM.Domain.Ats;

/// <summary>
/// CallLogRules.Flags reads Rude, StealAttempt and RiskFlags from it.
/// </summary>
public sealed record CallTranscript(
    string CallId,
    string Text = "",
    int? QualityScore = null,
    string? QualityLabel = null,
    string? QualitySummary = null,
    bool Rude = false,
    bool StealAttempt = false,
    IReadOnlyList<string>? RiskFlags = null,
    IReadOnlyList<string>? BadPhrases = null,
    IReadOnlyList<string>? Recommendations = null,
    IReadOnlyList<string>? ManagerMistakes = null);
