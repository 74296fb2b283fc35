/*
 * Builds and runs a cart screen entirely in code. The constructor assembles a header, a status
 * line, two banners, an empty-state panel, a card list and a bottom bar, and navigation starts a
 * load. LoadAsync reads drafts and order intents for the context's user and tenant, picks the
 * current draft and any pending checkout, and renders. When the draft has lines it then refreshes
 * catalog details and renders again. Every async step passes Guard, which compares a generation
 * counter and the active flag, so replies that arrive after Stop or after a newer load are
 * dropped. Edits go through Change or UnlinkAsync, which share one busy flag, save through the
 * cart service and reload on failure.
 */
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Application.Presentation;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace FuneralCRM.WinUI;

/// <summary>
/// Корзина заказа ядра (ЭКР-44.6/ЭКР-48) поверх HTTP Service, без Electron. Подключена к
/// внутренней навигации ЭКР-44.7. Источник контекста и маршрута — <see cref="PresentationContext"/>.
///
/// Каждая зона состояния независима: загрузка, пусто, готово строк, отправка, ошибка и
/// снимок присутствия. Локальный полноэкранный <see cref="ProgressRing"/> нет; активная
/// область сохраняется при фоновом обновлении. На <see cref="LoadAsync"/> действует
/// поколенное ограждение: при уходе со страницы, возврате или выходе из ядра поздний
/// ответ и запись состояния не выполняются. Корзина читается по пользователю и
/// арендатору из контекста.
///
/// Источник контекста — <see cref="PresentationContext"/> (ЭКР-48). Роль
/// читается из её снимка при каждом решении, никогда не фиксируется копиями в полях: иначе
/// один короткий отказ превращал открытую корзину в перманентно неактивную, а вход
/// другой учётной записью оставлял действующую роль прежней. Кеш фото позиций
/// ограничен текущим кругом, наружу значения не отдаёт и
/// очищается при уходе со страницы сразу.
/// </summary>
public sealed partial class CoreCartPage : Page
{
    /// <summary>
    /// Casts the running application to App so the page can reach CoreOrders and CoreClient, which
    /// serve every read and write here.
    /// </summary>
    private static App App => (App)Microsoft.UI.Xaml.Application.Current;

    /// <summary>Запись корзины по снимку присутствия. Только просмотр -- без записи.</summary>
    private bool CanWrite =>
        context?.Service.CanWrite == true
        && context.ServerRole is
            "OWNER" or "ADMIN" or "MANAGER" or "AGENT" or "EMPLOYEE";

    private readonly TextBlock subtitle = new() { FontSize = 14, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Single status line for loading, read-only, error and success texts. Render overwrites it, so
    /// any message meant to stay must be set after the last Render call.
    /// </summary>
    private readonly TextBlock state = new() { FontSize = 14, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Holds one card per rendered row. Its child count decides whether a load treats the cart as
    /// never shown or as already on screen.
    /// </summary>
    private readonly StackPanel items = new() { Spacing = 10 };
    private readonly StackPanel empty = new()
    {
        Spacing = 10,
        Margin = new Thickness(8, 24, 8, 24),
        Visibility = Visibility.Collapsed,
    };
    private readonly Button clear = new() { Content = "Очистить корзину", Visibility = Visibility.Collapsed };
    private readonly TextBlock total = new()
    {
        FontSize = 20,
        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        VerticalAlignment = VerticalAlignment.Center,
    };
    /// <summary>
    /// Starts disabled. Only Render enables it, and only when writing is allowed and the cart has
    /// rows.
    /// </summary>
    private readonly Button checkout = new() { Content = "Оформить заказ", MinWidth = 200, IsEnabled = false };
    private readonly InfoBar pendingBanner = new()
    {
        Message = "Есть заказ в оформлении",
        Severity = InfoBarSeverity.Informational,
        IsClosable = false,
        IsOpen = false,
    };
    /// <summary>
    /// Order reported by PendingCheckout on the last load. While non-null, the banner is open and
    /// its Open button passes this order's id.
    /// </summary>
    private CoreOrderDraft? pending;
    private readonly InfoBar dispatchBanner = new() { Severity = InfoBarSeverity.Informational, IsClosable = false, IsOpen = false };
    private readonly Button unlink = new() { Content = "Отвязать" };
    private readonly Button selectProducts = new() { Content = "Выбрать товары", Visibility = Visibility.Collapsed };
    /// <summary>
    /// Shared by Change and UnlinkAsync so that only one write runs at a time. Render also reads it
    /// to decide whether the unlink button is enabled.
    /// </summary>
    private bool busy;
    private readonly Border bottom;
    public event EventHandler? BackRequested;
    public event EventHandler? CatalogRequested;

    /// <summary>Переход к оформлению: родитель открывает оформление заказа. Запись в домене не идёт.</summary>
    public event Action<string>? CheckoutRequested;
    /// <summary>Минимальный кеш фото: только для текущего круга, без сохранения наружу.</summary>
    private readonly Dictionary<string, byte[]> images = new(StringComparer.Ordinal);
    /// <summary>
    /// Navigation parameter, or null when the parameter is not a PresentationContext. In that case
    /// LoadAsync does nothing and every write path returns early.
    /// </summary>
    private PresentationContext? context;
    private CoreOrderDraft? draft;
    /// <summary>
    /// Last catalog snapshot. It is not reset between loads, so the first Render of a new load may
    /// still use the previous snapshot.
    /// </summary>
    private CoreCatalogDetailsSnapshot? catalog;
    /// <summary>
    /// Token source of the current load. Change, UnlinkAsync and Fill borrow its token, so
    /// cancelling it also stops their requests.
    /// </summary>
    private CancellationTokenSource? stop;
    /// <summary>
    /// Incremented by each load and by Stop. Async work captures it as a version, and Current
    /// compares that version against this field.
    /// </summary>
    private long generation;
    /// <summary>
    /// True from OnNavigatedTo until Stop. Click handlers and late continuations check it before
    /// touching the page.
    /// </summary>
    private bool active;

    /// <summary>
    /// Builds the whole visual tree and assigns it as Content. Only brushes that depend on app
    /// resources are applied later, in OnNavigatedTo.
    /// </summary>
    public CoreCartPage()
    {
        var content = new StackPanel { MaxWidth = 1120, Padding = new Thickness(24, 20, 24, 20), Spacing = 14 };
        // Three columns: the back button, the titles stretching in the middle, and the clear
        // button on the right.
        var header = new Grid { ColumnSpacing = 14 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var back = new Button
        {
            Width = 48,
            Height = 48,
            Padding = new Thickness(0),
            Content = new FontIcon { Glyph = "\uE72B", FontSize = 22 }
        };
        ToolTipService.SetToolTip(back, "Назад");
        AutomationProperties.SetName(back, "Назад");
        // Only raises the event; the actual navigation is left to the subscriber.
        back.Click += (_, _) => BackRequested?.Invoke(this, EventArgs.Empty);
        header.Children.Add(back);
        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(new TextBlock
        {
            Text = "Корзина",
            FontSize = 24,
            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            Foreground = Ink
        });
        titles.Children.Add(subtitle);
        Grid.SetColumn(titles, 1);
        header.Children.Add(titles);
        clear.VerticalAlignment = VerticalAlignment.Center;
        clear.Click += async (_, _) => await ClearAsync();
        Grid.SetColumn(clear, 2);
        header.Children.Add(clear);
        content.Children.Add(header);
        content.Children.Add(state);

        var open = new Button { Content = "Открыть" };
        open.Click += (_, _) =>
        {
            // Reads pending at click time, so the button always opens the order found by the
            // latest load. It does nothing once the page has stopped.
            if (active && pending is { } order)
            {
                CheckoutRequested?.Invoke(order.OrderId);
            }
        };
        pendingBanner.ActionButton = open;
        content.Children.Add(pendingBanner);

        AutomationProperties.SetName(unlink, "Отвязать заявку");
        unlink.Click += async (_, _) => await UnlinkAsync();
        dispatchBanner.ActionButton = unlink;
        content.Children.Add(dispatchBanner);

        empty.Children.Add(new TextBlock
        {
            Text = "Корзина пуста",
            FontSize = 18,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = Ink
        });
        empty.Children.Add(new TextBlock
        {
            Text = "Добавьте товары и услуги из каталога, затем оформите заказ.",
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.7
        });
        selectProducts.Click += (_, _) => CatalogRequested?.Invoke(this, EventArgs.Empty);
        empty.Children.Add(selectProducts);
        content.Children.Add(empty);
        content.Children.Add(items);

        var footer = new Grid { MaxWidth = 1120, ColumnSpacing = 16 };
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.Children.Add(total);
        Grid.SetColumn(checkout, 1);
        footer.Children.Add(checkout);
        checkout.Click += (_, _) =>
        {
            // Re-checks every condition at click time because the enabled state can be stale. For
            // example, a draft with zero lines raises nothing even if the button is somehow still
            // enabled.
            if (active && !busy && draft is { Lines.Count: > 0 } current && CanWrite)
            {
                CheckoutRequested?.Invoke(current.OrderId);
            }
        };
        // Stays collapsed until Render sees a non-empty cart.
        bottom = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(24, 12, 24, 12),
            Child = footer,
            Visibility = Visibility.Collapsed
        };

        var root = new Grid();
        // The star row holds the scrolling content and the auto row holds the bottom bar, so
        // totals and checkout stay visible while the list scrolls.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.Children.Add(new ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        Grid.SetRow(bottom, 1);
        root.Children.Add(bottom);
        Content = root;
        // Stop also runs on Unloaded, so cancellation and cache clearing happen even when the page
        // leaves without OnNavigatedFrom.
        Unloaded += (_, _) => Stop();
    }

    /// <summary>
    /// Async void, so exceptions that escape LoadAsync are not observed here. LoadAsync catches its
    /// own failures.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Set before loading because Guard and Current reject all work while the page is inactive.
        active = true;
        context = e.Parameter as PresentationContext;
        // Brushes are looked up in application resources on each visit rather than in the
        // constructor.
        subtitle.Foreground = state.Foreground = Brush("MutedBrush");
        bottom.Background = Brush("SurfaceBrush");
        bottom.BorderBrush = Brush("BorderBrush");
        await LoadAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Stop runs before the base call so later continuations already see the page as inactive.
        Stop();
        base.OnNavigatedFrom(e);
    }

    /// <summary>Конец активности: выставить флаг, сбросить занятость и отменить чтение.</summary>
    private void Stop()
    {
        active = false;
        busy = false;
        // Invalidates every captured version. For example, a load holding version 5 becomes stale
        // once Stop raises the counter to 6, because Current(5) is then false.
        generation++;
        stop?.Cancel();
        stop?.Dispose();
        // Cleared so that later code falling back with stop?.Token gets CancellationToken.None
        // instead of a disposed source.
        stop = null;
        // Очистка кеша: фото текущего круга не переживают уход со страницы.
        images.Clear();
    }

    /// <summary>Отмена прежнего чтения и новое поколение на каждую загрузку.</summary>
    private async Task LoadAsync()
    {
        if (context is null)
        {
            return;
        }
        // Cancels the previous load, together with any write or photo read that borrowed the same
        // token.
        stop?.Cancel();
        stop?.Dispose();
        stop = new CancellationTokenSource();
        var ct = stop.Token;
        // Pre-increment makes the new version equal the counter. For example, a counter of 3 gives
        // version 4, and any earlier work holding 3 is now stale.
        var version = ++generation;

        // Полноэкранный ProgressRing не используется: показывается только текстовая строка
        // «Загрузка корзины…», чтобы не гасить активную область.
        if (items.Children.Count == 0)
        {
            state.Text = "Загрузка корзины…";
        }

        IReadOnlyList<CoreOrderIntent> intents;
        try
        {
            // Checks the session before the first request, so a sign-out or a context mismatch
            // stops the load early.
            await Guard(version, ct);
            var drafts = await App.CoreOrders.Journal.ListDraftsAsync(
                new CoreDataScope(context.UserId, context.TenantId), ct);
            await Guard(version, ct);
            // The draft is replaced before intents are read, so a later failure reading intents
            // still leaves the fresh draft on screen.
            draft = CoreCartView.Current(drafts);
            // A failure reading intents, other than cancellation, only clears the pending order;
            // the cart itself still renders.
            try
            {
                intents = await App.CoreOrders.Journal.ListAsync(new CoreDataScope(context.UserId, context.TenantId), ct);
                await Guard(version, ct);
                pending = CoreCartView.PendingCheckout(drafts, intents);
            }
            catch (OperationCanceledException)
            {
                // Rethrown so the outer handler ends the load quietly instead of hiding the
                // pending banner.
                throw;
            }
            catch
            {
                pending = null;
            }

            pendingBanner.IsOpen = pending is not null;
            // First render happens without waiting for the catalog, using whatever snapshot is
            // already held, possibly null.
            Render(version);

            // Без строк каталог не нужен, сетевое чтение не выполняется.
            if (draft?.Lines is { Count: > 0 } lines)
            {
                try
                {
                    // Refresh takes the whole context, not just the scope used by the journal
                    // reads.
                    catalog = await App.CoreOrders.Catalog.RefreshAsync(context, ct);
                    await Guard(version, ct);
                    // Second render shows the same draft again, now with catalog details applied.
                    Render(version);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    // Корзина остаётся показанной без данных каталога.
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Ушли раньше прихода данных.
        }
        catch (CoreApiException ex) when (ex.Status == 403)
        {
            // Only the card list, the status text and the bottom bar change here. The empty panel
            // and both banners keep their previous state.
            if (Current(version))
            {
                items.Children.Clear();
                state.Text = "Доступ запрещён. Раздел недоступен для вашей роли.";
                bottom.Visibility = Visibility.Collapsed;
            }
        }
        catch (Exception)
        {
            // Same stale check as above, so a failure that comes after leaving the page writes
            // nothing.
            if (Current(version))
            {
                // Имея строки, активную область не стираем: показываем, что обновлять позже.
                state.Text = items.Children.Count == 0
                    ? "Не удалось загрузить корзину. Нажмите «Назад» и откройте её снова."
                    : "Не удалось обновить корзину — показаны прошлые данные.";
            }
        }
    }

    /// <summary>Поколение страницы и поздние ответы после ухода с неё.</summary>
    private bool Current(long version) => active && version == generation;

    /// <summary>
    /// Отмена, несовпадение поколения или перелогин прерывают работу без сохранения и
    /// без классификации ошибки как отсутствия подключения.
    /// </summary>
    private async Task Guard(long version, CancellationToken ct)
    {
        // Cancellation wins first, before any generation check.
        ct.ThrowIfCancellationRequested();
        if (!Current(version) || context is null)
        {
            throw new OperationCanceledException();
        }
        // Takes a session snapshot on every call, so each guarded step costs one extra request.
        var snapshot = await App.CoreClient.Session.SnapshotAsync(ct);
        // Checked again because the snapshot await can outlast Stop or a newer load.
        if (!Current(version))
        {
            throw new OperationCanceledException();
        }
        // Состояние выхода и свойства пользователя и круга проверяются прежде любой мутации.
        context.Validate(snapshot);
    }

    /// <summary>
    /// Rebuilds every control from draft and catalog. It does nothing for a stale version.
    /// </summary>
    private void Render(long version)
    {
        if (!Current(version))
        {
            return;
        }
        var screen = CoreCartView.Build(draft, catalog);
        // Read once so every control in this pass follows the same answer, even if the role
        // snapshot changes mid-render.
        var editable = CanWrite;
        subtitle.Text = screen.Subtitle;
        // When writing is allowed, this clears any loading or error text. That is why callers set
        // their own messages after rendering.
        state.Text = editable ? "" : "Доступен только просмотр.";
        empty.Visibility = screen.IsEmpty ? Visibility.Visible : Visibility.Collapsed;
        selectProducts.Visibility = CoreCartView.ShowSelectProducts(draft)
            ? Visibility.Visible
            : Visibility.Collapsed;
        // A null dispatch text becomes an empty message, and the banner's visibility follows the
        // draft's Dispatch instead.
        dispatchBanner.Message = CoreCartView.DispatchText(draft) ?? "";
        dispatchBanner.IsOpen = draft?.Dispatch is not null;
        // Stays disabled while a write is in progress, so UnlinkAsync clears busy before it
        // renders.
        unlink.IsEnabled = editable && !busy;
        clear.Visibility = screen.IsEmpty ? Visibility.Collapsed : Visibility.Visible;
        clear.IsEnabled = editable;
        bottom.Visibility = screen.IsEmpty ? Visibility.Collapsed : Visibility.Visible;
        total.Text = screen.TotalText;
        // Оформление ведёт в отдельный экран заказа: корзина здесь только передаёт черновик.
        checkout.IsEnabled = editable && !screen.IsEmpty;
        // Cards are recreated from scratch, and each new card captures the version of this render
        // for its buttons.
        items.Children.Clear();
        foreach (var row in screen.Rows)
        {
            items.Children.Add(Card(row, editable, version));
        }
    }

    /// <summary>Карточка товара или услуги для экрана.</summary>
    private Border Card(CoreCartRow row, bool editable, long version)
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = row.Name,
            FontSize = 16,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Ink
        });
        // The size chip is added only when the row has a label.
        if (row.SizeLabel is { } size)
        {
            panel.Children.Add(new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                CornerRadius = new CornerRadius(16),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 4, 12, 4),
                Background = new SolidColorBrush(Argb(0xFFE3F2FD)),
                BorderBrush = new SolidColorBrush(Argb(0xFF1E88E5)),
                Child = new TextBlock { Text = size, FontSize = 13, Foreground = Ink }
            });
            // [^1] is the chip that was just added, so the accessible name is attached to the chip
            // rather than to the panel.
            AutomationProperties.SetName(panel.Children[^1], $"Размер: {size}");
        }
        var prices = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        prices.Children.Add(new TextBlock { Text = row.BasePriceText, FontSize = 14, Foreground = Brush("MutedBrush") });
        if (row.SurchargeText is { } surcharge)
        {
            prices.Children.Add(new TextBlock { Text = surcharge, FontSize = 14, Foreground = new SolidColorBrush(Argb(0xFF1E88E5)) });
        }
        panel.Children.Add(prices);

        // Four auto columns hold minus, quantity, plus and delete; the star column pushes the line
        // sum to the right edge.
        var line = new Grid { ColumnSpacing = 8 };
        for (var column = 0; column < 4; column++)
        {
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        }
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The lambda captures only LineId. Change applies it to the lines handed over by the
        // update call, not to the rows rendered here.
        Add(line, 0, Command("−", $"Уменьшить: {row.Name}", editable && row.CanDecrement,
            () => Change(version, lines => CoreCartView.WithQuantity(lines, row.LineId, CoreCartView.Decrement))));
        var quantity = new TextBlock
        {
            Text = row.QuantityText,
            MinWidth = 56,
            FontSize = 16,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Ink
        };
        Grid.SetColumn(quantity, 1);
        line.Children.Add(quantity);
        Add(line, 2, Command("+", $"Увеличить: {row.Name}", editable && row.CanIncrement,
            () => Change(version, lines => CoreCartView.WithQuantity(lines, row.LineId, CoreCartView.Increment))));
        Add(line, 3, Command("Удалить", $"Удалить позицию: {row.Name}", editable,
            () => Change(version, lines => CoreCartView.Without(lines, row.LineId))));
        var sum = new TextBlock
        {
            Text = row.LineSumText,
            FontSize = 16,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Ink
        };
        Grid.SetColumn(sum, 4);
        line.Children.Add(sum);

        panel.Children.Add(line);
        var note = new TextBox
        {
            Text = row.Note ?? "",
            PlaceholderText = "Примечание",
            IsEnabled = editable
        };
        AutomationProperties.SetName(note, $"Примечание: {row.Name}");
        // A null note counts as empty, so leaving an untouched empty box on a row with no note
        // saves nothing.
        note.LostFocus += async (_, _) =>
        {
            if ((row.Note ?? "") != note.Text)
            {
                await Change(version, lines => CoreCartView.WithNote(lines, row.LineId, note.Text));
            }
        };
        panel.Children.Add(note);

        // Позиция с фото показывает его по частному пути; без фото — значок.
        var photo = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
        var cell = new Border
        {
            Width = 72,
            Height = 72,
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 241, 245, 249)),
            VerticalAlignment = VerticalAlignment.Top,
            Child = row.PhotoPath is null
                ? new FontIcon { Glyph = "\uE7B8", FontSize = 26, Opacity = 0.4 }
                : photo
        };
        if (row.PhotoPath is { } path)
        {
            // Started without awaiting. Fill swallows its own failures, so the card is returned at
            // once and the photo appears later.
            _ = Fill(photo, path, version);
        }
        var layout = new Grid { ColumnSpacing = 12 };
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        layout.Children.Add(cell);
        Grid.SetColumn(panel, 1);
        layout.Children.Add(panel);
        return new Border
        {
            Background = new SolidColorBrush(Colors.White),
            BorderBrush = Brush("BorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 12, 16, 12),
            Child = layout
        };
    }

    /// <summary>
    /// The click handler awaits the action. A button built disabled never runs it.
    /// </summary>
    private Button Command(string caption, string name, bool enabled, Func<Task> action)
    {
        var button = new Button { Content = caption, MinWidth = 48, IsEnabled = enabled };
        AutomationProperties.SetName(button, name);
        button.Click += async (_, _) => await action();
        return button;
    }

    private static void Add(Grid grid, int column, Button button)
    {
        Grid.SetColumn(button, column);
        grid.Children.Add(button);
    }

    /// <summary>
    /// Единственная мутация строк корзины. Пока запись идёт, повторные изменения не
    /// принимаются. При отказе черновик перечитывается, а пользователь видит краткое
    /// сообщение без деталей запроса.
    /// </summary>
    private async Task Change(long version, Func<IReadOnlyList<CoreDraftLine>, IReadOnlyList<CoreDraftLine>> change)
    {
        // All preconditions are checked before busy is set. A rejected call changes nothing on
        // screen and makes no request.
        if (busy || !Current(version) || context is null || draft is null || !CanWrite)
        {
            return;
        }
        busy = true;
        // Borrows the current load's token, or CancellationToken.None when Stop has already nulled
        // the source.
        var ct = stop?.Token ?? CancellationToken.None;
        var orderId = draft.OrderId; // фиксируем заказ до ожидания домена
        // A chained assignment that blocks the card list, the clear button and the unlink button
        // together while the write runs.
        items.IsHitTestVisible = clear.IsEnabled = unlink.IsEnabled = false;
        try
        {
            await Guard(version, ct);
            // UpdateAsync receives a function that is applied to the current draft. A throw from
            // that function surfaces in the catch below.
            var saved = await App.CoreOrders.Cart.UpdateAsync(context, orderId, current =>
            {
                // Черновик заморожен после «Подтвердить заказ»: правки не пропадают тихо.
                if (current.FrozenCommandId is not null)
                {
                    throw new CoreApiException("draft_frozen", null);
                }
                // The with expression replaces only Lines and keeps every other draft field as it
                // was.
                return current with { Lines = change(current.Lines) };
            }, ct);
            await Guard(version, ct);
            // The saved draft from the service replaces the local one, so the screen shows what
            // was actually stored.
            draft = saved;
            Render(version);
        }
        catch (OperationCanceledException)
        {
            // Экран закрылся: загрузку не перезапускаем.
        }
        catch (Exception ex)
        {
            // Отказ записи перечитывает черновик, затем показывает краткое сообщение.
            if (Current(version))
            {
                // Cleared before the reload so that the Render inside LoadAsync enables unlink
                // again.
                busy = false;
                // The message is computed before the reload because LoadAsync renders and may
                // overwrite the status text.
                var message = Message(ex);
                items.IsHitTestVisible = true;
                await LoadAsync();
                if (active)
                {
                    // Set after the reload so that Render does not erase it, and only if the page
                    // is still active.
                    state.Text = message;
                }
            }
        }
        finally
        {
            busy = false;
            if (active)
            {
                items.IsHitTestVisible = true;
                // Clear becomes usable again only when the current draft still has lines.
                clear.IsEnabled = CanWrite && draft?.Lines is { Count: > 0 };
                unlink.IsEnabled = CanWrite;
            }
        }
    }

    /// <summary>
    /// Отвязка черновика от заявки. Отказ записи перечитывает черновик, повторный запуск
    /// во время мутации блокируется.
    /// </summary>
    private async Task UnlinkAsync()
    {
        if (busy || !active || draft?.Dispatch is null || context is null || !CanWrite)
        {
            return;
        }
        // Takes the present counter without incrementing it, so a later load or Stop makes this
        // work stale.
        var version = generation;
        busy = true;
        unlink.IsEnabled = false;
        var ct = stop?.Token ?? CancellationToken.None;
        var orderId = draft.OrderId;
        try
        {
            await Guard(version, ct);
            // CoreCartView.UnlinkRequest is passed as the update function, so the change is
            // computed from the service's current draft.
            var saved = await App.CoreOrders.Cart.UpdateAsync(context, orderId, CoreCartView.UnlinkRequest, ct);
            await Guard(version, ct);
            draft = saved;
            // Cleared before rendering so the unlink button's state comes from the fresh draft
            // rather than from the in-progress write.
            busy = false;
            Render(version);
            // Written after Render because Render clears the status text whenever writing is
            // allowed.
            state.Text = "Связь с заявкой снята.";
        }
        catch (OperationCanceledException)
        {
            // Экран закрылся: перечитывание корзины не запускается.
        }
        catch (Exception ex)
        {
            if (Current(version))
            {
                busy = false;
                var message = Message(ex);
                await LoadAsync();
                if (active)
                {
                    state.Text = message;
                }
            }
        }
        finally
        {
            busy = false;
            if (active)
            {
                unlink.IsEnabled = CanWrite;
            }
        }
    }
    /// <summary>
    /// Asks for confirmation, then empties the cart through Change, so the busy, frozen-draft and
    /// reload rules apply unchanged.
    /// </summary>
    private async Task ClearAsync()
    {
        if (!active || draft is not { Lines.Count: > 0 } || !CanWrite)
        {
            return;
        }
        // Captured before the dialog. If the page is left while the dialog is open, Change sees a
        // stale version and returns.
        var version = generation;
        // In WinUI a ContentDialog needs the page's XamlRoot to be shown.
        var dialog = new ContentDialog
        {
            Title = "Очистить корзину",
            Content = "Удалить все позиции из корзины?",
            PrimaryButtonText = "Очистить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            // Discards the current lines and returns an empty array, whatever those lines were.
            await Change(version, _ => Array.Empty<CoreDraftLine>());
        }
    }

    /// <summary>
    /// Текст для пользователя по доменному коду ошибки, без деталей запроса.
    /// </summary>
    private static string Message(Exception e) =>
        e is CoreApiException api
            ? api.Code switch
            {
                "invalid_quantity" => "Количество должно быть положительным, не более трёх знаков после запятой.",
                "service_read_only" => "Доступен только просмотр. Запись сейчас закрыта.",
                "forbidden" => "Для этого действия недостаточно прав.",
                "draft_conflict" or "draft_frozen" => "Корзина изменилась. Данные обновлены.",
                _ => "Не удалось изменить корзину. Данные обновлены."
            }
            : "Не удалось изменить корзину. Проверьте подключение.";

    /// <summary>
    /// Любой отказ чтения частного файла оставляет пустую рамку.
    /// </summary>
    private async Task Fill(Image target, string path, long version)
    {
        try
        {
            // A card from a stale render loads nothing.
            if (!Current(version))
            {
                return;
            }
            // The cache is keyed by the exact path with ordinal comparison, so two cards showing
            // the same photo need one read.
            if (!images.TryGetValue(path, out var bytes))
            {
                bytes = await App.CoreClient.ReadPrivateImageAsync(path, stop?.Token ?? CancellationToken.None);
                // Rechecked before caching so that bytes from a closed page are not put back after
                // Stop has cleared the cache.
                if (!Current(version))
                {
                    return;
                }
                images[path] = bytes;
            }
            var bitmap = new BitmapImage();
            using var memory = new InMemoryRandomAccessStream();
            // Writes the bytes into the memory stream at position 0. StoreAsync commits them, and
            // DetachStream keeps the stream open when the writer is disposed.
            using (var writer = new DataWriter(memory.GetOutputStreamAt(0)))
            {
                writer.WriteBytes(bytes);
                await writer.StoreAsync();
                await writer.FlushAsync();
                writer.DetachStream();
            }
            // Rewinds the stream so SetSourceAsync decodes from the first byte.
            memory.Seek(0);
            await bitmap.SetSourceAsync(memory);
            // The image is assigned only if the page is still on the same generation.
            if (Current(version))
            {
                target.Source = bitmap;
            }
        }
        catch
        {
            // Отказ доступа, отсутствующий файл или пустое тело оставляют пустую рамку.
        }
    }

    /// <summary>
    /// Creates a new brush on every access, so controls never share one instance.
    /// </summary>
    private static SolidColorBrush Ink => new(Microsoft.UI.ColorHelper.FromArgb(0xFF, 0x0F, 0x17, 0x2A));
    /// <summary>
    /// Splits a packed 0xAARRGGBB value with shifts and byte casts. For example, 0xFF1E88E5 gives
    /// alpha 0xFF, red 0x1E, green 0x88 and blue 0xE5.
    /// </summary>
    private static Windows.UI.Color Argb(uint v) =>
        Microsoft.UI.ColorHelper.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
    /// <summary>
    /// Looks up an application resource by key and casts it to SolidColorBrush.
    /// </summary>
    private static SolidColorBrush Brush(string key) => (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources[key];
}
