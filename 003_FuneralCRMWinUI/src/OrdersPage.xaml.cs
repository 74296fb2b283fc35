/*
 * Shows a filterable list of order cards and reloads it from one of two sources, chosen by the
 * navigation parameter. A PresentationContext routes loading through CoreReads. An AuthSession
 * routes it through an orders coordinator, which first shows a cached snapshot and then a fresh
 * one, and through the Outbox, which marks orders still waiting to upload. RenderFilters and
 * RenderOrders rebuild their panels from the page's snapshot, filter and search text on every
 * change. Both load paths share one cancellation source and the _pageActive flag, so results that
 * arrive after the page is left or a newer reload has started are dropped. Back and card clicks
 * are raised as events for the host to handle.
 */
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Orders;
using FuneralCRM.Application.Presentation;
using FuneralCRM.Domain.Orders;
using FuneralCRM.Domain.Security;
using FuneralCRM.Domain.Time;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System.Globalization;

namespace FuneralCRM.WinUI;

public sealed partial class OrdersPage : Page
{
    private static readonly CultureInfo RussianCulture = CultureInfo.GetCultureInfo("ru-RU");
    /// <summary>
    /// Colour used for a non-zero remaining balance on confirmed order cards.
    /// </summary>
    private readonly SolidColorBrush _red = new(ColorHelper.FromArgb(255, 229, 57, 53));
    private AuthSession? _session;
    private PresentationContext? _coreContext;
    private OrdersReadSnapshot? _coreSnapshot;
    private OrdersSnapshot? _snapshot;
    private OrdersFilter _filter;
    /// <summary>
    /// Shared by both reload paths, so starting either one cancels whichever load is still running.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;
    /// <summary>
    /// Ids of orders with changes still queued in the Outbox; filled only in session mode and used
    /// to show the "awaiting upload" badge.
    /// </summary>
    private IReadOnlySet<long> _pendingUpload = new HashSet<long>();
    /// <summary>
    /// Set on navigation in and cleared on navigation out; async continuations check it before
    /// touching the UI.
    /// </summary>
    private bool _pageActive;

    public OrdersPage()
    {
        InitializeComponent();
    }

    public event EventHandler? BackRequested;
    public event Action<long>? OrderRequested;

    /// <summary>
    /// Resets all per-visit state before reading the parameter, so nothing carries over from an
    /// earlier visit.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _pageActive = true;
        _session = null;
        _coreContext = null;
        _snapshot = null;
        _coreSnapshot = null;
        _pendingUpload = new HashSet<long>();
        // Only the cast that matches the parameter's runtime type yields a value; if neither
        // matches, ReloadAsync reports that no session is available.
        _session = e.Parameter as AuthSession;
        _coreContext = e.Parameter as PresentationContext;
        // The role comes from the core context first, then the session; with neither it is
        // UserRole.Unknown.
        _filter = OrdersProjection.DefaultFilter(_coreContext?.Role ?? _session?.Role ?? UserRole.Unknown);
        RenderFilters();
        await ReloadAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _pageActive = false;
        _coreSnapshot = null;
        _snapshot = null;
        base.OnNavigatedFrom(e);
    }

    /// <summary>
    /// Core mode takes priority: if a PresentationContext was passed, the session path is never
    /// used.
    /// </summary>
    private async Task ReloadAsync()
    {
        if (_coreContext is not null)
        {
            await ReloadCoreAsync();
            return;
        }
        if (_session is null)
        {
            StateText.Text = "Сессия пользователя недоступна.";
            return;
        }
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var token = _loadCancellation.Token;
        RefreshButton.IsEnabled = false;
        StateText.Text = "Загрузка заказов...";
        try
        {
            var coordinator = ((App)Microsoft.UI.Xaml.Application.Current).CreateOrdersCoordinator();
            // The cached snapshot is shown straight away so the list is not empty while the
            // network load runs.
            var cached = await coordinator.CachedAsync(_session, _loadCancellation.Token);
            // Every condition is checked again after the await, because navigation or another
            // reload may have happened in the meantime.
            if (_coreContext is null && _pageActive && cached is not null && !_loadCancellation.IsCancellationRequested)
            {
                _snapshot = cached;
                StateText.Text = "Показаны сохранённые заказы, идёт обновление...";
                RenderOrders();
            }
            var result = await coordinator.LoadAsync(_session, token);
            // The fresh result is dropped if the page switched to core mode or was left during the
            // load.
            if (_coreContext is not null || !_pageActive)
            {
                return;
            }
            _snapshot = result.Snapshot;
            _pendingUpload = await ((App)Microsoft.UI.Xaml.Application.Current).Outbox
                .PendingOrderIdsAsync(_session, _loadCancellation.Token);
            // A load error message replaces the status text; otherwise it shows the local sync
            // time, e.g. "Обновлено 05.03, 14:20".
            StateText.Text = result.ErrorMessage
                ?? $"Обновлено {result.Snapshot.SynchronizedAtUtc.ToLocalTime():dd.MM, HH:mm}";
            RenderOrders();
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // The button stays disabled while the current cancellation source is cancelled, so a
            // reload that was superseded does not re-enable it early.
            if (!_loadCancellation.IsCancellationRequested)
            {
                RefreshButton.IsEnabled = true;
            }
        }
    }

    private async Task ReloadCoreAsync()
    {
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        // A local copy of the new source lets later checks tell whether this call is still the
        // newest reload.
        var cancellation = _loadCancellation = new CancellationTokenSource();
        // The old snapshot and cards are cleared before loading, so no stale data is visible while
        // the request runs.
        _coreSnapshot = null;
        OrdersPanel.Children.Clear();
        RefreshButton.IsEnabled = false;
        try
        {
            var snapshot = await ((App)Microsoft.UI.Xaml.Application.Current).CoreReads
                .OrdersAsync(_coreContext!, cancellation.Token);
            // The result is applied only if the page is still active, no newer reload has replaced
            // this source, and this source was not cancelled.
            if (!_pageActive || !ReferenceEquals(_loadCancellation, cancellation) || cancellation.IsCancellationRequested)
            {
                return;
            }
            _coreSnapshot = snapshot;
            StateText.Text = "Просмотр заказов. Карточки и изменение будут подключены на следующем этапе.";
            RenderOrders();
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            if (!_pageActive || !ReferenceEquals(_loadCancellation, cancellation) || cancellation.IsCancellationRequested)
            {
                return;
            }
            _coreSnapshot = null;
            OrdersPanel.Children.Clear();
            StateText.Text = "Не удалось проверить доступ и загрузить заказы. Повторите вход или обновление.";
        }
        finally
        {
            if (_pageActive && ReferenceEquals(_loadCancellation, cancellation) && !cancellation.IsCancellationRequested)
            {
                RefreshButton.IsEnabled = true;
            }
        }
    }

    private void RenderFilters()
    {
        FiltersPanel.Children.Clear();
        var role = _coreContext?.Role ?? _session?.Role ?? UserRole.Unknown;
        // The admin gate is consulted only in session mode; in core mode adminOpen is always
        // false.
        var adminOpen = _coreContext is null && ((App)Microsoft.UI.Xaml.Application.Current).AdminGate.IsOpen(role);
        var filters = OrdersProjection.AvailableFilters(role, adminOpen);
        // If the current filter is not offered for this role, it falls back to Confirmed so that
        // one filter button is always highlighted.
        if (!filters.Contains(_filter))
        {
            _filter = OrdersFilter.Confirmed;
        }
        foreach (var filter in filters)
        {
            var button = new Button
            {
                Content = FilterTitle(filter),
                Tag = filter,
                MinWidth = 150,
                Background = filter == _filter ? Brush("PrimaryBrush") : new SolidColorBrush(Colors.White),
                Foreground = filter == _filter ? new SolidColorBrush(Colors.White) : Brush("PrimaryBrush")
            };
            button.Click += FilterButton_Click;
            FiltersPanel.Children.Add(button);
        }
        // The search box is shown only under the All filter.
        SearchBox.Visibility = _filter == OrdersFilter.All ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RenderOrders()
    {
        OrdersPanel.Children.Clear();
        // Core mode renders OrderReadItem values selected by the core snapshot; with no snapshot
        // yet, the sequence is empty and the "no orders" text is shown.
        if (_coreContext is not null)
        {
            foreach (var order in _coreSnapshot?.Select(_filter, SearchBox.Text, DateTimeOffset.Now)
                ?? Array.Empty<OrderReadItem>())
            {
                OrdersPanel.Children.Add(CreateOrderCard(order));
            }
            if (OrdersPanel.Children.Count == 0)
            {
                OrdersPanel.Children.Add(new TextBlock { Text = "Нет заказов", FontSize = 18 });
            }
            return;
        }
        if (_snapshot is null)
        {
            return;
        }
        // Session mode filters and searches through OrdersProjection, which also receives the
        // active order id and the current time.
        var orders = OrdersProjection.Apply(_snapshot.Orders, _filter,
            _snapshot.ActiveOrderId, SearchBox.Text, DateTimeOffset.Now);
        if (orders.Count == 0)
        {
            OrdersPanel.Children.Add(new TextBlock
            {
                Text = _filter == OrdersFilter.All && SearchBox.Text.Length > 0 ? "Ничего не найдено" : "Нет заказов",
                FontSize = 18,
                Margin = new Thickness(8, 24, 8, 24)
            });
            return;
        }
        foreach (var order in orders)
        {
            OrdersPanel.Children.Add(CreateOrderCard(order));
        }
    }

    /// <summary>
    /// Converts a session-mode list item into the read item shape so one card builder serves both
    /// modes. The paid amount is looked up in the snapshot by order id, and fields the list item
    /// lacks are passed as zero, null or false.
    /// </summary>
    private Button CreateOrderCard(OrderListItem order)
    {
        return CreateOrderCard(new OrderReadItem(order.Id, order.ClientName, order.ClientPhone,
            order.Address, order.DeceasedName, order.TotalPrice, _snapshot?.PaidByOrderId.GetValueOrDefault(order.Id),
            order.Status, order.CreatedAt, order.FarewellAt, order.ResponsibleName, 0, null,
            null, null, null, false, null));
    }

    private Button CreateOrderCard(OrderReadItem order)
    {
        var button = new Button
        {
            Tag = (long)order.Id,
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = new SolidColorBrush(Colors.White),
            BorderBrush = Brush("BorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8)
        };
        button.Click += OrderButton_Click;

        var grid = new Grid
        {
            MinHeight = 226,
            Background = new ImageBrush
            {
                ImageSource = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(
                    new Uri("ms-appx:///Assets/home_card_orders.jpg")),
                Stretch = Stretch.UniformToFill,
                Opacity = 0.22
            }
        };
        var content = new StackPanel
        {
            MaxWidth = 700,
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(20, 16, 20, 16),
            Spacing = 6
        };
        var title = OrderDetailsProjection.CardTitle(order.CreatedAt, order.DeceasedName);
        content.Children.Add(new TextBlock
        {
            Text = title,
            FontFamily = new FontFamily("Georgia"),
            FontSize = 24,
            FontWeight = FontWeights.Bold,
            Foreground = Brush("PrimaryBrush")
        });
        // The financial rights flag is read from the snapshot of the active mode; a missing
        // snapshot counts as no access because of the comparison with true.
        if ((_coreContext is not null ? _coreSnapshot?.CanSeeFinancials : _snapshot?.CanSeeFinancials) == true)
        {
            content.Children.Add(new TextBlock
            {
                Text = order.TotalPrice is null ? "Сумма недоступна" : Money(order.TotalPrice.Value),
                FontSize = 19,
                FontWeight = FontWeights.Bold,
                Foreground = Brush("PrimaryBrush")
            });
        }
        // The pending-upload badge exists only in session mode, since _pendingUpload is filled
        // only there.
        if (_coreContext is null && _pendingUpload.Contains(order.Id))
        {
            content.Children.Add(new Border
            {
                Background = Brush("MutedBrush"),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 3, 8, 3),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = new TextBlock
                {
                    Text = "Ожидает отправки",
                    Foreground = new SolidColorBrush(Colors.White),
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold
                }
            });
        }
        AddLine(content, "Клиент", order.ClientName);
        AddLine(content, "Адрес", order.Address);
        // The creation time is converted with BusinessTime before formatting, not with the
        // machine's local time zone.
        AddLine(content, "Создан", BusinessTime.ToBusiness(order.CreatedAt).ToString("dd.MM.yyyy, HH:mm"));
        AddLine(content, "Статус", StatusTitle(order.Status));
        AddLine(content, "Ответственный", order.ResponsibleName);
        // Paid and remaining amounts appear only for confirmed orders, matched case-insensitively,
        // and only with financial rights.
        if ((_coreContext is not null ? _coreSnapshot?.CanSeeFinancials : _snapshot?.CanSeeFinancials) == true
            && string.Equals(order.Status, "CONFIRMED", StringComparison.OrdinalIgnoreCase))
        {
            var paid = order.Paid;
            var remaining = order.Remaining;
            content.Children.Add(new TextBlock
            {
                Text = "Оплачено: " + (paid is null ? "недоступно" : Money(paid.Value))
                    + "    Остаток: " + (remaining is null ? "недоступно" : Money(remaining.Value)),
                FontWeight = FontWeights.SemiBold,
                Foreground = remaining is null ? Brush("PrimaryBrush")
                    : remaining.Value == 0 ? new SolidColorBrush(Colors.Green) : _red
            });
        }
        grid.Children.Add(content);
        button.Content = grid;
        return button;
    }

    /// <summary>
    /// Lines whose value is null, empty or whitespace are left out, so missing fields leave no
    /// empty labels.
    /// </summary>
    private static void AddLine(Panel panel, string label, string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            panel.Children.Add(new TextBlock
            {
                Text = label + ": " + value,
                FontSize = 15,
                TextWrapping = TextWrapping.Wrap
            });
        }
    }

    private void FilterButton_Click(object sender, RoutedEventArgs e)
    {
        // A filter click re-renders the filter buttons first, so the highlight and the search box
        // visibility match the new filter before the list is rebuilt.
        if (sender is Button { Tag: OrdersFilter filter })
        {
            _filter = filter;
            RenderFilters();
            RenderOrders();
        }
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        RenderOrders();
    }

    /// <summary>
    /// A refresh reruns the same dispatch as navigation, so it follows whichever mode the page is
    /// in.
    /// </summary>
    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await ReloadAsync();
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        BackRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OrderButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: long id })
        {
            OrderRequested?.Invoke(id);
        }
    }

    private static string FilterTitle(OrdersFilter filter)
    {
        return filter switch
        {
            OrdersFilter.All => "Все",
            OrdersFilter.New => "Новые",
            OrdersFilter.Active => "Активные",
            _ => "Подтверждённые"
        };
    }

    /// <summary>
    /// Matching ignores case, e.g. "confirmed" becomes "Подтверждён". Unknown statuses are shown as
    /// they are, and null is shown as a dash.
    /// </summary>
    private static string StatusTitle(string? status)
    {
        return status?.ToUpperInvariant() switch
        {
            "NEW" => "Новый",
            "CONFIRMED" => "Подтверждён",
            "DONE" => "Завершён",
            _ => status ?? "—"
        };
    }

    /// <summary>
    /// Returns the first space-separated token, e.g. "A B" gives "A"; null or blank input gives an
    /// empty string.
    /// </summary>
    private static string Surname(string? value)
    {
        return value?.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
    }

    /// <summary>
    /// Amounts are whole kopecks; formatting is delegated to Domain.Money.
    /// </summary>
    private static string Money(long kopecks)
    {
        return Domain.Money.Format(kopecks);
    }

    private static SolidColorBrush Brush(string key)
    {
        // The cast throws if the resource key is missing or is not a SolidColorBrush.
        return (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources[key];
    }
}
