using FuneralCRM.Domain.Documents;

namespace FuneralCRM.Domain.Orders;

/// <summary>A choice of the checkout form: the stored code and its title.</summary>
public sealed record CheckoutOption(string Code, string Title);

/// <summary>
/// The fixed choices and text rules of the checkout form. Codes and titles are those the order
/// card shows (<see cref="OrderDetailsProjection"/>).
/// </summary>
public static class CheckoutFormRules
{
    public static IReadOnlyList<CheckoutOption> GraveTypes { get; } =
        new[] { "NEW_PLACE", "REBURIAL" }
            .Select(code => new CheckoutOption(code, OrderDetailsProjection.GraveTypeTitle(code)!))
            .ToArray();

    public static IReadOnlyList<CheckoutOption> Relations { get; } =
        new[] { "SON", "DAUGHTER", "GRANDSON", "GRANDDAUGHTER", "SPOUSE", "MOTHER", "FATHER", "BROTHER", "SISTER", "OTHER" }
            .Select(code => new CheckoutOption(code, OrderDetailsProjection.RelationTitle(code)))
            .ToArray();

    /// <summary>"иВаНоВ ИвАн" → "Иванов Иван"; blank text gives null.</summary>
    public static string? FormatPersonName(string? raw) => DocumentRenderer.PersonName(raw);

    /// <summary>
    /// The mourning halls the form offers: the products of the catalog's halls category
    /// («Траурные залы»), by name, each once.
    /// </summary>
    public static IReadOnlyList<string> HallOptions(Catalog.CatalogSnapshot catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        var halls = catalog.Categories.Where(category => Catalog.CatalogLayout.LayoutKey(category.Name) == "halls").Select(category => category.Id).ToHashSet();
        return catalog.Products.Where(product => halls.Contains(product.CategoryId) && !string.IsNullOrWhiteSpace(product.Name))
            .Select(product => product.Name.Trim()).Distinct(StringComparer.CurrentCultureIgnoreCase).Order(StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    /// <summary>An order needs at least the client's or the deceased's name.</summary>
    public static bool HasMinimumIdentity(OrderDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        return !string.IsNullOrWhiteSpace(draft.ClientName) || !string.IsNullOrWhiteSpace(draft.DeceasedName);
    }
}
