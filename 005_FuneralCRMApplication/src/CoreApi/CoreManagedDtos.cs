/*
 * Immutable records describing draft order lines, their size changes and a dispatch request link,
 * which can check its own fields.
 */
namespace FuneralCRM.Application.CoreApi;

public sealed record CoreDraftSizeChange(
    CoreSizeChangeKind Kind,
    string? OptionId = null,
    int? Version = null);

public sealed record CoreDraftLine(
    string Id,
    string ProductId,
    int ProductVersion,
    string Name,
    decimal Quantity,
    long UnitPriceCents,
    CoreDraftSizeChange SizeChange,
    string? SizeName = null,
    string? Note = null);

public sealed record CoreDraftDispatchLink(
    string RequestId,
    int RequestVersion,
    string Title)
{
    public void Validate()
    {
        CoreOrderIntent.Id(RequestId);
        // Pattern rejects versions below 1 and exactly int.MaxValue, so 0 or 2147483647 fail; an
        // empty title passes, but null or 257 characters fail.
        if (RequestVersion is < 1 or int.MaxValue || Title is null || Title.Length > 256)
            throw new CoreApiException("invalid_dispatch_link");
    }
}
