using FuneralCRM.Application.Presentation;

namespace FuneralCRM.WinUI;

/// <summary>
/// Core directory route parameter. It carries the presentation context and an optional family and row identity only.
/// </summary>
public sealed record CoreDirectoryNavigation(PresentationContext Context, string? Family = null, string? EntityId = null);
