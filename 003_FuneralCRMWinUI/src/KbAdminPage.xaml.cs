/*
 * Lets a user with edit rights manage a knowledge base of categories, folders, articles and quiz
 * questions. On navigation the page reads the session from the navigation parameter and checks its
 * role with KnowledgeRules.CanEdit. If editing is not allowed it shows an access-denied panel;
 * otherwise it loads a snapshot through a KnowledgeCoordinator and builds category cards in code.
 * Each action button carries a category or article id in its Tag. Edits and deletes open a
 * ContentDialog, send the record to the coordinator, and on success reload and redraw the page. A
 * shared CancellationTokenSource lets only the latest load update the page, and that load is
 * cancelled when the page is left.
 */
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Knowledge;
using FuneralCRM.Domain.Knowledge;
using FuneralCRM.Domain.Security;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace FuneralCRM.WinUI;

public sealed partial class KbAdminPage : Page
{
    /// <summary>
    /// Null when the navigation parameter is not an AuthSession; every command handler returns
    /// early in that case.
    /// </summary>
    private AuthSession? _session;
    /// <summary>
    /// Last loaded data. Edit dialogs take their starting values from it, so they show the state as
    /// of the last reload.
    /// </summary>
    private KnowledgeSnapshot? _snapshot;
    /// <summary>
    /// Id of the single expanded category, or null. It is kept across reloads, so after a save the
    /// same card stays open.
    /// </summary>
    private long? _categoryId;
    private CancellationTokenSource? _loadCancellation;

    public KbAdminPage() => InitializeComponent();

    /// <summary>
    /// The page never navigates back itself; the host must subscribe to this event to leave the
    /// page.
    /// </summary>
    public event EventHandler? BackRequested;

    /// <summary>
    /// Must be async void because it is an override. Only OperationCanceledException is caught
    /// inside ReloadAsync, so other load errors surface from here.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _session = e.Parameter as AuthSession;
        // A missing session is checked as an Employee rather than skipping the check.
        var role = _session?.Role ?? UserRole.Employee;
        if (!KnowledgeRules.CanEdit(role))
        {
            AccessDeniedPanel.Visibility = Visibility.Visible;
            ContentPanel.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = false;
            StateText.Text = string.Empty;
            UiDiagnostics.Write($"KbAdminPage denied: role={role}");
            return;
        }
        // The add-category button is created in code only after the role check passes, so a denied
        // user never sees it.
        var add = new Button { Content = "Добавить категорию" };
        add.Click += AddCategoryButton_Click;
        ToolsPanel.Children.Add(add);
        await ReloadAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Cancels a load still in flight, so its result is not applied after leaving the page.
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
        // Cancels any earlier load. That load's token check and its finally block then see
        // cancellation and leave the UI alone.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var token = _loadCancellation.Token;
        RefreshButton.IsEnabled = false;
        StateText.Text = "Загрузка...";
        try
        {
            var view = await Coordinator().LoadAsync(_session, token);
            // A newer reload or leaving the page may have cancelled this load while it was
            // awaiting; return without touching the snapshot or the UI.
            if (token.IsCancellationRequested) return;
            _snapshot = view.Snapshot;
            // When ErrorMessage is set it replaces the counts text, but the snapshot is still
            // stored and rendered.
            StateText.Text = view.ErrorMessage ?? $"Категорий: {view.Snapshot.Categories.Count} · Статей: {view.Snapshot.Articles.Count}";
            Render();
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Reads the field, not this call's own source. After OnNavigatedFrom the field is
            // null, so the button stays disabled.
            if (_loadCancellation is not null && !_loadCancellation.IsCancellationRequested)
                RefreshButton.IsEnabled = true;
        }
    }

    private void Render()
    {
        RowsPanel.Children.Clear();
        // Sorts by SortOrder, then by name ignoring case. For example, "Zeta" with order 1 comes
        // before "Alpha" with order 2.
        var categories = (_snapshot?.Categories ?? Array.Empty<KbCategory>()).OrderBy(category => category.SortOrder).ThenBy(category => category.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
        if (categories.Length == 0)
        {
            RowsPanel.Children.Add(new TextBlock { Text = "Категорий нет", FontSize = 18, Margin = new Thickness(8, 24, 8, 24) });
            return;
        }
        foreach (var category in categories) RowsPanel.Children.Add(CategoryCard(category));
    }

    private Border CategoryCard(KbCategory category)
    {
        // Only the expanded card lists its folders and articles; collapsed cards show just counts
        // and actions.
        var expanded = _categoryId == category.Id;
        var panel = new StackPanel { Spacing = 8 };
        var title = new StackPanel { Spacing = 2 };
        title.Children.Add(new TextBlock { Text = category.Name, FontSize = 17, FontWeight = FontWeights.SemiBold, Foreground = Brush("PrimaryBrush") });
        int articleCount = _snapshot?.Articles.Count(article => article.CategoryId == category.Id) ?? 0;
        int folderCount = _snapshot?.Folders.Count(folder => folder.CategoryId == category.Id) ?? 0;
        // A null label means the category targets all roles, so no role suffix is added.
        title.Children.Add(new TextBlock { Text = $"Папок: {folderCount} · Статей: {articleCount}" + (KnowledgeRules.TargetRoleLabel(category.TargetRole) is null ? string.Empty : $" · для роли: {KnowledgeRules.TargetRoleLabel(category.TargetRole)}"), Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyMutedTextStyle"] });
        panel.Children.Add(title);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        actions.Children.Add(Action(expanded ? "Свернуть" : "Открыть", category.Id, ToggleButton_Click));
        actions.Children.Add(Action("Изменить", category.Id, EditCategoryButton_Click));
        actions.Children.Add(Action("Папка", category.Id, AddFolderButton_Click));
        actions.Children.Add(Action("Статья", category.Id, AddArticleButton_Click));
        actions.Children.Add(Action("Удалить", category.Id, DeleteCategoryButton_Click));
        panel.Children.Add(actions);
        if (expanded)
        {
            // Lists only the folders FoldersOf returns for a null parent. Articles are listed by
            // category, whatever folder they are in.
            foreach (var folder in KnowledgeRules.FoldersOf(_snapshot?.Folders ?? Array.Empty<KbFolder>(), category.Id, null))
                panel.Children.Add(new TextBlock { Text = $"📁 {folder.Name}", Margin = new Thickness(8, 0, 0, 0) });
            foreach (var article in (_snapshot?.Articles ?? Array.Empty<KbArticle>()).Where(item => item.CategoryId == category.Id))
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(8, 0, 0, 0) };
                row.Children.Add(new TextBlock { Text = article.Title, VerticalAlignment = VerticalAlignment.Center });
                row.Children.Add(Action("Изменить", article.Id, EditArticleButton_Click));
                row.Children.Add(Action("Вопрос", article.Id, AddQuestionButton_Click));
                row.Children.Add(Action("Удалить", article.Id, DeleteArticleButton_Click));
                panel.Children.Add(row);
            }
        }
        return new Border { Child = panel, Padding = new Thickness(16, 12, 16, 12), CornerRadius = new CornerRadius(8), Background = new SolidColorBrush(Microsoft.UI.Colors.White), BorderBrush = Brush("BorderBrush"), BorderThickness = new Thickness(1) };
    }

    /// <summary>
    /// The id is stored as a boxed long. The handlers match Button { Tag: long }, so a Tag of any
    /// other numeric type would be ignored silently.
    /// </summary>
    private static Button Action(string title, long tag, RoutedEventHandler handler)
    {
        var button = new Button { Content = title, Tag = tag };
        button.Click += handler;
        return button;
    }

    private void ToggleButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: long id }) return;
        // Clicking the open card collapses it, and clicking another card switches to it. Render
        // rebuilds every card so the labels update.
        _categoryId = _categoryId == id ? null : id;
        Render();
    }

    private async void AddCategoryButton_Click(object sender, RoutedEventArgs e) => await EditCategoryAsync(null);
    private async void EditCategoryButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: long id }) await EditCategoryAsync(id);
    }

    /// <summary>
    /// A null categoryId creates a new category, sent with id 0. An edit keeps the existing Icon,
    /// which this form does not show.
    /// </summary>
    private async Task EditCategoryAsync(long? categoryId)
    {
        if (_session is null) return;
        var category = categoryId is null ? null : _snapshot?.Categories.FirstOrDefault(item => item.Id == categoryId.Value);
        var name = new TextBox { Header = "Название", Text = category?.Name ?? string.Empty };
        var role = new TextBox { Header = "Роль (AGENT, WORKER, SELLER; пусто — всем)", Text = category?.TargetRole ?? string.Empty };
        var order = new TextBox { Header = "Порядок", Text = (category?.SortOrder ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture) };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(name); panel.Children.Add(role); panel.Children.Add(order);
        if (await Ask(categoryId is null ? "Новая категория" : "Категория", panel) != ContentDialogResult.Primary) return;
        // A blank role becomes null; otherwise it is trimmed and uppercased, so " agent " becomes
        // "AGENT". An unparsable order becomes 0.
        var result = await Coordinator().SaveCategoryAsync(_session!, new KbCategory(categoryId ?? 0, name.Text, category?.Icon, string.IsNullOrWhiteSpace(role.Text) ? null : role.Text.Trim().ToUpperInvariant(), ParseOrder(order.Text)));
        await AfterCommandAsync(result);
    }

    private async void AddFolderButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: long categoryId } || _session is null) return;
        var name = new TextBox { Header = "Название папки" };
        var panel = new StackPanel { Spacing = 10 }; panel.Children.Add(name);
        if (await Ask("Новая папка", panel) != ContentDialogResult.Primary) return;
        // A new folder gets id 0, sits directly in the category with a null parent, and has sort
        // order 0.
        var result = await Coordinator().SaveFolderAsync(_session, new KbFolder(0, categoryId, null, name.Text, 0));
        await AfterCommandAsync(result);
    }

    private async void AddArticleButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: long categoryId }) await EditArticleAsync(null, categoryId);
    }
    private async void EditArticleButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: long articleId }) return;
        var article = _snapshot?.Articles.FirstOrDefault(item => item.Id == articleId);
        // Passes the article's own category so the folder picker lists that category's folders. An
        // id missing from the snapshot does nothing.
        if (article is not null) await EditArticleAsync(articleId, article.CategoryId);
    }

    private async Task EditArticleAsync(long? articleId, long categoryId)
    {
        if (_session is null) return;
        var article = articleId is null ? null : _snapshot?.Articles.FirstOrDefault(item => item.Id == articleId.Value);
        var title = new TextBox { Header = "Заголовок", Text = article?.Title ?? string.Empty };
        var content = new TextBox { Header = "Текст", Text = article?.Content ?? string.Empty, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 160 };
        var video = new TextBox { Header = "Ссылка на видео", Text = article?.VideoUrl ?? string.Empty };
        var phone = new TextBox { Header = "Телефон", Text = article?.Phone ?? string.Empty };
        var training = new ToggleSwitch { Header = "Обучающая статья", IsOn = article?.IsTraining ?? false };
        var folders = _snapshot?.Folders ?? Array.Empty<KbFolder>();
        // Only folders returned by FoldersOf with a null parent can be chosen, plus the article's
        // current folder, so an article cannot be moved into another nested folder from here.
        var folderRows = KnowledgeRules.FoldersOf(folders, categoryId, null).ToList();
        if (article?.FolderId is { } currentId && folderRows.All(f => f.Id != currentId) && folders.FirstOrDefault(f => f.Id == currentId) is { } current) folderRows.Add(current);
        var folder = new ComboBox { Header = "Папка", MinWidth = 260 };
        folder.Items.Add("Без папки");
        foreach (var item in folderRows) folder.Items.Add(item.Name);
        // Index 0 is "Без папки", so folder rows sit one place later than in folderRows. A folder
        // id not among folderRows gives FindIndex -1, which becomes 0 (no
        // folder) and not a wrong folder. For example, a match at position 2 selects item 3.
        folder.SelectedIndex = article?.FolderId is { } folderId ? Math.Max(0, folderRows.FindIndex(folder => folder.Id == folderId) + 1) : 0;
        var panel = new StackPanel { Spacing = 10 };
        foreach (var control in new FrameworkElement[] { title, content, folder, video, phone, training }) panel.Children.Add(control);
        if (await Ask(articleId is null ? "Новая статья" : "Статья", panel) != ContentDialogResult.Primary) return;
        // Maps the picker index back to folderRows. Index 0 ("Без папки") or no selection (-1)
        // gives a null folder.
        long? selectedFolderId = folder.SelectedIndex <= 0 ? null : folderRows[folder.SelectedIndex - 1].Id;
        // The content type is "VIDEO" when a video link is entered, otherwise "TEXT". An edit
        // keeps the article's sort order, and a new article gets 0.
        var result = await Coordinator().SaveArticleAsync(_session!, new KbArticle(articleId ?? 0, categoryId, selectedFolderId, title.Text, content.Text, string.IsNullOrWhiteSpace(video.Text) ? "TEXT" : "VIDEO", string.IsNullOrWhiteSpace(video.Text) ? null : video.Text.Trim(), string.IsNullOrWhiteSpace(phone.Text) ? null : phone.Text.Trim(), training.IsOn, article?.SortOrder ?? 0));
        await AfterCommandAsync(result);
    }

    private async void AddQuestionButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: long articleId } || _session is null) return;
        var question = new TextBox { Header = "Вопрос" };
        var options = new TextBox { Header = "Варианты ответа, по одному в строке", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 120 };
        var correct = new TextBox { Header = "Номер правильного варианта (с 1)", Text = "1" };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(question); panel.Children.Add(options); panel.Children.Add(correct);
        if (await Ask("Новый вопрос", panel) != ContentDialogResult.Primary) return;
        // Splits on both CR and LF, so a CRLF pair leaves an empty entry that is then dropped.
        // Blank and whitespace-only lines are removed and entries trimmed.
        var answers = options.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Converts the 1-based number to 0-based: "3" becomes 2. A value of 0, a negative or text
        // that does not parse gives 0, the first option. The result is not checked against the
        // number of answers here.
        int correctIndex = Math.Max(0, ParseOrder(correct.Text) - 1);
        var result = await Coordinator().SaveQuestionAsync(_session, new KbQuizQuestion(0, articleId, question.Text, "SINGLE_CHOICE", answers, correctIndex, string.Empty));
        await AfterCommandAsync(result);
    }

    private async void DeleteCategoryButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: long id } || _session is null) return;
        if (!await Confirm("Удалить категорию?", "Её статьи перестанут показываться сотрудникам.")) return;
        // Deletion goes through a generic coordinator call keyed by table name, here
        // "kb_categories"; articles use "kb_articles".
        var result = await Coordinator().DeleteAsync(_session, "kb_categories", id);
        await AfterCommandAsync(result);
    }
    private async void DeleteArticleButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: long id } || _session is null) return;
        if (!await Confirm("Удалить статью?", "Материал исчезнет из базы знаний.")) return;
        var result = await Coordinator().DeleteAsync(_session, "kb_articles", id);
        await AfterCommandAsync(result);
    }

    private async Task AfterCommandAsync(KnowledgeCommandResult result)
    {
        // On failure the coordinator's message, or a fallback, is shown and the current snapshot
        // stays on screen without a reload.
        StateText.Text = result.Success ? "Сохранено" : result.ErrorMessage ?? "Не вышло";
        if (result.Success) await ReloadAsync();
    }

    private async Task<ContentDialogResult> Ask(string title, StackPanel body)
    {
        // A ContentDialog in WinUI needs the page's XamlRoot to show. The ScrollViewer caps the
        // form at 520 pixels so long forms scroll.
        var dialog = new ContentDialog { XamlRoot = XamlRoot, Title = title, Content = new ScrollViewer { Content = body, MaxHeight = 520 }, PrimaryButtonText = "Сохранить", CloseButtonText = "Отмена" };
        return await dialog.ShowAsync();
    }

    private async Task<bool> Confirm(string title, string message)
    {
        var dialog = new ContentDialog { XamlRoot = XamlRoot, Title = title, Content = message, PrimaryButtonText = "Удалить", CloseButtonText = "Отмена" };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Uses the invariant culture. Null, blank, non-numeric or out-of-range text gives 0; " 5 "
    /// gives 5.
    /// </summary>
    private static int ParseOrder(string? text) => int.TryParse((text ?? string.Empty).Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : 0;

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await ReloadAsync();
    private void BackButton_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);
    /// <summary>
    /// Asks the App for a new coordinator on every call; no coordinator is kept on the page.
    /// </summary>
    private static KnowledgeCoordinator Coordinator() => ((App)Microsoft.UI.Xaml.Application.Current).CreateKnowledgeCoordinator();
    private static SolidColorBrush Brush(string key) => (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources[key];
}
