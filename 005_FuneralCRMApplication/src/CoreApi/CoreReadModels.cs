using System.Text.Json;

namespace FuneralCRM.Application.CoreApi;

/// <summary>
/// One store-bound read model.
/// </summary>
public sealed record CoreRecord(long LocalId, string Id, int Version, JsonElement Data)
{
    public string? Text(string name)
        => Data.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    public decimal? Number(string name)
        => Data.TryGetProperty(name, out var value)
                && value.ValueKind == JsonValueKind.Number
                && value.TryGetDecimal(out var number)
            ? number
            : null;

    public bool Flag(string name)
        => Data.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    public string? Name => Text("name");

    /// <summary>
    /// Parsed with the current culture; a missing or unparsable value gives null.
    /// </summary>
    public DateTimeOffset? CreatedAt
        => DateTimeOffset.TryParse(Text("createdAt"), out var parsed) ? parsed : null;

    /// <summary>
    /// A money amount as exact integer minor units. A missing or null value is null; an
    /// out-of-range, negative or fractional-cent value fails closed.
    /// </summary>
    public long? Cents(string name)
    {
        // Missing and explicit null are both "no amount"; callers decide whether that is allowed.
        if (!Data.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        // Money is bounded so that selected size extras and quantity sums can never
        // overflow long.
        if (value.ValueKind != JsonValueKind.Number
            || !value.TryGetDecimal(out var units)
            || units < 0m
            || units > 1_000_000_000m)
        {
            throw new CoreApiException("invalid_money");
        }

        // For example 12.34 gives 1234 cents; 12.345 gives 1234.5 and fails as a fractional cent.
        var cents = units * 100m;
        var rounded = decimal.Round(cents, MidpointRounding.AwayFromZero);
        return Math.Abs(cents - rounded) > 0.00001m
            ? throw new CoreApiException("invalid_money")
            : (long)rounded;
    }
}

/// <summary>One catalog item/service category.</summary>
public sealed record CoreCategory(CoreRecord Record, string ItemType)
{
    public bool IsService => ItemType == "SERVICE";

    /// <summary>
    /// Null when the flag is absent or not a JSON boolean, so callers can tell unknown from false.
    /// </summary>
    public bool? StockTracked
        => Record.Data.TryGetProperty("stockTracked", out var flag)
            ? flag.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => null,
            }
            : null;
}

/// <summary>
/// A catalog product or service.
/// </summary>
public sealed record CoreCatalogProduct(
    CoreRecord Record,
    long CategoryId,
    IReadOnlyList<long> SubcategoryIds,
    bool? InventoryTracked,
    decimal? InventoryQuantity,
    int? InventoryVersion,
    bool? OutOfStock = null)
{
    /// <summary>
    /// Unlike Cents, a missing unit price fails, so every cart line has a price.
    /// </summary>
    public long UnitPriceCents => Record.Cents("unitPrice")
        ?? throw new CoreApiException("invalid_money");
}
