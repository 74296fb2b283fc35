/*
 * Exercises the core API stock workflow, the notice outbox and the notice configuration controller
 * against the fixture's fake server, checking both the requests sent and what the local stores
 * keep. The stock tests build a CoreStockWorkflow over a protected command store and a transport
 * bound to one session snapshot. They re-register the adjust answer between calls to move one
 * product through applied, stuck, retried, conflicting and refused outcomes. The outbox tests
 * queue a notice from a confirmed checkout intent and process it. The configuration test prepares
 * a save, sends it, and settles a save whose answer was lost by reading the server's command
 * record.
 */
using System.Text;
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Infrastructure.CoreApi;
using FuneralCRM.Persistence.CoreApi;
using FuneralCRM.Tests.Support;

namespace FuneralCRM.Tests.CoreApi;

public class CoreStockWorkflowTests
{
    /// <summary>
    /// Static, so both tests in this class post to the same product id.
    /// </summary>
    private static readonly string ProductId = Guid.NewGuid().ToString();
    /// <summary>
    /// Read on each access from the fixture tenant and ProductId, so the answers registered on it
    /// match the adjust posts for this product.
    /// </summary>
    private static string AdjustPath => $"/api/v1/tenants/{CoreFixture.TenantId}/inventory/{ProductId}/adjust";
    /// <summary>
    /// The same user and tenant scope is passed to every AdjustAsync, StuckAsync and RetryAsync
    /// call in both tests.
    /// </summary>
    private static readonly CoreDataScope Scope = new(CoreFixture.UserId, CoreFixture.TenantId);

    [Fact]
    public async Task An_adjustment_is_applied_and_an_unsent_one_is_kept_and_resent_with_the_same_command()
    {
        using var f = new CoreFixture();
        await f.SignInAsync();
        // The command store writes under the stock-commands folder through the fixture's
        // protector. StuckAsync and RetryAsync below read back what it kept.
        var workflow = new CoreStockWorkflow(new CoreStockCommandStore(f.Folder["stock-commands"], f.Protector));
        // The transport is bound to one snapshot taken after sign-in and reused for every send in
        // the test.
        var transport = new CoreStockTransport(f.Api, await f.Api.Session.SnapshotAsync());
        f.Server.On("POST", AdjustPath, new { quantity = 12, version = 4 });

        // The posted body carries the delta of 5. The Applied outcome reports the server's
        // quantity 12 rather than any value computed locally.
        var applied = await workflow.AdjustAsync(Scope, transport, ProductId, 3, 5m, CoreStockBody.ReasonIncrease);
        Assert.Equal((CoreStockOutcomeKind.Applied, 12m), (applied.Kind, applied.Quantity));
        Assert.Equal(5m, Assert.Single(f.Server.To("POST", "/adjust")).Json.GetProperty("delta").GetDecimal());
        // An applied adjustment leaves nothing stuck for the scope.
        Assert.Empty(await workflow.StuckAsync(Scope));

        // From here the adjust endpoint throws as if the network were down, so the next send fails
        // before any answer arrives.
        f.Server.On("POST", AdjustPath, _ => throw new HttpRequestException("offline"));
        // The failed -2 adjustment is not dropped: its outcome is Stuck and the product is listed
        // among the scope's stuck commands.
        var stuck = await workflow.AdjustAsync(Scope, transport, ProductId, 4, -2m, CoreStockBody.ReasonDecrease);
        Assert.Equal(CoreStockOutcomeKind.Stuck, stuck.Kind);
        Assert.Contains(ProductId, await workflow.StuckAsync(Scope));

        f.Server.On("POST", AdjustPath, new { quantity = 10, version = 5 });
        // force: true resends the kept command. The server now answers quantity 10, and the
        // results are keyed by product id.
        var retried = await workflow.RetryAsync(Scope, transport, force: true);
        Assert.Equal(CoreStockOutcomeKind.Applied, retried[ProductId].Kind);
        // Skip(1) drops the first, applied send, leaving the failed attempt and the retry. Both
        // carry one commandId, so the retry resent the kept command instead of building a new one.
        var sends = f.Server.To("POST", "/adjust").Skip(1).Select(r => r.Json.GetProperty("commandId").GetString()).ToArray();
        Assert.Equal(2, sends.Length);
        Assert.Equal(sends[0], sends[1]);
    }

    [Fact]
    public async Task A_version_conflict_or_a_refusal_drops_the_command_and_a_zero_change_sends_nothing()
    {
        using var f = new CoreFixture();
        await f.SignInAsync();
        var workflow = new CoreStockWorkflow(new CoreStockCommandStore(f.Folder["stock-commands"], f.Protector));
        var transport = new CoreStockTransport(f.Api, await f.Api.Session.SnapshotAsync());

        // A zero delta returns the shared Nothing outcome itself, checked by reference, and no
        // adjust answer is registered at this point.
        Assert.Same(CoreStockOutcome.Nothing, await workflow.AdjustAsync(Scope, transport, ProductId, 3, 0m, "MANUAL_INC"));
        f.Server.On("POST", AdjustPath, new { error = "version_conflict" }, 409);
        // A 409 with version_conflict maps to a Conflict outcome.
        Assert.Equal(CoreStockOutcomeKind.Conflict, (await workflow.AdjustAsync(Scope, transport, ProductId, 3, 1m, "MANUAL_INC")).Kind);
        f.Server.On("POST", AdjustPath, new { error = "negative_stock" }, 422);
        // A 422 negative_stock maps to Rejected with the user-facing message below. Neither this
        // refusal nor the conflict leaves a stuck command.
        var refused = await workflow.AdjustAsync(Scope, transport, ProductId, 3, -50m, "MANUAL_DEC");
        Assert.Equal((CoreStockOutcomeKind.Rejected, "Остаток не может стать отрицательным."), (refused.Kind, refused.Message));
        Assert.Empty(await workflow.StuckAsync(Scope));
        // A blank reason makes AdjustAsync throw CoreApiException instead of returning an outcome.
        await Assert.ThrowsAsync<CoreApiException>(() => workflow.AdjustAsync(Scope, transport, ProductId, 3, 1m, "  "));
    }
}

public class CoreTelegramOutboxTests
{
    /// <summary>
    /// Builds a server receipt by echoing the id, deviceId, sourceCommandId, orderId, event and
    /// channel of the posted row, then adding status, timestamps, attempt and text. The receipt
    /// therefore names the same row the client sent.
    /// </summary>
    private static object Receipt(SeenRequest request, string status = "sent")
    {
        var row = request.Json;
        return new
        {
            id = row.GetProperty("id").GetString(), deviceId = row.GetProperty("deviceId").GetString(),
            sourceCommandId = row.GetProperty("sourceCommandId").GetString(), orderId = row.GetProperty("orderId").GetString(),
            @event = row.GetProperty("event").GetString(), channel = row.GetProperty("channel").GetString(),
            status, errorCode = (string?)null, createdAt = "2024-05-01T10:00:00Z", updatedAt = "2024-05-01T10:00:01Z", attempt = 1,
            text = "Новый заказ №2024-0001",
        };
    }

    [Fact]
    public async Task A_confirmed_checkout_queues_one_notice_that_is_sent_and_marked_sent()
    {
        using var f = new CoreFixture();
        await f.SignInAsync();
        var snapshot = await f.Api.Session.SnapshotAsync();
        var outbox = new CoreTelegramOutbox(f.Api.Session, new CoreTelegramOutboxStore(f.Folder["telegram-outbox"], f.Protector), new CoreTelegramTransport(f.Api));
        var root = $"/api/v1/tenants/{CoreFixture.TenantId}/telegram";
        // Capabilities report notices as configured and enabled with two channels. The checkout
        // notice is expected on admins.
        f.Server.On("GET", root + "/capabilities", new { configured = true, enabled = true, channels = new[] { "admins", "crew" } });
        // Each message post answers 201 with a receipt built from the posted row.
        f.Server.On("POST", root + "/messages", r => (201, Receipt(r)));
        var command = Guid.NewGuid().ToString();
        // The intent body embeds the same command id with version 0. The record is then copied
        // with State set to Confirmed.
        var intent = CoreOrderIntent.Create(new CoreDataScope(CoreFixture.UserId, CoreFixture.TenantId), "order-1", command, "checkout",
            Encoding.UTF8.GetBytes($"{{\"commandId\":\"{command}\",\"version\":0}}")) with { State = CoreIntentState.Confirmed };

        // Confirming the same intent twice must still queue one notice. The Assert.Single calls
        // below check this for both the sent request and the stored row.
        await outbox.ConfirmedAsync(snapshot, intent);
        await outbox.ConfirmedAsync(snapshot, intent);
        // Processing sends the queued notice. The stored row then takes Sent status and the text
        // returned in the receipt.
        await outbox.ProcessAsync(snapshot);

        var sent = Assert.Single(f.Server.To("POST", "/telegram/messages")).Json;
        Assert.Equal(("order_saved", "admins"), (sent.GetProperty("event").GetString(), sent.GetProperty("channel").GetString()));
        var row = Assert.Single((await outbox.LoadAsync(snapshot)).Items);
        Assert.Equal((CoreTelegramStatus.Sent, "Новый заказ №2024-0001"), (row.Status, row.Text));
    }

    [Fact]
    public async Task A_refused_notice_ends_as_an_error_and_a_retry_needs_the_duplicate_acknowledgement()
    {
        using var f = new CoreFixture();
        await f.SignInAsync();
        var snapshot = await f.Api.Session.SnapshotAsync();
        var outbox = new CoreTelegramOutbox(f.Api.Session, new CoreTelegramOutboxStore(f.Folder["telegram-outbox"], f.Protector), new CoreTelegramTransport(f.Api));
        var root = $"/api/v1/tenants/{CoreFixture.TenantId}/telegram";
        f.Server.On("GET", root + "/capabilities", new { configured = true, enabled = true, channels = new[] { "admins" } });
        // Every message post is refused with 422 and telegram_not_configured.
        f.Server.On("POST", root + "/messages", new { error = "telegram_not_configured" }, 422);
        var command = Guid.NewGuid().ToString();
        var intent = CoreOrderIntent.Create(new CoreDataScope(CoreFixture.UserId, CoreFixture.TenantId), "order-1", command, "checkout",
            Encoding.UTF8.GetBytes($"{{\"commandId\":\"{command}\",\"version\":0}}")) with { State = CoreIntentState.Confirmed };
        await outbox.ConfirmedAsync(snapshot, intent);
        await outbox.ProcessAsync(snapshot);
        var row = Assert.Single((await outbox.LoadAsync(snapshot)).Items);
        // The refusal leaves the row in Error with the server's error code kept on it.
        Assert.Equal((CoreTelegramStatus.Error, "telegram_not_configured"), (row.Status, row.ErrorCode));

        // A retry without the duplicate acknowledgement throws telegram_retry_ack_required before
        // the server is changed to accept.
        var ack = await Assert.ThrowsAsync<CoreApiException>(() => outbox.RetryAsync(snapshot, row.Id, false));
        Assert.Equal("telegram_retry_ack_required", ack.Code);
        f.Server.On("POST", root + "/messages", r => (201, Receipt(r)));
        // With the acknowledgement and an accepting server, the retried row turns Sent.
        await outbox.RetryAsync(snapshot, row.Id, true);
        Assert.Equal(CoreTelegramStatus.Sent, Assert.Single((await outbox.LoadAsync(snapshot)).Items).Status);
    }
}

public class CoreTelegramConfigurationTests
{
    /// <summary>
    /// Only version, enabled and the admins chat id vary between answers. Token and secret storage
    /// always read as not ready.
    /// </summary>
    private static object Configuration(int version, bool enabled, string? admins) => new
    {
        version, enabled, botTokenConfigured = false, adminsChatId = admins, crewChatId = (string?)null, secretStorageReady = false,
    };

    [Fact]
    public async Task A_prepared_save_is_sent_as_frozen_and_an_unanswered_one_settles_from_the_command_record()
    {
        using var f = new CoreFixture();
        await f.SignInAsync();
        var root = $"/api/v1/tenants/{CoreFixture.TenantId}";
        // The controller takes the session, a protected store for the pending save, and the wire
        // to the configuration endpoints.
        var controller = new CoreTelegramConfigurationController(f.Api.Session,
            new CoreTelegramConfigurationStore(f.Folder["telegram-configuration"], f.Protector), new CoreTelegramConfigurationWire(f.Api));
        var snapshot = await f.Api.Session.SnapshotAsync();
        f.Server.On("GET", root + "/telegram/configuration", Configuration(3, false, null));
        f.Server.On("POST", root + "/telegram/configuration", Configuration(4, true, "-100"));

        // Prepares a save against version 3 that enables notices for admins chat -100. The
        // returned pending save already holds its command id.
        var pending = await controller.PrepareAsync(snapshot, 3, new CoreTelegramConfigurationDraft(true, "-100", null), null, false);
        // Sends the prepared save and returns the server's configuration at version 4.
        var saved = await controller.SendPendingAsync(snapshot, null);

        Assert.Equal((4, "-100"), (saved.Version, saved.AdminsChatId));
        // The posted commandId equals the one fixed at preparation, and an answered save leaves no
        // pending save.
        Assert.Equal(pending.CommandId, Assert.Single(f.Server.To("POST", "/telegram/configuration")).Json.GetProperty("commandId").GetString());
        Assert.Null(await controller.PendingAsync(snapshot));

        // The answer to the next save is lost; the server's command record later says it applied.
        f.Server.On("GET", root + "/telegram/configuration", Configuration(4, true, "-100"));
        // The post now fails at transport level, so the client cannot tell whether the second save
        // applied.
        f.Server.On("POST", root + "/telegram/configuration", _ => throw new HttpRequestException("offline"));
        var second = await controller.PrepareAsync(snapshot, 4, new CoreTelegramConfigurationDraft(false, "-100", null), null, false);
        // Any exception is accepted here. The point is that the pending save survives the failure.
        await Assert.ThrowsAnyAsync<Exception>(() => controller.SendPendingAsync(snapshot, null));
        Assert.NotNull(await controller.PendingAsync(snapshot));
        // The command record says applied, and the configuration now reads version 5 with notices
        // disabled.
        f.Server.On("GET", root + "/commands/" + second.CommandId, new { state = "applied" });
        f.Server.On("GET", root + "/telegram/configuration", Configuration(5, false, "-100"));

        // Reconcile settles the pending save from the command record and returns the reloaded
        // configuration, after which nothing is pending.
        var reconciled = await controller.ReconcileAsync(snapshot);

        Assert.Equal((5, false), (reconciled!.Version, reconciled.Enabled));
        Assert.Null(await controller.PendingAsync(snapshot));
    }
}
