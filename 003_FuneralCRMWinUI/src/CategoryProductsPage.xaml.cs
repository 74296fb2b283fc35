/*
 * Shows the products of one catalog category as cards, with subcategory chips, search, a price
 * range and sorting. It works in one of two modes, chosen by the navigation parameter: a session
 * mode that loads a CatalogSnapshot through the catalog coordinator, and a core mode that reads a
 * CatalogReadSnapshot and optional product details at the same time. Each reload stores its data
 * in fields and then calls RenderSubcategories and RenderProducts; the filter controls re-render
 * from that stored data without reloading. The current CancellationTokenSource in
 * _loadCancellation marks the live load, and async continuations compare against it and
 * _pageActive so they drop stale results. Opening a product, going back, adding to the cart in
 * session mode and editing subcategories are raised as events for the host to handle.
 */
using System.Globalization;
using FuneralCRM.Domain;
using FuneralCRM.Domain.Catalog;
using FuneralCRM.Domain.Security;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Windows.Foundation;

namespace FuneralCRM.WinUI;

public sealed partial class CategoryProductsPage : Page
{
    static readonly CultureInfo RussianCulture = CultureInfo.GetCultureInfo("ru-RU");
    /// <summary>
    /// Set only in session mode; together with _coreContext it decides the mode, and a non-null
    /// _coreContext takes precedence everywhere.
    /// </summary>
    private FuneralCRM.Application.Authentication.AuthSession? _session;
    private FuneralCRM.Application.Presentation.PresentationContext? _coreContext;
    /// <summary>
    /// Core-mode read result, cleared at the start of every core reload and on navigating away, so
    /// renders show nothing until a new read completes.
    /// </summary>
    private FuneralCRM.Domain.Catalog.CatalogReadSnapshot? _coreSnapshot;
    /// <summary>
    /// Optional core details used for cover paths and quick-add; it stays null when the details
    /// refresh fails.
    /// </summary>
    private FuneralCRM.Application.CoreApi.CoreCatalogDetailsSnapshot? _coreDetails;
    /// <summary>
    /// One flag for all quick-add buttons, so only one core cart add runs at a time.
    /// </summary>
    private bool _coreAdding;
    /// <summary>
    /// Stays 0 when the navigation parameter matches neither supported type.
    /// </summary>
    private long _categoryId;
    private CatalogSnapshot? _snapshot;
    /// <summary>
    /// Null means the "Все" chip, that is, no subcategory filter.
    /// </summary>
    private long? _subcategoryId;
    private ProductSort _sort=ProductSort.NameAsc;
    /// <summary>
    /// Its identity marks the current load generation; replacing or nulling it makes pending
    /// continuations discard their results.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;
    private bool _pageActive;
    /// <summary>
    /// Ensures the default subcategory is picked at most once per navigation, so a later choice of
    /// "Все" is not overwritten by the next render.
    /// </summary>
    private bool _defaultSubcategoryApplied;
    public CategoryProductsPage(){InitializeComponent();}
    public event EventHandler? BackRequested;
    public event Action<long>? ProductRequested;
    public event Action<long>? AddToCartRequested;
    public event Action<long?>? EditSubcategoryRequested;
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _pageActive=true;
        // Every field is reset, so nothing from a previous navigation leaks into this one.
        _session=null;_coreContext=null;_snapshot=null;_coreSnapshot=null;_coreDetails=null;_subcategoryId=null;_categoryId=0;_defaultSubcategoryApplied=false;
        AccessDeniedPanel.Visibility=Visibility.Collapsed;ContentPanel.Visibility=Visibility.Visible;
        if(e.Parameter is CategoryProductsParameter parameter){_session=parameter.Session;_categoryId=parameter.CategoryId;}
        else if(e.Parameter is FuneralCRM.Application.Presentation.CoreCategoryNavigation core){_coreContext=core.Context;_categoryId=core.CategoryId;}
        var role=_session?.Role ?? default(UserRole);
        // Only session mode is checked here; in core mode, access is judged by the server read,
        // and ReloadCoreAsync reports a category that is missing from it.
        if(_coreContext is null && !CatalogProjection.CanOpenCategory(role,_categoryId))
        {
            AccessDeniedPanel.Visibility=Visibility.Visible;ContentPanel.Visibility=Visibility.Collapsed;
            UiDiagnostics.Write($"CategoryProductsPage denied: role={role}, category={_categoryId}");
            return;
        }
        // Index 1 maps to ProductSort.NameAsc in SortBox_SelectionChanged; any render it triggers
        // now finds no snapshot and leaves the panel empty.
        SortBox.SelectedIndex=1;
        await ReloadAsync();
    }
    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Cancelling and nulling the source makes every pending load, cover fill and quick-add
        // fail its reference check.
        _loadCancellation?.Cancel();_loadCancellation?.Dispose();_loadCancellation=null;
        _pageActive=false;_coreSnapshot=null;_snapshot=null;
        base.OnNavigatedFrom(e);
    }
    async Task ReloadAsync()
    {
        // Core mode takes its own path and needs no session.
        if(_coreContext is not null){await ReloadCoreAsync();return;}
        if(_session is null){StateText.Text="Сессия пользователя недоступна.";return;}
        // Cancels any load still running, so only the newest result is applied.
        _loadCancellation?.Cancel();_loadCancellation?.Dispose();_loadCancellation=new();
        RefreshButton.IsEnabled=false;StateText.Text="Загрузка каталога...";
        try
        {
            var result=await((App)Microsoft.UI.Xaml.Application.Current).CreateCatalogCoordinator().LoadAsync(_session,_loadCancellation.Token);
            // Navigation may have happened during the await, so the result is applied only to a
            // page that is still active.
            if(_coreContext is not null || !_pageActive)return;
            _snapshot=result.Snapshot;
            TitleText.Text=CatalogProjection.Category(result.Snapshot.Categories,_categoryId)?.Name ?? "Товары";
            // An error message from the coordinator replaces the timestamp, but the returned
            // snapshot is still rendered.
            StateText.Text=result.ErrorMessage ?? $"Обновлено {result.Snapshot.SynchronizedAtUtc.ToLocalTime():dd.MM, HH:mm}";
            RenderSubcategories();RenderProducts();
        }
        catch(OperationCanceledException){}
        finally{if(_loadCancellation is not null && !_loadCancellation.IsCancellationRequested)RefreshButton.IsEnabled=true;}
    }
    async Task ReloadCoreAsync()
    {
        _loadCancellation?.Cancel();_loadCancellation?.Dispose();
        var cancellation=_loadCancellation=new CancellationTokenSource();_coreSnapshot=null;ProductsPanel.Children.Clear();SubcategoriesPanel.Children.Clear();RefreshButton.IsEnabled=false;
        try
        {
            var app=(App)Microsoft.UI.Xaml.Application.Current;
            // Both requests start before either is awaited, so they run at the same time; only the
            // catalog read is required.
            var readTask=app.CoreReads.CatalogAsync(_coreContext!,cancellation.Token);
            var detailsTask=app.CoreOrders.Catalog.RefreshAsync(_coreContext!,cancellation.Token);
            var value=await readTask;
            // This is repeated after each await: a newer reload or leaving the page makes this run
            // stop without touching the UI.
            if(!_pageActive || !ReferenceEquals(_loadCancellation,cancellation) || cancellation.IsCancellationRequested)return;
            // Caught by the general handler below, which shows the "category unavailable" message.
            if(!value.Categories.Any(c=>c.Id==_categoryId))throw new InvalidOperationException("Category unavailable");
            FuneralCRM.Application.CoreApi.CoreCatalogDetailsSnapshot? details=null;
            // A failed details refresh is ignored, so the cards render without covers, and
            // quick-add falls back to opening the product; cancellation still propagates.
            try{details=await detailsTask;}catch(OperationCanceledException){throw;}catch{}
            if(!_pageActive || !ReferenceEquals(_loadCancellation,cancellation) || cancellation.IsCancellationRequested)return;
            _coreSnapshot=value;
            _coreDetails=details;
            // Single expects exactly one matching category; presence was checked above.
            TitleText.Text=value.Categories.Single(c=>c.Id==_categoryId).Name;StateText.Text="";RenderSubcategories();RenderProducts();
        }
        catch(OperationCanceledException){}
        catch
        {
            // Errors from a superseded or abandoned load are not shown.
            if(!_pageActive || !ReferenceEquals(_loadCancellation,cancellation) || cancellation.IsCancellationRequested)return;
            _coreSnapshot=null;ProductsPanel.Children.Clear();SubcategoriesPanel.Children.Clear();StateText.Text="Категория недоступна или не удалось проверить доступ. Повторите обновление.";
        }
        finally{if(_pageActive && ReferenceEquals(_loadCancellation,cancellation) && !cancellation.IsCancellationRequested)RefreshButton.IsEnabled=true;}
    }
    void RenderSubcategories()
    {
        SubcategoriesPanel.Children.Clear();
        // Reads subcategories from whichever snapshot matches the mode, with an empty list if it
        // is not loaded yet.
        var subcategories=CatalogProjection.Subcategories(_coreContext is null ? (_snapshot?.Subcategories ?? Array.Empty<CatalogSubcategory>()) : (_coreSnapshot?.Subcategories ?? Array.Empty<FuneralCRM.Domain.Catalog.CatalogSubcategory>()),_categoryId);
        if(!_defaultSubcategoryApplied && subcategories.Count>0)
        {
            _defaultSubcategoryApplied=true;
            // TitleText was already set to the category name by the reload, and it is passed to
            // the picker; ??= keeps a selection that already exists.
            _subcategoryId ??= FuneralCRM.Domain.Catalog.CatalogDefaultSubcategory.Pick(TitleText.Text ?? string.Empty,subcategories);
        }
        // Catalog editing is offered only in session mode, when the snapshot allows it.
        var canEdit=_coreContext is null && _snapshot?.CanEditCatalog==true;
        // With no subcategories and no right to add one, the chip row is hidden entirely.
        if(subcategories.Count==0 && !canEdit){SubcategoriesPanel.Visibility=Visibility.Collapsed;return;}
        SubcategoriesPanel.Visibility=Visibility.Visible;
        // The "Все" chip carries a null tag, and clicking it clears the subcategory filter.
        SubcategoriesPanel.Children.Add(CreateChip("Все",null));
        foreach(var child in subcategories)SubcategoriesPanel.Children.Add(CreateChip(child.Name,child.Id));
        if(!canEdit)return;
        var add=new Button{Content="+",Foreground=Brush("PrimaryBrush"),Background=new SolidColorBrush(Colors.White)};
        add.Click+=EditSubcategory_Click;SubcategoriesPanel.Children.Add(add);
    }
    Button CreateChip(string title,long? subcategoryId)
    {
        // For the "Все" chip, null equals null, so it is highlighted when no subcategory is
        // chosen.
        var selected=_subcategoryId==subcategoryId;
        var chip=new Button
        {
            Content=title,Tag=subcategoryId,MinWidth=110,
            Background=selected ? Brush("PrimaryBrush") : new SolidColorBrush(Colors.White),
            Foreground=selected ? new SolidColorBrush(Colors.White) : Brush("PrimaryBrush")
        };
        chip.Click+=SubcategoryChip_Click;
        // Only real subcategories get the "Изменить" context menu, and only in session edit mode.
        if(subcategoryId is {} id && _coreContext is null && _snapshot?.CanEditCatalog==true)
        {
            var edit=new MenuFlyoutItem{Text="Изменить",Tag=id};edit.Click+=EditSubcategory_Click;
            chip.ContextFlyout=new MenuFlyout{Items={edit}};
        }
        return chip;
    }
    Grid CreateProductCard(CatalogProduct product)
    {
        // Converts a session product into the core read shape so that one card builder serves both
        // modes; the stock quantity is widened to decimal, and the category flags come from
        // CatalogRules.
        return CreateProductCard(new FuneralCRM.Domain.Catalog.CatalogReadProduct(product.Id,product.CategoryId,product.Name,product.UnitPrice,product.CoverUrl,product.SubcategoryIds,product.StockQuantity is null ? null : (decimal?)product.StockQuantity.Value,CatalogRules.IsServices(product.CategoryId),product.RestockBlocked,product.CostPrice,product.SalaryDriverAmount,product.SalaryBrigadeAmount,product.SalarySanitaryAmount,product.SalaryWorkerAmount,default,!CatalogRules.IsNonStock(product.CategoryId),false));
    }

    Grid CreateProductCard(FuneralCRM.Domain.Catalog.CatalogReadProduct product)
    {
        // The card is a Button inside a Grid, so the stock badge can overlay its top-right corner
        // without being part of the clickable content.
        var card=new Button
        {
            Tag=product.Id,
            Padding=new Thickness(0),
            HorizontalAlignment=HorizontalAlignment.Stretch,
            HorizontalContentAlignment=HorizontalAlignment.Stretch,
            Background=new SolidColorBrush(Colors.White),
            BorderBrush=Brush("BorderBrush"),
            BorderThickness=new Thickness(1),
            CornerRadius=new CornerRadius(8)
        };
        AutomationProperties.SetName(card,product.Name);
        card.Click+=ProductButton_Click;
        var body=new StackPanel{Padding=new Thickness(16,14,16,14),Spacing=8};
        // Session mode loads the cover straight from an absolute URL; core mode adds an empty
        // Image now and fills it later from private image bytes.
        if(_coreContext is null && Uri.TryCreate(product.CoverUrl,UriKind.Absolute,out var uri))
            body.Children.Add(new Image{Source=new BitmapImage(uri),Stretch=Stretch.Uniform,MaxHeight=260,HorizontalAlignment=HorizontalAlignment.Left});
        else if(_coreContext is not null)
        {
            var cover=FuneralCRM.Application.CoreApi.CoreProductCard.TileCover(_coreDetails,product.Id);
            if(cover is not null)
            {
                var image=new Image{Stretch=Stretch.Uniform,MaxHeight=260,HorizontalAlignment=HorizontalAlignment.Left};
                body.Children.Add(image);
                // The task is not awaited; FillCoreCoverAsync swallows its own failures, and it is
                // tied to the load generation current when the card was built.
                _ = FillCoreCoverAsync(image,cover,_loadCancellation);
            }
        }
        body.Children.Add(new TextBlock{Text=string.IsNullOrWhiteSpace(product.Name)?"Без названия":product.Name,FontSize=16,FontWeight=Microsoft.UI.Text.FontWeights.SemiBold,MaxLines=4,TextWrapping=TextWrapping.Wrap,TextTrimming=TextTrimming.CharacterEllipsis});
        var footer=new Grid();
        footer.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
        footer.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
        // Session prices are kopecks formatted through Money.Rounded; core products carry a
        // preformatted price.
        footer.Children.Add(new TextBlock{Text=_coreContext is null ? PriceRub(product.UnitPrice):product.FormattedPrice,FontSize=16,FontWeight=Microsoft.UI.Text.FontWeights.SemiBold,VerticalAlignment=VerticalAlignment.Center});
        // Core quick-add appears only when the context may write to the cart and the product is
        // not out of stock.
        if(_coreContext is {} coreContext && CoreProductCardPage.CanWriteCart(coreContext) && !FuneralCRM.Application.CoreApi.CoreProductCard.IsOutOfStock(product))
        {
            var quick=new Button{Tag=product.Id,CornerRadius=new CornerRadius(8),Padding=new Thickness(14,6,14,6),Content="В корзину"};
            AutomationProperties.SetName(quick,$"В корзину: {product.Name}");
            quick.Click+=CoreQuickAdd_Click;
            Grid.SetColumn(quick,1);footer.Children.Add(quick);
        }
        else if(_coreContext is null && (_snapshot?.CanUseCart ?? false))
        {
            var button=new Button{Tag=product.Id,CornerRadius=new CornerRadius(8),Padding=new Thickness(14,6,14,6),Content="В корзину"};
            AutomationProperties.SetName(button,$"В корзину: {product.Name}");
            button.Click+=AddToCartButton_Click;
            Grid.SetColumn(button,1);footer.Children.Add(button);
        }
        body.Children.Add(footer);
        card.Content=body;
        var surface=new Grid();
        surface.Children.Add(card);
        // Non-stock products and unknown quantities get no badge; the invariant culture renders a
        // fractional quantity such as 2.5 with a dot.
        var stock=product.IsNonStock ? null : product.StockQuantity?.ToString(CultureInfo.InvariantCulture);
        if(stock is not null)
            surface.Children.Add(new Border
            {
                Background=Brush("PrimaryBrush"),
                CornerRadius=new CornerRadius(6),
                Padding=new Thickness(8,4,8,4),
                Margin=new Thickness(8),
                HorizontalAlignment=HorizontalAlignment.Right,
                VerticalAlignment=VerticalAlignment.Top,
                Child=new TextBlock
                {
                    Text=stock,
                    Foreground=new SolidColorBrush(Colors.White),
                    FontSize=12,
                    FontWeight=Microsoft.UI.Text.FontWeights.SemiBold
                }
            });
        return surface;
    }
    /// <summary>
    /// The products of the category under the chosen subcategory, search, price range and sort,
    /// from the session catalog or the core read.
    /// </summary>
    void RenderProducts()
    {
        ProductsPanel.Children.Clear();
        // The price boxes are parsed on every render, so typing filters the list immediately.
        var min=ParseRubToKopecks(MinPriceBox.Text);var max=ParseRubToKopecks(MaxPriceBox.Text);
        var cards=_coreContext is null
            ? (_snapshot is null ? [] : CatalogProjection.Products(_snapshot.Products,_categoryId,_subcategoryId,SearchBox.Text,min,max,_sort).Select(CreateProductCard).ToArray())
            : (_coreSnapshot is null ? [] : _coreSnapshot.SelectProducts(_categoryId,_subcategoryId,SearchBox.Text,min,max,_sort).Select(CreateProductCard).ToArray());
        foreach(var card in cards)ProductsPanel.Children.Add(card);
        // "Товары не найдены" appears only after a snapshot has loaded, so the panel stays blank
        // while loading.
        if(cards.Length==0 && (_snapshot is not null || _coreSnapshot is not null))ProductsPanel.Children.Add(new TextBlock{Text="Товары не найдены",FontSize=16});
    }
    void SubcategoryChip_Click(object sender,RoutedEventArgs e)
    {
        if(sender is not Button chip)return;
        // A chip's tag is null for "Все", which clears the filter; the chips are rebuilt to move
        // the highlight.
        _subcategoryId=chip.Tag as long?;RenderSubcategories();RenderProducts();
    }
    void ProductButton_Click(object sender,RoutedEventArgs e){if(sender is Button{Tag:long id})ProductRequested?.Invoke(id);}
    async void CoreQuickAdd_Click(object sender,RoutedEventArgs e)
    {
        // Ignored outside core mode, while another add is running, or after the page has left.
        if(sender is not Button {Tag:long id} button || _coreContext is not {} context || _coreAdding || !_pageActive)return;
        FuneralCRM.Application.CoreApi.CoreProductDetails? details=null;
        // A failed details lookup is treated as missing details.
        try{details=_coreDetails?.ProductDetails(id);}catch{}
        // Products that cannot be added directly open the product page instead, where options can
        // be chosen.
        if(details is null || !FuneralCRM.Application.CoreApi.CoreProductCartAdd.CanQuickAdd(details,false))
        {
            ProductRequested?.Invoke(id);
            return;
        }
        // Captures the load generation, so a reload or navigation during the add cancels it and
        // suppresses its status message.
        var cancellation=_loadCancellation;
        var token=cancellation?.Token ?? CancellationToken.None;_coreAdding=true;button.IsEnabled=false;
        try
        {
            // Adds quantity 1, with a fresh GUID string for each click.
            var line=FuneralCRM.Application.CoreApi.CoreProductCartAdd.Line(details,null,1m,null,false,Guid.NewGuid().ToString());
            await CoreProductCardPage.AddLineAsync((App)Microsoft.UI.Xaml.Application.Current,context,line,token);
            if(_pageActive && ReferenceEquals(_loadCancellation,cancellation))StateText.Text="Добавлено в корзину: "+details.Product.Name;
        }
        catch(OperationCanceledException){}
        catch(Exception ex)
        {
            if(_pageActive && ReferenceEquals(_loadCancellation,cancellation))
                StateText.Text=FuneralCRM.Application.CoreApi.CoreProductCartAdd.Message(ex);
        }
        finally
        {
            // Runs even on cancellation, so the button and the shared flag never stay locked.
            _coreAdding=false;
            button.IsEnabled=true;
        }
    }

    void AddToCartButton_Click(object sender,RoutedEventArgs e)
    {
        // Re-checks the cart permission and the product itself, because the snapshot decides and
        // not only the button's presence.
        if(sender is not Button{Tag:long id} || _snapshot?.CanUseCart!=true)return;
        var product=_snapshot.Products.FirstOrDefault(item=>item.Id==id);
        // Restock-blocked products are ignored unless their category is non-stock.
        if(product is null || (product.RestockBlocked && !CatalogRules.IsNonStock(product.CategoryId)))return;
        AddToCartRequested?.Invoke(id);
    }
    /// <summary>
    /// Index 0 maps to price descending, index 2 to price ascending, and anything else to name
    /// ascending.
    /// </summary>
    void SortBox_SelectionChanged(object sender,SelectionChangedEventArgs e){_sort=SortBox.SelectedIndex switch{0=>ProductSort.PriceDesc,2=>ProductSort.PriceAsc,_=>ProductSort.NameAsc};RenderProducts();}
    // The "+" chip carries no tag and asks for a new subcategory.
    void EditSubcategory_Click(object sender,RoutedEventArgs e){if(_coreContext is null && _snapshot?.CanEditCatalog==true)EditSubcategoryRequested?.Invoke((sender as FrameworkElement)?.Tag as long?);}
    void SearchBox_TextChanged(object sender,TextChangedEventArgs e)=>RenderProducts();
    void PriceBox_TextChanged(object sender,TextChangedEventArgs e)=>RenderProducts();
    async Task FillCoreCoverAsync(Microsoft.UI.Xaml.Controls.Image target,string path,CancellationTokenSource? owner)
    {
        try
        {
            // An absent owner reads with the default token, which cannot be cancelled.
            var bytes=await ((App)Microsoft.UI.Xaml.Application.Current).CoreClient.ReadPrivateImageAsync(path,owner?.Token ?? default);
            // Checked again before decoding and before assigning, so a cover from a superseded
            // load never appears.
            if(!_pageActive || !ReferenceEquals(_loadCancellation,owner))return;
            var image=new BitmapImage();
            using var stream=new Windows.Storage.Streams.InMemoryRandomAccessStream();
            // The writer is detached before disposal so the in-memory stream stays open for
            // decoding.
            using(var output=new Windows.Storage.Streams.DataWriter(stream.GetOutputStreamAt(0)))
            {
                output.WriteBytes(bytes);
                await output.StoreAsync();
                await output.FlushAsync();
                output.DetachStream();
            }
            // The stream is rewound after writing, so the decoder reads from the first byte.
            stream.Seek(0);
            await image.SetSourceAsync(stream);
            if(_pageActive && ReferenceEquals(_loadCancellation,owner))target.Source=image;
        }
        catch{}
    }
    async void RefreshButton_Click(object sender,RoutedEventArgs e)=>await ReloadAsync();
    void BackButton_Click(object sender,RoutedEventArgs e)=>BackRequested?.Invoke(this,EventArgs.Empty);
    static string PriceRub(long kopecks)=>FuneralCRM.Domain.Money.Rounded(kopecks);
    static long? ParseRubToKopecks(string? text)
    {
        // Keeps digits only, so "1 500 ₽" becomes "1500", which is returned as 150000 kopecks.
        var cleaned=new string((text ?? string.Empty).Where(char.IsDigit).ToArray());
        // An empty or digit-free box means no bound on that side.
        if(cleaned.Length==0)return null;
        return long.TryParse(cleaned,NumberStyles.Integer,CultureInfo.InvariantCulture,out var rubles) ? rubles*100 : null;
    }
    /// <summary>
    /// Looks up an application resource by key and casts it, so it expects a SolidColorBrush under
    /// that key.
    /// </summary>
    static SolidColorBrush Brush(string key)=>(SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources[key];
}
