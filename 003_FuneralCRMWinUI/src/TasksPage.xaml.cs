/*
 * Shows the signed-in user's tasks as cards, either across all orders or for one order, and turns
 * card buttons into service calls or navigation events. OnNavigatedTo reads the session and
 * optional order id and gates the page by role. ReloadAsync then fills the _rows, _scope and
 * _staff fields, and RenderFilters and RenderRows redraw from them. Filter chips and the search
 * box only re-render from those cached fields. Accept, complete and delete call the app's
 * TasksCoordinator and reload on success, while open, edit, create and back are handed to the host
 * through the public events.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Tasks;
using FuneralCRM.Domain.Security;
using FuneralCRM.Domain.Tasks;

namespace FuneralCRM.WinUI;

public sealed partial class TasksPage : Page
{
    public event EventHandler? BackRequested;
    /// <summary>
    /// Carries a task's OrderId; the button raising it appears only in all-tasks mode and for tasks
    /// whose OrderId is above zero.
    /// </summary>
    public event Action<long>? OrderRequested;
    public event Action<long>? TaskRequested;
    /// <summary>
    /// Raised for create, with the page's order id (null in all-tasks mode) and no task, and for
    /// edit, with the task and the task's own order id.
    /// </summary>
    public event Action<TaskEditorParameter>? EditorRequested;

    /// <summary>
    /// Brushes are created once per page and shared by every card, badge and chip built later; the
    /// overdue red also colours failed chips and delete captions.
    /// </summary>
    private readonly SolidColorBrush _white = new(Colors.White);
    private readonly SolidColorBrush _overdue = new(ColorHelper.FromArgb(255, 229, 57, 53));
    private readonly SolidColorBrush _done = new(ColorHelper.FromArgb(255, 46, 125, 50));
    /// <summary>
    /// Set only when the navigation parameter is a TasksParameter; otherwise both keep whatever an
    /// earlier navigation stored.
    /// </summary>
    private AuthSession? _session;
    private long? _orderId;
    /// <summary>
    /// The chosen chip is applied locally in RenderRows and is never passed to the service, which
    /// ReloadAsync always asks for Mine.
    /// </summary>
    private TaskFilter _filter = TaskFilter.Mine;
    /// <summary>
    /// _rows feeds the card list with per-row sync flags, _scope feeds the counters, and _staff
    /// resolves assignee names; all three are replaced together on each successful load.
    /// </summary>
    private IReadOnlyList<TaskRow> _rows = Array.Empty<TaskRow>();
    private IReadOnlyList<TaskRecord> _scope = Array.Empty<TaskRecord>();
    private IReadOnlyList<FuneralCRM.Domain.Staff.StaffMember> _staff = Array.Empty<FuneralCRM.Domain.Staff.StaffMember>();
    /// <summary>
    /// Belongs to the newest ReloadAsync; starting another load or leaving the page cancels the
    /// earlier token.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;

    public TasksPage()
    {
        InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        if (e.Parameter is TasksParameter p)
        {
            _session = p.Session;
            _orderId = p.OrderId;
        }
        // A missing session is treated as the Unknown role, so navigating without a TasksParameter
        // shows the denied panel instead of an empty page.
        var role = _session?.Role ?? UserRole.Unknown;
        // Unknown roles see nothing here: content, filters and the create button are hidden, and no load
        // is started.
        if (role == UserRole.Unknown)
        {
            AccessDeniedPanel.Visibility = Visibility.Visible;
            ContentPanel.Visibility = Visibility.Collapsed;
            BottomBar.Visibility = Visibility.Collapsed;
            UiDiagnostics.Write($"TasksPage denied: role={role}");
            return;
        }
        // The title reads "Tasks for order No. {id}" when scoped to one order, otherwise "All
        // tasks".
        TitleText.Text = _orderId is { } id ? $"Задачи по заказу №{id}" : "Все задачи";
        // Filter chips exist only in all-tasks mode; an order view always lists with the default
        // chip.
        FiltersScroll.Visibility = _orderId is null ? Visibility.Visible : Visibility.Collapsed;
        CreateTaskButton.Visibility = AccessPolicy.Allows(role, Permission.AddTask)
            ? Visibility.Visible : Visibility.Collapsed;
        // Refresh is never enabled here before ReloadAsync runs, and ReloadAsync leaves it
        // disabled if there is no session.
        await ReloadAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Cancelling stops a pending load from redrawing a page that is no longer shown, and
        // nulling the field keeps ReloadAsync's finally block from re-enabling Refresh.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = null;
        base.OnNavigatedFrom(e);
    }

    private async Task ReloadAsync()
    {
        if (_session is null)
        {
            StateText.Text = "Сессия пользователя недоступна.";
            return;
        }
        // Cancelling the previous source before replacing it means only the newest load sees a
        // live token.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = new CancellationTokenSource();
        // Refresh stays disabled for the whole fetch so repeated clicks cannot stack loads.
        RefreshButton.IsEnabled = false;
        StateText.Text = "Загрузка задач...";
        try
        {
            // Search text and the selected chip are not sent here; they are applied afterwards in
            // RenderRows against the fetched rows.
            var view = await Tasks().ViewAsync(_session, TaskFilter.Mine, _orderId, null, _loadCancellation.Token);
            _rows = view.Rows;
            _scope = view.Scope;
            _staff = view.Staff;
            // A service error message replaces the timestamp; otherwise the sync time is converted
            // to local time and shown as day.month, hours:minutes.
            StateText.Text = view.ErrorMessage ?? $"Обновлено {view.SynchronizedAtUtc.ToLocalTime():dd.MM, HH:mm}";
            RenderFilters();
            RenderRows();
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // A cancelled token means a newer load or navigation away now owns the button, so only
            // a load that was not superseded turns Refresh back on.
            if (_loadCancellation is { IsCancellationRequested: false })
                RefreshButton.IsEnabled = true;
        }
    }

    private void RenderFilters()
    {
        var now = DateTimeOffset.Now;
        // Counters are computed from _scope at the current time, not from the filtered rows, and
        // are shown in order mode too.
        SubtitleText.Text = $"Активных: {TaskRules.CountFor(_scope, TaskFilter.Active, now)} · Просрочено: {TaskRules.CountFor(_scope, TaskFilter.Overdue, now)}";
        FiltersPanel.Children.Clear();
        // Clearing before this return leaves no chips at all in order mode.
        if (_orderId is not null) return;
        foreach (var filter in TaskRules.Chips)
        {
            // The selected chip swaps colours: primary background with white text instead of white
            // with primary text.
            var selected = filter == _filter;
            var button = new Button
            {
                Content = $"{TaskRules.FilterTitle(filter)} ({TaskRules.CountFor(_scope, filter, now)})",
                Tag = filter,
                MinWidth = 130,
                Background = selected ? Brush("PrimaryBrush") : _white,
                Foreground = selected ? _white : Brush("PrimaryBrush")
            };
            button.Click += FilterButton_Click;
            FiltersPanel.Children.Add(button);
        }
    }

    private void RenderRows()
    {
        RowsPanel.Children.Clear();
        var byId = new Dictionary<long, TaskRow>();
        // Indexes rows by task id so filtered tasks can be matched back to their sync flags; with
        // duplicate ids the last row wins.
        foreach (var row in _rows) byId[row.Task.Id] = row;
        // Chip filter, current time, order scope, search text and staff are all applied here, and
        // the returned order is the order the cards appear in.
        var tasks = TaskRules.Apply(_rows.Select(row => row.Task), _filter, DateTimeOffset.Now, _orderId, SearchBox.Text, _staff);
        if (tasks.Count == 0)
        {
            RowsPanel.Children.Add(new TextBlock { Text = "Нет задач", FontSize = 18, Margin = new(8, 24, 8, 24) });
            return;
        }
        // The indexer throws KeyNotFoundException if Apply ever returns a task whose id is not
        // among _rows.
        foreach (var task in tasks) RowsPanel.Children.Add(CreateRowCard(byId[task.Id]));
        UiDiagnostics.Write($"TasksPage rendered: rows={tasks.Count}, filter={_filter}, order={_orderId}");
    }

    private Border CreateRowCard(TaskRow row)
    {
        var task = row.Task;
        var now = DateTimeOffset.Now;
        // Computed once per card and reused for the thicker red border and the red due-date text,
        // so both always agree.
        var overdue = TaskRules.IsOverdue(task, now);
        var card = new Border
        {
            Background = _white,
            BorderBrush = overdue ? _overdue : (Brush)Brush("BorderBrush"),
            BorderThickness = new(overdue ? 2 : 1),
            CornerRadius = new(8),
            Padding = new(16, 12, 16, 12)
        };
        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(new TextBlock
        {
            Text = TaskRules.DisplayTitle(task),
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        var tags = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        tags.Children.Add(StatusBadge(task.Status));
        tags.Children.Add(new TextBlock
        {
            Text = TaskRules.TypeTitle(task.Type),
            FontSize = 14,
            Foreground = Brush("MutedBrush"),
            VerticalAlignment = VerticalAlignment.Center
        });
        stack.Children.Add(tags);
        // The assignee line appears when either the uid or the display name is non-blank.
        if (!string.IsNullOrWhiteSpace(task.AssigneeUid) || !string.IsNullOrWhiteSpace(task.Assignee))
            stack.Children.Add(new TextBlock
            {
                Text = "Исполнитель: " + TaskRules.AssigneeTitle(task, _staff),
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap
            });
        if (task.DueAt is not null)
            stack.Children.Add(new TextBlock
            {
                Text = TaskRules.DueTitle(task, now),
                FontSize = 14,
                Foreground = overdue ? _overdue : (Brush)Brush("MutedBrush")
            });
        if (task.ReminderEnabled)
            stack.Children.Add(new TextBlock
            {
                Text = "Напоминание: " + TaskRules.ReminderTitle(task.ReminderEnabled, task.ReminderMinutes),
                FontSize = 13,
                Foreground = Brush("MutedBrush")
            });
        if (!string.IsNullOrWhiteSpace(task.Notes))
            stack.Children.Add(new TextBlock
            {
                Text = task.Notes.Trim(),
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 3,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
        // Failed takes precedence over Pending, so a row flagged both shows only the error chip.
        if (row.Failed)
            stack.Children.Add(Chip("Не отправлено — ошибка", _overdue));
        else if (row.Pending)
            stack.Children.Add(Chip("Ожидает отправки", Brush("MutedBrush")));
        stack.Children.Add(CreateRowActions(task));
        card.Child = stack;
        return card;
    }

    /// <summary>
    /// Buttons are added in a fixed order: accept, complete, edit, delete, open order, then open,
    /// which is always present.
    /// </summary>
    private StackPanel CreateRowActions(TaskRecord task)
    {
        var role = _session?.Role ?? UserRole.Unknown;
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new(0, 4, 0, 0)
        };
        if (TaskRules.CanAccept(task))
        {
            var accept = ActionButton("Принять", task);
            accept.Click += AcceptButton_Click;
            actions.Children.Add(accept);
        }
        if (TaskRules.CanComplete(task))
        {
            var complete = ActionButton("Завершить", task);
            complete.Click += CompleteButton_Click;
            actions.Children.Add(complete);
        }
        // Edit and delete share the AddTask permission; their click handlers check it again before
        // acting.
        if (AccessPolicy.Allows(role, Permission.AddTask))
        {
            var edit = ActionButton("Изменить", task);
            edit.Click += EditButton_Click;
            actions.Children.Add(edit);
            var delete = ActionButton("Удалить", task);
            delete.Foreground = _overdue;
            delete.Click += DeleteButton_Click;
            actions.Children.Add(delete);
        }
        // The order link is offered only outside order mode and only for tasks tied to an order
        // (OrderId above zero).
        if (_orderId is null && task.OrderId > 0)
        {
            var order = ActionButton("Открыть заказ", task);
            order.Click += OpenOrderButton_Click;
            actions.Children.Add(order);
        }
        var open = ActionButton("Открыть", task);
        open.Click += OpenTaskButton_Click;
        actions.Children.Add(open);
        return actions;
    }

    /// <summary>
    /// Tag holds the TaskRecord from the last render, and each handler acts on that snapshot; the
    /// automation name adds the task title so screen readers can tell identical captions on
    /// different cards apart.
    /// </summary>
    private static Button ActionButton(string caption, TaskRecord task)
    {
        var button = new Button
        {
            Content = caption,
            Tag = task
        };
        AutomationProperties.SetName(button, $"{caption}: {TaskRules.DisplayTitle(task)}");
        return button;
    }

    /// <summary>
    /// Done statuses get the green badge; every other status, including null, uses the primary
    /// brush.
    /// </summary>
    private Border StatusBadge(string? status) =>
        new()
        {
            Background = TaskStatuses.IsDone(status) ? _done : Brush("PrimaryBrush"),
            CornerRadius = new(6),
            Padding = new(8, 3, 8, 3),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = TaskRules.StatusTitle(status),
                Foreground = _white,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold
            }
        };

    private Border Chip(string text, SolidColorBrush background) =>
        new()
        {
            Background = background,
            CornerRadius = new(6),
            Padding = new(8, 3, 8, 3),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = text,
                Foreground = _white,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold
            }
        };

    /// <summary>
    /// A successful accept reloads, which rebuilds every card, so the button re-enabled in finally
    /// then belongs to a card already removed from the panel.
    /// </summary>
    private async void AcceptButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not TaskRecord task || _session is null) return;
        if (_session.Role == UserRole.Unknown) return;
        button.IsEnabled = false;
        try
        {
            var result = await Tasks().AcceptAsync(_session, task);
            if (!result.Success) StateText.Text = result.ErrorMessage ?? "Не удалось принять задачу.";
            else await ReloadAsync();
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    private async void CompleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not TaskRecord task || _session is null) return;
        if (_session.Role == UserRole.Unknown) return;
        // Confirmation comes first; cancelling the dialog returns before the button is disabled or
        // any call is made.
        if (!await AskAsync("Завершить задачу?", "Задача перейдёт в «Выполнено».", "Завершить")) return;
        button.IsEnabled = false;
        try
        {
            var result = await Tasks().CompleteAsync(_session, task);
            if (!result.Success) StateText.Text = result.ErrorMessage ?? "Не удалось завершить задачу.";
            else await ReloadAsync();
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    private async void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not TaskRecord task || _session is null) return;
        // The permission is checked again here, since deletion is final for every user, as the
        // dialog states.
        if (!AccessPolicy.Allows(_session.Role, Permission.AddTask)) return;
        if (!await AskAsync("Удалить задачу?", "Задача исчезнет у всех сотрудников. Отменить это действие нельзя.", "Удалить"))
            return;
        button.IsEnabled = false;
        try
        {
            // Deletion is addressed by task id and order id rather than the whole record.
            var result = await Tasks().DeleteAsync(_session, task.Id, task.OrderId);
            if (!result.Success) StateText.Text = result.ErrorMessage ?? "Не удалось удалить задачу.";
            else await ReloadAsync();
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    private void EditButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: TaskRecord task } || _session is null) return;
        if (!AccessPolicy.Allows(_session.Role, Permission.AddTask)) return;
        // The editor receives the task's own order id, not the page's, so editing from all-tasks
        // mode keeps the task's order.
        EditorRequested?.Invoke(new TaskEditorParameter(_session, task.OrderId, task));
    }

    private void CreateTaskButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null || !AccessPolicy.Allows(_session.Role, Permission.AddTask)) return;
        // Create uses the page's order id, so in all-tasks mode the editor starts with no order
        // and no task.
        EditorRequested?.Invoke(new TaskEditorParameter(_session, _orderId, null));
    }

    private void OpenOrderButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: TaskRecord task })
            OrderRequested?.Invoke(task.OrderId);
    }

    private void OpenTaskButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: TaskRecord task })
            TaskRequested?.Invoke(task.Id);
    }

    private void FilterButton_Click(object sender, RoutedEventArgs e)
    {
        // Switching chips redraws both panels, updating the highlight and the list from cached
        // data without a fetch.
        if (sender is not Button { Tag: TaskFilter filter }) return;
        _filter = filter;
        RenderFilters();
        RenderRows();
    }

    private async Task<bool> AskAsync(string title, string content, string primary)
    {
        // WinUI 3 needs XamlRoot to show a ContentDialog; making Close the default button means
        // pressing Enter cancels rather than confirms.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = content,
            PrimaryButtonText = primary,
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close
        };
        // Only the primary button counts as consent; Cancel, Escape or closing the dialog all give
        // false.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Each keystroke re-filters the cached rows; no service call is made.
    /// </summary>
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => RenderRows();
    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await ReloadAsync();
    private void BackButton_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);

    private static TasksCoordinator Tasks() => ((App)Microsoft.UI.Xaml.Application.Current).Tasks;
    /// <summary>
    /// The cast requires the named app resource to be a SolidColorBrush.
    /// </summary>
    private static SolidColorBrush Brush(string key) => (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources[key];
}
