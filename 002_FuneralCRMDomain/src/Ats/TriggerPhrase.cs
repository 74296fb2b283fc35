/*
 * Pairs a trigger word with its severity, identified by Id.
 */
namespace FuneralCRM.Domain.Ats;

public sealed record TriggerPhrase(string Id, string Word, TriggerSeverity Severity);
