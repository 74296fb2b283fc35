/*
 * Shows the knowledge-base categories that the session's role may see, each as a clickable card
 * with reading progress or counts of organisations and contacts, and raises events so the host can
 * navigate. On arrival the page takes the AuthSession from the navigation parameter, adds the tool
 * buttons and reloads. A reload first shows a cached snapshot, then replaces it with a freshly
 * loaded one. One cancellation source, shared by reloads and leaving the page, keeps late
 * responses from changing the UI. Render rebuilds every row from _snapshot.
 */
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Knowledge;
using FuneralCRM.Domain.Knowledge;
using FuneralCRM.Domain.Security;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FuneralCRM.WinUI;

/// <summary>
/// Раздел «База знаний»: категории и переход к изучению материалов.
/// </summary>
public sealed partial class KnowledgePage : Page
{
    /// <summary>
    /// Null when the navigation parameter was not an AuthSession; ReloadAsync then stops before any
    /// rendering, which is why Card can dereference it with !.
    /// </summary>
    private AuthSession? _session;
    private KnowledgeSnapshot? _snapshot;
    /// <summary>
    /// One source per reload: each reload cancels and replaces it, OnNavigatedFrom cancels and
    /// clears it, and the finally block in ReloadAsync reads it.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;

    public KnowledgePage()
    {
        InitializeComponent();
    }

    public event EventHandler? BackRequested;

    public event Action<long>? CategoryRequested;

    public event EventHandler? ContactsRequested;

    public event EventHandler? AdminRequested;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _session = e.Parameter as AuthSession;
        var contactsButton = new Button { Content = "Контакты" };
        contactsButton.Click += (_, _) => ContactsRequested?.Invoke(this, EventArgs.Empty);
        ToolsPanel.Children.Add(contactsButton);
        // Without a session the role falls back to Employee, so the admin button depends on what
        // KnowledgeRules allows that role.
        if (KnowledgeRules.CanEdit(_session?.Role ?? UserRole.Employee))
        {
            var adminButton = new Button { Content = "Управление" };
            adminButton.Click += (_, _) => AdminRequested?.Invoke(this, EventArgs.Empty);
            ToolsPanel.Children.Add(adminButton);
        }
        await ReloadAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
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

        // Cancelling the previous load before starting a new one stops an older, slower response
        // from overwriting newer data; both awaits below check this token.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var token = _loadCancellation.Token;
        RefreshButton.IsEnabled = false;
        StateText.Text = "Загрузка...";
        try
        {
            var coordinator = Coordinator();
            // The cached snapshot is rendered straight away, while the status text stays at the
            // loading message until the fresh result arrives.
            var cached = await coordinator.CachedAsync(_session, token);
            if (cached is not null && !token.IsCancellationRequested)
            {
                _snapshot = cached;
                Render();
            }

            var loaded = await coordinator.LoadAsync(_session, token);
            if (token.IsCancellationRequested)
            {
                return;
            }

            _snapshot = loaded.Snapshot;
            // An error message takes precedence over the category count, but the loaded snapshot
            // is still stored and rendered; with three visible categories the text reads
            // "Категорий: 3".
            StateText.Text = loaded.ErrorMessage ?? $"Категорий: {Visible().Count}";
            Render();
        }
        catch (OperationCanceledException)
        {
            // Смена раздела отменила загрузку KB: поздний ответ не должен менять UI.
        }
        finally
        {
            // This checks the current source, which a newer reload may already have replaced;
            // after OnNavigatedFrom it is null, so the button is enabled again.
            if (!(_loadCancellation?.IsCancellationRequested ?? false))
            {
                RefreshButton.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Role filtering is applied to the whole category list, with an empty list when no snapshot
    /// exists yet.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<KbCategory> Visible() =>
        KnowledgeRules.Visible(_snapshot?.Categories ?? Array.Empty<KbCategory>(), _session?.Role ?? UserRole.Employee);

    private void Render()
    {
        RowsPanel.Children.Clear();
        var categories = Visible();
        if (categories.Count == 0)
        {
            RowsPanel.Children.Add(new TextBlock
            {
                Text = "Материалов пока нет",
                FontSize = 18,
                Margin = new Thickness(8, 24, 8, 24),
            });
            return;
        }

        foreach (var category in categories)
        {
            RowsPanel.Children.Add(Card(category));
        }
    }

    private Button Card(KbCategory category)
    {
        var progress = KnowledgeRules.ProgressOf(
            category.Id,
            _snapshot?.Articles ?? Array.Empty<KbArticle>(),
            _snapshot?.Progress ?? Array.Empty<KbProgress>(),
            _session!.UserId);
        var body = new StackPanel { Spacing = 4 };
        body.Children.Add(new TextBlock
        {
            Text = category.Name,
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brush("PrimaryBrush"),
        });
        // Organisations and contacts are counted per category by CategoryId and are only shown
        // when the category has no articles.
        var places = _snapshot?.Places.Count(place => place.CategoryId == category.Id) ?? 0;
        var contacts = _snapshot?.Contacts.Count(contact => contact.CategoryId == category.Id) ?? 0;
        // Article progress wins when Total is above zero, for example "Прочитано 3 из 4 · 75%".
        // Otherwise the counts are shown, or "Материалов нет" when both are zero.
        body.Children.Add(new TextBlock
        {
            Text = progress.Total > 0
                ? $"Прочитано {progress.Read} из {progress.Total} · {progress.Percent}%"
                : places + contacts > 0 ? $"Организаций: {places} · Контактов: {contacts}" : "Материалов нет",
        });
        if (!string.IsNullOrWhiteSpace(category.TargetRole))
        {
            body.Children.Add(new TextBlock
            {
                Text = "Для роли: " + KnowledgeRules.TargetRoleLabel(category.TargetRole),
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyMutedTextStyle"],
            });
        }

        // Tag carries the category id so that a single shared click handler can tell the cards
        // apart.
        var go = new Button
        {
            Content = body,
            Tag = category.Id,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(16, 12, 16, 12),
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White),
            BorderBrush = Brush("BorderBrush"),
            BorderThickness = new Thickness(1),
        };
        go.Click += CategoryButton_Click;
        AutomationProperties.SetName(go, category.Name);
        return go;
    }

    private void CategoryButton_Click(object sender, RoutedEventArgs e)
    {
        // The event is raised only when the Tag holds a boxed long; any other Tag is ignored.
        if (sender is Button { Tag: long categoryId })
        {
            CategoryRequested?.Invoke(categoryId);
        }
    }

    /// <summary>
    /// async void is required by the event signature, and ReloadAsync catches cancellation itself.
    /// </summary>
    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

    private void BackButton_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// A new coordinator is created from the App on every reload.
    /// </summary>
    private static KnowledgeCoordinator Coordinator() => ((App)Microsoft.UI.Xaml.Application.Current).CreateKnowledgeCoordinator();

    /// <summary>
    /// The cast fails if the resource with this key is not a SolidColorBrush.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.SolidColorBrush Brush(string key) =>
        (Microsoft.UI.Xaml.Media.SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources[key];
}
