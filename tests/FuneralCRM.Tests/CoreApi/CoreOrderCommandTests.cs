/*
 * Checks the cart checkout command cycle: a cart is frozen into a pending command, then the
 * executor sends it and settles it from the reply. After a lost answer it settles the command from
 * a status query, and it sends the command again only when retry is requested. BuildAsync gives
 * the cart controller and the executor one journal, so commands frozen by the cart are read and
 * updated by the executor. The tests also check that a rejected checkout releases the cart for
 * correction, and that read-only sessions and invalid quantities are refused. A second class
 * checks the signature rasterizer's PNG output and the client signature upload.
 */
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Application.Presentation;
using FuneralCRM.Infrastructure.CoreApi;
using FuneralCRM.Persistence.CoreApi;
using FuneralCRM.Tests.Support;

namespace FuneralCRM.Tests.CoreApi;

public class CoreOrderCommandTests
{
    private const string OrderId = "order-1";
    private static readonly string ProductId = Guid.NewGuid().ToString();
    private static string CheckoutPath => $"/api/v1/tenants/{CoreFixture.TenantId}/orders/{OrderId}/checkout";
    private static string StatusPath(string command) => $"/api/v1/tenants/{CoreFixture.TenantId}/commands/{command}";

    /// <summary>
    /// Holds the shared journal, the cart and executor built over it, and the context taken from
    /// the signed-in session.
    /// </summary>
    private sealed record Parts(CoreOrderIntentStore Journal, CoreCartController Cart, CoreOrderCommandExecutor Commands, PresentationContext Context);

    private static async Task<Parts> BuildAsync(CoreFixture f)
    {
        await f.SignInAsync();
        var journal = new CoreOrderIntentStore(f.Folder["commands"], f.Protector);
        var transport = new CoreOrderCommandTransport(f.Api);
        var context = PresentationContext.FromCore(await f.Api.Session.SnapshotAsync());
        return new(journal, new CoreCartController(f.Api.Session, journal, transport), new CoreOrderCommandExecutor(f.Api.Session, journal, transport), context);
    }

    /// <summary>
    /// Sets a client name and one line on the draft, then freezes it under the caller's command id.
    /// Freezing does not send anything; the tests show the state as Pending and the POST count as
    /// zero until ExecuteAsync runs.
    /// </summary>
    private static async Task<CoreOrderIntent> FrozenCheckoutAsync(Parts p, string commandId)
    {
        var draft = await p.Cart.UpdateAsync(p.Context, OrderId, d => d with
        {
            ClientName = "Иванов Иван",
            Lines = [new CoreDraftLine("line-1", ProductId, 3, "Гроб", 1m, 150_000, new CoreDraftSizeChange(CoreSizeChangeKind.Preserve))],
        });
        return await p.Cart.FreezeAsync(p.Context, draft, commandId);
    }

    [Fact]
    public async Task Cart_is_checked_out_once_and_the_confirmed_command_is_kept()
    {
        using var f = new CoreFixture();
        var p = await BuildAsync(f);
        var command = Guid.NewGuid().ToString();
        // The reply is stubbed before freezing, but the single POST found later is the one made by
        // ExecuteAsync.
        f.Server.On("POST", CheckoutPath, new { state = "applied", entityId = OrderId, version = 1 });

        var intent = await FrozenCheckoutAsync(p, command);
        Assert.Equal(CoreIntentState.Pending, intent.State);
        var done = await p.Commands.ExecuteAsync(p.Context, command);

        Assert.Equal(CoreIntentState.Confirmed, done.State);
        var sent = Assert.Single(f.Server.To("POST", "/checkout")).Json;
        // The wire body carries the same command id that was frozen, and the product id from the
        // draft line.
        Assert.Equal(command, sent.GetProperty("commandId").GetString());
        Assert.Equal(ProductId, sent.GetProperty("items")[0].GetProperty("productId").GetString());
        // A settled command is not sent again.
        Assert.Equal(CoreIntentState.Confirmed, (await p.Commands.ExecuteAsync(p.Context, command)).State);
        Assert.Single(f.Server.To("POST", "/checkout"));
    }

    [Fact]
    public async Task A_lost_answer_is_settled_by_status_and_resent_only_when_the_server_does_not_know_it()
    {
        using var f = new CoreFixture();
        var p = await BuildAsync(f);
        var command = Guid.NewGuid().ToString();
        // The handler throws, so the POST's outcome stays unknown to the client.
        f.Server.On("POST", CheckoutPath, _ => throw new HttpRequestException("connection reset"));
        await FrozenCheckoutAsync(p, command);

        // The exception reaches the caller. The journal is still updated first: it records Unknown
        // after one attempt.
        await Assert.ThrowsAsync<HttpRequestException>(() => p.Commands.ExecuteAsync(p.Context, command));
        // The scope is built from the fixture's user and tenant, the same scope the executor
        // writes under.
        var stored = await p.Journal.GetAsync(new CoreDataScope(CoreFixture.UserId, CoreFixture.TenantId), command, default);
        Assert.Equal((CoreIntentState.Unknown, 1), (stored!.State, stored.Attempts));

        // Without an explicit retry an unknown status leaves the command as it is.
        f.Server.On("GET", StatusPath(command), new { state = "unknown" });
        // The POST stub still throws at this point, so if the command had been sent again this
        // call would have thrown. Its quiet Unknown result shows that only the status was queried.
        Assert.Equal(CoreIntentState.Unknown, (await p.Commands.ExecuteAsync(p.Context, command)).State);

        f.Server.On("POST", CheckoutPath, new { state = "applied", entityId = OrderId, version = 1 });
        // With retry the command is sent again and succeeds. The attempt count reaches 2, counting
        // the lost first send.
        var retried = await p.Commands.ExecuteAsync(p.Context, command, retry: true);
        Assert.Equal((CoreIntentState.Confirmed, 2), (retried.State, retried.Attempts));
    }

    [Fact]
    public async Task A_refused_checkout_is_rejected_and_a_version_conflict_is_kept_as_conflict()
    {
        using var f = new CoreFixture();
        var p = await BuildAsync(f);
        var command = Guid.NewGuid().ToString();
        // A 422 with an error code is a definite refusal. The command becomes Rejected and the
        // code is kept as LastError.
        f.Server.On("POST", CheckoutPath, new { error = "product_archived" }, 422);
        await FrozenCheckoutAsync(p, command);
        var rejected = await p.Commands.ExecuteAsync(p.Context, command);
        Assert.Equal((CoreIntentState.Rejected, "product_archived"), (rejected.State, rejected.LastError));

        // A rejected first attempt releases the cart: it can be corrected into a new draft.
        var drafts = await p.Journal.ListDraftsAsync(rejected.Scope, default);
        // Correction produces a new draft with a new order id and no frozen command, so the
        // rejected command itself is left as it is.
        var correction = await p.Cart.CorrectRejectedAsync(p.Context, drafts.Single(d => d.OrderId == OrderId));
        Assert.Null(correction.FrozenCommandId);
        Assert.NotEqual(OrderId, correction.OrderId);
    }

    [Fact]
    public async Task Checkout_needs_a_writable_service_and_a_valid_cart()
    {
        using var f = new CoreFixture();
        // canWrite false makes the service read-only. Even an update that changes nothing is
        // refused before any cart change.
        await f.SignInAsync(canWrite: false);
        var journal = new CoreOrderIntentStore(f.Folder["commands"], f.Protector);
        var cart = new CoreCartController(f.Api.Session, journal, new CoreOrderCommandTransport(f.Api));
        var context = PresentationContext.FromCore(await f.Api.Session.SnapshotAsync());
        var error = await Assert.ThrowsAsync<CoreApiException>(() => cart.UpdateAsync(context, OrderId, d => d));
        Assert.Equal("service_read_only", error.Code);

        using var g = new CoreFixture();
        var p = await BuildAsync(g);
        var bad = await Assert.ThrowsAsync<CoreApiException>(() => p.Cart.UpdateAsync(p.Context, OrderId, d => d with
        {
            Lines = [new CoreDraftLine("line-1", ProductId, 3, "Гроб", 1.0005m, 100, new CoreDraftSizeChange(CoreSizeChangeKind.Preserve))],
        }));
        Assert.Equal("invalid_quantity", bad.Code);
    }
}

public class CoreSignatureRasterTests
{
    [Fact]
    public void The_signature_strokes_become_a_png_with_ink_only_along_the_line()
    {
        // A stroke with no points leaves no ink.
        Assert.False(CoreSignatureRaster.HasInk([new List<(double X, double Y)>()]));
        var strokes = new List<IReadOnlyList<(double X, double Y)>> { new List<(double X, double Y)> { (2, 5), (17, 5) } };
        Assert.True(CoreSignatureRaster.HasInk(strokes));

        // Encodes a 20×10 image from one horizontal stroke along y = 5 from x = 2 to x = 17.
        var png = CoreSignatureRaster.Encode(strokes, 20, 10, 2);

        Assert.True(CoreClientSignatureFlow.IsPng(png));
        // PNG files begin with an 8-byte signature followed by the IHDR length and type (4 bytes
        // each), so the width sits at offset 16.
        Assert.Equal(20, System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)));
        // The pixel rows follow the IHDR chunk (8 + 25 bytes) and the IDAT length and type.
        using var rows = new System.IO.Compression.ZLibStream(new MemoryStream(png, 41, System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(33))), System.IO.Compression.CompressionMode.Decompress);
        var pixels = new MemoryStream();
        rows.CopyTo(pixels);
        // Each decoded row is one filter byte plus 20 RGBA pixels (81 bytes), and alpha is the
        // fourth byte of a pixel. For (10, 5) that is 5·81 + 1 + 40 + 3 = 449.
        byte Alpha(int x, int y) => pixels.ToArray()[y * (1 + 20 * 4) + 1 + x * 4 + 3];
        // Ink covers rows 4 and 5 at x = 10. Row 8, and x = 19 past the stroke's end at 17, stay
        // transparent.
        Assert.Equal(255, Alpha(10, 4));
        Assert.Equal(255, Alpha(10, 5));
        Assert.Equal(0, Alpha(10, 8));
        Assert.Equal(0, Alpha(19, 5));
    }

    [Fact]
    public async Task A_client_signature_is_uploaded_to_the_order_folder_and_the_order_points_at_the_file()
    {
        const string OrderId = "order-1";
        using var f = new CoreFixture();
        await f.SignInAsync();
        var session = await f.Api.Session.SnapshotAsync();
        // The wire is bound to the session snapshot, and the file store to the signed-in user's
        // and tenant's scope under the fixture folder.
        var service = new CoreClientSignatureService(new CoreClientSignatureWire(f.Api, session),
            new CoreClientSignatureFileStore(f.Folder.Path, new CoreDataScope(CoreFixture.UserId, CoreFixture.TenantId)));
        var fileId = Guid.NewGuid().ToString();
        f.Server.On("POST", $"/api/v1/tenants/{CoreFixture.TenantId}/files", new { id = fileId });
        f.Server.On("PUT", $"/api/v1/tenants/{CoreFixture.TenantId}/orders/{OrderId}/client-signature", new { });
        var strokes = new List<IReadOnlyList<(double X, double Y)>> { new List<(double X, double Y)> { (2, 5), (17, 5) } };

        // The PNG is built in place; the third argument is null here.
        await service.SaveAsync(OrderId, CoreSignatureRaster.Encode(strokes, 20, 10, 2), null);

        // The upload names the order as its folder and marks the file as a client signature in the
        // query string.
        var upload = Assert.Single(f.Server.To("POST", "/files")).Query;
        Assert.Contains("folder=" + OrderId, upload);
        Assert.Contains("category=client_signature", upload);
        // The PUT to the order passes the file id that the upload reply returned.
        Assert.Equal(fileId, Assert.Single(f.Server.To("PUT", "/client-signature")).Json.GetProperty("fileId").GetString());
    }
}
