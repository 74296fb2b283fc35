/*
 * Checks the core task rules, the active-order marker and the task writes. Validate reports a
 * draft's first fault as an error code. CanAssign and CanCreate read an organization's permission
 * list and its service write flag. WriteFailure maps an exception to an outcome and a message. The
 * write test reads a task at version 3 from the fake server, then edits and starts it, checking
 * the version and command id each request carries. It also checks that a receipt naming another
 * task is refused.
 */
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Infrastructure.CoreApi;
using FuneralCRM.Persistence.CoreApi;
using FuneralCRM.Tests.Support;

namespace FuneralCRM.Tests.CoreApi;

public class CoreTaskRulesTests
{
    /// <summary>
    /// canWrite goes into the service's last argument and perms becomes the role's permission list.
    /// Everything else is fixed.
    /// </summary>
    private static CoreOrganization Organization(bool canWrite, params string[] perms) => new(
        CoreFixture.TenantId, "Ритуал", "190000000", "MANAGER", perms,
        new CoreCountry("BY", "1", "BYN", "Europe/Minsk", "UNP", true, 1), new CoreService("active", null, 10, true, canWrite));

    /// <summary>
    /// The defaults give a valid custom task with no due date and no reminder, so each call changes
    /// one field to reach one rule.
    /// </summary>
    private static CoreTaskDraft Draft(string title = "Заказать венок", string type = "CUSTOM", DateTimeOffset? due = null, bool reminder = false, int? minutes = null) =>
        new(title, type, "", due, "", "", null, reminder, minutes);

    [Fact]
    public void A_task_form_is_refused_for_its_first_fault_and_writes_need_a_writable_service()
    {
        // A reminder with both a due date and minutes passes without throwing.
        CoreTaskRules.Validate(Draft(due: DateTimeOffset.UtcNow, reminder: true, minutes: 60));
        Assert.Equal("task_title_required", Assert.Throws<CoreApiException>(() => CoreTaskRules.Validate(Draft(title: "  "))).Code);
        Assert.Equal("invalid_task_type", Assert.Throws<CoreApiException>(() => CoreTaskRules.Validate(Draft(type: "CALL_BACK"))).Code);
        // A reminder without a due date is refused even though minutes are given.
        Assert.Equal("reminder_requires_due", Assert.Throws<CoreApiException>(() => CoreTaskRules.Validate(Draft(reminder: true, minutes: 60))).Code);

        Assert.True(CoreTaskRules.CanAssign(Organization(true, "canAssignWorkers")));
        Assert.False(CoreTaskRules.CanAssign(Organization(true)));
        // The assign permission alone is not enough: a service without write access refuses
        // creation.
        Assert.False(CoreTaskRules.CanCreate(Organization(false, "canAssignWorkers")));
    }

    [Fact]
    public void A_failed_task_write_keeps_a_refusal_asks_for_a_reload_on_a_conflict_and_offers_a_retry_otherwise()
    {
        // 403 forbidden becomes Rejected with the refusal text, 409 becomes Conflict, and a
        // transport failure becomes Unknown carrying the given retry text.
        Assert.Equal((CoreMutationOutcome.Rejected, "Недостаточно прав."), CoreTaskRules.WriteFailure(new CoreApiException("forbidden", 403), "retry"));
        Assert.Equal(CoreMutationOutcome.Conflict, CoreTaskRules.WriteFailure(new CoreApiException("version_conflict", 409), "retry").Outcome);
        Assert.Equal((CoreMutationOutcome.Unknown, "retry"), CoreTaskRules.WriteFailure(new HttpRequestException("offline"), "retry"));
    }
}

public class CoreActiveOrderTests
{
    [Fact]
    public void Marking_an_order_active_replaces_the_previous_one_and_marking_it_again_clears_it()
    {
        using var folder = new TempFolder();
        // The marker lives in a file under the temporary folder. A second store over the same path
        // reads the same value back.
        var store = new CoreActiveOrderFileStore(folder["core/active-order.txt"]);

        CoreActiveOrder.Toggle(store, "order-1");
        // Only one order is active at a time: marking order-2 clears order-1.
        CoreActiveOrder.Toggle(store, "order-2");
        Assert.False(CoreActiveOrder.IsActive(store, "order-1"));
        Assert.True(CoreActiveOrder.IsActive(new CoreActiveOrderFileStore(folder["core/active-order.txt"]), "order-2"));

        // Toggling the active order again clears it, leaving none active.
        CoreActiveOrder.Toggle(store, "order-2");
        Assert.False(CoreActiveOrder.IsActive(store, "order-2"));
    }
}

public class CoreTaskWritesTests
{
    [Fact]
    public async Task A_read_task_is_edited_and_started_at_its_version_a_resend_reuses_its_command_and_a_foreign_receipt_is_refused()
    {
        using var f = new CoreFixture();
        await f.SignInAsync();
        var snapshot = await f.Api.Session.SnapshotAsync();
        var path = $"/api/v1/tenants/{CoreFixture.TenantId}/tasks/task-1";
        f.Server.On("GET", path, new { id = "task-1", version = 3, title = "Заказать венок", type = "CUSTOM", status = "NEW", notes = "С лентой" });
        // The task is read through the home tasks source, so the writes start from the version 3
        // the server returned.
        var task = await new CoreHomeTasksSource(f.Api, new CoreOpaqueIds(f.Folder["ids"])).TaskAsync(snapshot, "task-1", default);
        var writes = new CoreTasksWrites(f.Api);
        var draft = new CoreTaskDraft("Заказать венок", "CUSTOM", "Лента: «Любимой маме»", null, "", "");

        // The first answer is lost; the resend carries the same command.
        f.Server.On("PATCH", path, new { error = "unavailable" }, 503);
        // The first PATCH gets 503 and throws. The same draft is then sent again unchanged.
        await Assert.ThrowsAsync<CoreApiException>(() => writes.UpdateAsync(snapshot, task, draft));
        f.Server.On("PATCH", path, new { id = "task-1", version = 4 });
        Assert.Equal(4, await writes.UpdateAsync(snapshot, task, draft));
        var edits = f.Server.To("PATCH", path).Select(request => request.Json).ToArray();
        // All PATCH bodies share one commandId. The last one sends the version read, 3, with the
        // new notes under data.
        Assert.Single(edits.Select(body => body.GetProperty("commandId").GetString()).Distinct());
        Assert.Equal((3, "Лента: «Любимой маме»"), (edits[^1].GetProperty("version").GetInt32(), edits[^1].GetProperty("data").GetProperty("notes").GetString()));

        // A NEW task offers exactly one action, which is used as start.
        var start = Assert.Single(CoreTaskRules.Actions(task.Status));
        f.Server.On("POST", path + "/start", new { id = "task-2", version = 4 });
        // The answer names task-2, so ActAsync throws command_receipt_mismatch even though the
        // post went out at version 3.
        Assert.Equal("command_receipt_mismatch", (await Assert.ThrowsAsync<CoreApiException>(() => writes.ActAsync(snapshot, task, start))).Code);
        Assert.Equal(3, Assert.Single(f.Server.To("POST", path + "/start")).Json.GetProperty("version").GetInt32());
    }
}
