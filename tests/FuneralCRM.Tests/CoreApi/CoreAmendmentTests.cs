/*
 * Checks that an existing order is changed by opening it, saving an edited form, freezing the
 * result under a new command id, and then letting recovery send that frozen command as one
 * checkout POST. ServeOrder stubs the three reads an open needs, and all three share one version.
 * The checkout reply is stubbed only after freezing, so the POST the test finds was sent by
 * RecoverAsync. The asserted body has to carry the version that was read and the edited comment.
 */
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Application.Presentation;
using FuneralCRM.Infrastructure.CoreApi;
using FuneralCRM.Persistence.CoreApi;
using FuneralCRM.Tests.Support;

namespace FuneralCRM.Tests.CoreApi;

public class CoreAmendmentTests
{
    private const string OrderId = "order-7";
    private static readonly string ProductId = Guid.NewGuid().ToString();
    private static string OrderPath => $"/api/v1/tenants/{CoreFixture.TenantId}/orders/{OrderId}";

    /// <summary>
    /// All three stubs report the same version (3 unless given). The test later expects that number
    /// in the checkout body, so the order, items and payments reads must agree on it.
    /// </summary>
    private static void ServeOrder(CoreFixture f, int version = 3, string comment = "Старый комментарий")
    {
        f.Server.On("GET", OrderPath, new
        {
            id = OrderId, version, businessManaged = true, status = "NEW", number = "2024-0007",
            clientName = "Иванов Иван", clientPhone = "+375291234567", comment, createdAt = "2024-05-01T10:00:00Z",
        });
        f.Server.On("GET", OrderPath + "/items", new
        {
            version,
            items = new[] { new { id = "line-1", orderId = OrderId, productId = ProductId, productVersion = 2, name = "Гроб", itemType = "PRODUCT", qty = 1, unitPrice = 1500m, lineTotal = 1500m, sizeSelection = (object?)null } },
        });
        f.Server.On("GET", OrderPath + "/payments", new { version, paidAmount = 0m, payments = Array.Empty<object>() });
    }

    [Fact]
    public async Task An_order_is_amended_through_a_frozen_command_that_the_executor_sends()
    {
        using var f = new CoreFixture();
        await f.SignInAsync();
        var journal = new CoreOrderIntentStore(f.Folder["commands"], f.Protector);
        var transport = new CoreOrderCommandTransport(f.Api);
        var commands = new CoreOrderCommandExecutor(f.Api.Session, journal, transport);
        var amendments = new CoreAmendmentController(f.Api.Session, journal, transport, new CoreOrderDetailsSource(f.Api, new CoreOpaqueIds(f.Folder["ids"])), commands);
        var context = PresentationContext.FromCore(await f.Api.Session.SnapshotAsync());
        ServeOrder(f);

        var opened = await amendments.OpenAsync(context, OrderId);
        // Copies the opened field map and replaces only the comment. Every other field goes to
        // SaveAsync exactly as it was opened.
        var form = opened.View.Form with { Fields = new(opened.View.Form.Fields) { [CoreCheckoutKey.Comment] = CoreCheckoutRawValue.Value("Новый комментарий") } };
        var saved = await amendments.SaveAsync(context, OrderId, opened.View.Revision, form, opened.View.Lines);
        var command = Guid.NewGuid().ToString();
        // Freezing takes the revision returned by SaveAsync, not the revision from opening, so it
        // freezes the saved edit.
        var intent = await amendments.FreezeAsync(context, OrderId, saved.View.Revision, command);
        f.Server.On("POST", OrderPath + "/checkout", new { state = "applied", entityId = OrderId, version = 4 });

        var done = await amendments.RecoverAsync(context, intent.CommandId);

        Assert.Equal(CoreIntentState.Confirmed, done.State);
        var body = Assert.Single(f.Server.To("POST", "/checkout")).Json;
        // The reply announces version 4, yet the body must hold 3: the command is based on the
        // version the order was read at.
        Assert.Equal(3, body.GetProperty("version").GetInt32());
        Assert.Equal("Новый комментарий", body.GetProperty("order").GetProperty("comment").GetString());
    }
}
