
namespace FuneralCRM.Application.CoreApi;

// Presentation-only projection types for the amendment screen.  They read
// published/decoded values and never author state, entitlement, or totals.

public sealed record CoreAmendmentLineSummary(string Name, long? HistoricalPriceCents, string? HistoricalSize,
    string Selection, string? Note, bool Reprice);

public static class CoreAmendmentUiProjection
{
    // Historical fields come verbatim from the order's own lines.
    // Selection text is a local summary; no catalog overlap assumption.
    public static CoreAmendmentLineSummary Line(CoreAmendmentView view, CoreAmendmentLineEdit line)
    {
        // SingleOrDefault throws if two original lines share this id; a null result means the edit
        // adds a line the order never had.
        var old = view.Original.Lines.SingleOrDefault(l => l.Id == line.Id);
        // Only a Select whose option id and version both match the original selection shows the
        // stored name; otherwise the raw id and version are shown, since no catalogue lookup
        // happens here.
        var selection = line.Size.Kind switch
        {
            CoreSizeChangeKind.Preserve => "Сохранить размер из заказа",
            CoreSizeChangeKind.Clear => "Без размера",
            _ when old?.SizeSelection is { } sel && sel.OptionId == line.Size.OptionId && sel.Version == line.Size.Version =>
                "Размер: " + sel.Name,
            _ => "Выбранный размер: " + line.Size.OptionId + " (версия " + line.Size.Version + ")",
        };
        // Note follows the edit's presence: Omitted keeps the original note, Null clears it,
        // otherwise the edit's text is shown.
        return new CoreAmendmentLineSummary(
            old?.Name ?? "Добавленная позиция",
            old?.UnitPriceCents,
            old?.SizeSelection?.Name,
            selection,
            line.Note.Presence != CoreCheckoutPresence.Omitted
                ? (line.Note.Presence == CoreCheckoutPresence.Null ? null : line.Note.Text)
                : old?.Note,
            line.Quote == CoreAmendmentQuoteIntent.Reprice);
    }

    // validate() before publish lets refresh avoid adopting a superseded view at all.
    public static async Task PublishReadAsync<T>(Func<Task<T>> read, Func<Task> validate, Action<T> publish)
    {
        // Order matters: the read is taken before validation, so a view found superseded during
        // validate is never handed to publish.
        var snapshot = await read();
        await validate();
        publish(snapshot);
    }

    /// <summary>
    /// Unknown reasons fall back to a generic label rather than failing.
    /// </summary>
    public static string CopyLabel(string reason) => reason switch
    {
        "applied" => "Сохранено в заказе",
        "discarded" => "Отложено",
        "reloaded" => "Перед загрузкой новой версии",
        _ => "Сохранённая копия",
    };

    // Payload-differing semantic customer keys vs the order-origin form (for the
    // "changed keys" warning).  Omitted vs Omitted never diffs (parity rule).
    public static IReadOnlyList<CoreCheckoutKey> Changed(CoreAmendmentView view, string timezone)
    {
        // A key missing from either dictionary is treated as Omitted, so absent on both sides
        // compares equal via record value equality.
        var now = view.Form.Fields;
        var origin = view.Original.Form(timezone).Fields;
        return Enum.GetValues<CoreCheckoutKey>()
            .Where(k => (now.GetValueOrDefault(k) ?? new CoreCheckoutRawValue(CoreCheckoutPresence.Omitted, null, null))
                != (origin.GetValueOrDefault(k) ?? new CoreCheckoutRawValue(CoreCheckoutPresence.Omitted, null, null)))
            .ToArray();
    }

    // Returns an edit with its version facts refreshed from the confirmed
    // catalogue snapshot; throws when a selected option is no longer a strict hit.
    // Pure function of the supplied edit.
    public static CoreAmendmentLineEdit Quote(CoreAmendmentLineEdit line, CoreCatalogDetailsSnapshot catalog,
        CoreDraftSizeChange selection)
    {
        // Matching is by server id; an absent product throws, as does a duplicate through
        // SingleOrDefault.
        var product = catalog.Products.SingleOrDefault(p => p.Record.ServerId == line.ProductId)
            ?? throw new CoreApiException("catalog_version_conflict");
        var fresh = catalog.ProductDetails(product.Record.LocalId);
        // Only Select is checked; Preserve and Clear pass without a catalogue hit.
        if (selection.Kind == CoreSizeChangeKind.Select &&
            !fresh.SizeGroups.SelectMany(g => g.Options).Any(o =>
                o.Record.ServerId == selection.OptionId && o.Record.Version == selection.Version))
            throw new CoreApiException("size_selection_unavailable");
        // Any successful quote forces Reprice, even when the size is unchanged.
        return line with
        {
            ProductVersion = product.Record.Version,
            Size = selection,
            Quote = CoreAmendmentQuoteIntent.Reprice
        };
    }
}
