/*
 * Shows the details page for one catalog product. On navigation it takes a session and a product
 * id, sets the cart controls by role, loads the whole catalog snapshot, picks the product by id
 * and builds the content in code. Photos load in a second request after a first render, and the
 * page is rebuilt only if any photos arrive. A cancellation source shared by ReloadAsync and
 * OnNavigatedFrom drops the results of loads that were superseded or left behind. The Back and
 * add-to-cart actions are raised as events for the host page to handle.
 */
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Catalog;
using FuneralCRM.Domain.Cart;
using FuneralCRM.Domain.Catalog;
using FuneralCRM.Domain.Security;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FuneralCRM.WinUI;

public sealed partial class ProductDetailsPage : Page
{
    private AuthSession? _session;
    private long _productId;
    private CatalogProduct? _product;
    /// <summary>
    /// Starts empty, so the first Render builds the gallery from the cover URL alone.
    /// </summary>
    private IReadOnlyList<ProductImage> _images = Array.Empty<ProductImage>();
    /// <summary>
    /// Source for the load in progress; it is replaced on every reload and cleared when the page is
    /// left.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;

    public ProductDetailsPage()
    {
        InitializeComponent();
    }

    public event EventHandler? BackRequested;
    /// <summary>
    /// Carries the product id and the note text typed by the user.
    /// </summary>
    public event Action<long, string>? AddToCartRequested;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // A parameter of any other type keeps the session and id from an earlier navigation.
        if (e.Parameter is ProductParameter parameter)
        {
            _session = parameter.Session;
            _productId = parameter.ProductId;
        }

        // With no session the role falls back to Manager only for these visibility settings;
        // ReloadAsync then stops and shows the session message.
        var role = _session?.Role ?? UserRole.Manager;
        DeleteButton.Visibility = Visibility.Collapsed;
        NotePanel.Visibility = AccessPolicy.Allows(role, Permission.UseCart)
            ? Visibility.Visible
            : Visibility.Collapsed;
        CartButton.Visibility = AccessPolicy.Allows(role, Permission.UseCart)
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Because this method is async void, errors must not escape it; ReloadAsync catches
        // everything itself.
        await ReloadAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Cancelling here makes a pending load return at its token check instead of writing to a
        // page that is no longer shown.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = null;
        base.OnNavigatedFrom(e);
    }

    private async Task ReloadAsync()
    {
        if (_session == null)
        {
            StateText.Text = "Сессия пользователя недоступна.";
            return;
        }

        // Cancelling the previous source makes an older ReloadAsync that is still awaiting return
        // early, so it cannot overwrite this load's output.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var token = _loadCancellation.Token;
        StateText.Text = "Загрузка...";
        try
        {
            var app = (App)Microsoft.UI.Xaml.Application.Current;
            // Loads the full catalog, and the product is then found locally by id.
            var result = await app.CreateCatalogCoordinator().LoadAsync(_session, token);
            if (token.IsCancellationRequested)
            {
                return;
            }

            _product = result.Snapshot.Products.FirstOrDefault(product => product.Id == _productId);
            if (_product == null)
            {
                StateText.Text = "Товар не найден.";
                // With no product there is nothing to add, so the cart controls are hidden.
                CartButton.Visibility = Visibility.Collapsed;
                NotePanel.Visibility = Visibility.Collapsed;
                return;
            }

            // Reset so that a previous product's photos never appear in the first render.
            _images = Array.Empty<ProductImage>();
            Render(result.Snapshot);
            // A second request; the first render has already shown the cover while this one runs.
            _images = await app.CreateProductImagesCoordinator().LoadAsync(_session, _productId, token);
            if (token.IsCancellationRequested)
            {
                return;
            }

            // When no photos come back, the first render stays as it is.
            if (_images.Count > 0)
            {
                Render(result.Snapshot);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            StateText.Text = "Не удалось открыть товар.";
            UiDiagnostics.Write("ProductDetailsPage: " + exception.Message);
        }
    }

    /// <summary>
    /// Needs a non-empty list, because urls[0] is read at once; Render only calls this when Count
    /// &gt; 0. The cover appears only if the first entry is an absolute URL, and clicking it opens
    /// the viewer at index 0.
    /// </summary>
    private StackPanel Gallery(IReadOnlyList<string> urls)
    {
        var panel = new StackPanel { Spacing = 8 };
        if (Uri.TryCreate(urls[0], UriKind.Absolute, out var coverUri))
        {
            var cover = new Button
            {
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                Background = null,
                HorizontalAlignment = HorizontalAlignment.Left,
                Content = new Image
                {
                    Source = new BitmapImage(coverUri),
                    Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
                    MaxHeight = 260,
                },
            };
            AutomationProperties.SetName(cover, "Открыть фото на весь экран");
            cover.Click += async (_, _) => await FullScreenImageViewer.ShowAsync(XamlRoot, urls, 0);
            panel.Children.Add(cover);
        }

        // A single URL gives the cover alone, with no thumbnail strip.
        if (urls.Count <= 1)
        {
            return panel;
        }

        var thumbnails = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        for (var index = 0; index < urls.Count; index++)
        {
            // The for-loop variable is shared across iterations, so without this copy every click
            // handler would see urls.Count.
            var position = index;
            // Skipped entries still count toward the numbering: [a, bad, c] gives the thumbnails
            // "Фото 1" and "Фото 3", and the second one opens the viewer at index 2 of the full
            // list.
            if (!Uri.TryCreate(urls[index], UriKind.Absolute, out var uri))
            {
                continue;
            }

            var thumbnail = new Button
            {
                Padding = new Thickness(0),
                Width = 72,
                Height = 72,
                CornerRadius = new CornerRadius(8),
                Content = new Image
                {
                    Source = new BitmapImage(uri),
                    Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
                },
            };
            AutomationProperties.SetName(thumbnail, $"Фото {position + 1}");
            thumbnail.Click += async (_, _) => await FullScreenImageViewer.ShowAsync(XamlRoot, urls, position);
            thumbnails.Children.Add(thumbnail);
        }
        panel.Children.Add(new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = thumbnails,
        });
        return panel;
    }

    /// <summary>
    /// Clears ContentPanel and rebuilds it, so a second call replaces the sections rather than
    /// adding to them.
    /// </summary>
    private void Render(CatalogSnapshot snapshot)
    {
        if (_product == null)
        {
            return;
        }
        TitleText.Text = _product.Name;
        var category = snapshot.Categories.FirstOrDefault(item => item.Id == _product.CategoryId);
        StateText.Text = category?.Name ?? "Категория неизвестна";
        ContentPanel.Children.Clear();
        var urls = ProductImageRules.ForCard(_product.CoverUrl, _images);
        if (urls.Count > 0)
        {
            ContentPanel.Children.Add(Gallery(urls));
        }

        var basicPanel = new StackPanel { Spacing = 6 };
        basicPanel.Children.Add(Field("Цена", CartFormat.Money(_product.UnitPrice)));
        if (!string.IsNullOrWhiteSpace(_product.Unit))
        {
            basicPanel.Children.Add(Field("Единица", _product.Unit!));
        }
        // A null stock value is shown as "не отслеживается".
        basicPanel.Children.Add(Field("Остаток", _product.StockQuantity?.ToString() ?? "не отслеживается"));
        if (_product.RestockBlocked)
        {
            basicPanel.Children.Add(Field("Пометка", "Нет в наличии"));
        }
        if (!string.IsNullOrWhiteSpace(_product.Description))
        {
            basicPanel.Children.Add(Field("Описание", _product.Description!));
        }
        ContentPanel.Children.Add(Section("Товар", basicPanel));

        // Names come in snapshot order, not in the order of the product's SubcategoryIds.
        var names = snapshot.Subcategories.Where(item => _product.SubcategoryIds.Contains(item.Id)).Select(item => item.Name).ToArray();
        if (names.Length > 0)
        {
            var subcategoryPanel = new StackPanel { Spacing = 4 };
            foreach (var name in names)
            {
                subcategoryPanel.Children.Add(new TextBlock { Text = name });
            }
            ContentPanel.Children.Add(Section("Подкатегории", subcategoryPanel));
        }

        // The session is non-null here because only ReloadAsync calls Render, and it does so after
        // its null check. The cost section is shown only to roles allowed EditCatalog.
        if (!AccessPolicy.Allows(_session!.Role, Permission.EditCatalog))
        {
            return;
        }
        var commercialPanel = new StackPanel { Spacing = 6 };
        commercialPanel.Children.Add(Field("Себестоимость", CartFormat.Money(_product.CostPrice)));
        // The margin is price minus cost; for example 5000 − 3200 gives 1800.
        commercialPanel.Children.Add(Field("Маржа", CartFormat.Money(_product.UnitPrice - _product.CostPrice)));
        ContentPanel.Children.Add(Section("Для своих", commercialPanel));
    }

    private static TextBlock Field(string label, string value) =>
        new()
        {
            Text = label + ": " + value,
            TextWrapping = TextWrapping.Wrap,
        };

    private static Border Section(string title, StackPanel body)
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 18,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        });
        panel.Children.Add(body);
        // The cast requires an application resource "BorderBrush" that is a SolidColorBrush; any
        // other value throws.
        return new Border
        {
            Child = panel,
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(8),
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White),
            BorderBrush = (Microsoft.UI.Xaml.Media.SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["BorderBrush"],
            BorderThickness = new Thickness(1),
        };
    }

    private void CartButton_Click(object sender, RoutedEventArgs e)
    {
        if (_product == null)
        {
            return;
        }
        // Does nothing until a product has loaded; the note is passed exactly as typed, which may
        // be empty.
        AddToCartRequested?.Invoke(_product.Id, NoteBox.Text);
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
    }

    private void BackButton_Click(object sender, RoutedEventArgs e) =>
        BackRequested?.Invoke(this, EventArgs.Empty);
}

/// <summary>
/// Used as the navigation parameter that OnNavigatedTo unpacks.
/// </summary>
public sealed class ProductParameter
{
    public ProductParameter(AuthSession session, long productId)
    {
        Session = session;
        ProductId = productId;
    }

    public AuthSession Session { get; }
    public long ProductId { get; }
}
