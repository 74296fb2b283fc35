using FuneralCRM.Application.Presentation;

namespace FuneralCRM.WinUI;

/// <summary>
/// Core directories route parameter: the presentation context and the section to open
/// ("clients" when the page is given the context alone).
/// </summary>
public sealed record CoreDirectoriesNavigation(PresentationContext Context, string Section);
