/*
 * Shows a form for creating or editing one catalog category. Navigation passes in a session and an
 * optional category id. The page checks the EditCatalog permission, builds its form controls in
 * code and fills them from a full catalog snapshot. Saving sends a draft through the edit
 * coordinator and raises Saved with the returned id. Cover upload uses a file picker and reloads
 * the page on success. Both cover upload and deletion need an existing id, so a new category has
 * to be saved first.
 */
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Catalog;
using FuneralCRM.Domain.Catalog;
using FuneralCRM.Domain.Security;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Windows.Storage.Pickers;

namespace FuneralCRM.WinUI;

/// <summary>
/// Carries the navigation payload for the page; a null CategoryId means a new category is being
/// created.
/// </summary>
public sealed class CategoryEditParameter
{
    public CategoryEditParameter(AuthSession session, long? categoryId)
    {
        Session = session;
        CategoryId = categoryId;
    }

    public AuthSession Session { get; }

    public long? CategoryId { get; }
}

public sealed partial class CategoryEditPage : Page
{
    /// <summary>
    /// Set only in OnNavigatedTo. Every handler returns early while it is null.
    /// </summary>
    private AuthSession? _session;
    private long? _categoryId;
    /// <summary>
    /// Holds the category matched by the last load. It is null for a new category, or when the id
    /// is not in the snapshot.
    /// </summary>
    private CatalogCategory? _category;
    private readonly TextBox _name = new() { Header = "Название" };
    private readonly TextBox _sortOrder = new() { Header = "Порядок в списке (меньше — выше)" };
    private readonly StackPanel _coverPanel = new() { Spacing = 8 };
    private readonly TextBlock _coverState = new() { TextWrapping = TextWrapping.Wrap };

    public CategoryEditPage()
    {
        InitializeComponent();
    }

    public event EventHandler? BackRequested;
    public event Action<long>? Saved;

    /// <summary>
    /// The parameter is read before the access check, so the check uses the role of the session
    /// that was passed in.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        if (e.Parameter is CategoryEditParameter parameter)
        {
            _session = parameter.Session;
            _categoryId = parameter.CategoryId;
        }
        // A missing session falls back to UserRole.Unknown, so arriving without a parameter shows the
        // access notice rather than the form.
        if (!AccessPolicy.Allows(_session?.Role ?? UserRole.Unknown, Permission.EditCatalog))
        {
            AccessDeniedPanel.Visibility = Visibility.Visible;
            ContentPanel.Visibility = Visibility.Collapsed;
            BottomBar.Visibility = Visibility.Collapsed;
            StateText.Text = string.Empty;
            return;
        }
        TitleText.Text = _categoryId is null ? "Новая категория" : "Категория";
        DeleteButton.Visibility = Visibility.Collapsed;
        // The form controls are appended only after the access check passes, so a user without
        // permission never gets them.
        ContentPanel.Children.Add(_name);
        ContentPanel.Children.Add(_sortOrder);
        ContentPanel.Children.Add(_coverPanel);
        await LoadAsync();
    }

    /// <summary>
    /// Rebuilds the cover area from scratch. A null or relative URL fails TryCreate, so the
    /// placeholder text is shown instead of an image.
    /// </summary>
    private void RenderCover(string? coverUrl, bool saved)
    {
        _coverPanel.Children.Clear();
        if (Uri.TryCreate(coverUrl, UriKind.Absolute, out var coverUri))
        {
            _coverPanel.Children.Add(new Image
            {
                Source = new BitmapImage(coverUri),
                Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
                MaxHeight = 160,
                MaxWidth = 240,
                HorizontalAlignment = HorizontalAlignment.Left,
            });
        }
        else
        {
            _coverPanel.Children.Add(new TextBlock
            {
                Text = "Обложки нет.",
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyMutedTextStyle"],
            });
        }
        // The upload button is disabled when saved is false, because SetCoverAsync needs a
        // category id.
        var cover = new Button
        {
            Content = saved ? "Загрузить обложку" : "Сначала сохраните категорию",
            IsEnabled = saved,
        };
        cover.Click += CoverButton_Click;
        _coverPanel.Children.Add(cover);
        // The shared status block is re-added last, so upload messages stay under the button after
        // each rebuild.
        _coverPanel.Children.Add(_coverState);
    }

    /// <summary>
    /// Needs both a session and an id. With either missing, or with no main window, or when the
    /// picker is cancelled, the click does nothing.
    /// </summary>
    private async void CoverButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null || _categoryId is not { } id)
        {
            return;
        }
        var window = ((App)Microsoft.UI.Xaml.Application.Current).MainWindowInstance;
        if (window is null)
        {
            return;
        }
        var picker = new FileOpenPicker();
        // Desktop WinUI pickers have to be tied to a window handle before they can be shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(window));
        foreach (var extension in CoverRules.AllowedExtensions)
        {
            picker.FileTypeFilter.Add(extension);
        }
        var file = await picker.PickSingleFileAsync();
        if (file is null)
        {
            return;
        }
        _coverState.Text = "Загрузка обложки...";
        try
        {
            var info = new FileInfo(file.Path);
            await using var stream = File.OpenRead(file.Path);
            // The byte length comes from FileInfo and the file name without its directory is sent.
            // The stream is disposed when the try block ends.
            var result = await ((App)Microsoft.UI.Xaml.Application.Current).CreateCatalogEditCoordinator().SetCoverAsync(_session, CoverOwner.Category, id, info.Name, stream, info.Length, default);
            _coverState.Text = result.Success ? "Обложка обновлена" : result.ErrorMessage ?? "Не удалось загрузить";
            // Reloading fetches the new cover URL so RenderCover can show the uploaded image.
            if (result.Success) await LoadAsync();
        }
        catch (Exception ex)
        {
            _coverState.Text = "Не удалось прочитать файл.";
            UiDiagnostics.Write("CategoryEditPage cover: " + ex.Message);
        }
    }

    /// <summary>
    /// Loads the whole catalog and picks this category out of it.
    /// </summary>
    private async System.Threading.Tasks.Task LoadAsync()
    {
        if (_session is null)
        {
            return;
        }
        var result = await ((App)Microsoft.UI.Xaml.Application.Current).CreateCatalogCoordinator().LoadAsync(_session, default);
        if (!result.Success || result.Snapshot is null)
        {
            StateText.Text = result.ErrorMessage ?? "Не удалось загрузить категории.";
            return;
        }
        // For a new category, _categoryId is null, so no Id matches. The name is left empty and
        // the sort order shows 0.
        _category = result.Snapshot.Categories.FirstOrDefault(category => category.Id == _categoryId);
        _name.Text = _category?.Name ?? string.Empty;
        _sortOrder.Text = (_category?.SortOrder ?? 0).ToString();
        var count = Count(result.Snapshot);
        RenderCover(_category?.CoverUrl, _categoryId is not null);
        // Delete is enabled only for a saved category with no products. For example, a count of 3
        // leaves the button disabled and the message reports 3.
        DeleteButton.IsEnabled = _categoryId is not null && count == 0;
        StateText.Text = count == 0 ? "Ошибок валидации не возникает автоматически" : $"В категории {count} товаров — удалить её нельзя";
    }

    /// <summary>
    /// Counts the products that point at this category. It returns 0 when there is no id, because a
    /// new category cannot own products yet.
    /// </summary>
    private int Count(CatalogSnapshot snapshot)
    {
        if (_categoryId is not { } id)
        {
            return 0;
        }
        return snapshot.Products.Count(product => product.CategoryId == id);
    }

    private async void PrimaryButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null)
        {
            return;
        }
        // The button is disabled while the request runs, so repeated clicks cannot send duplicate
        // saves.
        PrimaryButton.IsEnabled = false;
        StateText.Text = "Сохранение...";
        var result = await Editor().SaveCategoryAsync(_session, new CategoryDraft(_categoryId, _name.Text, ParseOrder(_sortOrder.Text)), default);
        PrimaryButton.IsEnabled = true;
        // A save counts as done only when the result succeeded and also carries the saved id.
        if (result is not null && result.Success && result.Id is { } id)
        {
            StateText.Text = "Сохранено";
            // _categoryId is not updated here, so the page stays in new-category mode until the
            // Saved handler navigates again.
            Saved?.Invoke(id);
            return;
        }
        StateText.Text = result?.ErrorMessage ?? "Не удалось сохранить категорию.";
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
    }

    /// <summary>
    /// Trims the text and parses it in the invariant culture. For example, " 12 " gives 12 and "-3"
    /// gives -3, while "1,5" or an empty box falls back to 0.
    /// </summary>
    private static long ParseOrder(string? text) => long.TryParse((text ?? string.Empty).Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : 0;

    private void BackButton_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);

    private static CatalogEditCoordinator Editor() => ((App)Microsoft.UI.Xaml.Application.Current).CreateCatalogEditCoordinator();
}
