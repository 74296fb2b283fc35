/*
 * Drives the home dashboard page: the role label, network and telephony (ATS) status, up to three
 * active tasks, and the stock shortages that only Admin sessions see. OnNavigatedTo takes the
 * AuthSession from the navigation parameter and first renders empty states. If a session is
 * present, it starts the ATS health check without awaiting it and awaits the dashboard load; the
 * sync button repeats the same sequence. Both share one cancellation source, which is replaced on
 * each load and cancelled when the page is left. A successful remote load starts a background
 * offline prefetch and, once per process, an update prompt. Clickable items raise
 * NavigationRequested with a string tag, and the subscriber does the routing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FuneralCRM.Application.Ats;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Home;
using FuneralCRM.Domain.Ats;
using FuneralCRM.Domain.Home;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Windows.Networking.Connectivity;

namespace FuneralCRM.WinUI;

public sealed partial class HomePage : Page
{
    /// <summary>
    /// Stays null when the navigation parameter is not an AuthSession; no loading is started then.
    /// </summary>
    private AuthSession? _session;
    /// <summary>
    /// One source is shared by the ATS check, the dashboard load and the prefetch of the current
    /// load; replacing it lets an older run notice cancellation and leave the UI alone.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;
    /// <summary>
    /// Static, so all HomePage instances share it for the life of the process; the update prompt is
    /// shown at most once even when the page is recreated.
    /// </summary>
    private static bool _updateChecked;

    public HomePage()
    {
        InitializeComponent();
        // Must run after InitializeComponent, because the named card grids exist only from that
        // point.
        KeepProportions(HeroCatalog, HeroServices, HeroDispatch, HeroOrders);
    }

    // Высота карточек следует за их шириной, в пределах 176–232.
    private static void KeepProportions(params Grid[] cards)
    {
        foreach (var card in cards)
        {
            card.SizeChanged += (sender, args) =>
            {
                if (sender is not Grid grid) return;
                // Worked examples: width 920 gives 920 / 4.6 = 200; width 600 gives 130.4, raised
                // to 176; width 1200 gives about 260.9, capped at 232.
                var height = Math.Clamp(args.NewSize.Width / 4.6, 176, 232);
                // NaN means no explicit Height has been set yet; the 0.5 tolerance skips
                // re-assigning for sub-pixel changes, which would trigger needless layout passes.
                if (double.IsNaN(grid.Height) || Math.Abs(grid.Height - height) > 0.5)
                    grid.Height = height;
            };
        }
    }

    /// <summary>
    /// The tags raised are "Tasks", "Stock", "Task:{id}" and "Stock:{productId}", plus any string
    /// Tag on a button wired to RouteButton_Click.
    /// </summary>
    public event EventHandler<HomeNavigationRequestedEventArgs>? NavigationRequested;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _session = e.Parameter as AuthSession;
        // Without a session the enum's default value is passed, so the label depends on which role
        // that value maps to in RoleLabel.
        RoleText.Text = RoleLabel(_session?.Role ?? default);
        // The stock section is shown only for Admin; a null session compares unequal and so hides
        // it.
        StockSection.Visibility = _session?.Role == FuneralCRM.Domain.Security.UserRole.Admin
            ? Visibility.Visible : Visibility.Collapsed;
        RefreshConnectivity();
        // Clearing both lists first means data from an earlier visit never shows while the new
        // load is pending.
        RenderTasks([]);
        RenderStock([]);

        if (_session is not null)
        {
            // Stops work still running from an earlier navigation before a fresh source replaces
            // it.
            _loadCancellation?.Cancel();
            _loadCancellation = new CancellationTokenSource();
            // Runs concurrently with the dashboard load; RefreshGoIpAsync catches its own
            // exceptions, so discarding the task loses nothing.
            _ = RefreshGoIpAsync(_loadCancellation.Token);
            await LoadDashboardAsync(_loadCancellation.Token);
        }
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Cancel comes before Dispose so that pending awaits observe cancellation and skip their
        // UI updates once the page is gone.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = null;
        base.OnNavigatedFrom(e);
    }

    private void RefreshConnectivity()
    {
        var profile = NetworkInformation.GetInternetConnectionProfile();
        // A null profile (no connection) compares unequal and counts as offline; only full
        // internet access counts as online.
        var online = profile?.GetNetworkConnectivityLevel() == NetworkConnectivityLevel.InternetAccess;
        OnlineDot.Fill = online ? OnlineBrush : OfflineBrush;
        OnlineText.Text = online ? "Онлайн" : "Офлайн";
        VpsText.Text = online ? "Сеть есть" : "Нет сети";
        // This is a placeholder until RefreshGoIpAsync writes the real ATS state.
        GoIpText.Text = "Проверка";
    }

    /// <summary>
    /// Steps: load the ATS settings, then show "no data" on an error or "off" when disabled,
    /// otherwise run a health check against AsteriskBaseUrl. The cancellation check after each
    /// await keeps a superseded run from overwriting newer text.
    /// </summary>
    private async Task RefreshGoIpAsync(CancellationToken cancellationToken)
    {
        if (_session is null) return;
        try
        {
            var coordinator = ((App)Microsoft.UI.Xaml.Application.Current).CreateAtsSettingsCoordinator();
            var loaded = await coordinator.LoadAsync(_session, cancellationToken);
            if (cancellationToken.IsCancellationRequested) return;
            if (loaded.ErrorMessage is not null)
            {
                GoIpText.Text = "Нет данных";
                GoIpText.Foreground = OfflineBrush;
                return;
            }
            if (!loaded.Settings.Enabled)
            {
                GoIpText.Text = "Выключена";
                return;
            }
            var status = await coordinator.CheckHealthAsync(loaded.Settings.AsteriskBaseUrl, cancellationToken);
            if (cancellationToken.IsCancellationRequested) return;
            // The tile text comes from AtsHealthRules, and the colour follows status.Ok.
            GoIpText.Text = AtsHealthRules.Tile(status);
            GoIpText.Foreground = status.Ok ? OnlineBrush : OfflineBrush;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // Any failure other than cancellation, including one from the settings load, shows
            // "server not responding" in red.
            GoIpText.Text = "Сервер не отвечает";
            GoIpText.Foreground = OfflineBrush;
        }
    }

    private void RouteButton_Click(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag is a string raise navigation; the property pattern silently
        // ignores everything else.
        if (sender is Button { Tag: string tag })
            NavigationRequested?.Invoke(this, new HomeNavigationRequestedEventArgs(tag));
    }

    private async void SyncButton_Click(object sender, RoutedEventArgs e)
    {
        // Connectivity and the status text are refreshed even without a session, then the method
        // stops before any remote call.
        RefreshConnectivity();
        LastSyncText.Text = "ожидание синхронизации";
        if (_session is null) return;
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        // The previous source is cancelled and disposed, so its ATS check, load and prefetch all
        // stop before new work begins.
        _loadCancellation = new CancellationTokenSource();
        _ = RefreshGoIpAsync(_loadCancellation.Token);
        await LoadDashboardAsync(_loadCancellation.Token);
    }

    // После успешной синхронизации в фоне заранее забираем данные для работы
    // офлайн: каталог товаров и заказы.
    private void PrefetchForOffline()
    {
        // Session and token are captured into locals so the background task does not read fields
        // that a later load or navigation may replace. The task only logs and never touches UI
        // elements, since it runs off the UI thread. Without a current source it uses
        // CancellationToken.None and cannot be cancelled.
        if (_session is null) return;
        var session = _session;
        var token = _loadCancellation?.Token ?? CancellationToken.None;
        _ = Task.Run(async () =>
        {
            try
            {
                var result = await ((App)Microsoft.UI.Xaml.Application.Current)
                    .CreateOfflinePrefetchCoordinator()
                    .RunAsync(session, token);
                UiDiagnostics.Write($"offline prefetch: catalog={result.CatalogSaved}, " +
                                    $"orders={result.OrdersSaved}, failed={result.OrdersFailed}");
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                UiDiagnostics.Write("offline prefetch failed: " + exception.Message);
            }
        }, token);
    }

    private void TasksButton_Click(object sender, RoutedEventArgs e) =>
        NavigationRequested?.Invoke(this, new HomeNavigationRequestedEventArgs("Tasks"));

    private void StockButton_Click(object sender, RoutedEventArgs e) =>
        NavigationRequested?.Invoke(this, new HomeNavigationRequestedEventArgs("Stock"));

    private async Task LoadDashboardAsync(CancellationToken cancellationToken)
    {
        // Disabling the button stops the user from starting overlapping loads; "..." marks the
        // sync tile as busy.
        SyncButton.IsEnabled = false;
        SyncValueText.Text = "...";
        SyncErrorText.Visibility = Visibility.Collapsed;
        try
        {
            var result = await ((App)Microsoft.UI.Xaml.Application.Current)
                .CreateHomeDashboardCoordinator()
                .LoadAsync(_session, cancellationToken);
            // A load that was cancelled mid-way must not render, because a newer load or a page
            // exit now owns the UI.
            if (cancellationToken.IsCancellationRequested) return;
            RenderTasks(result.Snapshot.ActiveTasks);
            RenderStock(result.Snapshot.StockShortages);
            NotificationCountText.Text = result.Snapshot.ActiveTasks.Count.ToString();
            // Remote means fresh data ("synchronised 3 min ago"); any other source is a saved
            // snapshot ("saved 05.03, 14:30"), and the sync tile shows "--".
            LastSyncText.Text = result.Source == HomeDashboardSource.Remote
                ? "синхронизировано " + FormatRelativeTime(result.Snapshot.SynchronizedAtUtc)
                : "сохранено " + FormatRelativeTime(result.Snapshot.SynchronizedAtUtc);
            SyncValueText.Text = result.Source == HomeDashboardSource.Remote ? "OK" : "--";
            SyncErrorText.Text = result.ErrorMessage ?? string.Empty;
            // An error message can come with a usable snapshot, so it is shown alongside the data
            // and not in its place.
            SyncErrorText.Visibility = string.IsNullOrWhiteSpace(result.ErrorMessage)
                ? Visibility.Collapsed
                : Visibility.Visible;
            // Подгрузка для офлайн-работы идёт в фоне и не блокирует экран.
            if (result.Source == HomeDashboardSource.Remote)
            {
                PrefetchForOffline();
                if (!_updateChecked)
                {
                    // The flag is set before awaiting, so a second load finishing while the prompt
                    // is open does not prompt again.
                    _updateChecked = true;
                    await AppUpdatePrompt.CheckAsync(XamlRoot, _session);
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        finally
        {
            // When cancelled, the button is left alone because a newer load has already disabled
            // it and will re-enable it, or the page is gone.
            if (!cancellationToken.IsCancellationRequested)
                SyncButton.IsEnabled = true;
        }
    }

    private void RenderTasks(IReadOnlyList<HomeTask> tasks)
    {
        TasksPanel.Children.Clear();
        if (tasks.Count == 0)
        {
            TasksPanel.Children.Add(CreateEmptyState(
                "Активных задач пока нет",
                "После синхронизации здесь появятся ближайшие задачи"));
            return;
        }

        // Only the first three tasks are shown, in the order the snapshot gives them; each button
        // carries a "Task:{id}" tag for RouteButton_Click.
        foreach (var task in tasks.Take(3))
        {
            var button = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(16, 13, 16, 13),
                Background = new SolidColorBrush(Microsoft.UI.Colors.White),
                BorderBrush = ResourceBrush("BorderBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Tag = $"Task:{task.Id}"
            };
            button.Click += RouteButton_Click;

            var content = new Grid { ColumnSpacing = 12 };
            // Three columns: icon (auto), text (fills the rest), chevron (auto). The icon takes
            // the default column 0 without an explicit SetColumn.
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.Children.Add(new FontIcon
            {
                Glyph = "\uE9D5",
                FontSize = 24,
                Foreground = ResourceBrush("PrimaryBrush"),
                VerticalAlignment = VerticalAlignment.Center
            });
            var textPanel = new StackPanel { Spacing = 2 };
            Grid.SetColumn(textPanel, 1);
            textPanel.Children.Add(new TextBlock
            {
                Text = task.Title,
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            textPanel.Children.Add(new TextBlock
            {
                Text = TaskDetails(task),
                Foreground = ResourceBrush("MutedBrush"),
                TextWrapping = TextWrapping.Wrap
            });
            content.Children.Add(textPanel);
            var chevron = new FontIcon
            {
                Glyph = "\uE76C",
                FontSize = 20,
                Foreground = ResourceBrush("PrimaryBrush"),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(chevron, 2);
            content.Children.Add(chevron);
            button.Content = content;
            TasksPanel.Children.Add(button);
        }
    }

    private void RenderStock(IReadOnlyList<HomeStockItem> items)
    {
        StockPanel.Children.Clear();
        if (items.Count == 0)
        {
            StockPanel.Children.Add(CreateEmptyState("Дефицита нет", "Нулевых и отрицательных остатков не найдено"));
            return;
        }

        // Unlike tasks, every shortage is rendered; each one is a fixed 220-wide tile tagged
        // "Stock:{productId}".
        foreach (var item in items)
        {
            var button = new Button
            {
                Width = 220,
                MinHeight = 108,
                Padding = new Thickness(12),
                Background = new SolidColorBrush(Microsoft.UI.Colors.White),
                BorderBrush = ResourceBrush("BorderBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Tag = $"Stock:{item.ProductId}",
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            button.Click += RouteButton_Click;
            var content = new Grid { ColumnSpacing = 10 };
            // The 62-unit column holds the 58-wide image or placeholder icon with a little slack.
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.Children.Add(CreateStockImage(item));
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 3 };
            Grid.SetColumn(text, 1);
            text.Children.Add(new TextBlock { Text = item.Name, FontWeight = FontWeights.SemiBold, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis });
            text.Children.Add(new TextBlock { Text = $"{item.Quantity} шт", FontSize = 18, FontWeight = FontWeights.Bold, Foreground = OfflineBrush });
            // Negative quantities read "minus in stock"; anything else, which per the empty-state
            // text means zero, reads "not in stock".
            text.Children.Add(new TextBlock { Text = item.Quantity < 0 ? "Минус на складе" : "Нет в наличии", FontSize = 12, Foreground = ResourceBrush("MutedBrush") });
            content.Children.Add(text);
            button.Content = content;
            StockPanel.Children.Add(button);
        }
    }

    private FrameworkElement CreateStockImage(HomeStockItem item)
    {
        // Only an absolute URI is loaded as an image; null, relative or malformed URLs fall
        // through to an icon of the same 58×72 size, so the tiles keep one layout.
        if (Uri.TryCreate(item.CoverUrl, UriKind.Absolute, out var uri))
            return new Image
            {
                Width = 58,
                Height = 72,
                Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
                Source = new BitmapImage(uri)
            };
        return new FontIcon
        {
            Width = 58,
            Height = 72,
            Glyph = "\uE7B8",
            FontSize = 30,
            Foreground = ResourceBrush("PrimaryBrush")
        };
    }

    /// <summary>
    /// Shared by both lists; the same card styling is used for "no tasks" and "no shortages".
    /// </summary>
    private static Border CreateEmptyState(string title, string subtitle)
    {
        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold });
        text.Children.Add(new TextBlock
        {
            Text = subtitle,
            Foreground = ResourceBrush("MutedBrush"),
            TextWrapping = TextWrapping.Wrap
        });
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        content.Children.Add(new FontIcon { Glyph = "\uE9D5", FontSize = 24, Foreground = ResourceBrush("PrimaryBrush") });
        content.Children.Add(text);
        return new Border
        {
            Padding = new Thickness(16),
            Background = new SolidColorBrush(Microsoft.UI.Colors.White),
            BorderBrush = ResourceBrush("BorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = content
        };
    }

    private static string TaskDetails(HomeTask task)
    {
        // The due time is converted with BusinessTime.ToBusiness before formatting, e.g. "05.03,
        // 14:30"; without a due date the text reads "no deadline".
        var due = task.DueAt is { } value
            ? FuneralCRM.Domain.Time.BusinessTime.ToBusiness(value).ToString("dd.MM, HH:mm")
            : "без срока";
        // The assignee is prefixed with a " · " separator only when it is not blank.
        return string.IsNullOrWhiteSpace(task.Assignee) ? due : task.Assignee + " · " + due;
    }

    private static string FormatRelativeTime(DateTimeOffset timestamp)
    {
        // Under a minute gives "just now"; under an hour gives whole minutes, e.g. 150 s gives "2
        // min ago". Anything older gives the absolute local date and time. A future timestamp has
        // a negative age and reads "just now".
        var age = DateTimeOffset.UtcNow - timestamp.ToUniversalTime();
        if (age.TotalMinutes < 1)
            return "только что";
        if (age.TotalHours < 1)
            return $"{Math.Max(1, (int)age.TotalMinutes)} мин назад";
        return timestamp.ToLocalTime().ToString("dd.MM, HH:mm");
    }

    /// <summary>
    /// The resource under the key must be a SolidColorBrush, otherwise the cast throws.
    /// </summary>
    private static SolidColorBrush ResourceBrush(string key) => (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources[key];
    /// <summary>
    /// These static brushes are shared by every page instance: green for online/OK states, red for
    /// offline, errors and shortage quantities.
    /// </summary>
    private static readonly SolidColorBrush OnlineBrush = new(Microsoft.UI.ColorHelper.FromArgb(255, 0x29, 0xB8, 0x3F));
    private static readonly SolidColorBrush OfflineBrush = new(Microsoft.UI.ColorHelper.FromArgb(255, 0xE5, 0x39, 0x35));
    /// <summary>
    /// Roles not listed map to the generic "User" label.
    /// </summary>
    private static string RoleLabel(FuneralCRM.Domain.Security.UserRole role) => role switch
    {
        FuneralCRM.Domain.Security.UserRole.Admin => "Администратор",
        FuneralCRM.Domain.Security.UserRole.Manager => "Менеджер",
        FuneralCRM.Domain.Security.UserRole.Employee => "Сотрудник",
        FuneralCRM.Domain.Security.UserRole.Worker => "Работник",
        _ => "Пользователь"
    };
}
