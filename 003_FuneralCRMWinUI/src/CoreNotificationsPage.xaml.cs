/*
 * Shows the tenant's notifications from the core API on a page built entirely in code, and lets
 * the user open one or mark every unread one as read. Navigating to the page stores the
 * PresentationContext and starts ReloadAsync. Each reload replaces a shared
 * CancellationTokenSource, so only the newest load renders its result or its error. Opening a row
 * or reading all sends PATCH requests, then raises TaskRequested or OrderRequested, or reloads.
 * The active flag is cleared on navigating away, so late async results stop touching the page.
 */
using System.Net.Http;
using System.Text.Json;
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Application.Presentation;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;

namespace FuneralCRM.WinUI;

/// <summary>Core notification list — the foreground replacement for system push.</summary>
public sealed partial class CoreNotificationsPage : Page
{
    /// <summary>
    /// Status line for loading, empty and error text.
    /// </summary>
    private readonly TextBlock state = new() { FontSize = 14, TextWrapping = TextWrapping.Wrap };
    private readonly StackPanel rows = new() { Spacing = 8 };
    /// <summary>
    /// Stays hidden until Render finds at least one unread item.
    /// </summary>
    private readonly Button readAll = new() { Content = "Отметить все прочитанными", Visibility = Visibility.Collapsed };
    private PresentationContext? context;
    private IReadOnlyList<CoreNotification> items = [];
    /// <summary>
    /// Source for the reload in flight. Each ReloadAsync replaces it, and OnNavigatedFrom cancels
    /// and disposes it.
    /// </summary>
    private CancellationTokenSource? load;
    /// <summary>
    /// True between OnNavigatedTo and OnNavigatedFrom. Async continuations check it before writing
    /// to the page.
    /// </summary>
    private bool active;

    public event EventHandler? BackRequested;
    public event Action<string>? TaskRequested;
    public event Action<long>? OrderRequested;
    public event Action<int>? UnreadChanged;

    /// <summary>
    /// CoreClient and CoreIds are reached through the running App instance.
    /// </summary>
    private static App Host => (App)global::Microsoft.UI.Xaml.Application.Current;

    public CoreNotificationsPage()
    {
        // The top grid has four columns: back, title, read-all and refresh. The star-width title
        // column takes the remaining space.
        StackPanel page = new() { MaxWidth = 1120, Padding = new Thickness(24, 20, 24, 20), Spacing = 14 };
        Grid top = new() { ColumnSpacing = 14 };
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Button back = new()
        {
            Width = 48, Height = 48, Padding = new Thickness(0),
            Content = new FontIcon { Glyph = "\uE72B", FontSize = 22 },
        };
        ToolTipService.SetToolTip(back, "Назад");
        back.Click += (_, _) => BackRequested?.Invoke(this, EventArgs.Empty);
        top.Children.Add(back);
        TextBlock title = new() { Text = "Уведомления", FontSize = 24, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(title, 1);
        top.Children.Add(title);
        readAll.VerticalAlignment = VerticalAlignment.Center;
        readAll.Click += async (_, _) => await ReadAllAsync();
        AutomationProperties.SetAutomationId(readAll, "core-notifications-read-all");
        Grid.SetColumn(readAll, 2);
        top.Children.Add(readAll);
        Button refresh = new()
        {
            Width = 48, Height = 48, Padding = new Thickness(0),
            Content = new FontIcon { Glyph = "\uE72C", FontSize = 22 },
        };
        ToolTipService.SetToolTip(refresh, "Обновить");
        refresh.Click += async (_, _) => await ReloadAsync();
        Grid.SetColumn(refresh, 3);
        top.Children.Add(refresh);
        page.Children.Add(top);
        page.Children.Add(state);
        page.Children.Add(rows);
        page.Children.Add(new TextBlock
        {
            Text = "В Windows-версии push не используются: новые назначения и напоминания видны здесь.",
            FontSize = 12, TextWrapping = TextWrapping.Wrap, Opacity = 0.7,
        });
        Content = new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        active = true;
        // If the parameter is not a PresentationContext, context is null. ReloadAsync, OpenAsync
        // and ReadAllAsync then return at once and the page stays empty.
        context = e.Parameter as PresentationContext;
        await ReloadAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        active = false;
        // Stops the pending list request. Clearing active first makes any OpenAsync or
        // ReadAllAsync still running skip its UI updates.
        load?.Cancel();
        load?.Dispose();
        load = null;
        base.OnNavigatedFrom(e);
    }

    private async System.Threading.Tasks.Task ReloadAsync()
    {
        if (context == null) return;
        // A newer reload supersedes the older one. The load != next checks below then discard the
        // older result.
        load?.Cancel();
        load?.Dispose();
        CancellationTokenSource next = new();
        load = next;
        state.Text = "Загружаем…";
        Render();
        try
        {
            CoreSnapshot snapshot = await Host.CoreClient.Session.SnapshotAsync(next.Token);
            // Any exception from Validate lands in the catch below, the same as a failed request.
            context.Validate(snapshot);
            items = CoreNotifications.FromArray(await Host.CoreClient.RequestAsync<JsonElement>(
                CoreNotifications.ListPath(snapshot.TenantId), HttpMethod.Get, ct: next.Token));
            // Bails out if the page was left or another reload started while awaiting.
            if (!active || load != next) return;
            Render();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            if (!active || load != next) return;
            // Render is not called on this path, so rows already drawn stay on screen and
            // UnreadChanged is not raised.
            items = [];
            state.Text = CoreNotifications.ReadAllFailure(ex);
            readAll.Visibility = Visibility.Collapsed;
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Rebuilds every row from items. For example, 3 unread gives the label "(3)" and a visible
    /// button, while 0 unread collapses it. Listeners get the count on each render.
    /// </summary>
    private void Render()
    {
        rows.Children.Clear();
        int unread = CoreNotifications.UnreadCount(items);
        readAll.Content = $"Отметить все прочитанными ({unread})";
        readAll.Visibility = unread > 0 ? Visibility.Visible : Visibility.Collapsed;
        state.Text = items.Count == 0 ? "Уведомлений нет" : "";
        foreach (CoreNotification item in items) rows.Children.Add(Row(item));
        UnreadChanged?.Invoke(unread);
    }

    /// <summary>
    /// Each notification becomes a full-width button. The title is semibold when unread, and a red
    /// dot with a label fills the second column only for unread items.
    /// </summary>
    private Button Row(CoreNotification n)
    {
        Grid grid = new() { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        StackPanel texts = new() { Spacing = 2 };
        texts.Children.Add(new TextBlock
        {
            Text = n.Title, FontSize = 16,
            FontWeight = n.IsUnread ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap,
        });
        texts.Children.Add(new TextBlock { Text = CoreNotifications.Subtitle(n), FontSize = 12, Opacity = 0.7 });
        grid.Children.Add(texts);
        if (n.IsUnread)
        {
            StackPanel dot = new() { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            SolidColorBrush red = new(global::Microsoft.UI.ColorHelper.FromArgb(255, 220, 38, 38));
            dot.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = red, VerticalAlignment = VerticalAlignment.Center });
            dot.Children.Add(new TextBlock { Text = "Новое", FontSize = 12, Foreground = red });
            Grid.SetColumn(dot, 1);
            grid.Children.Add(dot);
        }
        Button button = new()
        {
            Content = grid,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(12),
        };
        // The screen-reader name carries the read state, since the dot is visual only.
        AutomationProperties.SetName(button, n.Title + (n.IsUnread ? ", не прочитано" : ", прочитано"));
        button.Click += async (_, _) => await OpenAsync(n);
        return button;
    }

    private async System.Threading.Tasks.Task OpenAsync(CoreNotification n)
    {
        if (context == null) return;
        try
        {
            // No cancellation token is passed, so leaving the page does not stop this request; the
            // active checks guard the UI instead.
            CoreSnapshot snapshot = await Host.CoreClient.Session.SnapshotAsync();
            context.Validate(snapshot);
            if (n.IsUnread)
            {
                // A CoreApiException from marking read is ignored, so the user still reaches the
                // target. Other exceptions fall to the outer catch.
                try
                {
                    await Host.CoreClient.RequestAsync<JsonElement>(
                        CoreNotifications.ItemPath(snapshot.TenantId, n.Id), HttpMethod.Patch,
                        CoreNotifications.MarkReadPayload(), snapshot);
                }
                catch (CoreApiException) { }
            }
            if (!active) return;
            switch (n.Target)
            {
                case CoreNotificationTarget.Task:
                    TaskRequested?.Invoke(n.TaskId);
                    break;
                case CoreNotificationTarget.Order:
                    // The core order id is mapped to a local long id within the user and tenant
                    // scope. If there is no mapping, the list reloads instead of navigating.
                    IReadOnlyDictionary<string, long> orders = await Host.CoreIds.MapAsync(
                        new CoreDataScope(snapshot.Credentials.User.Id, snapshot.TenantId),
                        "orders", [n.OrderId], CancellationToken.None);
                    if (active && orders.TryGetValue(n.OrderId, out long orderId))
                        OrderRequested?.Invoke(orderId);
                    else
                        await ReloadAsync();
                    break;
                default:
                    // For any other target, reloading is the only action, so the row shows its new
                    // read state.
                    await ReloadAsync();
                    break;
            }
        }
        catch (Exception)
        {
            if (active) state.Text = "Не удалось открыть уведомление. Обновите список.";
        }
    }

    private async System.Threading.Tasks.Task ReadAllAsync()
    {
        if (context == null) return;
        // Disabled while requests run so a second click cannot start a parallel pass.
        readAll.IsEnabled = false;
        string? failure = null;
        try
        {
            CoreSnapshot snapshot = await Host.CoreClient.Session.SnapshotAsync();
            context.Validate(snapshot);
            // ToList takes the unread set before any await. PATCHes go one at a time, and the
            // first failure stops the rest.
            foreach (CoreNotification item in items.Where(i => i.IsUnread).ToList())
            {
                await Host.CoreClient.RequestAsync<JsonElement>(
                    CoreNotifications.ItemPath(snapshot.TenantId, item.Id), HttpMethod.Patch,
                    CoreNotifications.MarkReadPayload(), snapshot);
            }
        }
        catch (Exception ex)
        {
            // The message is kept instead of shown now, because ReloadAsync resets the status
            // text.
            failure = CoreNotifications.ReadAllFailure(ex);
        }
        finally
        {
            readAll.IsEnabled = true;
        }
        // Reloads even after a failure, so items marked before the error show as read.
        await ReloadAsync();
        // Written after the reload so its status text does not overwrite the failure.
        if (active && failure != null) state.Text = failure;
    }
}
