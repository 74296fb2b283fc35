/*
 * Shows one deceased person's record card. On navigation the page takes the session and id from
 * its parameter and checks the role against the directory rules and the admin gate. It then loads
 * the directory snapshot, using the cached one if present and a fresh load otherwise, plus any
 * cached orders, and builds the card in code. The page never navigates by itself; its back, client
 * and order buttons raise events with an id for the host to handle.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Security;
using FuneralCRM.Domain.Directories;

namespace FuneralCRM.WinUI;

public sealed partial class DeceasedDetailsPage : Page
{
    private AuthSession? _session;
    private long _deceasedId;
    /// <summary>
    /// Owned by this page: each LoadAsync replaces it and OnNavigatedFrom cancels and clears it, so
    /// a load that outlives its page or is superseded stops before rendering.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;

    public DeceasedDetailsPage() { InitializeComponent(); }
    public event EventHandler? BackRequested;
    public event Action<long>? OrderRequested;
    public event Action<long>? ClientRequested;

    /// <summary>
    /// Must be async void because it overrides a framework method; LoadAsync catches its own
    /// exceptions.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Any other parameter leaves the earlier session and id in place, so the page can be shown
        // again with its previous record.
        if (e.Parameter is DeceasedDetailsParameter parameter)
        { _session = parameter.Session; _deceasedId = parameter.DeceasedId; }
        // With no session the role falls back to the enum's default value, and the access check
        // still runs with it.
        var role = _session?.Role ?? default(Domain.Security.UserRole);
        // On denial only the access-denied panel stays visible, and no data is loaded.
        if (!Domain.Directories.DirectoryRules.CanOpen(role, Gate().IsOpen(role)))
        { AccessDeniedPanel.Visibility = Visibility.Visible; ContentHost.Visibility = Visibility.Collapsed; StateText.Text = string.Empty; return; }
        await LoadAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = null;
        base.OnNavigatedFrom(e);
    }

    private async Task LoadAsync()
    {
        if (_session is null) { StateText.Text = "Сессия пользователя недоступна."; return; }
        // Cancelling the previous load first means only the latest call can reach Render.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var token = _loadCancellation.Token;
        StateText.Text = "Загрузка...";
        try
        {
            var app = (App)Microsoft.UI.Xaml.Application.Current;
            var directory = app.CreateDirectoryCoordinator();
            // A full load is awaited only when CachedAsync returns null.
            var snapshot = await directory.CachedAsync(_session, token)
                ?? (await directory.LoadAsync(_session, token)).Snapshot;
            // Checked after each await, because the page may have been left or reloaded while
            // waiting.
            if (token.IsCancellationRequested) return;
            var record = snapshot.Deceased.FirstOrDefault(item => item.Id == _deceasedId);
            if (record is null) { StateText.Text = "Запись не найдена."; return; }
            // Orders come from the cache only; if none are cached, an empty list is passed and the
            // section shows "Нет заказов".
            var ordersSnapshot = await app.CreateOrdersCoordinator().CachedAsync(_session, token);
            if (token.IsCancellationRequested) return;
            Render(record, snapshot, ordersSnapshot?.Orders ?? []);
            StateText.Text = record.FullName;
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            StateText.Text = "Не удалось открыть карточку.";
            // Only the message is logged, not the full exception.
            UiDiagnostics.Write("DeceasedDetailsPage: " + exception.Message);
        }
    }

    private void Render(DeceasedRecord record, DirectorySnapshot snapshot, IReadOnlyList<Domain.Orders.OrderListItem> orders)
    {
        // Cleared first so that repeated loads replace the sections instead of stacking them.
        ContentHost.Children.Clear();
        TitleText.Text = record.FullName;
        var details = new StackPanel { Spacing = 6 };
        details.Children.Add(Field("ФИО", record.FullName));
        details.Children.Add(Field("Дата рождения", DirectoryRules.DateTitle(record.BirthDate)));
        details.Children.Add(Field("Дата смерти", DirectoryRules.DateTitle(record.DeathDate)));
        // Optional fields that are null or whitespace are left out rather than shown empty.
        if (!string.IsNullOrWhiteSpace(record.Religion)) details.Children.Add(Field("Конфессия", record.Religion));
        if (!string.IsNullOrWhiteSpace(record.RitualNotes)) details.Children.Add(Field("Обряд", record.RitualNotes));
        if (!string.IsNullOrWhiteSpace(record.Notes)) details.Children.Add(Field("Заметка", record.Notes));
        // If no client in the snapshot has the record's ClientId, no client button is added.
        var client = snapshot.Clients.FirstOrDefault(client => client.Id == record.ClientId);
        if (client is not null)
        {
            // The client id travels in Tag as a long, and ClientButton_Click reads it back from
            // there.
            var open = new Button { Content = "Заказчик: " + client.FullName, Tag = client.Id, Margin = new Thickness(0, 6, 0, 0) };
            open.Click += ClientButton_Click;
            details.Children.Add(open);
        }
        ContentHost.Children.Add(Section("Покойный", details));
        // The matching of orders to this record, by client id and deceased name, is done by
        // DirectoryRules.OrdersOf.
        var related = DirectoryRules.OrdersOf(record, orders, order => order.ClientId, order => order.DeceasedName);
        var ordersPanel = new StackPanel { Spacing = 8 };
        if (related.Count == 0)
            ordersPanel.Children.Add(new TextBlock { Text = "Нет заказов", Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyMutedTextStyle"] });
        else foreach (var order in related.OrderByDescending(order => order.CreatedAt)) ordersPanel.Children.Add(OrderButton(order));
        ContentHost.Children.Add(Section("Связанные заказы", ordersPanel));
    }

    private Button OrderButton(Domain.Orders.OrderListItem order)
    {
        var content = new StackPanel { Spacing = 2 };
        content.Children.Add(new TextBlock { Text = $"Заказ №{order.Id}", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = (Microsoft.UI.Xaml.Media.SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["PrimaryBrush"] });
        if (!string.IsNullOrWhiteSpace(order.ClientName)) content.Children.Add(new TextBlock { Text = $"Заказчик: {order.ClientName}" });
        content.Children.Add(new TextBlock { Text = $"Создан: {DirectoryRules.DateTitle(order.CreatedAt)}" });
        // Tag carries the order id that OrderButton_Click reads back.
        var button = new Button { Content = content, Tag = order.Id, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(16, 12, 16, 12), Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White),
            BorderBrush = (Microsoft.UI.Xaml.Media.SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["BorderBrush"], BorderThickness = new Thickness(1) };
        button.Click += OrderButton_Click;
        return button;
    }

    /// <summary>
    /// Does nothing unless the sender is a Button whose Tag is a long.
    /// </summary>
    private void OrderButton_Click(object sender, RoutedEventArgs e) { if (sender is Button { Tag: long id }) OrderRequested?.Invoke(id); }
    private void ClientButton_Click(object sender, RoutedEventArgs e) { if (sender is Button { Tag: long id }) ClientRequested?.Invoke(id); }
    private void BackButton_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);

    private static TextBlock Field(string label, string value) => new() { Text = $"{label}: {value}", TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Wraps a title and body in a white, bordered, rounded card used for each section.
    /// </summary>
    private static Border Section(string title, StackPanel body)
    {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(new TextBlock { Text = title, FontSize = 18, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        stack.Children.Add(body);
        return new Border { Child = stack, Padding = new Thickness(16), CornerRadius = new CornerRadius(8),
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White),
            BorderBrush = (Microsoft.UI.Xaml.Media.SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["BorderBrush"], BorderThickness = new Thickness(1) };
    }
    /// <summary>
    /// Reads the admin gate from the running App instance.
    /// </summary>
    private static AdminGateCoordinator Gate() => ((App)Microsoft.UI.Xaml.Application.Current).AdminGate;
}
/// <summary>
/// Navigation parameter that bundles the session with the id of the record to show.
/// </summary>
public sealed class DeceasedDetailsParameter(AuthSession session, long deceasedId) { public AuthSession Session { get; } = session; public long DeceasedId { get; } = deceasedId; }
