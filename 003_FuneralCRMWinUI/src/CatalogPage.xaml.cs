/*
 * Shows catalog categories as a mosaic of picture cards, loaded along one of two paths chosen by
 * the navigation parameter. A PresentationContext reads a view-only snapshot through the app's
 * CoreReads, while an AuthSession loads a snapshot through a catalog coordinator that may allow
 * editing. OnNavigatedTo clears earlier state, draws the empty mosaic and starts a reload.
 * OnNavigatedFrom cancels any pending load and marks the page inactive so late results are
 * dropped. RenderMosaic takes the categories of whichever snapshot is active, groups them into
 * rows with CatalogLayout and builds a row grid and cards for each row; card clicks are checked
 * again before the page raises its events.
 */
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Presentation;
using FuneralCRM.Domain.Catalog;
using FuneralCRM.Domain.Security;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace FuneralCRM.WinUI;

public sealed partial class CatalogPage : Page
{
    /// <summary>
    /// Both are filled from the navigation parameter; whenever _coreContext is non-null it takes
    /// priority over _session in reloading, rendering and click handling.
    /// </summary>
    private AuthSession? _session;
    private PresentationContext? _coreContext;
    /// <summary>
    /// Used only on the context path; _snapshot below serves the session path and carries
    /// CanEditCatalog, which gates every edit and create action.
    /// </summary>
    private CatalogReadSnapshot? _coreSnapshot;
    private CatalogSnapshot? _snapshot;
    /// <summary>
    /// Shared by both load paths: each new load cancels and replaces it, so only the latest load
    /// should update the page.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;
    /// <summary>
    /// False after leaving the page, so a load that finishes later changes nothing.
    /// </summary>
    private bool _pageActive;

    public CatalogPage() => InitializeComponent();

    public event EventHandler? BackRequested;
    public event Action<long>? CategoryRequested;
    public event Action<long?>? EditCategoryRequested;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _pageActive = true;
        // Clearing all four first stops data from an earlier visit being drawn under the new
        // parameter; a parameter of neither type leaves both sources null.
        _session = null; _coreContext = null; _snapshot = null; _coreSnapshot = null;
        _session = e.Parameter as AuthSession;
        _coreContext = e.Parameter as PresentationContext;
        // Stays hidden until a session load reports CanEditCatalog; the context path never shows
        // it.
        CreateCategoryButton.Visibility = Visibility.Collapsed;
        // Draws the empty state at once, before the awaited load.
        RenderMosaic();
        await ReloadAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Cancelling lets an in-flight load stop early; the _pageActive flag also covers a load
        // that completes anyway.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = null;
        _pageActive = false;
        _coreSnapshot = null;
        _snapshot = null;
        base.OnNavigatedFrom(e);
    }

    private async Task ReloadAsync()
    {
        // The context path wins even if a session is also present.
        if (_coreContext is not null) { await ReloadCoreAsync(); return; }
        if (_session is null) { StateText.Text = "Сессия пользователя недоступна."; return; }
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = new CancellationTokenSource();
        RefreshButton.IsEnabled = false;
        StateText.Text = "Загрузка каталога...";
        try
        {
            var result = await ((App)Microsoft.UI.Xaml.Application.Current).CreateCatalogCoordinator()
                .LoadAsync(_session, _loadCancellation.Token);
            // During the await the page may have been left or switched to the context path; in
            // either case the result is dropped.
            if (_coreContext is not null || !_pageActive) return;
            _snapshot = result.Snapshot;
            CreateCategoryButton.Visibility = result.Snapshot.CanEditCatalog
                ? Visibility.Visible : Visibility.Collapsed;
            // A coordinator error message replaces the timestamp, but the returned snapshot is
            // still applied and rendered.
            StateText.Text = result.ErrorMessage ??
                $"Обновлено {result.Snapshot.SynchronizedAtUtc.ToLocalTime():dd.MM, HH:mm}";
            RenderMosaic();
        }
        catch (OperationCanceledException)
        {
            return;
        }
        finally
        {
            // Skipped when the field is null after leaving the page, or when the current source
            // has been cancelled.
            if (_loadCancellation is { IsCancellationRequested: false })
                RefreshButton.IsEnabled = true;
        }
    }

    private async Task ReloadCoreAsync()
    {
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        // The local reference lets later checks tell, by ReferenceEquals against the field,
        // whether this call is still the latest load.
        var cancellation = _loadCancellation = new CancellationTokenSource();
        // Clearing and redrawing first keeps old categories from staying on screen while the new
        // read runs.
        _coreSnapshot = null;
        RenderMosaic();
        RefreshButton.IsEnabled = false;
        try
        {
            var snapshot = await ((App)Microsoft.UI.Xaml.Application.Current).CoreReads.CatalogAsync(_coreContext!, cancellation.Token);
            // The result is kept only if the page is active, no newer load replaced this one and
            // this one was not cancelled.
            if (!_pageActive || !ReferenceEquals(_loadCancellation, cancellation) || cancellation.IsCancellationRequested) return;
            _coreSnapshot = snapshot;
            StateText.Text = $"Просмотр каталога · обновлено {snapshot.FetchedAt.ToLocalTime():dd.MM, HH:mm}";
            RenderMosaic();
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch
        {
            // Any other failure clears the mosaic and shows a retry message, under the same
            // still-current conditions.
            if (!_pageActive || !ReferenceEquals(_loadCancellation, cancellation) || cancellation.IsCancellationRequested) return;
            _coreSnapshot = null;
            RenderMosaic();
            StateText.Text = "Не удалось проверить доступ и загрузить каталог. Повторите вход или обновление.";
        }
        finally
        {
            if (_pageActive && ReferenceEquals(_loadCancellation, cancellation) && !cancellation.IsCancellationRequested)
                RefreshButton.IsEnabled = true;
        }
    }

    private void RenderMosaic()
    {
        MosaicPanel.Children.Clear();
        // The role falls back to 0 when neither source is set, and is passed with the active
        // snapshot's list to CatalogProjection.Categories.
        var role = _coreContext?.Role ?? _session?.Role ?? 0;
        var categories = CatalogProjection.Categories(_coreContext is null
            ? _snapshot?.Categories ?? []
            : _coreSnapshot?.Categories ?? [], role);
        if (categories.Count == 0)
        {
            // The empty message differs by path: the session path invites adding a first entry,
            // the context path just reports nothing available.
            MosaicPanel.Children.Add(new TextBlock
            {
                Text = _coreContext is null ? "Здесь пока пусто. Добавьте первую запись." : "Нет доступных категорий",
                FontSize = 18,
                Margin = new Thickness(8, 24, 8, 24),
                HorizontalAlignment = HorizontalAlignment.Center
            });
            return;
        }
        var rows = CatalogLayout.Build(categories);
        foreach (var row in rows)
        {
            // Edit buttons appear only on the session path and only when the snapshot allows
            // editing.
            MosaicPanel.Children.Add(CreateRow(row, _coreContext is null && _snapshot?.CanEditCatalog == true));
        }
        UiDiagnostics.Write($"CatalogPage loaded: rows={rows.Count}, categories={categories.Count}, role={role}");
    }

    private Grid CreateRow(CatalogLayoutRow row, bool canEdit)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        // A single cell always spans the full width, whatever its Weight.
        if (row.Cells.Count == 1)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        else
        {
            // Star widths split the space after spacing by weight; weights 2 and 1 give two-thirds
            // and one-third.
            foreach (var c in row.Cells) grid.ColumnDefinitions.Add(
                new ColumnDefinition { Width = new GridLength(c.Weight, GridUnitType.Star) });
        }

        // The row height follows its most elongated card, meaning the smallest width-to-height
        // ratio among its cells. For example, a Wide (3.2) card next to a Feature (2.4) card gives
        // 2.4, so a 960-pixel-wide row gets 400 and is clamped down to 300.
        double ratio = row.Cells.Min(cell => cell.Style switch
        {
            CatalogCardStyle.Hero => 4.2,
            CatalogCardStyle.Wide => 3.2,
            CatalogCardStyle.Feature => 2.4,
            CatalogCardStyle.Half => 4.0,
            CatalogCardStyle.Compact => 3.0,
            _ => 2.4,
        });
        // Height is recomputed on every width change; a 300-pixel-wide row with ratio 3.2 gives
        // 93.75, clamped up to 130.
        grid.SizeChanged += (_, args) =>
        {
            var height = Math.Clamp(args.NewSize.Width / ratio, 130, 300);
            // NaN means no height has been set yet; the half-pixel tolerance avoids re-setting the
            // height for tiny changes.
            if (double.IsNaN(grid.Height) || Math.Abs(grid.Height - height) > .5) grid.Height = height;
        };
        for (int i = 0; i < row.Cells.Count; i++)
        {
            var card = CreateCard(row.Cells[i], canEdit);
            Grid.SetColumn(card, i);
            grid.Children.Add(card);
        }
        return grid;
    }

    private Grid CreateCard(CatalogLayoutCell cell, bool canEdit)
    {
        var isHero = cell.Style == CatalogCardStyle.Hero;
        // The Tag carries the category id that CategoryButton_Click reads back.
        var button = new Button
        {
            Tag = cell.Category.Id,
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            Background = new SolidColorBrush(Colors.White),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(isHero ? 22 : 18)
        };
        AutomationProperties.SetName(button, cell.Category.Name);
        button.Click += CategoryButton_Click;

        var content = new Grid();
        // Image source order: a bundled asset chosen by a key derived from the name, then an
        // absolute CoverUrl on the session path only, else a placeholder border and icon.
        var key = CatalogLayout.LayoutKey(cell.Category.Name);
        if (key is not null)
        {
            content.Children.Add(new Image
            {
                Source = new BitmapImage(new Uri($"ms-appx:///Assets/Catalog/catalog_category_{key}.jpg")),
                Stretch = Stretch.UniformToFill
            });
        }
        else if (_coreContext is null && Uri.TryCreate(cell.Category.CoverUrl, UriKind.Absolute, out var artworkUri))
        {
            content.Children.Add(new Image { Source = new BitmapImage(artworkUri), Stretch = Stretch.UniformToFill });
        }
        else
        {
            content.Children.Add(new Border { Background = Brush("BorderBrush") });
            content.Children.Add(new FontIcon
        {
            Glyph = "\uEB9F",
            FontSize = 28,
            Foreground = Brush("MutedBrush"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        }
        // The overlay sits above the image, opaque-leaning at the top-left corner and fully
        // transparent at the bottom-right.
        content.Children.Add(new Rectangle
        {
            Fill = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1),
                GradientStops =
                {
                    new GradientStop { Offset = 0, Color = ColorHelper.FromArgb(204, 8, 21, 36) },
                    new GradientStop { Offset = .46, Color = ColorHelper.FromArgb(106, 8, 21, 36) },
                    new GradientStop { Offset = 1, Color = ColorHelper.FromArgb(0, 8, 21, 36) },
                }
            }
        });
        var title = new TextBlock
        {
            Text = cell.Category.Name,
            Foreground = new SolidColorBrush(Colors.White),
            MaxLines = 2,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontWeight = FontWeights.SemiBold,
            FontSize = isHero ? 24 : cell.Style == CatalogCardStyle.Feature ? 15 : 16,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(12)
        };
        if (isHero) title.FontFamily = new FontFamily("Georgia");
        content.Children.Add(title);
        // Hero titles may use 68% of the card width, others 92%, minus 24 for the 12-pixel
        // margins; a 500-wide hero gives 316, and Math.Max stops narrow cards producing a negative
        // width.
        content.SizeChanged += (_, args) => title.MaxWidth = Math.Max(0,
            args.NewSize.Width * (isHero ? .68 : .92) - 24);
        button.Content = content;
        // The edit button is a sibling of the card button in this grid, layered over its top-right
        // corner, so its click goes to a separate handler.
        var container = new Grid();
        container.Children.Add(button);
        if (canEdit)
        {
            var edit = new Button
            {
                Tag = cell.Category.Id,
                Width = 32,
                Height = 32,
                Padding = new Thickness(0),
                Margin = new Thickness(6),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                Content = new FontIcon { Glyph = "\uE70F", FontSize = 16, Foreground = new SolidColorBrush(Colors.White) }
            };
            AutomationProperties.SetName(edit, "Редактировать: " + cell.Category.Name);
            edit.Click += EditCategoryButton_Click;
            container.Children.Add(edit);
        }
        return container;
    }

    private void CategoryButton_Click(object sender, RoutedEventArgs e)
    {
        // Clicks are checked again: on the session path against the role through
        // CatalogProjection.CanOpenCategory, on the context path by requiring the id in the loaded
        // snapshot; otherwise nothing is raised.
        if (sender is Button { Tag: long id } && (_coreContext is null
            ? CatalogProjection.CanOpenCategory(_session?.Role ?? 0, id)
            : _coreSnapshot?.Categories.Any(c => c.Id == id) == true))
            CategoryRequested?.Invoke(id);
    }

    private void EditCategoryButton_Click(object sender, RoutedEventArgs e)
    {
        // CanEditCatalog is checked again here rather than trusting that the button was shown.
        if (_snapshot?.CanEditCatalog == true && sender is Button { Tag: long id })
            EditCategoryRequested?.Invoke(id);
    }

    private void CreateCategoryButton_Click(object sender, RoutedEventArgs e)
    {
        // A null id asks the host to create a new category instead of editing one.
        if (_snapshot?.CanEditCatalog == true) EditCategoryRequested?.Invoke(null);
    }
    /// <summary>
    /// Runs the same reload as navigation, so it cancels any load still pending.
    /// </summary>
    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await ReloadAsync();
    private void BackButton_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);
    /// <summary>
    /// The cast requires the app resource under this key to be a SolidColorBrush.
    /// </summary>
    private static SolidColorBrush Brush(string key) => (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources[key];
}
