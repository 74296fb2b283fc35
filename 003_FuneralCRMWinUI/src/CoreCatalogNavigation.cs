/*
 * Immutable navigation parameter bundling a presentation context with catalog mode, family and
 * optional item id.
 */
using FuneralCRM.Application.Presentation;

namespace FuneralCRM.WinUI;

/// <summary>
/// Omitted arguments give browse mode, the default Family value and a null Id.
/// </summary>
public sealed record CoreCatalogNavigation(
    PresentationContext Context,
    string Mode = "browse",
    FuneralCRM.Application.CoreApi.CoreCatalogFamily Family = default,
    string? Id = null);
