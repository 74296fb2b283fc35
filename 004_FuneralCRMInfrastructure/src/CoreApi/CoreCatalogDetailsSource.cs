/*
 * Reads Core's catalog, product and inventory routes into one validated snapshot. ReadAsync calls
 * ReadOnceAsync, which checks read authority, pulls every catalog kind plus products and
 * inventory, and hands them to the static Decode. Decode drops rows flagged deleted or archived
 * and resolves foreign ids through maps built from kinds decoded earlier, so categories must
 * precede products and subcategories, and size groups must precede size options. Links to absent
 * products are counted into diagnostics, while other bad references, duplicates and auto-add
 * cycles throw CoreApiException. The session generation and stamp are attached only after a second
 * authority check.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using FuneralCRM.Application.CoreApi;

namespace FuneralCRM.Infrastructure.CoreApi;

/// <summary>
/// Validated read-only catalog state read from Core's catalog, product and inventory routes.
/// </summary>
public sealed class CoreCatalogDetailsSource(CoreApiClient api, ICoreOpaqueIds ids) : ICoreCatalogDetailsSource {
    /// <summary>
    /// Each kind is read from the route "catalog/{kind}" and stored under the same key, which is
    /// the key Decode's Rows looks up.
    /// </summary>
    static readonly string[] Kinds = ["categories", "subcategories", "size_groups", "size_options", "product_subcats", "product_size_group_links", "product_auto_add", "product_images"];

    /// <summary>
    /// There is only one retry, so if the second ReadOnceAsync throws, its exception reaches the
    /// caller.
    /// </summary>
    public async Task<CoreCatalogDetailsSnapshot> ReadAsync(CoreSnapshot session, CancellationToken ct) {
        try {
            return await ReadOnceAsync(session, ct);
        }
        catch (CoreApiException e) when (e.Code == "catalog_reference_missing") {
            // A reference missing between separately read pages gets one fresh read.
            return await ReadOnceAsync(session, ct);
        }
    }

    async Task<CoreCatalogDetailsSnapshot> ReadOnceAsync(CoreSnapshot session, CancellationToken ct) {
        // Every page is attributable to this session.
        await api.ValidateReadAuthorityAsync(session, ct);
        var reader = new CoreRecordsReader(api, ids);
        // Decode compares file paths against this scope's TenantId.
        var scope = new CoreDataScope(session.Credentials.User.Id, session.TenantId);
        var batches = new Dictionary<string, IReadOnlyList<CoreRecord>>();
        // Kinds are awaited one after another in array order, not in parallel.
        foreach (var kind in Kinds) batches.Add(kind, await reader.RecordsAsync(session, $"catalog/{kind}", kind, ct));
        batches.Add("products", await reader.RecordsAsync(session, "products", "products", ct));
        // Inventory arrives as raw JSON elements rather than CoreRecords, and Decode validates it
        // separately.
        var inventory = await reader.PagesAsync(session, "inventory", "inventory", "productId", ct);
        var result = Decode(scope, batches, inventory);
        // Active rows and their foreign references come from one attributed batch.
        await api.ValidateReadAuthorityAsync(session, ct);
        // Decode leaves SessionGeneration at default and AuthorityStamp null, and they are set
        // only here, after the second validation has passed.
        return result with { SessionGeneration = session.Generation, AuthorityStamp = session.CacheStamp };
    }

    /// <summary>
    /// Pure validation/projection over one complete paginated route set. Deleted or archived rows
    /// never enter output; links and inventory for absent products are counted and skipped.
    /// </summary>
    public static CoreCatalogDetailsSnapshot Decode(CoreDataScope scope, IReadOnlyDictionary<string, IReadOnlyList<CoreRecord>> batches,
        IReadOnlyList<JsonElement> inventory) {
        var categories = Rows(batches, "categories").Select(c => {
            var itemType = Text(c.Data, "itemType");
            if (itemType is not (null or "PRODUCT" or "SERVICE")) throw new CoreApiException("invalid_item_type", null);
            // A stockTracked of true or false maps to that bool, but any other JSON kind,
            // including a string, becomes null instead of an error.
            bool? tracked = c.Data.TryGetProperty("stockTracked", out var trk) ? trk.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => null } : null;
            return new CoreDetailCategory(Ref(c), Name(c), itemType, PrivatePath(Text(c.Data, "coverUri"), scope), Sort(c), tracked);
        }).ToArray();
        // ToDictionary throws ArgumentException on a repeated server id, so duplicate active rows
        // stop the read.
        var catMap = categories.ToDictionary(c => c.Record.ServerId, StringComparer.Ordinal);
        // An unresolved categoryId throws through Required. unitPrice is mandatory, while the cost
        // and salary amounts may be null.
        var products = Rows(batches, "products").Select(p => new CoreDetailProduct(Ref(p), Required(catMap, Id(p, "categoryId")).Record.LocalId, Name(p),
            p.Cents("unitPrice") ?? throw new CoreApiException("invalid_money", null), p.Cents("costPrice"), Text(p.Data, "unit"), Text(p.Data, "description"),
            PrivatePath(Text(p.Data, "coverUri"), scope), p.Cents("salaryDriverAmount"), p.Cents("salaryBrigadeAmount"), p.Cents("salarySanitaryAmount"), p.Cents("salaryWorkerAmount"))).ToArray();
        // Later loops treat a product as absent when it is missing from this map, which includes
        // products filtered out as deleted or archived.
        var productMap = products.ToDictionary(p => p.Record.ServerId, StringComparer.Ordinal);
        var subcategories = Rows(batches, "subcategories").Select(s => new CoreDetailSubcategory(Ref(s), Required(catMap, Id(s, "categoryId")).Record.LocalId,
            Name(s), PrivatePath(Text(s.Data, "coverUri"), scope), Sort(s))).ToArray();
        var subcatMap = subcategories.ToDictionary(s => s.Record.ServerId, StringComparer.Ordinal);
        var groups = Rows(batches, "size_groups").Select(g => new CoreDetailSizeGroup(Ref(g), Name(g))).ToArray();
        var groupMap = groups.ToDictionary(g => g.Record.ServerId, StringComparer.Ordinal);
        var sizes = Rows(batches, "size_options").Select(o => new CoreDetailSizeOption(Ref(o), Required(groupMap, Id(o, "groupId")).Record.LocalId,
            Name(o), o.Cents("extraPrice"))).ToArray();
        // These hold the skip counts for product-subcategory links, product-size-group links,
        // auto-adds, images and inventory, in that order.
        int loosePS = 0, loosePG = 0, looseA = 0, looseImg = 0, looseI = 0;
        var subcatLinks = new List<CoreDetailProductSubcategory>();
        foreach (var row in Rows(batches, "product_subcats")) {
            // A link to an absent product is counted and skipped.
            var pid = Id(row, "productId");
            // The id is read before the product lookup, so a row without subcategoryId throws even
            // when its product is absent.
            var sid = Id(row, "subcategoryId");
            if (!productMap.TryGetValue(pid, out var p)) { loosePS++; continue; }
            // An absent product only skips the row, but an absent subcategory throws
            // catalog_reference_missing, which triggers ReadAsync's retry.
            var s = Required(subcatMap, sid);
            // Both sides hold category local ids, so the subcategory must belong to the product's
            // own category.
            if (s.CategoryId != p.CategoryId) throw new CoreApiException("subcategory_category_mismatch", null);
            subcatLinks.Add(new CoreDetailProductSubcategory(Ref(row), p.Record.LocalId, s.Record.LocalId));
        }
        var groupLinks = new List<CoreDetailProductSizeGroup>();
        foreach (var row in Rows(batches, "product_size_group_links")) {
            if (!productMap.TryGetValue(Id(row, "productId"), out var p)) { loosePG++; continue; }
            groupLinks.Add(new CoreDetailProductSizeGroup(Ref(row), p.Record.LocalId, Required(groupMap, Id(row, "groupId")).Record.LocalId));
        }
        var autoAdds = new List<CoreDetailAutoAdd>();
        foreach (var row in Rows(batches, "product_auto_add")) {
            var parent = Id(row, "parentProductId");
            var child = Id(row, "childProductId");
            // Zero is not allowed here, and the default maximum of 1,000,000 applies. This runs
            // before the product lookup, so skipped rows are still validated.
            var qty = Quantity(row.Data, "qty", false);
            // A self-link is rejected before the lookup, so it throws even when the product is
            // absent.
            if (parent == child) throw new CoreApiException("auto_add_cycle", null);
            // If either end is missing, the row counts as a single skip.
            if (!productMap.TryGetValue(parent, out var p) || !productMap.TryGetValue(child, out var c)) { looseA++; continue; }
            autoAdds.Add(new CoreDetailAutoAdd(Ref(row), p.Record.LocalId, c.Record.LocalId, qty));
        }
        var images = new List<CoreDetailImage>();
        foreach (var row in Rows(batches, "product_images")) {
            var productId = Id(row, "productDocId");
            // The path is validated before the product lookup, so an image of an absent product
            // must still carry a valid tenant path.
            var imagePath = PrivatePath(Text(row.Data, "downloadUrl"), scope);
            if (imagePath is null) throw new CoreApiException("invalid_catalog_private_path", null);
            var path = imagePath;
            var sort = Sort(row);
            if (!productMap.TryGetValue(productId, out var p)) { looseImg++; continue; }
            images.Add(new CoreDetailImage(Ref(row), p.Record.LocalId, path, sort));
        }
        var memories = new List<CoreDetailInventory>();
        var seenInventory = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in inventory) {
            var productId = CoreRecordsReader.RequiredId(row, "productId");
            // Duplicates are detected across all rows, including those whose product is later
            // skipped.
            if (!seenInventory.Add(productId)) throw new CoreApiException("duplicate_record", null);
            var version = CoreRecordsReader.Version(row);
            var tracked = Boolean(row, "tracked");
            // Zero is allowed here, with a maximum of 1,000,000,000.
            var quantity = Quantity(row, "quantity", true, 1_000_000_000m);
            // An untracked product must report a quantity of exactly zero.
            if (!tracked && quantity != 0) throw new CoreApiException("invalid_inventory", null);
            if (!productMap.TryGetValue(productId, out var p)) { looseI++; continue; }
            memories.Add(new CoreDetailInventory(p.Record, tracked, quantity, version));
        }
        // Every link tuple is a join key; duplicates stop the read.
        Unique(subcatLinks.Select(s => (s.ProductId, s.SubcategoryId)));
        Unique(groupLinks.Select(g => (g.ProductId, g.GroupId)));
        Unique(autoAdds.Select(a => (a.ParentId, a.ChildId)));
        // This runs after the uniqueness checks, over the edges that survived skipping.
        Acyclic(autoAdds);
        return new CoreCatalogDetailsSnapshot(scope, categories, products, subcategories, groups, sizes,
            subcatLinks, groupLinks, autoAdds, images, memories,
            new CoreCatalogDetailDiagnostics(loosePS, loosePG, looseA, looseImg, looseI),
            DateTimeOffset.UtcNow, default, null);
    }

    /// <summary>Core tenant-private download path, or null when none is given; a malformed path or
    /// one of another tenant is a read fault.</summary>
    public static string? PrivatePath(string? path, CoreDataScope scope) {
        if (string.IsNullOrEmpty(path)) return null;
        // The character class admits any 36 hex or hyphen characters, and TryParseExact with "D"
        // then enforces the 8-4-4-4-12 layout. The \z anchor also rejects a trailing newline,
        // which $ would allow.
        var match = Regex.Match(path, @"^/v1/tenants/([0-9a-fA-F-]{36})/files/([0-9a-fA-F-]{36})/content\z",
            RegexOptions.CultureInvariant);
        // Guid.ToString() yields lowercase "D" form, so scope.TenantId must be in that form to
        // match.
        if (!match.Success || !Guid.TryParseExact(match.Groups[1].Value, "D", out var t)
            || !Guid.TryParseExact(match.Groups[2].Value, "D", out var f) || t.ToString() != scope.TenantId)
            throw new CoreApiException("invalid_catalog_private_path", null);
        // The path is rebuilt from the parsed guids, so an input written in uppercase hex comes
        // back lowercase.
        return $"/v1/tenants/{t:D}/files/{f:D}/content";
    }

    static CoreCatalogRef Ref(CoreRecord row) {
        // This is called only for its checks on the server id, and its return value is discarded.
        CoreOrderIntent.Id(row.Id);
        if (row.LocalId <= 0 || row.Version <= 0) throw new CoreApiException("invalid_record", null);
        return new CoreCatalogRef(row.LocalId, row.Id, row.Version);
    }

    static string Name(CoreRecord row) {
        var value = Text(row.Data, "name");
        // Length counts UTF-16 code units, so a name of 256 emoji pairs would fail.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 256) throw new CoreApiException("invalid_name", null);
        return value;
    }

    static string Id(CoreRecord row, string field) => CoreRecordsReader.RequiredId(row.Data, field);
    /// <summary>
    /// The catalog_reference_missing code thrown here is the only one ReadAsync retries.
    /// </summary>
    static T Required<T>(IReadOnlyDictionary<string, T> values, string id) =>
        values.TryGetValue(id, out var value) ? value : throw new CoreApiException("catalog_reference_missing", null);

    static string? Text(JsonElement row, string field) {
        // A missing field and an explicit null both give null, but a number or bool throws.
        if (!row.TryGetProperty(field, out var value) || value.ValueKind == JsonValueKind.Null) return null;
        if (value.ValueKind != JsonValueKind.String) throw new CoreApiException("invalid_response", null);
        return value.GetString();
    }

    static bool Flag(JsonElement row, string field) {
        // A missing or null flag means false, so rows without deleted or archived stay in the
        // output.
        if (!row.TryGetProperty(field, out var value) || value.ValueKind == JsonValueKind.Null) return false;
        if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw new CoreApiException("invalid_response", null);
        return value.GetBoolean();
    }

    static bool Boolean(JsonElement row, string field) {
        // Unlike Flag, a missing or null value is an error here.
        if (!row.TryGetProperty(field, out var value) || value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw new CoreApiException("invalid_inventory", null);
        return value.GetBoolean();
    }

    static decimal Quantity(JsonElement row, string field, bool zero, decimal maximum = 1_000_000m) {
        // TryGetDecimal fails for numbers outside decimal range, which throws invalid_quantity.
        if (!row.TryGetProperty(field, out var value) || value.ValueKind != JsonValueKind.Number || !value.TryGetDecimal(out var raw))
            throw new CoreApiException("invalid_quantity", null);
        return CoreQuantity.Normalize(raw, zero, maximum);
    }

    static int? Sort(CoreRecord row) {
        if (!row.Data.TryGetProperty("sortOrder", out var value) || value.ValueKind == JsonValueKind.Null) return null;
        // TryGetInt32 rejects fractions and values outside the int range. The widening to long
        // keeps Math.Abs from overflowing on int.MinValue, and the allowed range is
        // ±1,000,000,000.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var order) || Math.Abs((long)order) > 1_000_000_000)
            throw new CoreApiException("invalid_sort_order", null);
        return order;
    }

    static void Unique(IEnumerable<(long, long)> pairs) {
        var all = pairs.ToArray();
        // Tuples compare by value, so (5, 7) twice gives a distinct count of 1 against a length of
        // 2, which throws.
        if (all.Distinct().Count() != all.Length) throw new CoreApiException("duplicate_catalog_link", null);
    }

    /// <summary>Topological check over the auto-add edges; any cycle is a read fault.</summary>
    static void Acyclic(IReadOnlyList<CoreDetailAutoAdd> edges) {
        // This is Kahn's algorithm, in which indegree holds every product id that appears at
        // either end of an edge.
        var children = edges.GroupBy(e => e.ParentId).ToDictionary(g => g.Key, g => g.Select(e => e.ChildId).ToArray());
        var indegree = edges.SelectMany(e => new[] { e.ParentId, e.ChildId }).Distinct().ToDictionary(id => id, _ => 0);
        foreach (var edge in edges) indegree[edge.ChildId]++;
        // With A→B and B→C, only A starts at zero, and processed reaches 3, which equals the
        // count. With A→B and B→A, nothing starts at zero, so processed 0 ≠ 2 and the check
        // throws.
        var ready = new Queue<long>(indegree.Where(p => p.Value == 0).Select(p => p.Key));
        int processed = 0;
        while (ready.TryDequeue(out var id)) {
            processed++;
            if (!children.TryGetValue(id, out var next)) continue;
            foreach (var child in next) if (--indegree[child] == 0) ready.Enqueue(child);
        }
        if (processed != indegree.Count) throw new CoreApiException("auto_add_cycle", null);
    }

    static IReadOnlyList<CoreRecord> Rows(IReadOnlyDictionary<string, IReadOnlyList<CoreRecord>> batches, string kind) =>
        !batches.TryGetValue(kind, out var rows) ? throw new CoreApiException("catalog_details_incomplete", null)
        : rows.Where(r => !Flag(r.Data, "deleted") && !Flag(r.Data, "archived")).ToArray();
}
