/*
 * Creates or edits one catalog subcategory inside a category, gated by the EditCatalog permission.
 * OnNavigatedTo takes the session and ids from SubcategoryEditParameter, adds three code-built
 * controls to ContentPanel and calls LoadAsync, which finds the subcategory in a fresh catalog
 * snapshot and fills the name, order and cover. Save, delete and cover upload each go through a
 * new catalog edit coordinator from App. A successful save or delete raises Saved with the id, and
 * a successful cover upload reloads the page. Cover upload stays disabled until the subcategory
 * has an id.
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
using WinRT.Interop;
using FsAccessPolicy = FuneralCRM.Domain.Security.AccessPolicy;

namespace FuneralCRM.WinUI;

public sealed partial class SubcategoryEditPage : Page
{
    /// <summary>
    /// Stays null until a SubcategoryEditParameter arrives, and every action handler returns early
    /// while it is null.
    /// </summary>
    private AuthSession? _session;
    /// <summary>
    /// A null value marks a new subcategory and hides the Delete button.
    /// </summary>
    private long? _subcategoryId;
    private long _categoryId;
    private CatalogSubcategory? _subcategory;
    /// <summary>
    /// Built in code rather than XAML, so they exist before navigation and are placed into
    /// ContentPanel only after the permission check passes.
    /// </summary>
    private readonly TextBox _name = new() { Header = "Название" };
    private readonly TextBox _sortOrder = new() { Header = "Порядок в списке (меньше — выше)" };
    private readonly StackPanel _coverPanel = new() { Spacing = 8 };
    private readonly TextBlock _coverState = new() { TextWrapping = TextWrapping.Wrap };

    public SubcategoryEditPage() => InitializeComponent();

    public event EventHandler? BackRequested;

    public event Action<long>? Saved;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Any other parameter type leaves the fields at their defaults: null session, null id and
        // category 0.
        if (e.Parameter is SubcategoryEditParameter parameter)
        {
            _session = parameter.Session;
            _subcategoryId = parameter.SubcategoryId;
            _categoryId = parameter.CategoryId;
        }

        // A missing session or unexpected parameter falls back to UserRole.Unknown, so the page shows
        // the access-denied panel and hides the editing controls and bottom bar.
        if (!FsAccessPolicy.Allows(_session?.Role ?? UserRole.Unknown, Permission.EditCatalog))
        {
            AccessDeniedPanel.Visibility = Visibility.Visible;
            ContentPanel.Visibility = Visibility.Collapsed;
            BottomBar.Visibility = Visibility.Collapsed;
            StateText.Text = string.Empty;
            return;
        }

        TitleText.Text = _subcategoryId is null ? "Новая подкатегория" : "Подкатегория";
        DeleteButton.Visibility = _subcategoryId is null ? Visibility.Collapsed : Visibility.Visible;
        ContentPanel.Children.Add(_name);
        ContentPanel.Children.Add(_sortOrder);
        ContentPanel.Children.Add(_coverPanel);
        await LoadAsync();
    }

    private async System.Threading.Tasks.Task LoadAsync()
    {
        if (_session is null)
        {
            return;
        }
        // Loads the whole catalog snapshot with no cancellation token.
        var result = await ((App)Microsoft.UI.Xaml.Application.Current).CreateCatalogCoordinator().LoadAsync(_session, default);
        if (!result.Success)
        {
            StateText.Text = result.ErrorMessage ?? "Не удалось загрузить подкатегории.";
            return;
        }
        // For a new subcategory the id is null, so no element matches and the fields fall back to
        // an empty name and order 0.
        _subcategory = result.Snapshot.Subcategories.FirstOrDefault(subcategory => subcategory.Id == _subcategoryId);
        _name.Text = _subcategory?.Name ?? string.Empty;
        _sortOrder.Text = (_subcategory?.SortOrder ?? 0).ToString();
        // Upload is enabled whenever an id was passed in, even if no subcategory in the snapshot
        // matched it.
        RenderCover(_subcategory?.CoverUrl, _subcategoryId is not null);
        StateText.Text = string.Empty;
    }

    private void RenderCover(string? coverUrl, bool saved)
    {
        // Rebuilds the whole panel on each render: a preview or placeholder, then a new button,
        // then the shared status text.
        _coverPanel.Children.Clear();
        // Only an absolute URI gets a preview; null, empty or relative values show the "no cover"
        // text.
        if (Uri.TryCreate(coverUrl, UriKind.Absolute, out var uri))
        {
            _coverPanel.Children.Add(new Image
            {
                Source = new BitmapImage(uri),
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
                Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyMutedTextStyle"],
            });
        }

        var button = new Button
        {
            Content = saved ? "Загрузить обложку" : "Сначала сохраните подкатегорию",
            IsEnabled = saved,
        };
        button.Click += CoverButton_Click;
        _coverPanel.Children.Add(button);
        // _coverState is the same instance each time, so its status message survives the reload
        // after an upload.
        _coverPanel.Children.Add(_coverState);
    }

    private async void CoverButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null || _subcategoryId is not { } id)
        {
            return;
        }

        var window = ((App)Microsoft.UI.Xaml.Application.Current).MainWindowInstance;
        if (window is null)
        {
            return;
        }

        var picker = new FileOpenPicker();
        // A desktop WinUI picker needs its owner window handle before it can be shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(window));
        foreach (var extension in CoverRules.AllowedExtensions)
        {
            picker.FileTypeFilter.Add(extension);
        }

        var file = await picker.PickSingleFileAsync();
        // A cancelled picker returns null and leaves the status text unchanged.
        if (file is null)
        {
            return;
        }

        _coverState.Text = "Загрузка обложки...";
        try
        {
            // Read or upload exceptions land in the catch below, which shows a generic message and
            // writes the exception text to UiDiagnostics.
            var info = new FileInfo(file.Path);
            using var stream = File.OpenRead(file.Path);
            var coverResult = await ((App)Microsoft.UI.Xaml.Application.Current).CreateCatalogEditCoordinator().SetCoverAsync(
                _session, CoverOwner.Subcategory, id, info.Name, stream, info.Length);
            _coverState.Text = coverResult.Success ? "Обложка обновлена" : coverResult.ErrorMessage ?? "Не удалось загрузить";
            if (coverResult.Success)
            {
                // Reloading re-renders the panel so the new cover preview appears.
                await LoadAsync();
            }
        }
        catch (Exception exception)
        {
            _coverState.Text = "Не удалось прочитать файл.";
            UiDiagnostics.Write($"SubcategoryEditPage cover: {exception.Message}");
        }
    }

    private async void PrimaryButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null)
        {
            return;
        }

        // Stays disabled while the save is awaited, so a second click cannot start another save.
        PrimaryButton.IsEnabled = false;
        StateText.Text = "Сохранение...";
        var result = await Editor().SaveSubcategoryAsync(
            _session,
            new SubcategoryDraft(_subcategoryId, _categoryId, _name.Text, ParseOrder(_sortOrder.Text)));
        PrimaryButton.IsEnabled = true;
        // A save counts as successful only if it also returns an id; success with no id shows the
        // error text.
        if (result is { Success: true, Id: { } id })
        {
            StateText.Text = "Сохранено";
            // For a new subcategory this is the id the save returned.
            Saved?.Invoke(id);
            return;
        }

        StateText.Text = result.ErrorMessage ?? "Не удалось сохранить подкатегорию.";
    }

    private async void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null || _subcategoryId is not { } id)
        {
            return;
        }

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Удалить подкатегорию?",
            Content = "Товары останутся в категории и просто потеряют эту метку.",
            PrimaryButtonText = "Удалить",
            CloseButtonText = "Отмена",
        };
        // Closing or dismissing the dialog cancels the delete.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        DeleteButton.IsEnabled = false;
        StateText.Text = "Удаление...";
        var result = await Editor().DeleteSubcategoryAsync(_session, id);
        DeleteButton.IsEnabled = true;
        if (result.Success)
        {
            // Deletion also raises Saved with the removed id, so listeners handle save and delete
            // through one event.
            Saved?.Invoke(id);
            return;
        }

        StateText.Text = result.ErrorMessage ?? "Не удалось удалить подкатегорию.";
    }

    /// <summary>
    /// Trims the text and parses it as an integer in the invariant culture: " 5 " gives 5, "-3"
    /// gives -3, while "", "abc" and values beyond the long range give 0.
    /// </summary>
    private static long ParseOrder(string? text)
        => long.TryParse(
            (text ?? string.Empty).Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? value
            : 0;

    private void BackButton_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Each call builds a new coordinator from App.
    /// </summary>
    private static CatalogEditCoordinator Editor() => ((App)Microsoft.UI.Xaml.Application.Current).CreateCatalogEditCoordinator();
}

/// <summary>Opens the subcategory editor within one category.</summary>
public sealed class SubcategoryEditParameter
{
    public SubcategoryEditParameter(AuthSession session, long? subcategoryId, long categoryId)
    {
        Session = session;
        SubcategoryId = subcategoryId;
        CategoryId = categoryId;
    }

    public AuthSession Session { get; }

    /// <summary><c>null</c> for a new subcategory.</summary>
    public long? SubcategoryId { get; }

    public long CategoryId { get; }
}
