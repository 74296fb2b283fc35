/*
 * Shows the outgoing-operations queue for the current session and lets permitted users retry,
 * remove, send or clear its entries. On navigation the page reads an OutboxParameter, checks view
 * access with OutboxAccess, and either shows the denied panel or draws the filter buttons and
 * loads data. ReloadAsync fetches operations and counters from the application's
 * OutboxCoordinator, keeps the list in _operations and redraws the cards. Changing the filter only
 * re-projects the kept list without reloading. Each command handler checks
 * OutboxAccess.CanCommand, calls the coordinator and then reloads, so the cards and counters
 * follow the queue.
 */
using System;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Outbox;
using FuneralCRM.Domain.Outbox;
using FuneralCRM.Domain.Security;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace FuneralCRM.WinUI;

public sealed partial class OutboxPage : Page
{
    /// <summary>
    /// Opaque brush shared by every card's error line.
    /// </summary>
    private readonly SolidColorBrush _error = new(ColorHelper.FromArgb(255, 0xE5, 0x39, 0x35));
    private AuthSession? _session;
    private bool _hiddenAdminAccess;
    /// <summary>
    /// Starts on Waiting, so the first render shows only pending operations until another filter
    /// button is pressed.
    /// </summary>
    private OutboxStatusFilter _filter = OutboxStatusFilter.Waiting;
    /// <summary>
    /// Last list loaded by ReloadAsync; rendering filters this copy rather than asking the
    /// coordinator again.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<OutboxOperation> _operations
        = Array.Empty<OutboxOperation>();

    public OutboxPage()
    {
        InitializeComponent();
    }

    public event EventHandler? BackRequested;
    public event Action<OutboxCounters>? CountersChanged;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // A missing or differently typed parameter leaves the session null and hidden admin access
        // false.
        var payload = e.Parameter as OutboxParameter;
        _session = payload?.Session;
        _hiddenAdminAccess = payload?.HiddenAdminAccess ?? false;

        // With no session the access check uses the Admin role. ReloadAsync then returns at once,
        // so no operations are loaded.
        var role = _session?.Role ?? UserRole.Admin;
        if (!OutboxAccess.CanView(role, _hiddenAdminAccess))
        {
            AccessDeniedPanel.Visibility = Visibility.Visible;
            ContentPanel.Visibility = Visibility.Collapsed;
            BottomBar.Visibility = Visibility.Collapsed;
            UiDiagnostics.Write($"OutboxPage denied: role={role}");
            return;
        }

        // Filters are drawn before the await, so the buttons appear while data is still loading.
        RenderFilters();
        await ReloadAsync();
    }

    private async System.Threading.Tasks.Task ReloadAsync()
    {
        if (_session is null)
            return;

        // Passes a default cancellation token, so the load cannot be cancelled from this page.
        var view = await Outbox().LoadAsync(_session, default);
        _operations = view.Operations;
        SubtitleText.Text = $"Ожидают: {view.Counters.Waiting} · С ошибкой: {view.Counters.Failed}";
        // Subscribers get fresh counters after every reload, including reloads that follow a
        // command.
        CountersChanged?.Invoke(view.Counters);
        RenderOperations();
    }

    private void RenderFilters()
    {
        // The whole button row is rebuilt on each call, so the selected style always matches
        // _filter.
        FilterPanel.Children.Clear();
        foreach (var (filter, caption) in new[]
        {
            (OutboxStatusFilter.All, "Все"),
            (OutboxStatusFilter.Waiting, "Ожидают"),
            (OutboxStatusFilter.Sent, "Отправлены"),
            (OutboxStatusFilter.Failed, "С ошибкой"),
        })
        {
            var selected = filter == _filter;
            var btn = new Button
            {
                Content = caption,
                Tag = filter,
                MinWidth = 130,
                Background = selected
                    ? Brush("PrimaryBrush")
                    : new SolidColorBrush(Colors.White),
                Foreground = selected
                    ? new SolidColorBrush(Colors.White)
                    : Brush("PrimaryBrush"),
            };
            // Each button's Tag holds its filter value, which FilterButton_Click reads back.
            btn.Click += FilterButton_Click;
            FilterPanel.Children.Add(btn);
        }
    }

    private void RenderOperations()
    {
        ItemsPanel.Children.Clear();
        // OutboxProjection narrows the kept list to the current filter. When nothing matches, the
        // empty-state text is shown in place of cards.
        var visible = OutboxProjection.Apply(_operations, _filter);
        EmptyText.Visibility = visible.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var operation in visible)
            ItemsPanel.Children.Add(CreateCard(operation));
    }

    private Border CreateCard(OutboxOperation operation)
    {
        var border = new Border
        {
            Background = new SolidColorBrush(Colors.White),
            BorderBrush = Brush("BorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 12, 16, 12),
        };
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(new TextBlock
        {
            Text = OutboxFormat.StatusTitle(operation) + " • " +
                OutboxFormat.Moment(operation.CreatedAt),
            FontSize = 14,
            Foreground = Brush("MutedBrush"),
        });
        panel.Children.Add(new TextBlock
        {
            Text = OutboxFormat.Describe(operation),
            FontSize = 16,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });
        // The attempts line appears only after at least one try; a fresh operation with 0 attempts
        // shows none.
        if (operation.Attempts > 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = $"Попыток: {operation.Attempts}",
                FontSize = 13,
                Foreground = Brush("MutedBrush"),
            });
        }

        if (!string.IsNullOrWhiteSpace(operation.LastError))
        {
            panel.Children.Add(new TextBlock
            {
                Text = operation.Blocked
                    ? operation.LastError + " — автоповторы исчерпаны, нужен ручной повтор"
                    : operation.LastError!,
                FontSize = 13,
                Foreground = _error,
                TextWrapping = TextWrapping.Wrap,
            });
        }

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Retry is offered for every status except Sent, Failed included.
        if (operation.Status != OutboxStatus.Sent)
        {
            var retry = new Button { Tag = operation.OperationId, Content = "Повторить" };
            AutomationProperties.SetName(retry, "Повторить: " + OutboxFormat.Describe(operation));
            retry.Click += RetryButton_Click;
            actions.Children.Add(retry);
        }

        // Removal is enabled only for Sent operations, or Failed ones that are also Blocked. A
        // Failed operation that is not Blocked therefore keeps a disabled Remove button with a
        // tooltip.
        var canRemove = operation.Status == OutboxStatus.Sent
            || (operation.Status == OutboxStatus.Failed && operation.Blocked);
        var remove = new Button
        {
            Tag = operation.OperationId,
            Content = "Удалить",
            IsEnabled = canRemove,
        };
        AutomationProperties.SetName(remove, "Удалить: " + OutboxFormat.Describe(operation));
        if (!canRemove)
            ToolTipService.SetToolTip(remove, "Операция ещё не отправлена");
        remove.Click += RemoveButton_Click;
        actions.Children.Add(remove);

        panel.Children.Add(actions);
        border.Child = panel;
        return border;
    }

    private void FilterButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: OutboxStatusFilter f })
        {
            // Only the stored list is re-projected; no reload happens on a filter change.
            _filter = f;
            RenderFilters();
            RenderOperations();
        }
    }

    private async void RetryButton_Click(object sender, RoutedEventArgs e)
    {
        if (!CanCommand(sender, out var operationId))
            return;
        // The null-forgiving operator relies on CanCommand having returned true, which needs a
        // non-null session.
        await Outbox().RetryAsync(_session!, operationId);
        await ReloadAsync();
    }

    private async void RemoveButton_Click(object sender, RoutedEventArgs e)
    {
        if (!CanCommand(sender, out var operationId))
            return;

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Удалить операцию?",
            Content = "Запись исчезнет из списка исходящих. Отменить это действие нельзя.",
            PrimaryButtonText = "Удалить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close,
        };
        // Any result other than the primary button, including dismissing the dialog, leaves the
        // operation in place.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return;

        await Outbox().RemoveAsync(_session!, operationId);
        await ReloadAsync();
    }

    private async void SendNowButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null || !OutboxAccess.CanCommand(_session.Role, _hiddenAdminAccess))
            return;
        // The button stays disabled during the kick, the 400 ms wait and the reload. The finally
        // block re-enables it even if the reload throws.
        SendNowButton.IsEnabled = false;
        try
        {
            ((App)Microsoft.UI.Xaml.Application.Current).OutboxDispatcher.Kick();
            // Waits 400 ms after Kick before reloading the list.
            await System.Threading.Tasks.Task.Delay(TimeSpan.FromMilliseconds(400));
            await ReloadAsync();
        }
        finally
        {
            SendNowButton.IsEnabled = true;
        }
    }

    private async void RetryFailedButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null || !OutboxAccess.CanCommand(_session.Role, _hiddenAdminAccess))
            return;
        // Every retry-all, clear or single-operation command ends in ReloadAsync, which also
        // raises CountersChanged.
        await Outbox().RetryAllFailedAsync(_session);
        await ReloadAsync();
    }

    private async void ClearSentButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null || !OutboxAccess.CanCommand(_session.Role, _hiddenAdminAccess))
            return;
        await Outbox().ClearSentAsync(_session);
        await ReloadAsync();
    }

    /// <summary>
    /// Refresh has no permission check; ReloadAsync itself only needs a session.
    /// </summary>
    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

    private void BackButton_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Gate for per-card commands. It fails when there is no session, the role lacks command
    /// rights, or the sender is not a Button whose Tag is a string id. On failure operationId is an
    /// empty string.
    /// </summary>
    private bool CanCommand(object sender, out string operationId)
    {
        operationId = string.Empty;
        if (_session is null || !OutboxAccess.CanCommand(_session.Role, _hiddenAdminAccess))
            return false;
        if (sender is not Button { Tag: string id })
            return false;
        operationId = id;
        return true;
    }

    /// <summary>
    /// Each call reads the coordinator from the running App instance, so the page keeps no
    /// reference to it.
    /// </summary>
    private static OutboxCoordinator Outbox()
    {
        return ((App)Microsoft.UI.Xaml.Application.Current).Outbox;
    }

    /// <summary>
    /// The cast throws if the resource key is absent or not a SolidColorBrush.
    /// </summary>
    private static SolidColorBrush Brush(string key)
        => (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources[key];
}

/// <summary>
/// Navigation payload for OutboxPage; OnNavigatedTo reads it from the navigation parameter.
/// </summary>
public sealed class OutboxParameter
{
    /// <summary>
    /// The hidden admin flag defaults to false and is passed to every OutboxAccess check on the
    /// page.
    /// </summary>
    public OutboxParameter(AuthSession session, bool hiddenAdminAccess = false)
    {
        Session = session;
        HiddenAdminAccess = hiddenAdminAccess;
    }

    public AuthSession Session { get; }
    public bool HiddenAdminAccess { get; }
}
