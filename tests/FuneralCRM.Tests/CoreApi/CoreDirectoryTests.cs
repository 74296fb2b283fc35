/*
 * Tests the directory command path against a fake server: a client draft is started, saved and
 * frozen into an intent, and the executor then sends that intent as a PUT. The editor and the
 * executor share one session, one intent store and one transport, so a command frozen by the
 * editor is found by the executor by its command id. The tests cover a read-only refusal, waiting
 * on a locked journal, a version conflict that is withdrawn and reopened, and a receipt naming the
 * wrong record.
 */
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Application.Presentation;
using FuneralCRM.Infrastructure.CoreApi;
using FuneralCRM.Persistence.CoreApi;
using FuneralCRM.Tests.Support;

namespace FuneralCRM.Tests.CoreApi;

public class CoreDirectoryTests
{
    /// <summary>
    /// Bundles what BuildAsync wires up, so each test reaches the store, the editor, the executor,
    /// the presentation context and the user and tenant scope from one value.
    /// </summary>
    private sealed record Parts(CoreDirectoryIntentStore Store, CoreDirectoryEditor Editor, CoreDirectoryExecutor Commands, PresentationContext Context, CoreDataScope Scope);

    /// <summary>
    /// Signs in before the context snapshot is taken, because the context is built from the session
    /// state at that moment.
    /// </summary>
    private static async Task<Parts> BuildAsync(CoreFixture f)
    {
        await f.SignInAsync();
        var store = new CoreDirectoryIntentStore(f.Folder["directory-commands"], f.Protector);
        var transport = new CoreDirectoryTransport(f.Api);
        var context = PresentationContext.FromCore(await f.Api.Session.SnapshotAsync());
        return new(store, new CoreDirectoryEditor(f.Api.Session, store, transport), new CoreDirectoryExecutor(f.Api.Session, store, transport), context,
            new CoreDataScope(CoreFixture.UserId, CoreFixture.TenantId));
    }

    /// <summary>
    /// Starts a clients draft from an empty snapshot, fills the form with a name, a phone and an
    /// address, saves it at version 0 and freezes it. The frozen intent carries the command and
    /// entity ids that the tests use to build server paths.
    /// </summary>
    private static async Task<CoreDirectoryIntent> FreezeNewClientAsync(Parts p)
    {
        var empty = new CoreDirectoriesSnapshot(p.Scope, [], [], []);
        var draft = CoreDirectoryDraft.Start(p.Scope, empty, "clients", null, true, "Europe/Minsk");
        draft = draft with { Form = new CoreDirectoryForm(new() { ["fullName"] = "Иванов Иван", ["phone"] = "+375291234567", ["address"] = "Минск" }, CorePhoneWriteKind.Replace) };
        var saved = await p.Editor.SaveAsync(p.Context, draft, 0);
        return await p.Editor.FreezeAsync(p.Context, saved);
    }

    [Fact]
    public async Task A_new_client_is_written_once_and_applied()
    {
        using var f = new CoreFixture();
        var p = await BuildAsync(f);
        var intent = await FreezeNewClientAsync(p);
        // The PUT path ends in the intent's entity id, so the server answer must echo that id; a
        // different id is the refusal case tested further down.
        var path = $"/api/v1/tenants/{CoreFixture.TenantId}/directories/clients/{intent.EntityId}";
        f.Server.On("PUT", path, new { id = intent.EntityId, version = 1 });
        // A read-only service refuses the first send as well, and nothing goes out.
        await f.SignInAsync(canWrite: false);
        var readOnly = await Assert.ThrowsAsync<CoreApiException>(async () =>
            await p.Commands.ExecuteAsync(PresentationContext.FromCore(await f.Api.Session.SnapshotAsync()), intent.CommandId));
        Assert.Equal("service_read_only", readOnly.Code);
        Assert.Empty(f.Server.To("PUT", path));
        await f.SignInAsync();

        // A journal whose lock file another process holds is waited for, not failed.
        var held = new FileStream(Path.Combine(p.Scope.DirectoryUnder(f.Folder["directory-commands"]), "directory-intents.v1.bin.lock"), FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        var running = p.Commands.ExecuteAsync(PresentationContext.FromCore(await f.Api.Session.SnapshotAsync()), intent.CommandId);
        await Task.Delay(200);
        held.Dispose();
        var done = await running;

        Assert.Equal(CoreDirectoryIntentState.Applied, done.State);
        // Single also proves that the send made while the lock was held reached the server exactly
        // once.
        var sent = Assert.Single(f.Server.To("PUT", path)).Json;
        Assert.Equal("+375291234567", sent.GetProperty("data").GetProperty("phone").GetString());
        Assert.Equal(0, sent.GetProperty("version").GetInt32());
        // The frozen draft is dropped once its command applied.
        Assert.Null(await p.Store.ReadDraftAsync(p.Scope, done.Domain, default));
    }

    /// <summary>
    /// A 409 version_conflict leaves the intent in Conflict. The later POST to the cancellation
    /// endpoint, with cancel set, withdraws it, and the cancellation body names the method of the
    /// withdrawn write.
    /// </summary>
    [Fact]
    public async Task A_conflicting_write_can_be_withdrawn_and_its_draft_reopened()
    {
        using var f = new CoreFixture();
        var p = await BuildAsync(f);
        var intent = await FreezeNewClientAsync(p);
        f.Server.On("PUT", $"/api/v1/tenants/{CoreFixture.TenantId}/directories/clients/{intent.EntityId}", new { error = "version_conflict" }, 409);
        Assert.Equal(CoreDirectoryIntentState.Conflict, (await p.Commands.ExecuteAsync(p.Context, intent.CommandId)).State);

        f.Server.On("POST", $"/api/v1/cancellation-commands/{intent.CommandId}", new { state = "cancelled", family = "clients", entityId = intent.EntityId });
        var cancelled = await p.Commands.ExecuteAsync(p.Context, intent.CommandId, cancel: true);
        // A withdrawn write ends rejected, the state the editor page offers to reopen.
        Assert.Equal(CoreDirectoryIntentState.Rejected, cancelled.State);
        var body = Assert.Single(f.Server.To("POST", "/cancellation-commands/")).Json;
        Assert.Equal("PUT", body.GetProperty("method").GetString());

        var draft = await p.Store.ReadDraftAsync(p.Scope, cancelled.Domain, default);
        // The kept draft is read back from the store, and reopening it drops its link to the
        // frozen command.
        var reopened = await p.Editor.ReopenAsync(p.Context, draft!);
        Assert.Null(reopened.FrozenCommandId);
    }

    [Fact]
    public async Task A_receipt_for_another_record_is_refused()
    {
        using var f = new CoreFixture();
        var p = await BuildAsync(f);
        var intent = await FreezeNewClientAsync(p);
        // The receipt answers with a fresh Guid instead of the entity id, so the executor rejects
        // it with invalid_receipt.
        f.Server.On("PUT", $"/api/v1/tenants/{CoreFixture.TenantId}/directories/clients/{intent.EntityId}", new { id = Guid.NewGuid().ToString(), version = 1 });
        var error = await Assert.ThrowsAsync<CoreApiException>(() => p.Commands.ExecuteAsync(p.Context, intent.CommandId));
        Assert.Equal("invalid_receipt", error.Code);
    }
}
