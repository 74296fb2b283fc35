/*
 * Bundles one order's document inputs in an immutable record whose constructor, init-only
 * properties and Deconstruct are written out in one matching order. Nothing here computes or
 * cross-checks the amounts, so the three cent totals are only as consistent as the values passed
 * in.
 */
using FuneralCRM.Domain.Documents;
using FuneralCRM.Domain.Orders;

namespace FuneralCRM.Application.CoreApi;

/// <summary>
/// Everything a document generator looks up, bundled per order: the order,
/// its items, contacts and service ids, the company details and the money
/// totals in cents.
/// </summary>
public sealed record CoreOrderDocumentModel
{
    /// <summary>
    /// Stores each argument as given, with no null or range checks. ContractNumber may be left out,
    /// and it is then null.
    /// </summary>
    public CoreOrderDocumentModel(
        OrderRecord Order,
        IReadOnlyList<OrderItemRecord> Items,
        IReadOnlyList<OrderContactRecord> Contacts,
        IReadOnlySet<long> ServiceIds,
        CompanyDetails Company,
        long TotalCents,
        long PaidCents,
        long RemainingCents,
        bool HasClientSignature,
        string? ContractNumber = null)
    {
        this.Order = Order;
        this.Items = Items;
        this.Contacts = Contacts;
        this.ServiceIds = ServiceIds;
        this.Company = Company;
        this.TotalCents = TotalCents;
        this.PaidCents = PaidCents;
        this.RemainingCents = RemainingCents;
        this.HasClientSignature = HasClientSignature;
        this.ContractNumber = ContractNumber;
    }

    /// <summary>
    /// Record equality compares these properties, and compares the list and set ones by reference.
    /// Two models built from equal but separate collections are therefore not equal, and a
    /// with-expression copies those references rather than the collections.
    /// </summary>
    public OrderRecord Order { get; init; }
    public IReadOnlyList<OrderItemRecord> Items { get; init; }
    public IReadOnlyList<OrderContactRecord> Contacts { get; init; }
    public IReadOnlySet<long> ServiceIds { get; init; }
    public CompanyDetails Company { get; init; }
    public long TotalCents { get; init; }
    public long PaidCents { get; init; }
    public long RemainingCents { get; init; }
    public bool HasClientSignature { get; init; }
    public string? ContractNumber { get; init; }

    /// <summary>
    /// Out parameters follow the constructor's order, so positional deconstruction yields the same
    /// ten values that built the model.
    /// </summary>
    public void Deconstruct(
        out OrderRecord Order,
        out IReadOnlyList<OrderItemRecord> Items,
        out IReadOnlyList<OrderContactRecord> Contacts,
        out IReadOnlySet<long> ServiceIds,
        out CompanyDetails Company,
        out long TotalCents,
        out long PaidCents,
        out long RemainingCents,
        out bool HasClientSignature,
        out string? ContractNumber)
    {
        Order = this.Order;
        Items = this.Items;
        Contacts = this.Contacts;
        ServiceIds = this.ServiceIds;
        Company = this.Company;
        TotalCents = this.TotalCents;
        PaidCents = this.PaidCents;
        RemainingCents = this.RemainingCents;
        HasClientSignature = this.HasClientSignature;
        ContractNumber = this.ContractNumber;
    }
}
