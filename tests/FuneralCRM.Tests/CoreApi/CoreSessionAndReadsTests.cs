/*
 * Checks sign-in, session restore and expiry, and the presentation reads of orders and catalog,
 * including the offline fallback. Reads builds the orders and catalog sources over one shared
 * opaque-id folder, with snapshot stores in one cache folder, so data cached by an online read can
 * serve a later failed read. Money arrives from the server in major units and is exposed in minor
 * units. A 401 ends the session and deletes the stored credentials; a logout whose request fails
 * deletes them too. Other error replies pass their server code and status to the caller.
 */
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Application.Presentation;
using FuneralCRM.Infrastructure.CoreApi;
using FuneralCRM.Persistence.Authentication;
using FuneralCRM.Persistence.CoreApi;
using FuneralCRM.Tests.Support;

namespace FuneralCRM.Tests.CoreApi;

public class CoreSessionAndReadsTests
{
    /// <summary>
    /// Both sources share one CoreOpaqueIds folder, and both snapshot stores share the cache
    /// folder.
    /// </summary>
    private static CorePresentationReads Reads(CoreFixture f) => new(
        f.Api.Session,
        new CoreCatalogSource(f.Api, new CoreOpaqueIds(f.Folder["ids"])),
        new CoreOrdersSource(f.Api, new CoreOpaqueIds(f.Folder["ids"])),
        new CoreSnapshotStore<CoreCatalogSnapshot>(f.Folder["cache"], f.Protector),
        new CoreSnapshotStore<CoreOrdersSnapshot>(f.Folder["cache"], f.Protector));

    /// <summary>
    /// total is in minor units and is sent divided by 100. For example, 150_000 is sent as 1500,
    /// and the read is expected to return 150_000.
    /// </summary>
    private static object Order(string id, string client, long total) => new
    {
        id, version = 1, number = "2024-0001", clientName = client, clientPhone = "+375291234567", status = "ACTIVE",
        totalPrice = total / 100m, prepaidAmount = 50m, createdAt = "2024-05-01T10:00:00Z", deceasedName = "Сидоров",
    };

    [Fact]
    public async Task Sign_in_stores_the_session_and_gives_the_application_context()
    {
        using var f = new CoreFixture();
        // Sign-in logs in with the fixture's email, and the context it returns must allow the
        // application to open.
        var context = await f.SignInAsync();
        Assert.True(context.CanOpen);
        var login = Assert.Single(f.Server.To("POST", "/auth/login"));
        Assert.Equal("owner@example.org", login.Json.GetProperty("email").GetString());

        var presentation = await Reads(f).ContextAsync();
        Assert.Equal(CoreFixture.TenantId, presentation.TenantId);
        Assert.Equal(FuneralCRM.Domain.Security.UserRole.Admin, presentation.Role);
        Assert.Equal("Europe/Minsk", presentation.Country.Timezone);

        // A new client over the same protected store restores the session from disk.
        var restored = new CoreApiClient(new HttpClient(f.Server), new CoreApiSession(new ProtectedFileCoreCredentialStore(f.Folder["credentials.v1"], f.Protector)));
        Assert.NotNull(await restored.RestoreAsync());
        // Restoring sends the stored token as a Bearer header on its request.
        Assert.Equal("Bearer " + CoreFixture.Token, f.Server.Requests.Last().Authorization);
    }

    [Fact]
    public async Task A_restore_of_expired_stored_credentials_returns_no_session_and_forgets_them()
    {
        using var f = new CoreFixture();
        var store = new ProtectedFileCoreCredentialStore(f.Folder["credentials.v1"], f.Protector);
        // Credentials that expired one minute ago are written directly into the store.
        await store.WriteAsync(new CoreCredentials(CoreFixture.Token, DateTimeOffset.UtcNow.AddMinutes(-1), new CoreUser(CoreFixture.UserId, "owner@example.org", "Иван Петров")), default);
        var client = new CoreApiClient(new HttpClient(f.Server), new CoreApiSession(store));

        Assert.Null(await client.RestoreAsync());
        Assert.Null(await store.ReadAsync(default));
        // The expiry is detected locally: no request is made, and the stored credentials are
        // removed.
        Assert.Empty(f.Server.Requests);
    }

    [Fact]
    public async Task Orders_list_is_read_from_the_server_and_served_from_the_cache_offline()
    {
        using var f = new CoreFixture();
        await f.SignInAsync();
        f.Server.On("GET", $"/api/v1/tenants/{CoreFixture.TenantId}/orders", new { records = new[] { Order("o-1", "Иванов", 150_000) }, nextCursor = (string?)null });
        var reads = Reads(f);
        var context = await reads.ContextAsync();

        var online = await reads.OrdersAsync(context);
        var row = Assert.Single(online.Orders);
        Assert.Equal("Иванов", row.ClientName);
        Assert.Equal(150_000, row.TotalPrice);

        // With the orders read failing, the same context still gets the list from the snapshot
        // cached by the online read.
        f.Server.On("GET", $"/api/v1/tenants/{CoreFixture.TenantId}/orders", _ => throw new HttpRequestException("offline"));
        var offline = await reads.OrdersAsync(context);
        Assert.Equal("Иванов", Assert.Single(offline.Orders).ClientName);
    }

    [Fact]
    public async Task Catalog_is_read_with_stock_and_prices_for_the_signed_in_role()
    {
        using var f = new CoreFixture();
        await f.SignInAsync();
        var t = $"/api/v1/tenants/{CoreFixture.TenantId}";
        object Page(params object[] rows) => new { records = rows, nextCursor = (string?)null };
        f.Server.On("GET", t + "/catalog/categories", Page(new { id = "cat-1", version = 1, name = "Гробы", itemType = "PRODUCT", sortOrder = 1, updatedAt = "2024-05-01T10:00:00Z" }));
        f.Server.On("GET", t + "/catalog/subcategories", Page());
        f.Server.On("GET", t + "/products", Page(new { id = "prod-1", version = 2, name = "Гроб сосновый", categoryId = "cat-1", unitPrice = 1500m }));
        f.Server.On("GET", t + "/catalog/product_subcats", Page());
        f.Server.On("GET", t + "/catalog/product_auto_add", Page());
        f.Server.On("GET", t + "/inventory", new { inventory = new[] { new { productId = "prod-1", version = 5, tracked = true, quantity = 4 } }, nextCursor = (string?)null });
        var reads = Reads(f);

        var catalog = await reads.CatalogAsync(await reads.ContextAsync());

        Assert.Equal("Гробы", Assert.Single(catalog.Categories).Name);
        var product = Assert.Single(catalog.Products);
        // unitPrice 1500 becomes 150_000 minor units, and the tracked inventory quantity 4 becomes
        // the product's stock.
        Assert.Equal(("Гроб сосновый", 150_000L, 4m), (product.Name, product.UnitPrice, product.StockQuantity));
    }

    [Fact]
    public async Task A_refused_token_ends_the_session_and_a_server_error_code_reaches_the_caller()
    {
        using var f = new CoreFixture();
        await f.SignInAsync();
        var reads = Reads(f);
        var context = await reads.ContextAsync();

        // A 403 with a server code surfaces both the code and the HTTP status.
        f.Server.On("GET", $"/api/v1/tenants/{CoreFixture.TenantId}/orders", new { error = "tenant_suspended" }, 403);
        var refused = await Assert.ThrowsAsync<CoreApiException>(() => reads.OrdersAsync(context));
        Assert.Equal(("tenant_suspended", 403), (refused.Code, refused.Status));

        // Once /me answers 401, the next read fails. The session then refuses snapshots with
        // unauthorized, and the credentials file is deleted.
        f.Server.On("GET", "/api/v1/me", new { error = "unauthorized" }, 401);
        await Assert.ThrowsAsync<CoreApiException>(() => reads.OrdersAsync(context));
        var ended = await Assert.ThrowsAsync<CoreApiException>(() => f.Api.Session.SnapshotAsync());
        Assert.Equal("unauthorized", ended.Code);
        Assert.False(File.Exists(f.Folder["credentials.v1"]));
    }

    [Fact]
    public async Task A_logout_that_loses_its_answer_still_ends_the_local_session()
    {
        using var f = new CoreFixture();
        await f.SignInAsync();
        // The logout request fails without an answer. The exception reaches the caller, but the
        // local credentials are removed anyway.
        f.Server.On("POST", "/api/v1/auth/logout", _ => throw new HttpRequestException("connection reset"));

        await Assert.ThrowsAsync<HttpRequestException>(() => f.Api.LogoutAsync());
        Assert.False(File.Exists(f.Folder["credentials.v1"]));
    }
}
