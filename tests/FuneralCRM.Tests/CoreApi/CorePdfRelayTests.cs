/*
 * Checks the relay that takes a finished PDF through upload, issuance and a queued Telegram
 * notice. The relay reads the order's current issuance revision, uploads the bytes with their
 * SHA-256, and issues the document against that revision. It then adds one outbox row for the
 * issued file. A revision conflict leaves the relay stopped until RefreshRevisionAsync reads the
 * revision again. Serve stubs all three endpoints, and its issuance reply can be swapped for a
 * failure.
 */
using System.Security.Cryptography;
using System.Text;
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Infrastructure.CoreApi;
using FuneralCRM.Persistence.CoreApi;
using FuneralCRM.Tests.Support;

namespace FuneralCRM.Tests.CoreApi;

public class CorePdfRelayTests
{
    private static readonly byte[] Pdf = Encoding.ASCII.GetBytes("%PDF-1.7\n% test document\n%%EOF");
    /// <summary>
    /// Lowercase hex of the SHA-256 of the bytes, matching both the upload's sha256 query and the
    /// stub replies.
    /// </summary>
    private static readonly string Sha = Convert.ToHexString(SHA256.HashData(Pdf)).ToLowerInvariant();
    private static readonly string FileId = Guid.NewGuid().ToString();
    private static string Issuances => $"/api/v1/tenants/{CoreFixture.TenantId}/orders/order-1/document-issuances";

    /// <summary>
    /// The relay gets the outbox that the test reads back, so queued rows can be checked.
    /// </summary>
    private static (CorePdfRelay Relay, CoreTelegramOutbox Outbox) Build(CoreFixture f)
    {
        var outbox = new CoreTelegramOutbox(f.Api.Session, new CoreTelegramOutboxStore(f.Folder["telegram-outbox"], f.Protector), new CoreTelegramTransport(f.Api));
        return (new CorePdfRelay(f.Api.Session, new CorePdfRelayStore(f.Folder["pdf-relay"], f.Protector), new CorePdfRelayWire(f.Api), outbox), outbox);
    }

    private static void Serve(CoreFixture f, Func<SeenRequest, (int, object?)>? issue = null)
    {
        // currentRevision 2 is what the relay is expected to send as baseRevision.
        f.Server.On("GET", Issuances, new { currentRevision = 2 });
        f.Server.On("POST", $"/api/v1/tenants/{CoreFixture.TenantId}/order-pdfs", new
        {
            id = FileId, tenantId = CoreFixture.TenantId, kind = "orders", filename = "dogovor.pdf", contentType = "application/pdf",
            sha256 = Sha, byteSize = Pdf.Length, contentPath = $"/v1/tenants/{CoreFixture.TenantId}/files/{FileId}/content",
        });
        // By default the issuance succeeds with 201 and echoes the request's clientMutationId as
        // sourceCommandId.
        f.Server.On("POST", Issuances, issue ?? (r => (201, new
        {
            tenantId = CoreFixture.TenantId, orderId = "order-1", fileId = FileId, sourceCommandId = r.Json.GetProperty("clientMutationId").GetString(),
            type = "contract", origin = "imported_pdf", signatureVerification = "not_verified", revision = 3, issuedBy = CoreFixture.UserId,
            filename = "dogovor.pdf", sha256 = Sha, byteSize = Pdf.Length,
        })));
    }

    [Fact]
    public async Task A_finished_pdf_is_uploaded_issued_and_queued_for_telegram_once()
    {
        using var f = new CoreFixture();
        await f.SignInAsync();
        var s = await f.Api.Session.SnapshotAsync();
        var (relay, outbox) = Build(f);
        Serve(f);

        await relay.StartAsync(s, "order-1", "contract", "dogovor.pdf", Pdf);

        var upload = Assert.Single(f.Server.To("POST", "/order-pdfs"));
        Assert.Contains("sha256=" + Sha, upload.Query);
        var issue = Assert.Single(f.Server.To("POST", "/document-issuances")).Json;
        // The issuance is based on revision 2 from the GET and names the file id from the upload
        // reply.
        Assert.Equal((2, FileId), (issue.GetProperty("baseRevision").GetInt32(), issue.GetProperty("sourceFileId").GetString()));
        var row = Assert.Single((await outbox.LoadAsync(s)).Items);
        Assert.Equal(("document_issued", FileId), (row.Event, row.Document!.FileId));
        // Once all steps finish, nothing is left pending for the relay.
        Assert.Null(await relay.PendingAsync(s));
    }

    [Fact]
    public async Task A_revision_conflict_stops_the_relay_until_the_revision_is_refreshed()
    {
        using var f = new CoreFixture();
        await f.SignInAsync();
        var s = await f.Api.Session.SnapshotAsync();
        var (relay, _) = Build(f);
        Serve(f, _ => (409, new { error = "issuance_revision_conflict" }));

        await Assert.ThrowsAsync<CoreApiException>(() => relay.StartAsync(s, "order-1", "contract", "dogovor.pdf", Pdf));
        // Resuming does not try the issuance again blindly. The relay keeps refusing, now with its
        // own code document_revision_conflict.
        var again = await Assert.ThrowsAsync<CoreApiException>(() => relay.ResumeAsync(s));
        Assert.Equal("document_revision_conflict", again.Code);

        // Stubs the endpoints again so the issuance succeeds, replacing the conflict handler.
        Serve(f);
        await relay.RefreshRevisionAsync(s);
        Assert.Null(await relay.PendingAsync(s));
        // The file uploaded before the conflict is reused; only the issuance is repeated.
        Assert.Single(f.Server.To("POST", "/order-pdfs"));
    }
}
