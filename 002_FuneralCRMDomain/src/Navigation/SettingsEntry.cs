/*
 * Describes one settings menu row with its gate, implementation and destructive flags.
 */
namespace FuneralCRM.Domain.Navigation;

public sealed record SettingsEntry(SettingsItem Item, string Title, string Subtitle,
    bool RequiresGate, bool Implemented, bool Destructive = false);
