/*
 * Shows one task as a column of cards built in code. Navigation supplies the session and task id,
 * and a session whose role is unknown gets only the access-denied panel. ReloadAsync fetches the
 * row, staff list and error message into fields, and Render clears ContentHost and rebuilds every
 * card and action button from those fields. Each action button stores the task record in its Tag,
 * and its handler re-checks the session and role before calling the app's tasks coordinator. Back,
 * order and editor navigation are raised as events for the host to handle.
 */
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Tasks;
using FuneralCRM.Domain.Security;
using FuneralCRM.Domain.Staff;
using FuneralCRM.Domain.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace FuneralCRM.WinUI;

/// <summary>
/// Task card: facts, status, pending state and actions in one scrolling column.
/// </summary>
public sealed partial class TaskDetailPage : Page
{
    /// <summary>
    /// Null until a TaskDetailParameter arrives; every action handler returns early while it is
    /// null.
    /// </summary>
    private AuthSession? _session;
    private long _taskId;
    /// <summary>
    /// Null after a load means Render shows the missing-task card, and _error decides whether that
    /// card reads as a failure or as not found.
    /// </summary>
    private TaskRow? _row;
    private string? _error;
    /// <summary>
    /// Source for the load in flight. ReloadAsync cancels and replaces it, and OnNavigatedFrom
    /// cancels it and sets it to null.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;
    private readonly Microsoft.UI.Xaml.Media.SolidColorBrush _white =
        new(Microsoft.UI.Colors.White);
    /// <summary>
    /// The same red brush is used for the overdue due line, the failed-send chip and the delete
    /// button's text.
    /// </summary>
    private readonly Microsoft.UI.Xaml.Media.SolidColorBrush _overdue =
        new(Microsoft.UI.ColorHelper.FromArgb(255, 229, 57, 53));
    /// <summary>
    /// The green brush is used for the completion line and for the status badge when the status
    /// counts as done.
    /// </summary>
    private readonly Microsoft.UI.Xaml.Media.SolidColorBrush _done =
        new(Microsoft.UI.ColorHelper.FromArgb(255, 46, 125, 50));
    /// <summary>
    /// Used to turn the task's assignee into a display title; it stays empty until the first load
    /// finishes.
    /// </summary>
    private IReadOnlyList<StaffMember> _staff = Array.Empty<StaffMember>();

    public TaskDetailPage() => InitializeComponent();

    public event EventHandler? BackRequested;

    public event Action<long>? OrderRequested;

    public event Action<TaskEditorParameter>? EditorRequested;

    /// <summary>
    /// The fields change only when the parameter is a TaskDetailParameter. Otherwise they keep
    /// their old values, which on a first visit means a null session and the denied panel.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        if (e.Parameter is TaskDetailParameter parameter)
        {
            _session = parameter.Session;
            _taskId = parameter.TaskId;
        }

        var role = _session?.Role ?? UserRole.Unknown;
        // A missing session counts as UserRole.Unknown, so the content column is hidden before any
        // load is attempted.
        if (role == UserRole.Unknown)
        {
            AccessDeniedPanel.Visibility = Visibility.Visible;
            ContentPanel.Visibility = Visibility.Collapsed;
            UiDiagnostics.Write($"TaskDetailPage denied: role={role}");
            return;
        }

        // The subtitle is set before the await, so the task number shows while the load runs.
        SubtitleText.Text = $"Задача №{_taskId}";
        await ReloadAsync();
    }

    /// <summary>
    /// Cancels the token given to the in-flight FindAsync. Setting the field to null also makes
    /// ReloadAsync's finally block leave the refresh button disabled.
    /// </summary>
    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = null;
        base.OnNavigatedFrom(e);
    }

    /// <summary>
    /// Loads the task and its staff list for the current session, stores them in fields and
    /// re-renders. Refresh and successful accept or complete all end here.
    /// </summary>
    private async Task ReloadAsync()
    {
        if (_session is null)
        {
            StateText.Text = "Сессия пользователя недоступна.";
            return;
        }

        // The previous load's source is cancelled before a new one is made, so two quick refreshes
        // do not leave two tokens live.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = new CancellationTokenSource();

        RefreshButton.IsEnabled = false;
        StateText.Text = "Загрузка задачи...";
        try
        {
            var view = await Tasks().FindAsync(_session, _taskId, _loadCancellation.Token);
            _row = view.Row;
            _staff = view.Staff;
            _error = view.ErrorMessage;
            // On success the state text is cleared, so an old error or the loading message does
            // not linger.
            StateText.Text = view.ErrorMessage ?? string.Empty;
            Render();
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // The refresh button comes back only if the current source exists and has not been
            // cancelled. After navigating away the field is null, so the button stays disabled.
            if (_loadCancellation is not null && !_loadCancellation.IsCancellationRequested)
            {
                RefreshButton.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Builds the whole page body from _row, _staff and _error. Clearing first means repeated
    /// reloads replace the cards rather than adding to them.
    /// </summary>
    private void Render()
    {
        ContentHost.Children.Clear();
        var entry = _row;
        if (entry is null)
        {
            // A null row with a non-blank error gives the "could not load, check connection" card.
            // A null row with no error gives the "not found, maybe deleted elsewhere" card.
            var failed = !string.IsNullOrWhiteSpace(_error);
            var panel = new StackPanel { Spacing = 6 };
            panel.Children.Add(new TextBlock
            {
                Text = failed ? "Задачу не удалось загрузить" : "Задача не найдена",
                FontSize = 18,
                FontWeight = FontWeights.SemiBold
            });
            panel.Children.Add(new TextBlock
            {
                Text = failed
                    ? "Проверьте связь и обновите экран."
                    : "Возможно, её удалили на другом устройстве.",
                Foreground = Brush("MutedBrush"),
                TextWrapping = TextWrapping.Wrap
            });
            ContentHost.Children.Add(Card(panel));
            UiDiagnostics.Write($"TaskDetailPage rendered: task={_taskId} missing, failed={failed}");
            return;
        }

        var task = entry.Task;
        // One timestamp feeds both the due text and the overdue check, so the colour and the
        // wording always agree.
        var now = DateTimeOffset.Now;

        var titleCard = new StackPanel { Spacing = 8 };
        titleCard.Children.Add(new TextBlock
        {
            Text = TaskRules.DisplayTitle(task),
            FontFamily = new FontFamily("Georgia"),
            FontSize = 24,
            FontWeight = FontWeights.Bold,
            Foreground = Brush("PrimaryBrush"),
            TextWrapping = TextWrapping.Wrap
        });
        titleCard.Children.Add(StatusBadge(task.Status));
        // Failed wins over Pending, so at most one sync chip is shown.
        if (entry.Failed)
        {
            titleCard.Children.Add(Chip("Не отправлено — ошибка", _overdue));
        }
        else if (entry.Pending)
        {
            titleCard.Children.Add(Chip("Ожидает отправки", Brush("MutedBrush")));
        }

        ContentHost.Children.Add(Card(titleCard));

        var infoCard = new StackPanel { Spacing = 8 };
        infoCard.Children.Add(SectionTitle("Информация"));
        infoCard.Children.Add(OrderLine(task.OrderId));
        infoCard.Children.Add(InfoLine("Тип", TaskRules.TypeTitle(task.Type)));
        infoCard.Children.Add(InfoLine("Исполнитель", TaskRules.AssigneeTitle(task, _staff)));
        infoCard.Children.Add(Line(TaskRules.DueTitle(task, now),
            TaskRules.IsOverdue(task, now) ? _overdue : null));
        // The reminder line appears only when reminders are on for this task.
        if (task.ReminderEnabled)
        {
            infoCard.Children.Add(InfoLine("Напоминание",
                TaskRules.ReminderTitle(task.ReminderEnabled, task.ReminderMinutes)));
        }

        infoCard.Children.Add(InfoLine("Создана", Moment(task.CreatedAt)));
        // An empty completion title means the line is left out entirely.
        var completed = TaskRules.CompletedTitle(task.CompletedAt);
        if (completed.Length > 0)
        {
            infoCard.Children.Add(Line(completed, _done));
        }

        ContentHost.Children.Add(Card(infoCard));

        // Blank or whitespace-only notes skip the description card, and the shown text is trimmed.
        if (!string.IsNullOrWhiteSpace(task.Notes))
        {
            var notesCard = new StackPanel { Spacing = 6 };
            notesCard.Children.Add(SectionTitle("Описание"));
            notesCard.Children.Add(new TextBlock
            {
                Text = task.Notes.Trim(),
                TextWrapping = TextWrapping.Wrap
            });
            ContentHost.Children.Add(Card(notesCard));
        }

        // The action row goes last, below every card.
        RenderActions(task);
        UiDiagnostics.Write($"TaskDetailPage rendered: task={_taskId}, status={task.Status}");
    }

    /// <summary>
    /// Adds only the buttons the task and role allow. Accept and complete depend on TaskRules, edit
    /// and delete need Permission.UseCart, and "open order" needs an order id above zero. Each
    /// button's Tag holds the record from this render.
    /// </summary>
    private void RenderActions(TaskRecord task)
    {
        var role = _session?.Role ?? UserRole.Unknown;
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        if (TaskRules.CanAccept(task))
        {
            var accept = new Button { Content = "Принять задачу", Tag = task, Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["PrimaryButtonStyle"] };
            accept.Click += AcceptButton_Click;
            panel.Children.Add(accept);
        }

        if (TaskRules.CanComplete(task))
        {
            var complete = new Button { Content = "Завершить задачу", Tag = task };
            complete.Click += CompleteButton_Click;
            panel.Children.Add(complete);
        }

        if (AccessPolicy.Allows(role, Permission.UseCart))
        {
            var edit = new Button { Content = "Изменить", Tag = task };
            edit.Click += EditButton_Click;
            panel.Children.Add(edit);
            var delete = new Button { Content = "Удалить", Tag = task, Foreground = _overdue };
            delete.Click += DeleteButton_Click;
            panel.Children.Add(delete);
        }

        if (task.OrderId > 0)
        {
            var openOrder = new Button { Content = $"Открыть заказ №{task.OrderId}", Tag = task };
            openOrder.Click += OpenOrderButton_Click;
            panel.Children.Add(openOrder);
        }

        // The row is added only when at least one button qualifies, so a read-only task has no
        // empty strip.
        if (panel.Children.Count > 0)
        {
            ContentHost.Children.Add(panel);
        }
    }

    /// <summary>
    /// "Order №N" link in the task card; zero means the task is not tied to an order.
    /// </summary>
    private FrameworkElement OrderLine(long orderId)
    {
        // Any id at or below zero, not just zero, is shown as plain "no order" text.
        if (orderId <= 0)
        {
            return InfoLine("Заказ", "Без заказа");
        }
        // The id is stored as a long in Tag because the click handler matches on a long.
        var link = new Button
        {
            Content = $"Заказ №{orderId}",
            Tag = orderId,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        link.Click += OrderLineButton_Click;
        return link;
    }

    private void OrderLineButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is long orderId)
        {
            OrderRequested?.Invoke(orderId);
        }
    }

    /// <summary>
    /// Disables the button while AcceptAsync runs. On failure it shows the coordinator's message,
    /// or a fallback, and on success it reloads. The reload rebuilds the action row, so the
    /// re-enable in finally reaches the old button.
    /// </summary>
    private async void AcceptButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not TaskRecord task || _session is null)
        {
            return;
        }
        if (_session.Role == UserRole.Unknown)
        {
            return;
        }
        button.IsEnabled = false;
        try
        {
            var result = await Tasks().AcceptAsync(_session, task);
            if (!result.Success)
            {
                StateText.Text = result.ErrorMessage ?? "Не удалось принять задачу.";
                return;
            }
            await ReloadAsync();
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    private async void CompleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not TaskRecord task || _session is null)
        {
            return;
        }
        if (_session.Role == UserRole.Unknown)
        {
            return;
        }
        // Completion needs confirmation. Closing the dialog or pressing cancel returns false and
        // nothing is sent.
        var confirmed = await AskAsync("Завершить задачу?", "Задача перейдёт в «Выполнено».", "Завершить");
        if (!confirmed)
        {
            return;
        }
        button.IsEnabled = false;
        try
        {
            var result = await Tasks().CompleteAsync(_session, task);
            if (!result.Success)
            {
                StateText.Text = result.ErrorMessage ?? "Не удалось завершить задачу.";
                return;
            }
            await ReloadAsync();
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Permission is checked again here, not only when the button is built. After confirmation the
    /// id and order id go to DeleteAsync, and success raises BackRequested instead of reloading.
    /// </summary>
    private async void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not TaskRecord task || _session is null)
        {
            return;
        }
        if (!AccessPolicy.Allows(_session.Role, Permission.UseCart))
        {
            return;
        }
        var confirmed = await AskAsync(
            "Удалить задачу?",
            "Задача исчезнет у всех сотрудников. Отменить это действие нельзя.",
            "Удалить");
        if (!confirmed)
        {
            return;
        }
        button.IsEnabled = false;
        try
        {
            var result = await Tasks().DeleteAsync(_session, task.Id, task.OrderId);
            if (!result.Success)
            {
                StateText.Text = result.ErrorMessage ?? "Не удалось удалить задачу.";
                return;
            }
            BackRequested?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Unlike the other handlers, this one awaits nothing. It hands the session, the task's order
    /// id and the task to the host through EditorRequested.
    /// </summary>
    private void EditButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: TaskRecord task } || _session is null)
        {
            return;
        }
        if (!AccessPolicy.Allows(_session.Role, Permission.UseCart))
        {
            return;
        }
        EditorRequested?.Invoke(new TaskEditorParameter(_session, task.OrderId, task));
    }

    /// <summary>
    /// This button exists only when OrderId is above zero, so this handler raises a positive id.
    /// </summary>
    private void OpenOrderButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: TaskRecord task })
        {
            OrderRequested?.Invoke(task.OrderId);
        }
    }

    // ----- Layout -----

    private Border Card(FrameworkElement content)
    {
        // Shared white rounded frame for every card on the page.
        return new Border
        {
            Background = _white,
            BorderBrush = Brush("BorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 12, 16, 12),
            Child = content
        };
    }

    private static TextBlock SectionTitle(string text)
    {
        return new TextBlock { Text = text, FontSize = 18, FontWeight = FontWeights.SemiBold };
    }

    private TextBlock InfoLine(string label, string value)
    {
        return Line($"{label}: {value}", null);
    }

    /// <summary>
    /// A null accent falls back to the theme's PrimaryBrush, which is how InfoLine gets its colour.
    /// </summary>
    private TextBlock Line(string text, SolidColorBrush? accent)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 15,
            TextWrapping = TextWrapping.Wrap,
            Foreground = accent ?? Brush("PrimaryBrush")
        };
    }

    /// <summary>
    /// A done status gets the green background; any other status uses PrimaryBrush.
    /// </summary>
    private Border StatusBadge(string status)
    {
        return new Border
        {
            Background = TaskStatuses.IsDone(status) ? _done : Brush("PrimaryBrush"),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 3, 8, 3),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = TaskRules.StatusTitle(status),
                Foreground = _white,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold
            }
        };
    }

    private Border Chip(string text, SolidColorBrush background)
    {
        return new Border
        {
            Background = background,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 3, 8, 3),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = text,
                Foreground = _white,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold
            }
        };
    }

    /// <summary>
    /// Returns true only for the primary button. DefaultButton is Close, so Enter cancels. XamlRoot
    /// must be set for a ContentDialog to show in WinUI 3.
    /// </summary>
    private async Task<bool> AskAsync(string title, string content, string primary)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = content,
            PrimaryButtonText = primary,
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Any value at or before the Unix epoch is shown as a dash. Later values are converted with
    /// BusinessTime.ToBusiness and formatted as day.month.year hours:minutes.
    /// </summary>
    private static string Moment(DateTimeOffset value)
    {
        return value <= DateTimeOffset.UnixEpoch
            ? "—"
            : $"{Domain.Time.BusinessTime.ToBusiness(value):dd.MM.yyyy HH:mm}";
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await ReloadAsync();
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        BackRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Reads the coordinator from the running App instance, so the page needs Application.Current
    /// to be App.
    /// </summary>
    private static TasksCoordinator Tasks()
    {
        return ((App)Microsoft.UI.Xaml.Application.Current).Tasks;
    }

    /// <summary>
    /// The resource is cast to SolidColorBrush, so each key passed here must name a solid-colour
    /// brush resource.
    /// </summary>
    private static SolidColorBrush Brush(string key)
    {
        return (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources[key];
    }
}
