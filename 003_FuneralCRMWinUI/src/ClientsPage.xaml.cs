/*
 * Shows the client directory to a signed-in user, and only after the role and the admin gate allow
 * it. Navigation supplies the session, and each reload cancels any earlier load. A reload fetches
 * permission grants and shows a cached snapshot first, then replaces it with a fresh one.
 * Rendering filters the current snapshot by the search text and builds clickable cards. A click
 * checks access again before raising ClientRequested with the client id.
 */
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Directories;
using FuneralCRM.Application.Security;
using FuneralCRM.Domain.Directories;
using FuneralCRM.Domain.Security;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FuneralCRM.WinUI;

public sealed partial class ClientsPage : Page
{
    /// <summary>
    /// Stays null until navigation passes an AuthSession, and while it is null, reloads stop early
    /// and card clicks are ignored.
    /// </summary>
    private AuthSession? _session;
    private DirectorySnapshot? _snapshot;
    /// <summary>
    /// Starts as None and is replaced on each reload, so phone text on the cards depends on the
    /// grants loaded most recently.
    /// </summary>
    private FuneralCRM.Domain.Security.PermissionGrants _grants = FuneralCRM.Domain.Security.PermissionGrants.None;
    /// <summary>
    /// Owned by the running reload, replaced by each new reload and cancelled and cleared when the
    /// page is left.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;

    public ClientsPage()
    {
        InitializeComponent();
    }

    public event EventHandler? BackRequested;
    public event Action<long>? ClientRequested;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Any other parameter type becomes null here, so the role falls back to Unknown and the
        // access check decides.
        _session = e.Parameter as AuthSession;
        UserRole role = _session?.Role ?? UserRole.Unknown;
        bool unlocked = Gate().IsOpen(role);
        if (!DirectoryRules.CanOpen(role, unlocked))
        {
            AccessDeniedPanel.Visibility = Visibility.Visible;
            ContentPanel.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = false;
            StateText.Text = string.Empty;
            UiDiagnostics.Write($"ClientsPage denied: role={role}");
            return;
        }
        await ReloadAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Clearing the field also stops the pending reload's finally block from re-enabling the
        // refresh button after the page is gone.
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
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = new CancellationTokenSource();
        CancellationToken token = _loadCancellation.Token;
        RefreshButton.IsEnabled = false;
        StateText.Text = "Загрузка...";
        try
        {
            var owner = (App)Microsoft.UI.Xaml.Application.Current;
            _grants = await owner.Grants.CurrentAsync(_session, token);
            DirectoryCoordinator coordinator = owner.CreateDirectoryCoordinator();
            DirectorySnapshot? cached = await coordinator.CachedAsync(_session, token);
            // The cached snapshot is shown only when it exists and no cancellation has arrived, so
            // the user sees data while the network load runs.
            if (cached is not null && !token.IsCancellationRequested)
            {
                _snapshot = cached;
                StateText.Text = "Показан сохранённый справочник, идёт обновление...";
                RenderRows();
            }
            DirectoryView view = await coordinator.LoadAsync(_session, token);
            // LoadAsync may return normally after cancellation, and this return keeps a stale
            // result from overwriting a newer one.
            if (token.IsCancellationRequested) return;
            _snapshot = view.Snapshot;
            // An error message replaces the count, but the returned snapshot is still stored and
            // rendered.
            StateText.Text = view.ErrorMessage ?? $"Клиентов: {view.Snapshot.Clients.Count}";
            RenderRows();
        }
        catch (OperationCanceledException)
        {
            return;
        }
        finally
        {
            // Reads the field, not the local token, so the button is re-enabled only while a live,
            // uncancelled source is current.
            CancellationTokenSource? current = _loadCancellation;
            if (current is not null && !current.IsCancellationRequested) RefreshButton.IsEnabled = true;
        }
    }

    private void RenderRows()
    {
        RowsPanel.Children.Clear();
        // A missing snapshot becomes an empty array, so the search returns no rows and the
        // placeholder appears.
        var rows = DirectorySearch.Clients(_snapshot?.Clients ?? Array.Empty<ClientRecord>(), SearchBox.Text);
        if (rows.Count == 0)
        {
            RowsPanel.Children.Add(new TextBlock { Text = "Клиентов нет", FontSize = 18, Margin = new Thickness(8, 24, 8, 24) });
            return;
        }
        // At most 200 cards are built; for example, 350 matches give 200 cards plus a note that
        // cites 350.
        foreach (ClientRecord client in rows.Take(200)) RowsPanel.Children.Add(CreateCard(client));
        if (rows.Count > 200)
        {
            RowsPanel.Children.Add(new TextBlock
            {
                Text = $"Показаны первые 200 из {rows.Count}. Уточните поиск.",
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyMutedTextStyle"],
                Margin = new Thickness(8, 8, 8, 8)
            });
        }
    }

    private Button CreateCard(ClientRecord client)
    {
        var body = new StackPanel { Spacing = 4 };
        body.Children.Add(new TextBlock
        {
            Text = client.FullName,
            FontSize = 17,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = Brush("PrimaryBrush")
        });
        // The phone text comes from DirectoryRules using the role and the grants, so its output
        // can differ per user.
        body.Children.Add(new TextBlock { Text = "Телефон: " + DirectoryRules.PhoneTitle(client.Phone, _session?.Role ?? UserRole.Unknown, _grants) });
        if (!string.IsNullOrWhiteSpace(client.Address))
        {
            body.Children.Add(new TextBlock { Text = "Адрес: " + client.Address, TextWrapping = TextWrapping.Wrap });
        }
        var button = new Button
        {
            Content = body,
            Tag = client.Id,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(16, 12, 16, 12),
            Background = new SolidColorBrush(Colors.White),
            BorderBrush = Brush("BorderBrush"),
            BorderThickness = new Thickness(1)
        };
        // Each card shares one handler, which reads the client id back from Tag.
        button.Click += ClientButton_Click;
        AutomationProperties.SetName(button, client.FullName);
        return button;
    }

    private void ClientButton_Click(object sender, RoutedEventArgs e)
    {
        // The pattern matches only a boxed long Tag, so a card with any other Tag is ignored.
        if (sender is not Button { Tag: long id } || _session is null) return;
        // Access is checked again at click time because the gate state may have changed since the
        // page opened.
        if (!DirectoryRules.CanOpen(_session.Role, Gate().IsOpen(_session.Role))) return;
        ClientRequested?.Invoke(id);
    }

    /// <summary>
    /// Typing re-filters the snapshot already loaded and makes no new request.
    /// </summary>
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => RenderRows();
    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await ReloadAsync();
    private void BackButton_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);
    private static AdminGateCoordinator Gate() => ((App)Microsoft.UI.Xaml.Application.Current).AdminGate;
    private static SolidColorBrush Brush(string key) => (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources[key];
}
