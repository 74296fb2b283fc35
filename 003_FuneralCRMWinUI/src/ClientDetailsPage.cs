/*
 * Shows one client's card and that client's orders, built in code rather than markup. On
 * navigation the page takes the session and client id from a ClientDetailsParameter and checks the
 * directory access rule against the admin gate. If access is allowed, it loads the permission
 * grants, the directory snapshot and the cached orders, then renders them. One
 * CancellationTokenSource is shared by LoadAsync and OnNavigatedFrom, so leaving the page or
 * starting a new load stops an older load before it renders. The page never navigates itself:
 * back, order and calls actions are raised as events for the host to handle.
 */
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Security;
using FuneralCRM.Domain.Ats;
using FuneralCRM.Domain.Directories;
using FuneralCRM.Domain.Orders;
using FuneralCRM.Domain.Security;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FuneralCRM.WinUI;

public sealed class ClientDetailsParameter
{
    public ClientDetailsParameter(AuthSession session, long clientId)
    {
        Session = session;
        ClientId = clientId;
    }

    public AuthSession Session { get; }

    public long ClientId { get; }
}

public sealed partial class ClientDetailsPage : Page
{
    /// <summary>
    /// _session and _clientId keep their previous values when a navigation arrives without a
    /// ClientDetailsParameter.
    /// </summary>
    private AuthSession? _session;
    private long _clientId;
    /// <summary>
    /// Owns the token of the load in progress; it is replaced on each load and disposed when the
    /// page is left.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;

    public ClientDetailsPage() => InitializeComponent();

    public event EventHandler? BackRequested;

    public event Action<long>? OrderRequested;

    public event Action<string>? CallsRequested;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        if (e.Parameter is ClientDetailsParameter parameter)
        {
            _session = parameter.Session;
            _clientId = parameter.ClientId;
        }

        // Without a session the check falls back to the Manager role, and LoadAsync then reports
        // the missing session instead of loading.
        var role = _session?.Role ?? UserRole.Manager;
        if (!DirectoryRules.CanOpen(role, Gate().IsOpen(role)))
        {
            // When access is denied, the content is hidden, the status text is cleared and no load
            // starts.
            AccessDeniedPanel.Visibility = Visibility.Visible;
            ContentHost.Visibility = Visibility.Collapsed;
            StateText.Text = string.Empty;
            return;
        }

        AccessDeniedPanel.Visibility = Visibility.Collapsed;
        ContentHost.Visibility = Visibility.Visible;
        await LoadAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // The token already captured by a running LoadAsync stays cancelled after this dispose, so
        // that load returns at its next token check without rendering.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = null;
        base.OnNavigatedFrom(e);
    }

    private async Task LoadAsync()
    {
        if (_session is null)
        {
            StateText.Text = "Сессия пользователя недоступна.";
            return;
        }

        // Cancelling the earlier source makes only the most recent load render.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var token = _loadCancellation.Token;
        StateText.Text = "Загрузка...";
        try
        {
            var app = (App)Microsoft.UI.Xaml.Application.Current;
            var grants = await app.Grants.CurrentAsync(_session, token);
            // The cached directory snapshot is used first; only when the cache returns null does a
            // second coordinator run a full load and take its Snapshot.
            var directory = await app.CreateDirectoryCoordinator()
                .CachedAsync(_session, token)
                ?? (await app.CreateDirectoryCoordinator().LoadAsync(_session, token)).Snapshot;

            // Token checks after the awaits stop rendering if the page was left while a call
            // completed without throwing.
            if (token.IsCancellationRequested)
            {
                return;
            }

            var client = directory.Clients.FirstOrDefault(record => record.Id == _clientId);
            if (client is null)
            {
                StateText.Text = "Клиент не найден.";
                return;
            }

            // Orders come only from the cache, with no fallback load. With no cached snapshot the
            // list is empty, so the card shows "no orders" even if the client has orders.
            var ordersSnapshot = await app.CreateOrdersCoordinator().CachedAsync(_session, token);

            if (token.IsCancellationRequested)
            {
                return;
            }

            Render(client, grants, ordersSnapshot?.Orders ?? Array.Empty<OrderListItem>());
            StateText.Text = client.FullName;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Any failure other than cancellation shows a generic message and logs only the
            // exception message. Cancellation is swallowed without changing the status text.
            StateText.Text = "Не удалось открыть карточку.";
            UiDiagnostics.Write("ClientDetailsPage: " + exception.Message);
        }
    }

    /// <summary>
    /// Clears and rebuilds ContentHost on every call. It relies on LoadAsync having confirmed that
    /// _session is not null.
    /// </summary>
    private void Render(ClientRecord client, PermissionGrants grants, IReadOnlyList<OrderListItem> orders)
    {
        ContentHost.Children.Clear();
        TitleText.Text = client.FullName;

        var info = new StackPanel { Spacing = 6 };
        info.Children.Add(Field("ФИО", client.FullName));
        info.Children.Add(Field("Телефон", DirectoryRules.PhoneTitle(client.Phone, _session!.Role, grants)));
        info.Children.Add(Field("Адрес", string.IsNullOrWhiteSpace(client.Address) ? "—" : client.Address));
        if (!string.IsNullOrWhiteSpace(client.Note))
        {
            info.Children.Add(Field("Заметка", client.Note));
        }

        // The calls button needs three things: the role and grants must allow seeing the phone,
        // the call log must be open for the role, and the client must have a non-blank phone.
        if (AccessPolicy.CanSeePhone(_session.Role, grants)
            && CallLogRules.CanOpen(_session.Role, Gate().IsOpen(_session.Role))
            && !string.IsNullOrWhiteSpace(client.Phone))
        {
            var callsButton = new Button { Content = "Звонки клиента" };
            // The null-forgiving operator relies on the IsNullOrWhiteSpace check in the condition
            // above.
            callsButton.Click += (_, _) => CallsRequested?.Invoke(client.Phone!);
            info.Children.Add(callsButton);
        }

        ContentHost.Children.Add(Section("Клиент", info));
        // Filters by ClientId and then lists newest first. For example, orders created on the 3rd
        // and the 10th show the 10th first.
        var clientOrders = orders.Where(order => order.ClientId == client.Id).ToArray();
        var ordersBody = new StackPanel { Spacing = 8 };
        if (clientOrders.Length == 0)
        {
            ordersBody.Children.Add(new TextBlock
            {
                Text = "— заказы отсутствуют —",
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyMutedTextStyle"]
            });
        }
        else
        {
            foreach (var order in clientOrders.OrderByDescending(order => order.CreatedAt))
            {
                ordersBody.Children.Add(OrderButton(order));
            }
        }

        ContentHost.Children.Add(Section("Заказы", ordersBody));
    }

    /// <summary>
    /// The order id is stored in the button's Tag, and OrderButton_Click reads it back.
    /// </summary>
    private Button OrderButton(OrderListItem order)
    {
        var body = new StackPanel { Spacing = 2 };
        body.Children.Add(new TextBlock
        {
            Text = $"Заказ №{order.Id}",
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["PrimaryBrush"]
        });

        if (!string.IsNullOrWhiteSpace(order.DeceasedName))
        {
            body.Children.Add(new TextBlock { Text = "Покойный: " + order.DeceasedName });
        }

        body.Children.Add(new TextBlock { Text = "Создан: " + DirectoryRules.DateTitle(order.CreatedAt) });
        // The farewell line appears only when FarewellAt has a value.
        if (order.FarewellAt is { } farewell)
        {
            body.Children.Add(new TextBlock { Text = "Прощание: " + DirectoryRules.DateTitle(farewell) });
        }

        var button = new Button
        {
            Content = body,
            Tag = order.Id,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(16, 12, 16, 12),
            Background = new SolidColorBrush(Colors.White),
            BorderBrush = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["BorderBrush"],
            BorderThickness = new Thickness(1)
        };
        button.Click += OrderButton_Click;
        return button;
    }

    private void OrderButton_Click(object sender, RoutedEventArgs e)
    {
        // Only a Button whose Tag holds a long raises OrderRequested; other senders are ignored.
        if (sender is Button { Tag: long orderId })
        {
            OrderRequested?.Invoke(orderId);
        }
    }

    private void BackButton_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Builds a "label: value" line that wraps long values.
    /// </summary>
    private static TextBlock Field(string label, string value) => new()
    {
        Text = label + ": " + value,
        TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// Wraps a title and a body in a white, rounded, bordered card.
    /// </summary>
    private static Border Section(string title, StackPanel body)
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 18,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
        });

        panel.Children.Add(body);
        return new Border
        {
            Child = panel,
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Colors.White),
            BorderBrush = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["BorderBrush"],
            BorderThickness = new Thickness(1)
        };
    }

    /// <summary>
    /// The admin gate comes from the running App instance, so this page works only under that App
    /// type.
    /// </summary>
    private static AdminGateCoordinator Gate() => ((App)Microsoft.UI.Xaml.Application.Current).AdminGate;
}
