/*
 * Two switches: Enabled defaults off, QualityEnabled defaults on.
 */
namespace FuneralCRM.Domain.Ats;

public sealed record WhisperSettings(bool Enabled = false, bool QualityEnabled = true);
