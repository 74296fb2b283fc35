using FuneralCRM.Application.Catalog;
using FuneralCRM.Application.Outbox;
using FuneralCRM.Application.Stock;
using FuneralCRM.Domain.Catalog;
using FuneralCRM.Domain.Outbox;
using FuneralCRM.Domain.Security;
using FuneralCRM.Domain.Stock;
using FuneralCRM.Infrastructure.Catalog;
using FuneralCRM.Persistence.Catalog;
using FuneralCRM.Persistence.Outbox;
using FuneralCRM.Tests.Support;

namespace FuneralCRM.Tests.Catalog;

public class CatalogTests
{
    private const string Tenant = FirebaseFixture.TenantDocuments;

    private static Dictionary<string, object?> F(params (string Key, object? Value)[] fields) => fields.ToDictionary(f => f.Key, f => f.Value);

    /// <summary>
    /// Serves one category, one subcategory, three products, their subcategory link, stock and one
    /// auto-add rule. Every test that calls this relies on these exact numbers.
    /// </summary>
    private static void Catalog(FirebaseFixture f)
    {
        // Each collection the loader reads is registered here. The documents for each one follow
        // below.
        foreach (var collection in new[] { "categories", "subcategories", "products", "product_subcats", "stock", "product_auto_add" })
            f.Server.On("GET", Tenant + "/" + collection, new { });
        f.Server.On("GET", Tenant + "/categories", new { documents = new[] { FirebaseFixture.Doc("categories/5", F(("id", 5L), ("name", "Венки"))) } });
        f.Server.On("GET", Tenant + "/subcategories", new { documents = new[] { FirebaseFixture.Doc("subcategories/51", F(("id", 51L), ("categoryId", 5L), ("name", "Большие"))) } });
        // Product 9 carries deleted=true. The offline load counts only 2 products, so a deleted
        // product is left out of the snapshot.
        f.Server.On("GET", Tenant + "/products", new
        {
            documents = new[]
            {
                FirebaseFixture.Doc("products/7", F(("id", 7L), ("categoryId", 5L), ("name", "Венок большой"), ("unitPrice", 12_000L))),
                FirebaseFixture.Doc("products/8", F(("id", 8L), ("categoryId", 5L), ("name", "Лента"), ("unitPrice", 500L))),
                FirebaseFixture.Doc("products/9", F(("id", 9L), ("categoryId", 5L), ("name", "Старый"), ("deleted", true))),
            },
        });
        // Only product 7 is linked to subcategory 51, so filtering by that subcategory drops
        // product 8.
        f.Server.On("GET", Tenant + "/product_subcats", new { documents = new[] { FirebaseFixture.Doc("product_subcats/7_51", F(("productId", 7L), ("subcategoryId", 51L))) } });
        // Product 8 has zero stock, which puts it in the shortage view. Product 9 has no stock
        // document at all.
        f.Server.On("GET", Tenant + "/stock", new { documents = new[] { FirebaseFixture.Doc("stock/7", F(("productId", 7L), ("quantity", 3L))), FirebaseFixture.Doc("stock/8", F(("productId", 8L), ("quantity", 0L))) } });
        // Each wreath (7) brings two ribbons (8) into the cart.
        f.Server.On("GET", Tenant + "/product_auto_add", new { documents = new[] { FirebaseFixture.Doc("product_auto_add/1", F(("hostProductId", 7L), ("childProductId", 8L), ("qty", 2L))) } });
    }

    /// <summary>
    /// A new coordinator is built on every call but over the same catalog folder. A later load
    /// therefore reads the copy that an earlier load wrote to disk, not one held in memory.
    /// </summary>
    private static CatalogCoordinator Coordinator(FirebaseFixture f) =>
        new(new FirestoreCatalogSource(f.Http, f.Options), new JsonCatalogStore(f.Folder["catalog"]));

    [Fact]
    public async Task The_catalog_loads_from_the_server_and_from_the_kept_copy_offline()
    {
        using var f = new FirebaseFixture();
        var session = f.SignedIn(UserRole.Manager);
        Catalog(f);

        var online = await Coordinator(f).LoadAsync(session);
        Assert.Equal(CatalogDataSource.Remote, online.Source);
        Assert.True(online.Snapshot.CanEditCatalog && online.Snapshot.CanUseCart);
        // The first request carries the signed-in session's id token as a bearer header.
        Assert.Equal("Bearer id-token", f.Server.Requests[0].Authorization);
        // Category 5 and subcategory 51 narrow the list to the wreath. The null arguments leave
        // the other filters off.
        var inSubcategory = CatalogProjection.Products(online.Snapshot.Products, 5, 51, null, null, null, ProductSort.NameAsc);
        var wreath = Assert.Single(inSubcategory);
        Assert.Equal((3, 12_000L), (wreath.StockQuantity, wreath.UnitPrice));
        Assert.Equal(new CatalogAutoAddLink(7, 8, 2), Assert.Single(online.Snapshot.AutoAdd));
        // The shortage view lists what has run out.
        Assert.Equal([8L], StockProjection.Rows(online.Snapshot.Products, shortageOnly: true, null).Select(row => row.ProductId));

        f.Server.Offline = true;
        // The server is unreachable, so this load can only come from the copy kept by the load
        // above.
        var offline = await Coordinator(f).LoadAsync(session);
        Assert.Equal((CatalogDataSource.LocalCache, CatalogCoordinator.CachedMessage), (offline.Source, offline.ErrorMessage));
        // Two products, not three, because the deleted product 9 was never kept.
        Assert.Equal(2, offline.Snapshot.Products.Count);

        // A fresh fixture has no kept copy. Offline with nothing on disk, the load fails instead
        // of returning an empty catalog.
        using var fresh = new FirebaseFixture();
        fresh.Server.Offline = true;
        var none = await Coordinator(fresh).LoadAsync(fresh.SignedIn());
        Assert.False(none.Success);
        Assert.Equal(CatalogCoordinator.EmptyMessage, none.ErrorMessage);
    }

    [Fact]
    public async Task Adding_a_host_product_to_the_cart_brings_its_auto_added_product()
    {
        using var f = new FirebaseFixture();
        var session = f.SignedIn();
        Catalog(f);
        var catalog = (await Coordinator(f).LoadAsync(session)).Snapshot;
        var wreath = catalog.Products.Single(product => product.Id == 7);

        await f.Cart.AddOrIncrementAsync(session, wreath, "с надписью", catalog.AutoAdd, catalog.Products);
        // The second add passes a null note. The test expects this to keep the note from the first
        // add, not clear it.
        var cart = await f.Cart.AddOrIncrementAsync(session, wreath, null, catalog.AutoAdd, catalog.Products);

        Assert.Equal((2d, "с надписью"), (cart.Items.Single(item => item.ProductId == 7).Quantity, cart.Items.Single(item => item.ProductId == 7).Note));
        // 2 ribbons per wreath × 2 wreaths = 4.
        Assert.Equal(4d, cart.Items.Single(item => item.ProductId == 8).Quantity);
        // 2 × 12 000 + 4 × 500 = 26 000.
        Assert.Equal(24_000 + 2_000, FuneralCRM.Domain.Cart.CartProjection.Total(cart.Items));
    }

    private static CatalogEditCoordinator Editor(FirebaseFixture f)
    {
        var writer = new FirestoreCatalogWriter(f.Http, f.Options);
        return new CatalogEditCoordinator(writer, new VpsCoverStorage(f.Http, "https://files.test/"), writer);
    }

    [Fact]
    public async Task A_category_and_a_subcategory_are_saved_and_a_subcategory_deleted()
    {
        using var f = new FirebaseFixture();
        var session = f.SignedIn(UserRole.Manager);
        // The wildcard answers every document write with an empty success.
        f.Server.On("PATCH", Tenant + "/*", new { });

        // Id 5 is kept. The padded name must reach the server trimmed, as "Венки".
        var category = await Editor(f).SaveCategoryAsync(session, new CategoryDraft(5, "  Венки ", 2));
        // A null id makes a new subcategory. It gets a positive id and is written at its own
        // document path.
        var subcategory = await Editor(f).SaveSubcategoryAsync(session, new SubcategoryDraft(null, 5, "Малые"));
        // Deleting is a soft delete: the third write only sets deleted=true on the document.
        var deleted = await Editor(f).DeleteSubcategoryAsync(session, 51);

        Assert.Equal(5, category.Id);
        Assert.True(subcategory.Success && subcategory.Id > 0 && deleted.Success);
        var categoryWrite = f.Server.Requests[0];
        Assert.Equal(Tenant + "/categories/5", categoryWrite.Path);
        Assert.Contains("updateMask.fieldPaths=name", categoryWrite.Query);
        Assert.Equal("Венки", categoryWrite.Json.GetProperty("fields").GetProperty("name").GetProperty("stringValue").GetString());
        Assert.Equal(Tenant + "/subcategories/" + subcategory.Id, f.Server.Requests[1].Path);
        Assert.True(f.Server.Requests[2].Json.GetProperty("fields").GetProperty("deleted").GetProperty("booleanValue").GetBoolean());
    }

    [Fact]
    public async Task Catalog_edits_are_refused_for_a_wrong_role_a_blank_name_or_a_server_error()
    {
        using var f = new FirebaseFixture();
        // Every write is refused with 403. Only checks made before sending can avoid this answer.
        f.Server.On("PATCH", Tenant + "/*", new { error = new { status = "PERMISSION_DENIED" } }, 403);

        // The Employee role and the blank name (next line) are refused before any request; the
        // empty request log proves it.
        Assert.Equal(CatalogEditCoordinator.ForbiddenMessage, (await Editor(f).SaveCategoryAsync(f.SignedIn(UserRole.Employee), new CategoryDraft(null, "Венки"))).ErrorMessage);
        Assert.Equal("Укажите название подкатегории.", (await Editor(f).SaveSubcategoryAsync(f.SignedIn(), new SubcategoryDraft(null, 5, " "))).ErrorMessage);
        Assert.Empty(f.Server.Requests);
        // The default sign-in passes the role check, so here the 403 comes back as
        // SendFailedMessage.
        Assert.Equal(CatalogEditCoordinator.SendFailedMessage, (await Editor(f).SaveCategoryAsync(f.SignedIn(), new CategoryDraft(null, "Венки"))).ErrorMessage);
    }

    [Fact]
    public async Task A_cover_is_uploaded_to_the_file_service_and_set_on_the_category()
    {
        using var f = new FirebaseFixture();
        var session = f.SignedIn();
        f.Server.On("POST", "/api/files/upload", new { id = "file-1", publicUrl = "/api/files/public/file-1", size = 4 });
        f.Server.On("PATCH", Tenant + "/*", new { });

        // A .gif name is refused before uploading. The single upload asserted below belongs to the
        // .png call.
        Assert.Equal("Обложка должна быть JPG, PNG или WEBP.", (await Editor(f).SetCoverAsync(session, CoverOwner.Category, 5, "cover.gif", new MemoryStream([1, 2, 3, 4]), 4)).ErrorMessage);
        var result = await Editor(f).SetCoverAsync(session, CoverOwner.Category, 5, "cover.png", new MemoryStream([1, 2, 3, 4]), 4);

        Assert.True(result.Success);
        Assert.Contains("owner=category&ownerId=5&type=cover", Assert.Single(f.Server.To("POST", "/api/files/upload")).Query);
        var patch = Assert.Single(f.Server.To("PATCH", "/categories/5"));
        Assert.Equal("https://files.test/api/files/public/file-1", patch.Json.GetProperty("fields").GetProperty("coverUrl").GetProperty("stringValue").GetString());
    }

    [Fact]
    public async Task Product_images_come_ordered_and_a_failing_read_leaves_the_cover_alone()
    {
        using var f = new FirebaseFixture();
        var session = f.SignedIn();
        // The fake answers by body content. A query with a string-valued filter returns image b
        // (sortOrder 2); any other query returns image a (sortOrder 1).
        f.Server.On("POST", Tenant + ":runQuery", request =>
            request.Body!.Contains("stringValue")
                ? (200, new object[] { new { document = FirebaseFixture.Doc("product_images/b", F(("downloadUrl", "https://img/b.jpg"), ("sortOrder", 2L))) } })
                : (200, new object[] { new { document = FirebaseFixture.Doc("product_images/a", F(("downloadUrl", "https://img/a.jpg"), ("sortOrder", 1L))) } }));
        var images = new ProductImagesCoordinator(new FirestoreProductImagesSource(f.Http, f.Options));

        // Both query results are merged and ordered by sortOrder, so a comes before b even though
        // the queries could return them in either order.
        Assert.Equal(["a", "b"], (await images.LoadAsync(session, 7)).Select(image => image.Id));
        Assert.Contains("productDocId", f.Server.Requests[0].Body);
        f.Server.Offline = true;
        // When the read fails, the result is an empty list rather than an exception, so the
        // current cover stays as it is.
        Assert.Empty(await images.LoadAsync(session, 7));
    }

    [Fact]
    public async Task Size_groups_load_and_a_size_is_added_by_an_admin_only()
    {
        using var f = new FirebaseFixture();
        f.Server.On("GET", Tenant + "/size_groups", new { documents = new[] { FirebaseFixture.Doc("size_groups/3", F(("id", 3L), ("name", "Гробы"))) } });
        f.Server.On("GET", Tenant + "/size_options", new { documents = new[] { FirebaseFixture.Doc("size_options/3_190", F(("groupId", 3L), ("sizeName", "190"), ("extraPriceCents", 0L))) } });
        f.Server.On("PATCH", Tenant + "/*", new { });
        var sizes = new SizeGroupsCoordinator(new FirestoreSizeGroupsSource(f.Http, f.Options));

        var view = await sizes.LoadAsync(f.SignedIn());
        Assert.Null(view.ErrorMessage);
        Assert.Equal("Гробы", Assert.Single(view.Snapshot.Groups).Name);
        // A Manager is refused. Adding a size needs the default, higher role.
        Assert.False((await sizes.SaveOptionAsync(f.SignedIn(UserRole.Manager), 3, "200", 1_500)).Success);
        // The size name is trimmed, and the document id is built as groupId_sizeName, here
        // "3_200".
        Assert.True((await sizes.SaveOptionAsync(f.SignedIn(), 3, " 200 ", 1_500)).Success);
        var write = Assert.Single(f.Server.To("PATCH", "/size_options/"));
        Assert.EndsWith("/size_options/3_200", write.Path);
        f.Server.Offline = true;
        Assert.NotNull((await sizes.LoadAsync(f.SignedIn())).ErrorMessage);
    }

    [Fact]
    public async Task Stock_changes_are_queued_and_shown_as_pending_until_sent()
    {
        using var f = new FirebaseFixture();
        var session = f.SignedIn();
        // The watermark file keeps generated ids increasing across coordinators that use the same
        // file.
        var stock = new StockCoordinator(f.Outbox, new MonotonicIdFactory(new JsonIdWatermarkStore(f.Folder["outbox/id-watermark.txt"])));

        Assert.True((await stock.AdjustAsync(session, 7, 5)).Success);
        Assert.True((await stock.SetAsync(session, 8, 10)).Success);
        Assert.True((await stock.AdjustAsync(session, 8, -2)).Success);
        Assert.True((await stock.MarkOutOfStockAsync(session, 9)).Success);

        var pending = await stock.PendingAsync(session);
        // The only pending change to product 7 is +5, so server stock 3 becomes 8.
        Assert.Equal(3 + 5, StockRules.Effective(3, pending.For(7)));
        // For product 8, the set to 10 replaces the server's 0, and the -2 that follows gives 8.
        Assert.Equal(8, StockRules.Effective(0, pending.For(8)));
        Assert.False(pending.Any(6));
        var operations = (await f.Outbox.LoadAsync(session)).Operations;
        // Operations are stored in the order they were queued, so index 0 is the +5 move on
        // product 7.
        var move = OutboxPayloadJson.TryDeserialize<StockMovePayload>(operations[0].PayloadJson)!;
        Assert.Equal((OutboxTypes.StockMove, StockMoveReason.Manual, 5), (operations[0].Type, move.Reason, move.Delta));
        Assert.StartsWith("manual-", move.MoveKey);
        // Marking product 9 out of stock is queued fourth, as a set that blocks restocking.
        Assert.True(OutboxPayloadJson.TryDeserialize<StockSetPayload>(operations[3].PayloadJson)!.RestockBlocked);
    }

    [Fact]
    public async Task Stock_changes_are_refused_for_a_zero_move_or_a_role_without_the_right()
    {
        using var f = new FirebaseFixture();
        var stock = new StockCoordinator(f.Outbox, new MonotonicIdFactory(new JsonIdWatermarkStore(f.Folder["watermark.txt"])));

        // A zero move is refused, and a Manager (next line) lacks the right to set stock. The
        // outbox stays empty after both.
        Assert.False((await stock.AdjustAsync(f.SignedIn(), 7, 0)).Success);
        Assert.False((await stock.SetAsync(f.SignedIn(UserRole.Manager), 7, 1)).Success);
        Assert.Empty((await f.Outbox.LoadAsync(f.SignedIn())).Operations);
    }
}
