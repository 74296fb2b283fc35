/*
 * Checks the knowledge-base and salary write services against stubbed endpoints. For knowledge
 * contacts it checks that an agent's save sends the draft data by PUT. It also checks that no
 * pending command is left after a success or after a version conflict, and that role and phone
 * checks refuse before anything is sent. For salary records it checks that a penalty sent again
 * after a lost answer reuses the same record id and command id, and that amounts go out negative
 * in major units. It also checks that writes are refused without the salary permission or with a
 * zero amount.
 */
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Infrastructure.CoreApi;
using FuneralCRM.Persistence.CoreApi;
using FuneralCRM.Tests.Support;

namespace FuneralCRM.Tests.CoreApi;

public class CoreKnowledgeWritesTests
{
    [Fact]
    public async Task An_agent_saves_a_new_contact_and_a_refusal_discards_the_pending_command()
    {
        using var f = new CoreFixture();
        await f.SignInAsync(role: "AGENT");
        var s = await f.Api.Session.SnapshotAsync();
        // This instance gets a command store, so PendingAsync can report an unsent command; the
        // later test constructs the service without one.
        var writes = new CoreKnowledgeWrites(f.Api, new CoreKnowledgeCommandStore(f.Folder["knowledge-commands"], f.Protector));
        var draft = CoreKnowledgeEditing.New("contacts");
        draft.Data["name"] = "Морг №1";
        draft.Data["phone"] = "+375172000000";
        var path = $"/api/v1/tenants/{CoreFixture.TenantId}/knowledge/contacts/{draft.Id}";
        f.Server.On("PUT", path, new { id = draft.Id, version = 1 });

        await writes.SaveAsync(s, draft, default);

        var sent = Assert.Single(f.Server.To("PUT", path)).Json;
        Assert.Equal("Морг №1", sent.GetProperty("data").GetProperty("name").GetString());
        // A confirmed save leaves nothing pending in the store.
        Assert.Null(await writes.PendingAsync(s, default));

        // The second save treats the record as existing at version 1. The stub answers 409, which
        // comes back as a CoreApiException with the server's code.
        var next = draft with { Version = 1, IsNew = false };
        f.Server.On("PUT", path, new { error = "version_conflict" }, 409);
        var error = await Assert.ThrowsAsync<CoreApiException>(() => writes.SaveAsync(s, next, default));
        Assert.Equal("version_conflict", error.Code);
        // A refused save also clears the pending command, so a rejected write is not sent again
        // later.
        Assert.Null(await writes.PendingAsync(s, default));
    }

    [Fact]
    public async Task Only_agents_may_edit_and_a_bad_phone_is_refused_before_sending()
    {
        using var f = new CoreFixture();
        // MANAGER is not allowed to edit knowledge entries; the checks below depend on that role.
        await f.SignInAsync(role: "MANAGER");
        var s = await f.Api.Session.SnapshotAsync();
        var writes = new CoreKnowledgeWrites(f.Api);
        var draft = CoreKnowledgeEditing.New("contacts");
        draft.Data["name"] = "Морг №1";
        var denied = await Assert.ThrowsAsync<CoreApiException>(() => writes.SaveAsync(s, draft, default));
        Assert.Equal("knowledge_edit_forbidden", denied.Code);
        // A phone without the leading + is refused as invalid_phone while the role is still
        // MANAGER. So the phone check runs before the role check; with no phone, the role check is
        // what fails.
        draft.Data["phone"] = "80172000000";
        var phone = await Assert.ThrowsAsync<CoreApiException>(() => writes.SaveAsync(s, draft, default));
        Assert.Equal("invalid_phone", phone.Code);
        // Neither refusal reached the server.
        Assert.Empty(f.Server.To("PUT", "/knowledge/"));
    }
}

public class CoreSalaryWritesTests
{
    private static readonly string StaffId = "33333333-3333-3333-3333-333333333333";

    [Fact]
    public async Task A_penalty_is_created_once_and_a_lost_answer_resends_the_same_record_and_command()
    {
        using var f = new CoreFixture();
        await f.SignInAsync();
        var s = await f.Api.Session.SnapshotAsync();
        var writes = new CoreSalaryWrites(f.Api);
        // The wildcard covers any record id. Throwing from the handler stands for a request whose
        // answer was lost.
        f.Server.On("POST", $"/api/v1/tenants/{CoreFixture.TenantId}/salary/records/*", _ => throw new HttpRequestException("timeout"));
        await Assert.ThrowsAsync<HttpRequestException>(() => writes.CreatePenaltyAsync(s, StaffId, 50_000, "Опоздание", default));

        // The reply echoes the last path segment as the record id, so the returned id can be
        // compared with both request paths.
        f.Server.On("POST", $"/api/v1/tenants/{CoreFixture.TenantId}/salary/records/*", r => (200, new { id = r.Path.Split('/').Last(), version = 1 }));
        var id = await writes.CreatePenaltyAsync(s, StaffId, 50_000, "Опоздание", default);

        var sends = f.Server.To("POST", "/salary/records/").ToArray();
        Assert.Equal(2, sends.Length);
        // Both POSTs end with the returned id: the retry reused the record id chosen on the first
        // attempt rather than creating a second record.
        Assert.All(sends, r => Assert.EndsWith(id, r.Path));
        Assert.Equal(sends[0].Json.GetProperty("commandId").GetString(), sends[1].Json.GetProperty("commandId").GetString());
        // The amount is given as 50_000 minor units and is sent as -500: it is divided by 100 and
        // negated because this is a penalty.
        Assert.Equal(-500m, sends[1].Json.GetProperty("amount").GetDecimal());
    }

    [Fact]
    public async Task Salary_writes_need_the_salary_permission_and_a_positive_amount()
    {
        using var f = new CoreFixture();
        // Signed in with only canSeeFinancials, so the salary permission is missing and the write
        // is forbidden.
        await f.SignInAsync(perms: ["canSeeFinancials"]);
        var s = await f.Api.Session.SnapshotAsync();
        var denied = await Assert.ThrowsAsync<CoreApiException>(() => new CoreSalaryWrites(f.Api).CreatePenaltyAsync(s, StaffId, 100, "x", default));
        Assert.Equal("forbidden", denied.Code);

        using var g = new CoreFixture();
        await g.SignInAsync();
        var gs = await g.Api.Session.SnapshotAsync();
        // A default sign-in has the permission, so the zero amount is what fails here.
        var invalid = await Assert.ThrowsAsync<CoreApiException>(() => new CoreSalaryWrites(g.Api).CreatePenaltyAsync(gs, StaffId, 0, "Опоздание", default));
        Assert.Equal("invalid_salary_record", invalid.Code);
    }
}
