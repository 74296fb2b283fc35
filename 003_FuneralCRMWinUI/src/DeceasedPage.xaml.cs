/*
 * Lists deceased records for the signed-in session in a WinUI page, filtered by a search box, and
 * raises events for going back and for opening one record. On navigation the role is checked
 * against directory rules and the admin gate before any loading starts. A load shows a cached
 * snapshot first, if one exists, and then replaces it with a fresh one. A single cancellation
 * source is shared by loads and by navigation away, so a newer load or leaving the page stops the
 * previous load. Rows are rebuilt from the current snapshot after each load and on each search
 * change.
 */
using System.Threading;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Directories;
using FuneralCRM.Application.Security;
using FuneralCRM.Domain.Directories;
using FuneralCRM.Domain.Security;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace FuneralCRM.WinUI;

public sealed partial class DeceasedPage : Page
{
    private AuthSession? _session;
    private DirectorySnapshot? _snapshot;
    private CancellationTokenSource? _loadCancellation;

    public DeceasedPage()
    {
        InitializeComponent();
    }

    public event EventHandler? BackRequested;
    public event Action<long>? DeceasedRequested;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _session = e.Parameter as AuthSession;
        // With no session, the role falls back to Manager for the access check only; ReloadAsync
        // then stops at its null-session guard.
        var role = _session?.Role ?? UserRole.Manager;
        if (!DirectoryRules.CanOpen(role, Gate().IsOpen(role)))
        {
            AccessDeniedPanel.Visibility = Visibility.Visible;
            ContentPanel.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = false;
            StateText.Text = string.Empty;
            UiDiagnostics.Write($"DeceasedPage denied: role={role}");
            return;
        }
        await ReloadAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Cancelling here makes an in-flight ReloadAsync return early instead of updating controls
        // after the page has been left.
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
        // The previous load is cancelled first, so an older and slower result cannot overwrite the
        // snapshot of a newer load.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var token = _loadCancellation.Token;
        RefreshButton.IsEnabled = false;
        StateText.Text = "Загрузка...";
        try
        {
            var app = (App)Microsoft.UI.Xaml.Application.Current;
            var directory = app.CreateDirectoryCoordinator();
            // ConfigureAwait(true) keeps each continuation on the UI thread, which the control
            // updates after every await require.
            var cached = await directory.CachedAsync(_session, token).ConfigureAwait(true);
            // Cached data is shown only if the load was not cancelled in the meantime; the fresh
            // load below runs in either case.
            if (cached is not null && !token.IsCancellationRequested)
            {
                _snapshot = cached;
                StateText.Text = "Показан сохранённый справочник, идёт обновление...";
                RenderRows();
            }
            var result = await directory.LoadAsync(_session, token).ConfigureAwait(true);
            if (token.IsCancellationRequested) return;
            _snapshot = result.Snapshot;
            // A result with an error message still carries a snapshot, and that snapshot is
            // rendered; the status shows the error instead of the record count.
            StateText.Text = result.ErrorMessage ?? $"Записей: {result.Snapshot.Deceased.Count}";
            RenderRows();
        }
        catch (OperationCanceledException) { }
        finally
        {
            // After navigation away the field is null, so the button stays disabled.
            var source = _loadCancellation;
            if (source is not null && !source.IsCancellationRequested) RefreshButton.IsEnabled = true;
        }
    }

    private void RenderRows()
    {
        RowsPanel.Children.Clear();
        // A null snapshot is filtered as an empty list, which leads to the empty-state text.
        var filtered = DirectorySearch.Deceased(_snapshot?.Deceased ?? Array.Empty<DeceasedRecord>(), SearchBox.Text);
        if (filtered.Count == 0)
        {
            RowsPanel.Children.Add(new TextBlock { Text = "Записей нет", FontSize = 18, Margin = new Thickness(8, 24, 8, 24) });
            return;
        }
        // At most 200 cards are built; for example, 350 matches give 200 cards followed by a note
        // naming the total of 350.
        foreach (var record in filtered.Take(200)) RowsPanel.Children.Add(CreateCard(record));
        if (filtered.Count > 200)
            RowsPanel.Children.Add(new TextBlock
            {
                Text = $"Показаны первые 200 из {filtered.Count}. Уточните поиск.",
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyMutedTextStyle"],
                Margin = new Thickness(8, 8, 8, 8)
            });
    }

    private Button CreateCard(DeceasedRecord record)
    {
        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(new TextBlock { Text = record.FullName, FontSize = 17, FontWeight = FontWeights.SemiBold, Foreground = Brush("PrimaryBrush") });
        stack.Children.Add(new TextBlock { Text = "Дата смерти: " + DirectoryRules.DateTitle(record.DeathDate) });
        if (!string.IsNullOrWhiteSpace(record.Religion))
            stack.Children.Add(new TextBlock { Text = "Конфессия: " + record.Religion });
        var button = new Button
        {
            Content = stack,
            Tag = record.Id,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(16, 12, 16, 12),
            Background = new SolidColorBrush(Microsoft.UI.Colors.White),
            BorderBrush = Brush("BorderBrush"),
            BorderThickness = new Thickness(1)
        };
        button.Click += DeceasedButton_Click;
        AutomationProperties.SetName(button, record.FullName);
        return button;
    }

    private void DeceasedButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: long id } || _session is null) return;
        // Access is evaluated again on each click, with a fresh gate query, rather than relying on
        // the check made at navigation.
        if (!DirectoryRules.CanOpen(_session.Role, Gate().IsOpen(_session.Role))) return;
        DeceasedRequested?.Invoke(id);
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => RenderRows();
    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await ReloadAsync();
    private void BackButton_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);
    /// <summary>
    /// The gate is resolved from the running App on every call, so callers always see its current
    /// state.
    /// </summary>
    private static AdminGateCoordinator Gate() => ((App)Microsoft.UI.Xaml.Application.Current).AdminGate;
    private static SolidColorBrush Brush(string key) => (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources[key];
}
