/*
 * Runs the dashboard, offline prefetch and call analytics coordinators over one fake Firestore
 * dataset: two orders, one payment, one product, one salary record, one request, one order line
 * and two calls. Shared builds the order, request and catalog coordinators from Firestore sources
 * and JSON stores in the fixture folder. Each test then layers its own coordinator on top. A
 * second pass with the server offline checks that the stores kept enough to answer from cache.
 */
using FuneralCRM.Application.Ats;
using FuneralCRM.Application.Catalog;
using FuneralCRM.Application.Dashboard;
using FuneralCRM.Application.Dispatch;
using FuneralCRM.Application.Orders;
using FuneralCRM.Application.Outbox;
using FuneralCRM.Application.Salary;
using FuneralCRM.Domain.Ats;
using FuneralCRM.Domain.Security;
using FuneralCRM.Infrastructure.Ats;
using FuneralCRM.Infrastructure.Catalog;
using FuneralCRM.Infrastructure.Dashboard;
using FuneralCRM.Infrastructure.Dispatch;
using FuneralCRM.Infrastructure.Orders;
using FuneralCRM.Infrastructure.Salary;
using FuneralCRM.Infrastructure.Security;
using FuneralCRM.Persistence.Catalog;
using FuneralCRM.Persistence.Dashboard;
using FuneralCRM.Persistence.Dispatch;
using FuneralCRM.Persistence.Orders;
using FuneralCRM.Persistence.Outbox;
using FuneralCRM.Persistence.Salary;
using FuneralCRM.Persistence.Staff;
using FuneralCRM.Tests.Support;

namespace FuneralCRM.Tests.Dashboard;

public class DashboardTests
{
    /// <summary>
    /// Base path of the tenant's documents on the fake server.
    /// </summary>
    private const string Tenant = FirebaseFixture.TenantDocuments;
    /// <summary>
    /// Every seeded timestamp is an offset from Now, so all rows fall inside the one-day range
    /// ending at Now that the dashboard loads.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    /// <summary>
    /// Turns key-value pairs into the field map that FirebaseFixture.Doc wraps as a document.
    /// </summary>
    private static Dictionary<string, object?> F(params (string Key, object? Value)[] fields) => fields.ToDictionary(f => f.Key, f => f.Value);

    private static void Server(FirebaseFixture f)
    {
        // Project-level reads get an empty object.
        f.Server.On("GET", "/v1/projects/*", new { });
        // Order 40 is DONE with a creator name and a total of 24 000. Order 41 is CONFIRMED with a
        // total of 9 000.
        f.Server.On("GET", Tenant + "/orders", new
        {
            documents = new[]
            {
                FirebaseFixture.Doc("orders/40", F(("id", 40L), ("status", "DONE"), ("totalPrice", 24_000L), ("createdByName", "Анна"), ("createdAt", Now.AddHours(-3).ToUnixTimeMilliseconds()))),
                FirebaseFixture.Doc("orders/41", F(("id", 41L), ("status", "CONFIRMED"), ("totalPrice", 9_000L), ("createdAt", Now.AddHours(-2).ToUnixTimeMilliseconds()))),
            },
        });
        // The only payment is 4 000 toward order 41.
        f.Server.On("GET", Tenant + "/payments", new { documents = new[] { FirebaseFixture.Doc("payments/1", F(("orderId", 41L), ("amount", 4_000L))) } });
        f.Server.On("GET", Tenant + "/products", new { documents = new[] { FirebaseFixture.Doc("products/7", F(("id", 7L), ("categoryId", 5L), ("name", "Венок"), ("costPrice", 5_000L))) } });
        // One paid salary record of 2 000 for order 40, dated Now.
        f.Server.On("GET", Tenant + "/salary_records", new { documents = new[] { FirebaseFixture.Doc("salary_records/3", F(("id", 3L), ("staffId", "u-1"), ("amount", 2_000L), ("orderId", 40L), ("isPaid", true), ("date", Now.ToUnixTimeMilliseconds()))) } });
        f.Server.On("GET", Tenant + "/order_requests", new { documents = new[] { FirebaseFixture.Doc("order_requests/5", F(("id", 5L), ("status", "DONE"), ("createdAt", Now.AddHours(-4).ToUnixTimeMilliseconds()))) } });
        // runQuery posts are told apart by body: a query mentioning order_items gets one line of
        // two wreaths for order 40, and any other query gets the two calls.
        f.Server.On("POST", Tenant + ":runQuery", request => (200, request.Body!.Contains("order_items")
            ? new object[] { new { document = FirebaseFixture.Doc("order_items/11", F(("id", 11L), ("orderId", 40L), ("productId", 7L), ("name", "Венок"), ("unitPrice", 12_000L), ("qty", 2L))) } }
            : new object[]
            {
                new { document = FirebaseFixture.Doc("calls/c1", F(("callerPhone", "+375291112233"), ("status", "ANSWERED"), ("createdAt", Now.AddHours(-5).ToUnixTimeMilliseconds()))) },
                new { document = FirebaseFixture.Doc("calls/c2", F(("callerPhone", "+375331112233"), ("status", "NOANSWER"), ("createdAt", Now.AddHours(-5).ToUnixTimeMilliseconds()))) },
            }));
    }

    /// <summary>
    /// Builds the coordinators all tests need. The request coordinator gets the outbox and an id
    /// factory over the watermark file in the outbox folder.
    /// </summary>
    private static (OrdersCoordinator Orders, RequestsCoordinator Requests, CatalogCoordinator Catalog) Shared(FirebaseFixture f)
    {
        var ids = new MonotonicIdFactory(new JsonIdWatermarkStore(f.Folder["outbox/id-watermark.txt"]));
        return (new OrdersCoordinator(new FirestoreOrdersSource(f.Http, f.Options), new JsonOrdersStore(f.Folder["orders"])),
            new RequestsCoordinator(new FirestoreRequestsSource(f.Http, f.Options), new JsonRequestsStore(f.Folder["requests"]), f.Outbox, ids),
            new CatalogCoordinator(new FirestoreCatalogSource(f.Http, f.Options), new JsonCatalogStore(f.Folder["catalog"])));
    }

    private static DashboardCoordinator Dashboard(FirebaseFixture f)
    {
        var (orders, requests, catalog) = Shared(f);
        // Salary gets its own MonotonicIdFactory, but over the same watermark file as the request
        // coordinator.
        var salary = new SalaryCoordinator(new FirestoreSalarySource(f.Http, f.Options), new JsonSalaryStore(f.Folder["salary"]), f.Outbox,
            new MonotonicIdFactory(new JsonIdWatermarkStore(f.Folder["outbox/id-watermark.txt"])), new FirestoreStaffDirectorySource(f.Http, f.Options), new JsonStaffStore(f.Folder["staff"]));
        // Order items are stored under the reports folder. The dashboard reads through orders,
        // salary, requests and catalog.
        return new DashboardCoordinator(orders, new FirestoreOrderItemsSource(f.Http, f.Options), new JsonOrderItemsStore(f.Folder["reports"]), salary, requests, catalog);
    }

    [Fact]
    public async Task The_sales_dashboard_adds_up_revenue_costs_wages_and_leads_and_works_offline()
    {
        using var f = new FirebaseFixture();
        var session = f.SignedIn();
        Server(f);

        var view = await Dashboard(f).LoadAsync(session, Now.AddDays(-1), Now);
        // The first runQuery body carries order 40 as an integer value, so only that order's lines
        // are requested.
        Assert.Contains("\"integerValue\":\"40\"", f.Server.To("POST", ":runQuery").First().Body);
        // Revenue of 28 000 is order 40's 24 000 plus the 4 000 paid on order 41, not that order's
        // 9 000 total. There are two orders and one lead.
        Assert.Equal((2, 1, 24_000L + 4_000L), (view.Metrics.Orders, view.Metrics.Leads, view.Metrics.Revenue));
        // Cost of 12 000 is two wreaths at a cost price of 5 000 plus the 2 000 salary. The line's
        // unit price of 12 000 does not enter it.
        Assert.Equal(10_000L + 2_000L, view.Metrics.Cost);
        Assert.Equal("Венок", Assert.Single(view.Metrics.Top).Name);
        Assert.False(view.FromCache);

        f.Server.Offline = true;
        // A fresh coordinator with the server offline answers from cache with the same cost.
        var offline = await Dashboard(f).LoadAsync(session, Now.AddDays(-1), Now);
        Assert.True(offline.FromCache);
        Assert.Equal(view.Metrics.Cost, offline.Metrics.Cost);
    }

    [Fact]
    public async Task Prefetch_keeps_the_catalog_and_the_cards_of_the_orders_in_work()
    {
        using var f = new FirebaseFixture();
        var session = f.SignedIn();
        Server(f);
        // Only order 41, the CONFIRMED one, has a card answer registered.
        f.Server.On("GET", Tenant + "/orders/41", FirebaseFixture.Doc("tenants/tenant-1/orders/41", F(("id", 41L), ("status", "CONFIRMED"))));
        var (orders, _, catalog) = Shared(f);
        var details = new OrderDetailsCoordinator(new FirestoreOrderDetailsSource(f.Http, f.Options), new JsonOrderDetailsStore(f.Folder["orders"]));

        var result = await new OfflinePrefetchCoordinator(catalog, orders, details).RunAsync(session);

        Assert.True(result.CatalogSaved);
        // The saved order count is checked only as at least one.
        Assert.True(result.OrdersSaved >= 1);
        f.Server.Offline = true;
        // Offline, the card of order 41 comes from the local cache kept by prefetch.
        Assert.Equal(OrderDetailsDataSource.LocalCache, (await details.LoadAsync(session, 41)).Source);
        // An offline prefetch saves nothing and reports false and zeros.
        Assert.Equal(new OfflinePrefetchResult(false, 0, 0), await new OfflinePrefetchCoordinator(catalog, orders, details).RunAsync(session));
    }

    [Fact]
    public async Task Call_analytics_count_the_funnel_from_calls_to_paid_orders()
    {
        using var f = new FirebaseFixture();
        var session = f.SignedIn();
        Server(f);
        var (orders, requests, _) = Shared(f);

        // Analytics reuses the same order and request coordinators over a week.
        var view = await new AnalyticsCoordinator(new FirestoreCallLogSource(f.Http, f.Options), orders, requests).LoadAsync(session, AnalyticsPeriod.Week);

        // Two calls with one NOANSWER counted as missed, one request and two orders.
        Assert.Equal((2, 1, 1, 2), (view.Snapshot.TotalCalls, view.Snapshot.MissedCalls, view.Snapshot.TotalRequests, view.Snapshot.TotalOrders));
        Assert.Equal(24_000 + 4_000, view.Snapshot.Revenue);
        // Only order 40 carries a creator name, and the top staff list has exactly one entry.
        Assert.Equal("Анна", Assert.Single(view.Snapshot.TopStaff).Name);
    }
}
