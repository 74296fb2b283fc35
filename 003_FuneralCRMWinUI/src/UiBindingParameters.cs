using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Presentation;

namespace FuneralCRM.WinUI;

/// <summary>Opens the Stock page, optionally limited to shortages or highlighting one product.</summary>
public sealed class StockParameter
{
    /// <summary>
    /// Values are stored as given; a null highlight id means no product is highlighted, and
    /// shortage filtering is off unless requested.
    /// </summary>
    public StockParameter(AuthSession session, bool shortageOnly = false, long? highlightProductId = null)
    {
        Session = session;
        ShortageOnly = shortageOnly;
        HighlightProductId = highlightProductId;
    }

    /// <summary>
    /// The session the Stock page runs under; the constructor does not check it for null.
    /// </summary>
    public AuthSession Session { get; }

    public bool ShortageOnly { get; }

    public long? HighlightProductId { get; }
}

/// <summary>Opens the Core stock page, optionally limited to shortages or highlighting one product.</summary>
public sealed record CoreStockNavigation(
    PresentationContext Context,
    bool ShortageOnly = false,
    long? HighlightProductId = null);
