using System.Globalization;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Contacts;
using FuneralCRM.Application.Orders;
using FuneralCRM.Domain.Contacts;
using FuneralCRM.Domain.Orders;
using FuneralCRM.Domain.Security;
using FuneralCRM.Infrastructure.Authentication;
using FuneralCRM.Infrastructure.Firestore;

namespace FuneralCRM.Infrastructure.Orders;

/// <summary>
/// The orders list: every live order with what has been paid on it, the user's manually active
/// order (users/{uid}.activeOrderId), and phones only from contact cards for users who may see them
/// (by role, or by the grant rows phone_permissions/{uid} and financial_permissions/{uid}).
/// </summary>
public sealed class FirestoreOrdersSource(HttpClient httpClient, FirestoreProfileOptions options, TimeProvider? timeProvider = null, IContactsSource? contacts = null)
    : IOrdersRemoteSource
{
    private readonly TimeProvider clock = timeProvider ?? TimeProvider.System;

    public async Task<OrdersSnapshot> DownloadAsync(AuthSession session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        var orders = (await FirestoreRest.ListAsync(httpClient, options.Paths, "orders", session.IdToken, cancellationToken).ConfigureAwait(false))
            .Where(document => !document.IsDeleted).ToArray();
        var payments = await FirestoreRest.ListAsync(httpClient, options.Paths, "payments", session.IdToken, cancellationToken).ConfigureAwait(false);
        var paid = payments.Where(document => !document.IsDeleted && document.Long("orderId") is not null)
            .GroupBy(document => document.Long("orderId")!.Value)
            .ToDictionary(group => group.Key, group => group.Sum(document => document.Long("amount") ?? 0));
        var profile = await FirestoreRest.GetAsync(httpClient, options.Paths.DocumentUrl("users", session.UserId), session.IdToken, cancellationToken).ConfigureAwait(false);

        var phoneGrant = await FirestoreRest.GetAsync(httpClient, options.Paths.DocumentUrl("phone_permissions", session.UserId), session.IdToken, cancellationToken).ConfigureAwait(false);
        var financeGrant = await FirestoreRest.GetAsync(httpClient, options.Paths.DocumentUrl("financial_permissions", session.UserId), session.IdToken, cancellationToken).ConfigureAwait(false);
        var grants = new PermissionGrants(phoneGrant?.Boolean("canSeeClientPhone") == true, financeGrant?.Boolean("canSeeFinancials") == true);
        var canSeePhone = AccessPolicy.CanSeePhone(session.Role, grants, session.Perms);
        IReadOnlyDictionary<string, ContactCard>? cards = null;
        if (canSeePhone && contacts is not null && orders.Length > 0)
            cards = await contacts.ReadManyAsync(session, "order", orders.Select(document => Id(document).ToString(CultureInfo.InvariantCulture)).ToArray(), cancellationToken).ConfigureAwait(false);

        var items = orders.Select(document =>
        {
            var id = Id(document);
            var phone = ContactCardRules.Resolve(canSeePhone, cards?.GetValueOrDefault(id.ToString(CultureInfo.InvariantCulture)),
                document.String("phoneMasked"), document.Boolean("hasPhone"), document.String("clientPhone"));
            return new OrderListItem(
                id,
                document.FirstString("clientName") ?? string.Empty,
                phone.Phone ?? string.Empty,
                document.FirstString("address") ?? string.Empty,
                document.FirstString("deceasedName") ?? string.Empty,
                document.Long("totalPrice") ?? 0,
                document.FirstString("status") ?? "NEW",
                document.Timestamp("createdAt") ?? DateTimeOffset.UnixEpoch,
                document.Timestamp("farewellAt"),
                document.FirstString("responsibleName", "createdByName") ?? string.Empty,
                ClientId: document.Long("clientId"),
                AdditionalExpenses: document.Long("additionalExpenses") ?? 0,
                ClientPhoneMasked: phone.PhoneMasked);
        }).ToArray();
        return new OrdersSnapshot(items, paid, profile?.Long("activeOrderId"), canSeePhone,
            AccessPolicy.CanSeeFinancials(session.Role, grants), clock.GetUtcNow());
    }

    private static long Id(FirestoreDocument document) => document.Long("id") ?? FirestoreDocument.ParseLong(document.Id) ?? 0;
}
