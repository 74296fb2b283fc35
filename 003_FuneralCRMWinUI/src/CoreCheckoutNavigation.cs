/*
 * Carries the presentation context and order identifier for checkout navigation.
 */
using FuneralCRM.Application.Presentation;

namespace FuneralCRM.WinUI;

public sealed record CoreCheckoutNavigation(PresentationContext Context, string OrderId);
