/*
 * Shows one Core task on a page built in code: a back button, a state line, the field body and a
 * row of commands. Navigation sets the route. LoadAsync cancels any earlier load, takes a session
 * snapshot, checks it against the route's context, reads the task and renders it. Commands appear
 * only when the organization may create tasks: edit opens the editor dialog, and each status
 * action from CoreTaskRules.Actions may first ask for confirmation. Both go through WriteAsync,
 * which disables the button, takes a fresh snapshot, runs the write and reloads on success; on a
 * conflict it reloads before showing its message.
 */
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Application.Presentation;
using FuneralCRM.Domain.Time;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace FuneralCRM.WinUI;

/// <summary>
/// The card of one Core task: its fields, and where the session may write, its edit and the status
/// actions its status allows. Every write reloads the card.
/// </summary>
public sealed class CoreTaskDetailPage : Page
{
    private readonly StackPanel body = new() { Spacing = 10 };
    private readonly StackPanel commands = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
    private readonly TextBlock state = new() { TextWrapping = TextWrapping.Wrap };
    private CoreTaskDetailNavigation? route;
    /// <summary>
    /// The last rendered task; WriteAsync uses it as the base of every write.
    /// </summary>
    private CoreTaskDetail? task;
    /// <summary>
    /// Token source of the running load, replaced on each load and cancelled on leaving.
    /// </summary>
    private CancellationTokenSource? load;
    /// <summary>
    /// False when the parameter was not a task route or after the page was left, and then loads and
    /// writes stop.
    /// </summary>
    private bool active;
    private static App App => (App)Microsoft.UI.Xaml.Application.Current;

    public event EventHandler? BackRequested;

    public CoreTaskDetailPage()
    {
        var root = new StackPanel { Spacing = 12, Padding = new(24), MaxWidth = 900 };
        var back = new Button { Content = "Назад" };
        back.Click += (_, _) => BackRequested?.Invoke(this, EventArgs.Empty);
        root.Children.Add(back);
        root.Children.Add(state);
        root.Children.Add(body);
        root.Children.Add(commands);
        Content = new ScrollViewer { Content = root };
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        route = e.Parameter as CoreTaskDetailNavigation;
        // A parameter of another type leaves active false, so LoadAsync returns at once.
        active = route is not null;
        await LoadAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        active = false;
        // Cancelling here makes a load still in flight drop its result.
        load?.Cancel(); load?.Dispose(); load = null;
        base.OnNavigatedFrom(e);
    }

    private async Task LoadAsync()
    {
        if (!active || route is not { } current) return;
        // A new load cancels the previous one, whose result is then dropped by the check after the
        // read.
        load?.Cancel(); load?.Dispose();
        var cancellation = load = new CancellationTokenSource();
        state.Text = "Загрузка задачи...";
        try
        {
            var snapshot = await App.CoreClient.Session.SnapshotAsync(cancellation.Token);
            current.Context.Validate(snapshot);
            var read = await App.CoreHomeTasks.TaskAsync(snapshot, current.TaskId, cancellation.Token);
            // Results are dropped when the page was left or a newer load took over.
            if (!active || cancellation.IsCancellationRequested) return;
            task = read;
            state.Text = "";
            // Write commands depend on the snapshot's organization, not on the task itself.
            Render(read, CoreTaskRules.CanCreate(snapshot.Context.Organization));
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            // A failure is shown only for the current load on a still-open page.
            if (active && !cancellation.IsCancellationRequested) state.Text = "Не удалось загрузить задачу";
        }
    }

    private void Render(CoreTaskDetail read, bool writable)
    {
        body.Children.Clear();
        commands.Children.Clear();
        body.Children.Add(new TextBlock { Text = read.Title, FontSize = 24, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        Field("Тип", CoreTaskRules.LabelFor(read.Type));
        Field("Статус", CoreHomeBlocks.TaskStatus(read.Status));
        Field("Заказ", read.OrderLabel);
        Field("Исполнитель", read.Assignee);
        // The due time is converted with ToBusiness and shown as day.month.year hours:minutes; no
        // due time hides the field.
        Field("Срок", read.DueAt is { } due ? due.ToBusiness().ToString("dd.MM.yyyy HH:mm") : null);
        Field("Заметки", read.Notes);
        // Example: an enabled reminder of 30 gives "за 30 мин до срока". A disabled reminder or no
        // minutes hides the field.
        Field("Напоминание", read.ReminderEnabled && read.ReminderMinutes is { } minutes ? $"за {minutes} мин до срока" : null);
        // Without write permission no buttons are added.
        if (!writable) return;
        var edit = new Button { Content = "Изменить" };
        edit.Click += async (_, _) => await WriteAsync(edit, EditAsync);
        commands.Children.Add(edit);
        foreach (var action in CoreTaskRules.Actions(read.Status))
        {
            var button = new Button { Content = action.Title };
            // Each button's handler captures its own action from the loop.
            button.Click += async (_, _) => await WriteAsync(button, (snapshot, current) => ActAsync(snapshot, current, action));
            commands.Children.Add(button);
        }
    }

    private void Field(string label, string? value)
    {
        // Empty or whitespace values are left out, so absent fields take no line.
        if (string.IsNullOrWhiteSpace(value)) return;
        body.Children.Add(new TextBlock { Text = $"{label}: {value}", TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
    }

    /// <summary>The editor with the task as its source and the staff list as the task list fetches it.</summary>
    private async Task<bool> EditAsync(CoreSnapshot snapshot, CoreTaskDetail current)
    {
        IReadOnlyList<CoreStaffMember> staff = [];
        // Staff are fetched only when the organization may assign tasks. A failed fetch gives an
        // empty list and the editor still opens.
        if (CoreTaskRules.CanAssign(snapshot.Context.Organization))
            try { staff = await App.CoreTasks.StaffAsync(snapshot); } catch (Exception) { staff = []; }
        var draft = await CoreTaskEditorDialog.ShowAsync(XamlRoot, "Изменить задачу", current, staff);
        // A cancelled dialog, or leaving the page meanwhile, writes nothing and skips the reload.
        if (draft is null || !active) return false;
        await App.CoreTasks.UpdateAsync(snapshot, current, draft);
        return true;
    }

    /// <summary>A status action, asked first where it says so.</summary>
    private async Task<bool> ActAsync(CoreSnapshot snapshot, CoreTaskDetail current, CoreTaskAction action)
    {
        // Only actions that require confirmation ask; any answer except the primary button
        // cancels.
        if (action.Confirm && await new ContentDialog
            {
                XamlRoot = XamlRoot, Title = action.Title + "?", PrimaryButtonText = action.Title,
                CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Close,
            }.ShowAsync() != ContentDialogResult.Primary) return false;
        // A page left while the dialog was open sends nothing.
        if (!active) return false;
        await App.CoreTasks.ActAsync(snapshot, current, action);
        return true;
    }

    /// <summary>
    /// Runs one write with its button disabled; a written change reloads the card, and a failure
    /// is shown as the task list shows it (a conflict reloads first).
    /// </summary>
    private async Task WriteAsync(Button button, Func<CoreSnapshot, CoreTaskDetail, Task<bool>> write)
    {
        // Nothing is written before a task has been loaded and shown.
        if (route is not { } current || task is not { } shown) return;
        button.IsEnabled = false;
        try
        {
            // Each write takes its own fresh snapshot rather than reusing the one from the load.
            var snapshot = await App.CoreClient.Session.SnapshotAsync();
            current.Context.Validate(snapshot);
            // A reload happens only when the write reports that it ran.
            if (await write(snapshot, shown)) await LoadAsync();
        }
        catch (Exception ex)
        {
            // WriteFailure turns the exception into an outcome and a message, and it is given the
            // connection-loss text as an argument.
            var (outcome, message) = CoreTaskRules.WriteFailure(ex, "Нет связи с сервером — повторите (повтор безопасен).");
            // The reload runs before the message is set, so its own state text does not hide the
            // message.
            if (outcome == CoreMutationOutcome.Conflict && active) await LoadAsync();
            if (active) state.Text = message;
        }
        finally
        {
            // The button is re-enabled even on failure, although a reload may already have
            // replaced it.
            button.IsEnabled = true;
        }
    }
}
