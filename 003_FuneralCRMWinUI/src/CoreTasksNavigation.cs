using FuneralCRM.Application.Presentation;

namespace FuneralCRM.WinUI;

/// <summary>
/// Navigation parameter for a desktop route that lands on one case and, optionally, one task.
/// </summary>
public sealed record CoreTasksNavigation(
    PresentationContext Context,
    string HighlightTaskId,
    string? OrderId = null);
