/*
 * Exercises the task coordinator and the home dashboard against stubbed Firestore collections for
 * tenant-1: three tasks, one of them deleted, and one employee member. Tasks builds a new
 * coordinator on each call, but every instance shares the fixture's folders, outbox and id
 * watermark file. So what one call caches or queues is seen by the next, and the offline checks
 * rely on that cache. The tests cover listing and filtering, saving new tasks through the outbox
 * with locally generated ids, status changes, refusals by status or role, and closing an order's
 * tasks.
 */
using FuneralCRM.Application.Home;
using FuneralCRM.Application.Outbox;
using FuneralCRM.Application.Tasks;
using FuneralCRM.Domain.Outbox;
using FuneralCRM.Domain.Security;
using FuneralCRM.Domain.Tasks;
using FuneralCRM.Infrastructure.Home;
using FuneralCRM.Infrastructure.Tasks;
using FuneralCRM.Persistence.Home;
using FuneralCRM.Persistence.Outbox;
using FuneralCRM.Persistence.Tasks;
using FuneralCRM.Tests.Support;

namespace FuneralCRM.Tests.Tasks;

public class TasksTests
{
    private const string Tenant = FirebaseFixture.TenantDocuments;

    /// <summary>
    /// Turns key/value tuples into the field dictionary that FirebaseFixture.Doc expects.
    /// </summary>
    private static Dictionary<string, object?> F(params (string Key, object? Value)[] fields) => fields.ToDictionary(f => f.Key, f => f.Value);

    private static void Server(FirebaseFixture f)
    {
        // Task 1 is NEW with an assignee and a due time, task 2 is DONE, and task 3 is marked
        // deleted.
        f.Server.On("GET", Tenant + "/tasks", new
        {
            documents = new[]
            {
                FirebaseFixture.Doc("tasks/1", F(("id", 1L), ("orderId", 40L), ("type", "CALL"), ("status", "NEW"), ("title", "Позвонить"), ("assigneeId", "u-emp"), ("dueAt", 1_900_000_000_000L))),
                FirebaseFixture.Doc("tasks/2", F(("id", 2L), ("orderId", 40L), ("type", "CUSTOM"), ("status", "DONE"), ("title", "Забрать венок"))),
                FirebaseFixture.Doc("tasks/3", F(("id", 3L), ("orderId", 41L), ("status", "NEW"), ("title", "Оформить"), ("deleted", true))),
            },
        });
        f.Server.On("GET", Tenant + "/members", new { documents = new[] { FirebaseFixture.Doc("members/u-emp", F(("name", "Борис"), ("role", "employee"))) } });
    }

    /// <summary>
    /// Ids for new tasks come from a monotonic factory whose watermark file lives in the outbox
    /// folder.
    /// </summary>
    private static TasksCoordinator Tasks(FirebaseFixture f) => new(
        new FirestoreTasksSource(f.Http, f.Options), new JsonTasksStore(f.Folder["tasks"]), f.Outbox,
        new MonotonicIdFactory(new JsonIdWatermarkStore(f.Folder["outbox/id-watermark.txt"])));

    [Fact]
    public async Task Tasks_are_listed_filtered_and_opened_and_kept_for_offline_use()
    {
        using var f = new FirebaseFixture();
        var session = f.SignedIn(UserRole.Employee);
        Server(f);

        var view = await Tasks(f).ViewAsync(session, TaskFilter.Mine);
        // The deleted task 3 is absent. The ids are ordered before comparing, so row order is not
        // checked.
        Assert.Equal([1L, 2L], view.Rows.Select(row => row.Task.Id).Order());
        Assert.Equal("Борис", Assert.Single(view.Staff).DisplayName);
        // Applying the Active filter to the loaded scope keeps only the NEW task 1 and drops the
        // DONE task 2.
        Assert.Equal([1L], TaskRules.Apply(view.Scope, TaskFilter.Active, DateTimeOffset.UtcNow).Select(task => task.Id));
        Assert.Equal([2L], (await Tasks(f).ViewAsync(session, TaskFilter.Done)).Rows.Select(row => row.Task.Id));
        Assert.Equal("Позвонить", (await Tasks(f).FindAsync(session, 1)).Row!.Task.Title);
        // A task that no longer exists is no row and no error: the load did not fail.
        Assert.True(await Tasks(f).FindAsync(session, 99) is { Row: null, ErrorMessage: null });

        f.Server.Offline = true;
        // With the server offline, the view falls back to the tasks cached by the earlier calls
        // and reports CachedMessage.
        var offline = await Tasks(f).ViewAsync(session, TaskFilter.Mine);
        Assert.Equal((TasksDataSource.LocalCache, TasksCoordinator.CachedMessage), (offline.Source, offline.ErrorMessage));
        Assert.Equal(2, offline.Rows.Count);
    }

    [Fact]
    public async Task A_new_task_is_queued_with_an_id_and_shown_pending_then_accepted_and_deleted()
    {
        using var f = new FirebaseFixture();
        var session = f.SignedIn(UserRole.Manager);
        Server(f);
        var tasks = Tasks(f);
        // A draft for order 40 with a padded title, assigned to the employee member, with its due
        // time given as text.
        var draft = new TaskDraft(null, 40, " Заказать катафалк ", "CUSTOM", TaskStatuses.New, "u-emp", "Борис", "01.06.2030 10:00");
        var validated = TaskDraftRules.Validate(draft, null, DateTimeOffset.UtcNow);

        // Saving returns the id the factory gave the new task. The task is found locally at once
        // as pending, with its title trimmed and CreatedBy set to the signed-in user.
        var saved = await tasks.SaveAsync(session, validated.Task!);
        var id = saved.TaskId!.Value;
        var row = (await tasks.FindAsync(session, id)).Row!;
        Assert.True(row.Pending);
        Assert.Equal(("Заказать катафалк", FirebaseFixture.UserId), (row.Task.Title, row.Task.CreatedBy));
        // The single queued upload carries the same id, the same order and the assignee uid.
        var upload = OutboxPayloadJson.TryDeserialize<TaskUploadPayload>(Assert.Single((await f.Outbox.LoadAsync(session)).Operations).PayloadJson)!;
        Assert.Equal((id, 40L, "u-emp"), (upload.TaskId, upload.OrderId, upload.AssigneeUid));

        // Accepting moves the new task to InProgress, and completing task 1 from the server moves
        // it to Done. Deleting the new task then leaves no row for its id.
        Assert.True((await tasks.AcceptAsync(session, row.Task)).Success);
        Assert.Equal(TaskStatuses.InProgress, (await tasks.FindAsync(session, id)).Row!.Task.Status);
        Assert.True((await tasks.CompleteAsync(session, (await tasks.FindAsync(session, 1)).Row!.Task)).Success);
        Assert.Equal(TaskStatuses.Done, (await tasks.FindAsync(session, 1)).Row!.Task.Status);
        Assert.True((await tasks.DeleteAsync(session, id, 40)).Success);
        Assert.Null((await tasks.FindAsync(session, id)).Row);
    }

    [Fact]
    public async Task Task_changes_are_refused_for_a_closed_task_or_a_role_without_the_right()
    {
        using var f = new FirebaseFixture();
        var tasks = Tasks(f);
        var done = new TaskRecord(2, 40, "CUSTOM", TaskStatuses.Done, "Готово");

        // Completing or accepting a DONE task is refused, and so is saving a new task as a Worker;
        // none of the three queues anything.
        Assert.False((await tasks.CompleteAsync(f.SignedIn(), done)).Success);
        Assert.False((await tasks.AcceptAsync(f.SignedIn(), done)).Success);
        Assert.False((await tasks.SaveAsync(f.SignedIn(UserRole.Worker), done with { Id = 0 })).Success);
        Assert.Empty((await f.Outbox.LoadAsync(f.SignedIn())).Operations);
        // An enabled reminder with no due time is rejected by validation alone, without any save.
        Assert.Equal("Напоминание требует срока выполнения.",
            TaskDraftRules.Validate(new TaskDraft(null, 40, "Позвонить", "CALL", "NEW", null, null, ReminderMinutes: 15, ReminderEnabled: true), null, DateTimeOffset.UtcNow).ErrorMessage);
    }

    [Fact]
    public async Task Completing_an_order_closes_its_open_tasks()
    {
        using var f = new FirebaseFixture();
        var session = f.SignedIn();
        var open = new TaskRecord(1, 40, "CALL", TaskStatuses.New, "Позвонить");
        var other = new TaskRecord(5, 41, "CALL", TaskStatuses.New, "Чужой");

        // Only task 1 is closed: task 5 belongs to order 41 and task 2 is already DONE. So exactly
        // one status operation is queued, and it carries a completion time.
        await Tasks(f).CloseForCompletedOrderAsync(session, [open, other, new TaskRecord(2, 40, "CUSTOM", TaskStatuses.Done, "Готово")], 40);

        var status = OutboxPayloadJson.TryDeserialize<TaskStatusPayload>(Assert.Single((await f.Outbox.LoadAsync(session)).Operations).PayloadJson)!;
        Assert.Equal((1L, TaskStatuses.Done), (status.TaskId, status.Status));
        Assert.NotNull(status.CompletedAt);
    }

    [Fact]
    public async Task The_home_feed_shows_active_tasks_and_stock_shortages_and_is_kept()
    {
        using var f = new FirebaseFixture();
        var session = f.SignedIn();
        Server(f);
        // Product 7 has a stock document with quantity 4 and product 8 has none; the dashboard
        // lists only 8 as a shortage.
        f.Server.On("GET", Tenant + "/products", new
        {
            documents = new[]
            {
                FirebaseFixture.Doc("products/7", F(("id", 7L), ("categoryId", 5L), ("name", "Венок"))),
                FirebaseFixture.Doc("products/8", F(("id", 8L), ("categoryId", 5L), ("name", "Лента"))),
            },
        });
        f.Server.On("GET", Tenant + "/stock", new { documents = new[] { FirebaseFixture.Doc("stock/7", F(("productId", 7L), ("quantity", 4L))) } });
        var home = new HomeDashboardCoordinator(new FirestoreHomeDashboardSource(f.Http, f.Options), new JsonHomeDashboardStore(f.Folder["dashboard"]));

        var online = await home.LoadAsync(session);
        Assert.Equal(HomeDashboardSource.Remote, online.Source);
        Assert.Equal([1L], online.Snapshot.ActiveTasks.Select(task => task.Id));
        Assert.Equal([8L], online.Snapshot.StockShortages.Select(item => item.ProductId));

        // Offline, the dashboard returns the snapshot kept by the previous load, still with one
        // active task.
        f.Server.Offline = true;
        var offline = await home.LoadAsync(session);
        Assert.Equal((HomeDashboardSource.LocalCache, 1), (offline.Source, offline.Snapshot.ActiveTasks.Count));
    }
}
