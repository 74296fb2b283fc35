/*
 * Runs the order flows of the Firebase shell end to end against a fake HTTP server: checkout,
 * status changes, edits, payments, outbox sending and retry, list and card loading with an offline
 * cache, staff assignment, attachments, requests and address suggestions. The Shell class builds
 * the coordinators in dependency order, and checkout, workflow, edit and payments queue their work
 * in one outbox that the dispatcher later commits. Most tests deserialize the queued payloads to
 * check field mapping and computed amounts before or instead of sending them. Server registers the
 * catalog, settings and commit routes shared by the checkout and workflow tests.
 */
using System.Text.Json;
using FuneralCRM.Application.Addresses;
using FuneralCRM.Application.Attachments;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Catalog;
using FuneralCRM.Application.Dispatch;
using FuneralCRM.Application.Orders;
using FuneralCRM.Application.Outbox;
using FuneralCRM.Application.Salary;
using FuneralCRM.Application.Stock;
using FuneralCRM.Application.Tasks;
using FuneralCRM.Application.Telegram;
using FuneralCRM.Domain.Dispatch;
using FuneralCRM.Domain.Orders;
using FuneralCRM.Domain.Outbox;
using FuneralCRM.Domain.Security;
using FuneralCRM.Infrastructure.Addresses;
using FuneralCRM.Infrastructure.Attachments;
using FuneralCRM.Infrastructure.Catalog;
using FuneralCRM.Infrastructure.Contacts;
using FuneralCRM.Infrastructure.Dispatch;
using FuneralCRM.Infrastructure.Orders;
using FuneralCRM.Infrastructure.Outbox;
using FuneralCRM.Infrastructure.Salary;
using FuneralCRM.Infrastructure.Tasks;
using FuneralCRM.Infrastructure.Telegram;
using FuneralCRM.Persistence.Catalog;
using FuneralCRM.Persistence.Dispatch;
using FuneralCRM.Persistence.Orders;
using FuneralCRM.Persistence.Outbox;
using FuneralCRM.Persistence.Tasks;
using FuneralCRM.Persistence.Telegram;
using FuneralCRM.Tests.Support;

namespace FuneralCRM.Tests.Orders;

public class OrdersTests
{
    private const string Tenant = FirebaseFixture.TenantDocuments;

    /// <summary>
    /// Turns key and value tuples into a field dictionary for fixture documents; ToDictionary
    /// throws if a key appears twice.
    /// </summary>
    private static Dictionary<string, object?> F(params (string Key, object? Value)[] fields) => fields.ToDictionary(f => f.Key, f => f.Value);

    /// <summary>
    /// Collects every exception the dispatcher reports from background work, so a test can inspect
    /// failures instead of losing them.
    /// </summary>
    private sealed class Failures : IBackgroundFailureSink
    {
        public List<Exception> Reported { get; } = new();
        public void Report(string operation, Exception exception) => Reported.Add(exception);
    }

    /// <summary>The services of the Firebase shell, composed as App composes them.</summary>
    private sealed class Shell
    {
        /// <summary>
        /// The order of construction matters: each coordinator takes the ones built before it, and
        /// the same id factory is passed to Telegram, tasks, checkout, stock, edit and payments.
        /// </summary>
        public Shell(FirebaseFixture f)
        {
            Ids = new MonotonicIdFactory(new JsonIdWatermarkStore(f.Folder["outbox/id-watermark.txt"]));
            Telegram = new TelegramCoordinator(new FirestoreTelegramSettingsSource(f.Http, f.Options),
                new ProtectedTelegramTokenStore(f.Folder["telegram-token.v1"], f.Protector), f.Outbox, Ids);
            Catalog = new CatalogCoordinator(new FirestoreCatalogSource(f.Http, f.Options), new JsonCatalogStore(f.Folder["catalog"]));
            Tasks = new TasksCoordinator(new FirestoreTasksSource(f.Http, f.Options), new JsonTasksStore(f.Folder["tasks"]), f.Outbox, Ids);
            var notifier = new TelegramOrderNotifier(Telegram);
            Checkout = new CheckoutCoordinator(f.Outbox, f.Cart, Ids, notifier: notifier, catalog: Catalog, tasks: Tasks);
            Stock = new StockCoordinator(f.Outbox, Ids);
            Workflow = new OrderWorkflowCoordinator(f.Outbox, Stock, Tasks, notifier: notifier);
            Edit = new OrderEditCoordinator(Checkout, f.Cart, Stock, f.Outbox, Ids);
            Payments = new PaymentsCoordinator(f.Outbox, Ids);
            // The composite sender lets one dispatcher deliver both Firestore commits and Telegram
            // messages from the same outbox.
            Dispatcher = new OutboxDispatcher(f.Outbox,
                new CompositeOutboxSender(new FirestoreOutboxSender(f.Http, f.Options), new TelegramOutboxSender(f.Http, Telegram)), Sink);
        }

        public MonotonicIdFactory Ids { get; }
        public TelegramCoordinator Telegram { get; }
        public CatalogCoordinator Catalog { get; }
        public TasksCoordinator Tasks { get; }
        public CheckoutCoordinator Checkout { get; }
        public StockCoordinator Stock { get; }
        public OrderWorkflowCoordinator Workflow { get; }
        public OrderEditCoordinator Edit { get; }
        public PaymentsCoordinator Payments { get; }
        public OutboxDispatcher Dispatcher { get; }
        public Failures Sink { get; } = new();
    }

    /// <summary>
    /// Every catalog collection answers with an empty body first, and products is then registered
    /// with a single document, the product with id 7 whose cost is 7_000 and whose auto task is
    /// enabled.
    /// </summary>
    private static void Server(FirebaseFixture f)
    {
        foreach (var collection in new[] { "categories", "subcategories", "products", "product_subcats", "stock", "product_auto_add" })
            f.Server.On("GET", Tenant + "/" + collection, new { });
        f.Server.On("GET", Tenant + "/products", new
        {
            documents = new[]
            {
                FirebaseFixture.Doc("products/7", F(("id", 7L), ("categoryId", 5L), ("name", "Венок"), ("unitPrice", 12_000L), ("costPrice", 7_000L),
                    ("autoTaskEnabled", true), ("autoTaskText", "Подписать ленту"))),
            },
        });
        // The tenant settings give a manager chat and a crew chat plus a bot token, while the
        // global Telegram config answers 404.
        f.Server.On("GET", Tenant + "/settings/1", FirebaseFixture.Doc("tenants/tenant-1/settings/1", F(("chatManagers", "-200"), ("chatCrew", "-300"), ("telegramBotToken", "bot-token"))));
        f.Server.On("GET", FirebaseFixture.Documents + "/app_config/telegram", new { error = new { status = "NOT_FOUND" } }, 404);
        f.Server.On("POST", FirebaseFixture.Documents + ":commit", new { writeResults = Array.Empty<object>() });
        // The Telegram Bot API puts the token in the path after bot, so the token bot-token gives
        // this route.
        f.Server.On("POST", "/botbot-token/sendMessage", new { ok = true });
    }

    /// <summary>
    /// Loads the catalog, adds its only product to the cart with a note, and submits either the
    /// given draft or a default one with a lowercase client name, a spaced phone, grave coordinates
    /// and one contact. A failed submit fails the test with its error messages joined.
    /// </summary>
    private static async Task<long> CheckOutAsync(FirebaseFixture f, Shell shell, AuthSession session, OrderDraft? draft = null)
    {
        var catalog = (await shell.Catalog.LoadAsync(session)).Snapshot;
        await f.Cart.AddOrIncrementAsync(session, catalog.Products.Single(), "Любимой маме", catalog.AutoAdd, catalog.Products);
        draft ??= new OrderDraft(ClientName: "иванова мария", ClientPhone: "+375 29 111-22-33", DeceasedName: "Иванов Пётр", GraveLat: 53.9, GraveLon: 27.56,
            Contacts: [new OrderContactDraft("Олег", "+375331112233", "SON")]);
        var result = await shell.Checkout.SubmitAsync(session, draft, null);
        Assert.True(result.Success, string.Join(" ", result.Errors));
        return result.OrderId;
    }

    /// <summary>
    /// Flattens the writes arrays of every commit POST the server received, so a test can search
    /// all sent documents at once.
    /// </summary>
    private static IEnumerable<JsonElement> Writes(FirebaseFixture f) =>
        f.Server.To("POST", ":commit").SelectMany(request => request.Json.GetProperty("writes").EnumerateArray());

    [Fact]
    public async Task A_checked_out_cart_is_queued_as_an_order_with_its_task_and_notice_and_sent()
    {
        using var f = new FirebaseFixture();
        var session = f.SignedIn(UserRole.Manager);
        Server(f);
        var shell = new Shell(f);

        var orderId = await CheckOutAsync(f, shell, session);

        Assert.Empty((await f.Cart.LoadAsync(session)).Items);
        var queued = (await f.Outbox.LoadAsync(session)).Operations;
        // The checkout queues three operations in this order: the order upload, the task from the
        // product's auto task, and the Telegram notice.
        Assert.Equal([OutboxTypes.OrderUpload, OutboxTypes.TaskUpload, OutboxTypes.TelegramMessage], queued.Select(operation => operation.Type));
        var upload = OutboxPayloadJson.TryDeserialize<OrderUploadPayload>(queued[0].PayloadJson)!;
        // The item carries the catalog cost price 7_000, quantity 1 and the note given when it was
        // added to the cart.
        Assert.Equal((7_000L, 1d, "Любимой маме"), (upload.Items[0].UnitCost, upload.Items[0].Qty, upload.Items[0].Note));
        // The client name sent in the draft is lowercase and the payload holds it title-cased.
        Assert.Equal(new OutboxFieldValue.Text("Иванова Мария"), upload.Order["clientName"]);
        Assert.Equal((new OutboxFieldValue.Number(53.9), new OutboxFieldValue.Number(27.56)), (upload.Order["graveLat"], upload.Order["graveLon"]));

        await shell.Dispatcher.ExecuteAsync(session, default);

        Assert.All((await f.Outbox.LoadAsync(session)).Operations, operation => Assert.Equal(OutboxStatus.Sent, operation.Status));
        // The order document is the update whose name ends in the order id returned by checkout.
        var order = Writes(f).First(write => write.TryGetProperty("update", out var update) && update.GetProperty("name").GetString()!.EndsWith("/orders/" + orderId));
        var fields = order.GetProperty("update").GetProperty("fields");
        Assert.Equal(FirebaseFixture.TenantId, fields.GetProperty("tenantId").GetProperty("stringValue").GetString());
        // The phone is kept out of the order fields; it goes to a separate contacts document named
        // order_ plus the order id, with spaces and dashes removed.
        Assert.False(fields.TryGetProperty("clientPhone", out _));
        Assert.Contains(Writes(f), write => write.TryGetProperty("update", out var update)
            && update.GetProperty("name").GetString()!.EndsWith("/contacts/order_" + orderId)
            && update.GetProperty("fields").GetProperty("phone").GetProperty("stringValue").GetString() == "+375291112233");
        var notice = Assert.Single(f.Server.To("POST", "/sendMessage")).Json;
        // The notice goes to the manager chat from the settings, -200.
        Assert.Equal("-200", notice.GetProperty("chat_id").GetString());
    }

    [Fact]
    public async Task A_cremation_is_queued_with_the_passport_and_crematorium_times_and_its_task_due_at_the_farewell()
    {
        using var f = new FirebaseFixture();
        var session = f.SignedIn(UserRole.Manager);
        Server(f);
        var shell = new Shell(f);
        // Three instants in Unix milliseconds: the farewell, then the crematorium arrival one hour
        // later and its end two hours later.
        const long farewell = 1_797_000_000_000, arrival = 1_797_003_600_000, arrivalEnd = 1_797_007_200_000;

        await CheckOutAsync(f, shell, session, new OrderDraft(OrderType: "CREMATION", ClientName: "Иванова Мария", ClientPhone: "+375291112233",
            PassportData: "MP1234567", Cemetery: "Северное", CeremonyAt: farewell, CrematoriumTime: arrival, CrematoriumTimeEnd: arrivalEnd));

        var queued = (await f.Outbox.LoadAsync(session)).Operations;
        var order = OutboxPayloadJson.TryDeserialize<OrderUploadPayload>(queued[0].PayloadJson)!.Order;
        // The passport data goes into the clientPassportSeries field.
        Assert.Equal(new OutboxFieldValue.Text("MP1234567"), order["clientPassportSeries"]);
        Assert.Equal((new OutboxFieldValue.Integer(arrival), new OutboxFieldValue.Integer(arrivalEnd)), (order["crematoriumTime"], order["crematoriumTimeEnd"]));
        // A cremation without urn burial has no grave.
        Assert.False(order.ContainsKey("cemetery"));
        var task = OutboxPayloadJson.TryDeserialize<TaskUploadPayload>(queued.Single(operation => operation.Type == OutboxTypes.TaskUpload).PayloadJson)!;
        // The task is due at the ceremony time given as CeremonyAt.
        Assert.Equal(farewell, task.DueAt);
    }

    [Fact]
    public async Task Checkout_refuses_an_empty_cart_a_bad_phone_or_a_role_without_the_cart()
    {
        using var f = new FirebaseFixture();
        var shell = new Shell(f);
        // The draft has a client name but a two-digit phone, and the cart is still empty.
        var draft = new OrderDraft(ClientName: "Иванова", ClientPhone: "12");

        var empty = await shell.Checkout.SubmitAsync(f.SignedIn(), draft, null);
        // Both errors come back in one result, the empty cart first and the phone second.
        Assert.Equal(["Добавьте хотя бы одну позицию.", "Укажите телефон заказчика."], empty.Errors);
        Assert.False((await shell.Checkout.SubmitAsync(f.SignedIn(UserRole.Worker), draft, null)).Success);
        Assert.Empty((await f.Outbox.LoadAsync(f.SignedIn())).Operations);
    }

    /// <summary>
    /// Builds a card for one order: total 24_000 from two wreaths at 12_000, one cash payment of
    /// 10_000, one contact and no further records.
    /// </summary>
    private static OrderDetailsSnapshot Snapshot(long orderId, string status) => new(
        new OrderRecord(orderId, "Иванова Мария", "+375291112233", TotalPrice: 24_000, Status: status, CreatedAt: DateTimeOffset.UtcNow.AddDays(-1), CreatedBy: "uid-0"),
        [new OrderItemRecord(11, orderId, 7, "Венок", 12_000, 7_000, 2, "шт")],
        [new OrderPaymentRecord(21, orderId, 10_000, "CASH", null, DateTimeOffset.UtcNow.AddHours(-2))],
        [new OrderContactRecord(31, orderId, "Олег", "+375331112233", "SON")],
        [], true, true, DateTimeOffset.UtcNow);

    [Fact]
    public async Task An_order_moves_through_confirm_and_complete_with_stock_payment_and_notices()
    {
        using var f = new FirebaseFixture();
        var session = f.SignedIn(UserRole.Manager);
        Server(f);
        var shell = new Shell(f);
        var snapshot = Snapshot(40, "NEW");

        Assert.True((await shell.Workflow.ConfirmAsync(session, snapshot)).Success);
        // Right after confirming, the pending status already reads CONFIRMED from the queued
        // operation.
        Assert.Equal("CONFIRMED", await shell.Workflow.PendingStatusAsync(session, 40));
        var confirmed = snapshot with { Order = snapshot.Order with { Status = "CONFIRMED" } };
        Assert.True((await shell.Workflow.CompleteAsync(session, confirmed, confirmed.Payments)).Success);
        // A confirmed order cannot be deleted.
        Assert.False((await shell.Workflow.DeleteAsync(session, confirmed)).Success);

        var queued = (await f.Outbox.LoadAsync(session)).Operations;
        var move = OutboxPayloadJson.TryDeserialize<StockMovePayload>(queued.First(operation => operation.Type == OutboxTypes.StockMove).PayloadJson)!;
        // Completing takes the two wreaths out of stock: delta -2 for product 7, with a move key
        // built from the order id and the item id.
        Assert.Equal((7L, -2, "order-40-item-11"), (move.ProductId, move.Delta, move.MoveKey));
        var balance = OutboxPayloadJson.TryDeserialize<PaymentUploadPayload>(queued.Single(operation => operation.Type == OutboxTypes.PaymentUpload).PayloadJson)!;
        // The closing payment takes the negative order id as its id and covers the rest of the
        // total: 24_000 - 10_000 = 14_000.
        Assert.Equal((-40L, 14_000L), (balance.PaymentId, balance.Amount));
        Assert.Equal("DONE", await shell.Workflow.PendingStatusAsync(session, 40));
        var notices = (await shell.Telegram.PendingAsync(session)).Select(item => item.Audience).ToArray();
        // No warehouse or admin chat is set, so only the crew is told.
        Assert.Equal([FuneralCRM.Domain.Telegram.TelegramAudience.Crew], notices);
    }

    [Fact]
    public async Task Editing_a_confirmed_order_reuploads_it_and_reconciles_stock()
    {
        using var f = new FirebaseFixture();
        var session = f.SignedIn(UserRole.Manager);
        Server(f);
        var shell = new Shell(f);
        var snapshot = Snapshot(40, "CONFIRMED");
        // A second contact with id 32 is added so that the edit can drop it.
        snapshot = snapshot with { Contacts = [.. snapshot.Contacts, new OrderContactRecord(32, 40, "Анна", "+375291234567", "DAUGHTER")] };

        var start = await shell.Edit.BeginAsync(session, snapshot);
        Assert.True(start.Success);
        // Beginning the edit loads the order items into the cart with their quantity, 2.
        Assert.Equal(2d, Assert.Single((await f.Cart.LoadAsync(session)).Items).Quantity);
        await f.Cart.DecrementAsync(session, 7);
        // The comment is whitespace only and the contact list keeps only its first entry.
        var result = await shell.Edit.SubmitAsync(session, start.Draft! with { Comment = "  ", Contacts = start.Draft.Contacts!.Take(1).ToArray() }, snapshot);

        Assert.True(result.Success, string.Join(" ", result.Errors));
        Assert.Equal(40, result.OrderId);
        var queued = (await f.Outbox.LoadAsync(session)).Operations;
        var upload = OutboxPayloadJson.TryDeserialize<OrderUploadPayload>(queued[0].PayloadJson)!;
        // The upload lists item 11 among the removed item ids.
        Assert.Equal([11L], upload.RemovedItemIds);
        Assert.Equal(new OutboxFieldValue.Text("CONFIRMED"), upload.Order["status"]);
        // An emptied text is sent empty, so the edit clears it on the server.
        Assert.Equal(new OutboxFieldValue.Text(""), upload.Order["comment"]);
        // A field absent from the draft is sent as an explicit null.
        Assert.Equal(new OutboxFieldValue.Null(), upload.Order["farewellAt"]);
        // The contact still there keeps its id; only the dropped one is removed.
        Assert.Equal(31, Assert.Single(upload.Contacts).Id);
        Assert.Equal([32L], upload.RemovedContactIds);
        var back = OutboxPayloadJson.TryDeserialize<StockMovePayload>(queued.Single(operation => operation.Type == OutboxTypes.StockMove).PayloadJson)!;
        // Going from 2 wreaths to 1 returns one to stock, delta +1, with reason ORDER_EDIT.
        Assert.Equal((7L, 1, "ORDER_EDIT"), (back.ProductId, back.Delta, back.Reason));
        // Editing does not queue a task again.
        Assert.DoesNotContain(queued, operation => operation.Type == OutboxTypes.TaskUpload);
    }

    [Fact]
    public void An_order_document_is_filled_from_the_order_card()
    {
        var snapshot = Snapshot(40, "CONFIRMED");
        // The template the program ships beside itself (Assets/Templates).
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "FuneralCRM.sln"))) root = root.Parent!;
        var html = FuneralCRM.Domain.Documents.DocumentRenderer.Render(FuneralCRM.Domain.Documents.DocumentKind.Invoice,
            File.ReadAllText(Path.Combine(root.FullName, "003_FuneralCRMWinUI", "Assets", "Templates", "invoice.html")),
            snapshot.Order, snapshot.Items, snapshot.Contacts, new HashSet<long>(), new FuneralCRM.Domain.Documents.DocumentAssets(), DateTimeOffset.UtcNow);

        Assert.Contains("Иванова Мария", html);
        Assert.Contains("Венок", html);
        Assert.Contains("<th class=\"sum\">руб.</th>", html);
        // No {{ is left, so every placeholder in the template was filled.
        Assert.DoesNotContain("{{", html);
    }

    [Fact]
    public async Task A_payment_is_taken_shown_pending_and_removed()
    {
        using var f = new FirebaseFixture();
        var session = f.SignedIn(UserRole.Manager);
        var shell = new Shell(f);

        // Text that is not a number is refused with the message asking for an amount in rubles.
        Assert.Equal("Введите сумму оплаты в рублях.", (await shell.Payments.AddAsync(session, 40, "ноль", "CASH", null)).ErrorMessage);
        // The amount 150 is stored as 15_000, a payment type outside the known ones falls back to
        // CASH, and the note is trimmed.
        var added = await shell.Payments.AddAsync(session, 40, "150", "card?", " аванс ");
        var pending = await shell.Payments.PendingAsync(session, 40);
        var payment = Assert.Single(pending.Added);
        Assert.Equal((added.PaymentId!.Value, 15_000L, "CASH", "аванс"), (payment.Id, payment.Amount, payment.Type, payment.Note));
        // Pending payments are kept per order, so order 41 has none.
        Assert.Empty((await shell.Payments.PendingAsync(session, 41)).Added);

        // An Employee may not delete a payment, while the Manager session on the next line may.
        Assert.False((await shell.Payments.DeleteAsync(f.SignedIn(UserRole.Employee), payment.Id, 40)).Success);
        Assert.True((await shell.Payments.DeleteAsync(session, payment.Id, 40)).Success);
        var after = await shell.Payments.PendingAsync(session, 40);
        Assert.Empty(after.Added);
        // Deleting a pending payment removes it from Added and lists its id in RemovedIds.
        Assert.Contains(payment.Id, after.RemovedIds);
    }

    [Fact]
    public async Task A_failed_send_is_kept_with_its_error_and_sent_after_a_retry()
    {
        using var f = new FirebaseFixture();
        var session = f.SignedIn(UserRole.Manager);
        var shell = new Shell(f);
        await shell.Payments.AddAsync(session, 40, "100", "CASH", null);
        // Every commit answers 400 INVALID_ARGUMENT, so the first send fails.
        f.Server.On("POST", FirebaseFixture.Documents + ":commit", new { error = new { status = "INVALID_ARGUMENT" } }, 400);

        await shell.Dispatcher.ExecuteAsync(session, default);
        // The failed operation stays in the outbox with Failed status and its last error.
        var failed = Assert.Single((await f.Outbox.LoadAsync(session)).Operations);
        Assert.Equal(OutboxStatus.Failed, failed.Status);
        Assert.NotNull(failed.LastError);

        // Commits succeed again before the retry.
        f.Server.On("POST", FirebaseFixture.Documents + ":commit", new { writeResults = Array.Empty<object>() });
        await f.Outbox.RetryAsync(session, failed.OperationId);
        await shell.Dispatcher.Completion;
        await shell.Dispatcher.ExecuteAsync(session, default);
        Assert.Equal(OutboxStatus.Sent, Assert.Single((await f.Outbox.LoadAsync(session)).Operations).Status);
    }

    [Fact]
    public async Task The_orders_list_loads_with_payments_and_phones_and_is_kept_offline()
    {
        using var f = new FirebaseFixture();
        var session = f.SignedIn(UserRole.Admin);
        var today = DateTimeOffset.UtcNow;
        // Any other project GET answers NOT_FOUND.
        f.Server.On("GET", "/v1/projects/*", new { error = new { status = "NOT_FOUND" } }, 404);
        f.Server.On("GET", Tenant + "/orders", new
        {
            documents = new[]
            {
                FirebaseFixture.Doc("orders/40", F(("id", 40L), ("clientName", "Иванова"), ("status", "NEW"), ("totalPrice", 24_000L), ("phoneMasked", "+375 ** ***-**-33"), ("hasPhone", true), ("createdAt", today.ToUnixTimeMilliseconds()))),
                FirebaseFixture.Doc("orders/41", F(("id", 41L), ("clientName", "Петров"), ("status", "CONFIRMED"), ("totalPrice", 9_000L), ("createdAt", today.AddDays(-2).ToUnixTimeMilliseconds()))),
            },
        });
        f.Server.On("GET", Tenant + "/payments", new { documents = new[] { FirebaseFixture.Doc("payments/1", F(("orderId", 40L), ("amount", 5_000L))) } });
        // A batch get returns the full phone from the contacts document of order 40.
        f.Server.On("POST", FirebaseFixture.Documents + ":batchGet", new object[]
        {
            new { found = FirebaseFixture.Doc("tenants/tenant-1/contacts/order_40", F(("phone", "+375291112233"))) },
        });
        var orders = new OrdersCoordinator(new FirestoreOrdersSource(f.Http, f.Options, contacts: new FirestoreContactsSource(f.Http, f.Options)),
            new JsonOrdersStore(f.Folder["orders"]));

        var online = await orders.LoadAsync(session);
        Assert.Equal(OrdersDataSource.Remote, online.Source);
        // Payments are summed per order id, so order 40 shows 5_000 paid.
        Assert.Equal(5_000, online.Snapshot.PaidByOrderId[40]);
        // The full phone from the contacts document is shown in place of the masked one.
        Assert.Equal("+375291112233", online.Snapshot.Orders.Single(order => order.Id == 40).ClientPhone);
        // The New filter keeps only order 40, whose status is NEW.
        Assert.Equal([40L], OrdersProjection.Apply(online.Snapshot.Orders, OrdersFilter.New, null, null, today).Select(order => order.Id));
        // The search text matches the client name of order 41 although it is lowercase.
        Assert.Equal([41L], OrdersProjection.Apply(online.Snapshot.Orders, OrdersFilter.All, null, "петр", today).Select(order => order.Id));

        f.Server.Offline = true;
        // Offline, the list is served from the local cache with both orders.
        var offline = await orders.LoadAsync(session);
        Assert.Equal((OrdersDataSource.LocalCache, 2), (offline.Source, offline.Snapshot.Orders.Count));
        Assert.NotNull(await orders.CachedAsync(session));
    }

    [Fact]
    public async Task An_order_card_loads_from_the_server_and_from_the_kept_copy()
    {
        using var f = new FirebaseFixture();
        var session = f.SignedIn(UserRole.Manager);
        f.Server.On("GET", "/v1/projects/*", new { error = new { status = "NOT_FOUND" } }, 404);
        f.Server.On("GET", Tenant + "/orders/40", FirebaseFixture.Doc("tenants/tenant-1/orders/40", F(("id", 40L), ("clientName", "Иванова"), ("status", "NEW"), ("totalPrice", 24_000L))));
        // A query whose body mentions order_items returns item 11; any other query returns
        // nothing.
        f.Server.On("POST", Tenant + ":runQuery", request => (200, request.Body!.Contains("order_items")
            ? new object[] { new { document = FirebaseFixture.Doc("order_items/11", F(("id", 11L), ("orderId", 40L), ("productId", 7L), ("name", "Венок"), ("unitPrice", 12_000L), ("qty", 2L))) } }
            : Array.Empty<object>()));
        var details = new OrderDetailsCoordinator(new FirestoreOrderDetailsSource(f.Http, f.Options), new JsonOrderDetailsStore(f.Folder["orders"]));

        var online = await details.LoadAsync(session, 40);
        Assert.Equal(("Иванова", 1), (online.Snapshot!.Order.ClientName, online.Snapshot.Items.Count));
        // An order the server does not have reports Missing.
        Assert.Equal(OrderDetailsDataSource.Missing, (await details.LoadAsync(session, 99)).Source);

        f.Server.Offline = true;
        var offline = await details.LoadAsync(session, 40);
        Assert.Equal(OrderDetailsDataSource.LocalCache, offline.Source);
        Assert.Equal(24_000, offline.Snapshot!.Order.TotalPrice);
        // Order 41 was never loaded online, so offline there is no kept copy for it.
        Assert.Null((await details.LoadAsync(session, 41)).Snapshot);
    }

    [Fact]
    public async Task Staff_are_assigned_to_an_order_with_their_pay_and_a_clash_is_refused()
    {
        using var f = new FirebaseFixture();
        var session = f.SignedIn(UserRole.Manager);
        // The start of the slot that the busy staff member already holds on order 39.
        var start = new DateTimeOffset(2030, 1, 10, 9, 0, 0, TimeSpan.Zero);
        f.Server.On("GET", Tenant + "/orders/40", FirebaseFixture.Doc("tenants/tenant-1/orders/40", F(("totalPrice", 24_000L))));
        f.Server.On("PATCH", Tenant + "/*", new { });
        // Queries are told apart by body text: order items, the product with a driver pay of
        // 3_000, and an existing assignment for u-busy at the start time.
        f.Server.On("POST", Tenant + ":runQuery", request => (200, request.Body!.Contains("order_items")
            ? new object[] { new { document = FirebaseFixture.Doc("order_items/11", F(("orderId", 40L), ("productId", 7L), ("unitPrice", 12_000L), ("qty", 1L))) } }
            : request.Body.Contains("\"products\"")
                ? new object[] { new { document = FirebaseFixture.Doc("products/7", F(("id", 7L), ("salaryDriverAmount", 3_000L))) } }
                : request.Body.Contains("u-busy")
                    ? new object[] { new { document = FirebaseFixture.Doc("order_assignments/5", F(("id", 5L), ("orderId", 39L), ("staffId", "u-busy"), ("status", "PENDING"), ("scheduledStartAt", start.ToUnixTimeMilliseconds()))) } }
                    : Array.Empty<object>()));
        var firestore = new FirestoreAssignmentsSource(f.Http, f.Options);
        var assignments = new AssignmentsCoordinator(firestore, firestore, firestore, new FirestoreSalarySource(f.Http, f.Options));

        // The preview for the DRIVER role takes the product's driver pay, 3_000.
        Assert.Equal(3_000, await assignments.PreviewAmountAsync(session, 40, "u-1", ["DRIVER"]));
        // Asking for u-busy half an hour after the start of their existing job is refused, and the
        // message names that order, №39.
        Assert.Contains("№39", (await assignments.AssignAsync(session, 40, "u-busy", "Борис", ["DRIVER"], start.AddMinutes(30), false)).ErrorMessage);
        Assert.True((await assignments.AssignAsync(session, 40, "u-1", "Вера", ["DRIVER"], start, true)).Success);

        // The salary record and the assignment are each written once with PATCH, the salary amount
        // being 3000.
        var salary = Assert.Single(f.Server.To("PATCH", "/salary_records/")).Json.GetProperty("fields");
        Assert.Equal("3000", salary.GetProperty("amount").GetProperty("integerValue").GetString());
        Assert.Single(f.Server.To("PATCH", "/order_assignments/"));
    }

    [Fact]
    public async Task A_file_is_attached_listed_downloaded_and_removed()
    {
        using var f = new FirebaseFixture();
        var session = f.SignedIn(UserRole.Manager);
        f.Server.On("POST", "/api/files/upload", new { id = "f-1", size = 4 });
        f.Server.On("GET", "/api/files/f-1", "PDF!");
        f.Server.On("PATCH", Tenant + "/*", new { });
        f.Server.On("POST", Tenant + ":runQuery", new object[]
        {
            new { document = FirebaseFixture.Doc("attachments/1", F(("id", 1L), ("ownerType", "ORDER"), ("ownerId", "40"), ("displayName", "договор.pdf"), ("path", "vps:f-1"), ("fileId", "f-1"))) },
        });
        var attachments = new AttachmentsCoordinator(new FirestoreAttachmentsSource(f.Http, f.Options), new VpsAttachmentStorage(f.Http, "https://files.test"),
            new MonotonicIdFactory(new JsonIdWatermarkStore(f.Folder["watermark.txt"])));

        // An Employee cannot attach a file.
        Assert.False((await attachments.AddAsync(f.SignedIn(UserRole.Employee), 40, "a.pdf", new MemoryStream([1]), 1)).Success);
        Assert.True((await attachments.AddAsync(session, 40, "договор.pdf", new MemoryStream("PDF!"u8.ToArray()), 4)).Success);
        // The upload names the order as owner and 40 as the owner id in the query string.
        Assert.Contains("owner=order&ownerId=40", Assert.Single(f.Server.To("POST", "/api/files/upload")).Query);
        var saved = Assert.Single(f.Server.To("PATCH", "/attachments/")).Json.GetProperty("fields");
        // The mime type is stored as application/pdf.
        Assert.Equal("application/pdf", saved.GetProperty("mime").GetProperty("stringValue").GetString());

        var attachment = Assert.Single((await attachments.LoadAsync(session, 40)).Attachments);
        // The owner is written as the value the list filters on, so the file appears in its list.
        var filter = Assert.Single(f.Server.To("POST", ":runQuery")).Json.GetProperty("structuredQuery").GetProperty("where").GetProperty("fieldFilter");
        // The ownerId field is written in the same JSON form the list query filters on.
        Assert.Equal(filter.GetProperty("value").GetRawText(), saved.GetProperty("ownerId").GetRawText());
        using var file = new MemoryStream();
        // A download that succeeds returns null and writes the file bytes into the stream.
        Assert.Null(await attachments.DownloadAsync(session, attachment, file));
        Assert.Equal("PDF!"u8.ToArray(), file.ToArray());
        Assert.True((await attachments.RemoveAsync(session, attachment)).Success);
    }

    [Fact]
    public async Task A_request_is_created_taken_put_into_work_and_closed_into_an_order()
    {
        using var f = new FirebaseFixture();
        var session = f.SignedIn(UserRole.Employee);
        f.Server.On("GET", Tenant + "/order_requests", new
        {
            documents = new[] { FirebaseFixture.Doc("order_requests/5", F(("id", 5L), ("clientName", "Сидоров"), ("status", "NEW"), ("assignedToId", "someone-else"))) },
        });
        var requests = new RequestsCoordinator(new FirestoreRequestsSource(f.Http, f.Options), new JsonRequestsStore(f.Folder["requests"]), f.Outbox,
            new MonotonicIdFactory(new JsonIdWatermarkStore(f.Folder["watermark.txt"])));

        // An Employee does not see a request assigned to someone else, so the view starts empty.
        Assert.Empty((await requests.ViewAsync(session, null)).Rows);
        Assert.True((await requests.CreateAsync(session, new OrderRequestRecord(0, "Кузнецова", "+375291112233"))).Success);
        // The search matches the new request by the start of the client name, in lowercase.
        var row = Assert.Single((await requests.ViewAsync(session, "кузн")).Rows);
        // A request created locally is shown as pending until sent.
        Assert.True(row.Pending);

        Assert.True((await requests.TakeAsync(session, row.Request)).Success);
        var taken = Assert.Single((await requests.ViewAsync(session, null)).Rows).Request;
        // Taking the request assigns it to the signed-in user with Accepted status.
        Assert.Equal((FirebaseFixture.UserId, AssignmentStatuses.Accepted), (taken.AssignedToId, taken.AssignmentStatus));
        // An accepted request cannot yet become an order, and after taking it the request can no
        // longer be declined.
        Assert.False(RequestRules.CanCreateOrder(taken));
        Assert.False((await requests.DeclineAsync(session, taken, null)).Success);
        Assert.True((await requests.StartWorkAsync(session, taken)).Success);
        taken = Assert.Single((await requests.ViewAsync(session, null)).Rows).Request;
        // Only after StartWorkAsync may an order be created from the request.
        Assert.True(RequestRules.CanCreateOrder(taken));
        Assert.True((await requests.LinkOrderAsync(session, taken, 40)).Success);
        // Once linked to an order, the request leaves the list.
        Assert.Empty((await requests.ViewAsync(session, null)).Rows);
        // The last queued operation closes the request with order id 40 and Done status.
        var closed = OutboxPayloadJson.TryDeserialize<RequestUploadPayload>((await f.Outbox.LoadAsync(session)).Operations.Last().PayloadJson)!;
        Assert.Equal((40L, RequestStatuses.Done), (closed.OrderId, closed.Status));
    }

    [Fact]
    public async Task Addresses_are_suggested_from_three_letters_and_quietly_empty_otherwise()
    {
        using var f = new FirebaseFixture();
        f.Server.On("GET", "/api/address/suggest", new { suggestions = new[] { new { address = "Минск, ул. Кальварийская, 1" } } });
        var addresses = new AddressSuggestCoordinator(new VpsAddressSuggestSource(f.Http, () => "https://vps.test/"));

        // Two letters are too few, and no request is sent: the first recorded request is the one
        // from the next call.
        Assert.Empty(await addresses.SuggestAsync(f.Session(), "Ми"));
        Assert.Equal("Минск, ул. Кальварийская, 1", Assert.Single(await addresses.SuggestAsync(f.Session(), "Минск Кальв")).Address);
        // The query text goes out percent-encoded in a single q parameter.
        Assert.Equal("?q=%D0%9C%D0%B8%D0%BD%D1%81%D0%BA%20%D0%9A%D0%B0%D0%BB%D1%8C%D0%B2", f.Server.Requests[0].Query);
        f.Server.Offline = true;
        // With the server offline the suggestions come back empty instead of failing.
        Assert.Empty(await addresses.SuggestAsync(f.Session(), "Минск"));
    }
}
