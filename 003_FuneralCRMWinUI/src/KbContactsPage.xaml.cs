/*
 * Shows a searchable list of knowledge-base organizations and contacts for the session passed in
 * when the page is navigated to. On arrival the page builds a search box and calls ReloadAsync.
 * ReloadAsync first renders any cached snapshot from the coordinator, then loads a fresh view and
 * renders again with a status line. Render rebuilds the whole rows panel from _snapshot on every
 * keystroke. One CancellationTokenSource is shared by reloads and navigation away, so a superseded
 * or abandoned load returns without touching the page.
 */
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Knowledge;
using FuneralCRM.Domain.Knowledge;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace FuneralCRM.WinUI;

public sealed partial class KbContactsPage : Page
{
    private AuthSession? _session;
    private KnowledgeSnapshot? _snapshot;
    /// <summary>
    /// Assigned in OnNavigatedTo; Render reads it through ?. so an early call still treats the
    /// query as empty.
    /// </summary>
    private TextBox _search = null!;
    /// <summary>
    /// Belongs to the newest reload only: each reload replaces it, and leaving the page cancels it
    /// and sets it to null.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;

    public KbContactsPage() => InitializeComponent();
    public event EventHandler? BackRequested;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _session = e.Parameter as AuthSession;
        _search = new TextBox { PlaceholderText = "Имя, телефон или заметка", MinWidth = 320 };
        _search.TextChanged += (_, _) => Render();
        ToolsPanel.Children.Add(_search);
        await ReloadAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Cancelling here makes a load still in flight see its token cancelled and return before
        // writing _snapshot or the status text.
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

        // Cancelling the previous source first means only the newest reload writes to the page, so
        // two quick refresh clicks cannot render out of order.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var token = _loadCancellation.Token;
        RefreshButton.IsEnabled = false;
        StateText.Text = "Загрузка...";
        try
        {
            var coordinator = Coordinator();
            var cached = await coordinator.CachedAsync(_session, token);
            // The cached snapshot is rendered at once, while the status text stays on the loading
            // message until LoadAsync returns.
            if (cached is not null && !token.IsCancellationRequested)
            {
                _snapshot = cached;
                Render();
            }
            var view = await coordinator.LoadAsync(_session, token);
            if (token.IsCancellationRequested)
                return;
            _snapshot = view.Snapshot;
            // An error message replaces the counts, but the snapshot from the view is still stored
            // and rendered below it.
            StateText.Text = view.ErrorMessage ?? $"Контактов: {view.Snapshot.Contacts.Count} · Организаций: {view.Snapshot.Places.Count}";
            Render();
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // This reads the current source rather than the captured token. After navigating away
            // it is null, so the button is not re-enabled.
            var active = _loadCancellation;
            if (active is not null && !active.IsCancellationRequested)
                RefreshButton.IsEnabled = true;
        }
    }

    private void Render()
    {
        RowsPanel.Children.Clear();
        // After trimming, a blank or whitespace-only query matches every row.
        var query = (_search?.Text ?? string.Empty).Trim();
        // Rows are ordered by SortOrder, then by name with current-culture case-insensitive
        // comparison. For example, two contacts with SortOrder 0 named "анна" and "Борис" come out
        // in that order.
        var contacts = (_snapshot?.Contacts ?? Array.Empty<KbContact>())
            .Where(contact => Matches(query, contact.Name, contact.Phone, contact.Note, contact.Position))
            .OrderBy(contact => contact.SortOrder)
            .ThenBy(contact => contact.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        var places = (_snapshot?.Places ?? Array.Empty<KbPlace>())
            .Where(place => Matches(query, place.Name, place.Phone, place.Note, place.Address))
            .OrderBy(place => place.SortOrder)
            .ThenBy(place => place.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        // This message also appears when no snapshot has loaded yet, because both lists fall back
        // to empty arrays.
        if (contacts.Length == 0 && places.Length == 0)
        {
            RowsPanel.Children.Add(new TextBlock { Text = "Ничего не найдено", FontSize = 18, Margin = new Thickness(8, 24, 8, 24) });
            return;
        }
        // Organizations are listed before contacts, and each header is added only when its section
        // has rows.
        if (places.Length > 0)
        {
            RowsPanel.Children.Add(Header("Организации"));
            foreach (var place in places)
                RowsPanel.Children.Add(PlaceCard(place));
        }
        if (contacts.Length > 0)
        {
            RowsPanel.Children.Add(Header("Контакты"));
            foreach (var contact in contacts)
                RowsPanel.Children.Add(ContactCard(contact));
        }
    }

    /// <summary>
    /// Uses a case-insensitive substring match in the current culture, and null fields never match.
    /// For example, the query "912" matches a phone "+7 912 000".
    /// </summary>
    private static bool Matches(string query, params string?[] fields)
        => query.Length == 0 || fields.Any(field => field?.Contains(query, StringComparison.CurrentCultureIgnoreCase) == true);

    private static Microsoft.UI.Xaml.Controls.Border ContactCard(KbContact contact)
    {
        var content = new StackPanel { Spacing = 3 };
        content.Children.Add(Title(contact.Name));
        // The name is always shown; each optional field is added only when it is not null or
        // whitespace.
        if (!string.IsNullOrWhiteSpace(contact.Position)) content.Children.Add(new TextBlock { Text = contact.Position });
        if (!string.IsNullOrWhiteSpace(contact.Phone)) content.Children.Add(new TextBlock { Text = "Телефон: " + contact.Phone });
        if (!string.IsNullOrWhiteSpace(contact.Note)) content.Children.Add(new TextBlock { Text = contact.Note, TextWrapping = TextWrapping.Wrap });
        return Card(content);
    }

    private static Microsoft.UI.Xaml.Controls.Border PlaceCard(KbPlace place)
    {
        var content = new StackPanel { Spacing = 3 };
        content.Children.Add(Title(place.Name));
        if (!string.IsNullOrWhiteSpace(place.Address)) content.Children.Add(new TextBlock { Text = place.Address, TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrWhiteSpace(place.Phone)) content.Children.Add(new TextBlock { Text = "Телефон: " + place.Phone });
        if (!string.IsNullOrWhiteSpace(place.Cabinet)) content.Children.Add(new TextBlock { Text = "Кабинет: " + place.Cabinet });
        if (!string.IsNullOrWhiteSpace(place.EmployeeName)) content.Children.Add(new TextBlock { Text = "Сотрудник: " + place.EmployeeName });
        if (!string.IsNullOrWhiteSpace(place.Note)) content.Children.Add(new TextBlock { Text = place.Note, TextWrapping = TextWrapping.Wrap });
        return Card(content);
    }

    private static TextBlock Title(string text) => new()
    {
        Text = text,
        FontSize = 17,
        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        Foreground = Brush("PrimaryBrush"),
        TextWrapping = TextWrapping.Wrap
    };

    private static TextBlock Header(string text) => new()
    {
        Text = text,
        FontSize = 18,
        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        Margin = new Thickness(0, 8, 0, 0)
    };

    private static Microsoft.UI.Xaml.Controls.Border Card(StackPanel content) => new()
    {
        Child = content,
        Padding = new Thickness(16, 12, 16, 12),
        CornerRadius = new CornerRadius(8),
        Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White),
        BorderBrush = Brush("BorderBrush"),
        BorderThickness = new Thickness(1)
    };

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await ReloadAsync();
    private void BackButton_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);
    /// <summary>
    /// Builds a new coordinator from the running App on each reload.
    /// </summary>
    private static KnowledgeCoordinator Coordinator() => ((App)Microsoft.UI.Xaml.Application.Current).CreateKnowledgeCoordinator();
    /// <summary>
    /// Expects the application resource under this key to be a SolidColorBrush; a resource of
    /// another type makes the cast throw.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.SolidColorBrush Brush(string key) => (Microsoft.UI.Xaml.Media.SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources[key];
}
