/*
 * Shows one knowledge-base category, or one folder inside it, as a vertical list of cards:
 * subfolders, then articles, then places, then contacts. OnNavigatedTo takes the session and ids
 * from the navigation parameter and calls ReloadAsync. ReloadAsync renders any cached snapshot at
 * once, then replaces it with a freshly loaded one. Each reload owns a CancellationTokenSource
 * that OnNavigatedFrom also uses, so a newer reload or leaving the page cancels the running one.
 * Folder and article cards keep their id in Tag and raise FolderRequested or ArticleRequested; the
 * page does not navigate by itself.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Knowledge;
using FuneralCRM.Domain.Knowledge;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace FuneralCRM.WinUI;

/// <summary>Страница раздела, папки или группы местоположений и контактов.</summary>
public sealed partial class KbFolderPage : Page
{
    /// <summary>
    /// While null, ReloadAsync only shows a message and loads nothing.
    /// </summary>
    private AuthSession? _session;
    private long _categoryId;
    /// <summary>
    /// Null selects the category root: the place and contact filters compare FolderId with this
    /// value directly, so at the root only items whose FolderId is null match.
    /// </summary>
    private long? _folderId;
    /// <summary>
    /// Last snapshot shown; Render treats null as empty collections.
    /// </summary>
    private KnowledgeSnapshot? _snapshot;
    /// <summary>
    /// Source of the running reload, replaced by each ReloadAsync and cancelled and cleared by
    /// OnNavigatedFrom.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;

    /// <summary>Создает страницу содержимого раздела.</summary>
    public KbFolderPage()
    {
        InitializeComponent();
    }

    /// <summary>Вызывается при возврате к списку разделов.</summary>
    public event EventHandler? BackRequested;

    /// <summary>Вызывается при открытии подпапки.</summary>
    public event Action<long, long>? FolderRequested;

    /// <summary>Вызывается при открытии статьи.</summary>
    public event Action<long>? ArticleRequested;

    /// <summary>Загружает папку из параметра навигации.</summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // With any other parameter the fields keep their earlier values, so a first navigation
        // without one leaves the session null.
        if (e.Parameter is KbFolderParameter parameter)
        {
            _session = parameter.Session;
            _categoryId = parameter.CategoryId;
            _folderId = parameter.FolderId;
        }

        await ReloadAsync();
    }

    /// <summary>Отменяет загрузку содержимого при уходе со страницы.</summary>
    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Cancelling stops the pending reload at its next check, and clearing the field makes that
        // reload's finally block leave RefreshButton disabled.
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

        // The earlier reload sees its own token cancelled and returns without touching _snapshot;
        // this call keeps its token in a local so later checks refer only to itself.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var cancellationToken = _loadCancellation.Token;
        RefreshButton.IsEnabled = false;
        StateText.Text = "Загрузка...";
        try
        {
            var coordinator = Coordinator();
            // A cached snapshot is drawn before the slower load, while StateText still reads
            // "Загрузка...".
            var cached = await coordinator.CachedAsync(_session, cancellationToken);
            if (cached is not null && !cancellationToken.IsCancellationRequested)
            {
                _snapshot = cached;
                Render();
            }
            var view = await coordinator.LoadAsync(_session, cancellationToken);
            // A superseded reload stops here, before overwriting the snapshot or status text.
            if (cancellationToken.IsCancellationRequested) return;
            _snapshot = view.Snapshot;
            // An error message replaces the subtitle, but the snapshot returned with it is still
            // rendered.
            StateText.Text = view.ErrorMessage ?? Subtitle();
            Render();
        }
        catch (OperationCanceledException)
        {
            // Загрузка отменена новым обновлением или уходом со страницы.
        }
        finally
        {
            // Tests the field rather than the local token, so after OnNavigatedFrom has set it to
            // null the button stays disabled.
            if (_loadCancellation is { IsCancellationRequested: false })
                RefreshButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// For category "A" and a folder id that resolves to "B" this yields "A · B". An unknown folder
    /// falls back to the category name, and to "Категория" when the category is unknown too.
    /// </summary>
    private string Subtitle()
    {
        var category = _snapshot?.Categories.FirstOrDefault(item => item.Id == _categoryId)?.Name;
        if (_folderId is { } id)
        {
            var folder = _snapshot?.Folders.FirstOrDefault(item => item.Id == id)?.Name;
            if (folder != null) return $"{category} · {folder}";
        }
        return category ?? "Категория";
    }

    private void Render()
    {
        // Clearing first lets Render run twice per reload, once for the cache and once for fresh
        // data, without duplicating cards.
        RowsPanel.Children.Clear();
        TitleText.Text = _snapshot?.Categories.FirstOrDefault(item => item.Id == _categoryId)?.Name
            ?? "Материалы";
        var folders = KnowledgeRules.FoldersOf(_snapshot?.Folders ?? [], _categoryId, _folderId);
        var articles = KnowledgeRules.ArticlesOf(_snapshot?.Articles ?? [], _categoryId, _folderId);
        // Places and contacts are filtered here to an exact category and folder match, then sorted
        // by SortOrder and, for ties, by name ignoring case in the current culture.
        var places = (_snapshot?.Places ?? [])
            .Where(place => place.CategoryId == _categoryId &&
                place.FolderId == _folderId)
            .OrderBy(place => place.SortOrder)
            .ThenBy(place => place.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        var contacts = (_snapshot?.Contacts ?? [])
            .Where(contact => contact.CategoryId == _categoryId &&
                contact.FolderId == _folderId)
            .OrderBy(contact => contact.SortOrder)
            .ThenBy(contact => contact.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

        // The placeholder appears only when all four lists are empty.
        if (folders.Count == 0 && articles.Count == 0 && places.Length == 0 && contacts.Length == 0)
        {
            RowsPanel.Children.Add(new TextBlock
            {
                Text = "Здесь пока пусто",
                FontSize = 18,
                Margin = new Thickness(8, 24, 8, 24)
            });
            return;
        }

        // Cards are appended in a fixed order: folders, articles, places, contacts.
        foreach (var folder in folders)
            RowsPanel.Children.Add(FolderCard(folder));
        foreach (var article in articles)
            RowsPanel.Children.Add(ArticleCard(article));
        foreach (var place in places)
            RowsPanel.Children.Add(PlaceCard(place));
        foreach (var contact in contacts)
            RowsPanel.Children.Add(ContactCard(contact));
    }

    /// <summary>
    /// Only the name is always shown; each other field adds a line only when it has non-blank text.
    /// The result is a Border, so place cards are not clickable.
    /// </summary>
    private static Border PlaceCard(KbPlace place)
    {
        var content = new StackPanel { Spacing = 3 };
        content.Children.Add(Title(place.Name));
        if (!string.IsNullOrWhiteSpace(place.Address))
            content.Children.Add(new TextBlock { Text = place.Address, TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrWhiteSpace(place.Phone))
            content.Children.Add(new TextBlock { Text = "Телефон: " + place.Phone });
        if (!string.IsNullOrWhiteSpace(place.Cabinet))
            content.Children.Add(new TextBlock { Text = "Кабинет: " + place.Cabinet });
        if (!string.IsNullOrWhiteSpace(place.EmployeeName))
            content.Children.Add(new TextBlock { Text = "Сотрудник: " + place.EmployeeName });
        if (!string.IsNullOrWhiteSpace(place.Note))
            content.Children.Add(new TextBlock { Text = place.Note, TextWrapping = TextWrapping.Wrap });
        return InfoCard(content);
    }

    /// <summary>
    /// Built like PlaceCard but with position, phone and note.
    /// </summary>
    private static Border ContactCard(KbContact contact)
    {
        var content = new StackPanel { Spacing = 3 };
        content.Children.Add(Title(contact.Name));
        if (!string.IsNullOrWhiteSpace(contact.Position))
            content.Children.Add(new TextBlock { Text = contact.Position });
        if (!string.IsNullOrWhiteSpace(contact.Phone))
            content.Children.Add(new TextBlock { Text = "Телефон: " + contact.Phone });
        if (!string.IsNullOrWhiteSpace(contact.Note))
            content.Children.Add(new TextBlock { Text = contact.Note, TextWrapping = TextWrapping.Wrap });
        return InfoCard(content);
    }

    /// <summary>
    /// The colour comes from the app resource "PrimaryBrush", which must be a SolidColorBrush for
    /// the cast in Brush.
    /// </summary>
    private static TextBlock Title(string text) => new()
    {
        Text = text,
        FontSize = 17,
        FontWeight = FontWeights.SemiBold,
        Foreground = Brush("PrimaryBrush"),
        TextWrapping = TextWrapping.Wrap
    };

    private static Border InfoCard(StackPanel content) => new()
    {
        Child = content,
        Padding = new Thickness(16, 12, 16, 12),
        CornerRadius = new CornerRadius(8),
        Background = new SolidColorBrush(Microsoft.UI.Colors.White),
        BorderBrush = Brush("BorderBrush"),
        BorderThickness = new Thickness(1)
    };

    /// <summary>
    /// Tag holds the id boxed as long, which FolderButton_Click matches with Tag: long.
    /// </summary>
    private Button FolderCard(KbFolder folder)
    {
        var content = new StackPanel { Spacing = 2 };
        content.Children.Add(new TextBlock
        {
            Text = "📁 " + folder.Name,
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brush("PrimaryBrush")
        });
        var button = Card(content);
        button.Tag = folder.Id;
        button.Click += FolderButton_Click;
        return button;
    }

    private Button ArticleCard(KbArticle article)
    {
        // Read only when the snapshot has a progress record for this article and the session's
        // user with IsRead set. The == true comparison turns a null snapshot into false, and
        // _session! relies on ReloadAsync having returned early without a session.
        var read = _snapshot?.Progress.Any(progress => progress.ArticleId == article.Id &&
            progress.UserId == _session!.UserId && progress.IsRead) == true;
        var content = new StackPanel { Spacing = 2 };
        content.Children.Add(new TextBlock
        {
            Text = article.Title,
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        content.Children.Add(new TextBlock
        {
            Text = read ? KbArticleTypes.Title(article.Type) + " · прочитано" : KbArticleTypes.Title(article.Type),
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyMutedTextStyle"]
        });
        var button = Card(content);
        button.Tag = article.Id;
        button.Click += ArticleButton_Click;
        return button;
    }

    private static Button Card(StackPanel content) => new()
    {
        Content = content,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        HorizontalContentAlignment = HorizontalAlignment.Left,
        Padding = new Thickness(16, 12, 16, 12),
        Background = new SolidColorBrush(Microsoft.UI.Colors.White),
        BorderBrush = Brush("BorderBrush"),
        BorderThickness = new Thickness(1)
    };

    private void FolderButton_Click(object sender, RoutedEventArgs e)
    {
        // Passes the page's current category with the clicked folder id.
        if (sender is Button { Tag: long id })
            FolderRequested?.Invoke(_categoryId, id);
    }

    private void ArticleButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: long id })
            ArticleRequested?.Invoke(id);
    }

    /// <summary>
    /// Runs a full reload, cancelling any reload still in progress.
    /// </summary>
    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

    private void BackButton_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// A new coordinator is requested from the App on each reload.
    /// </summary>
    private static KnowledgeCoordinator Coordinator()
    {
        var app = (App)Microsoft.UI.Xaml.Application.Current;
        return app.CreateKnowledgeCoordinator();
    }

    /// <summary>
    /// Casts without checking, so the resource under key must be a SolidColorBrush.
    /// </summary>
    private static SolidColorBrush Brush(string key) => (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources[key];
}

/// <summary>Параметры навигации раздела базы знаний.</summary>
public sealed class KbFolderParameter(AuthSession session, long categoryId, long? folderId)
{
    /// <summary>Сессия пользователя.</summary>
    public AuthSession Session { get; } = session;

    /// <summary>Раздел базы знаний.</summary>
    public long CategoryId { get; } = categoryId;

    /// <summary>Папка раздела; пустое значение открывает корень раздела.</summary>
    public long? FolderId { get; } = folderId;
}
