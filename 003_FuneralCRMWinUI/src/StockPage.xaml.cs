/*
 * Lists product stock and lets a permitted user change quantities in one of two modes, chosen by
 * the navigation parameter: a local mode built on a catalog snapshot plus pending unsent changes,
 * or a cloud mode driven by a core presentation context. OnNavigatedTo checks access and starts
 * loading. In cloud mode it also starts a one-minute poll, and each load first retries queued
 * writes. RenderRows turns either source into a common RowView and builds one card per row. Action
 * buttons carry their target in Tag, a string core id in cloud mode or a long local id otherwise,
 * and every successful write ends with a reload. Handlers share the filter flags, the per-session
 * sets of restocked products and one cancellation source, so only the latest load updates the
 * screen.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Catalog;
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Application.Presentation;
using FuneralCRM.Application.Stock;
using FuneralCRM.Domain.Catalog;
using FuneralCRM.Domain.Security;
using FuneralCRM.Domain.Stock;
using FuneralCRM.Infrastructure.CoreApi;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace FuneralCRM.WinUI;

public sealed partial class StockPage : Page
{
    /// <summary>
    /// Set only from a StockParameter; it stays null in cloud mode, where _core is used instead.
    /// </summary>
    private FuneralCRM.Application.Authentication.AuthSession? _session;
    /// <summary>
    /// Taken from the navigation parameter. It picks the page title and is passed to the row
    /// projections.
    /// </summary>
    private bool _shortageOnly;
    /// <summary>
    /// Toggled only by the chip and applied on the client side; changing it re-renders without a
    /// new request.
    /// </summary>
    private bool _outOfStockOnly;
    /// <summary>
    /// Compared with RowView.LocalId; a matching card gets a thicker primary border and is scrolled
    /// into view.
    /// </summary>
    private long? _highlightProductId;
    /// <summary>
    /// Null until the first successful local load, and rendered as an empty product list until
    /// then.
    /// </summary>
    private CatalogSnapshot? _snapshot;
    /// <summary>
    /// One source per load: a new load cancels the previous one so its late result cannot overwrite
    /// the screen. Leaving the page cancels it and sets the field to null.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;
    // Локальные изменения остатков, ещё не отправленные на сервер. Их состояние
    // показывается отдельно, поэтому локально сохранённое изменение не выдаётся
    // за записанное на сервере.
    private FuneralCRM.Application.Stock.PendingStock _pending =
        FuneralCRM.Application.Stock.PendingStock.Empty;

    // Облачный режим: _core задаётся при входе через core и приносит роль и права.
    private PresentationContext? _core;
    /// <summary>
    /// Cloud catalog data, null until the first fetch. While it is null the status shows the
    /// loading text and CoreRow finds nothing.
    /// </summary>
    private CoreCatalogSnapshot? _coreData;
    /// <summary>
    /// Created only in cloud mode and stopped when the page is left.
    /// </summary>
    private DispatcherTimer? _poll;
    /// <summary>
    /// Becomes false on navigation away; timer ticks and finishing cloud loads check it before
    /// touching the screen.
    /// </summary>
    private bool _active;
    /// <summary>
    /// Core product ids whose changes are queued but not yet sent. It is replaced on each cloud
    /// reload and drives the "not sent" line with its retry and discard buttons.
    /// </summary>
    private IReadOnlySet<string> _coreStuck = new HashSet<string>();
    /// <summary>
    /// Core product ids restocked with "+" in this session; marking a product out of stock removes
    /// it again. Ids are compared ordinally.
    /// </summary>
    private readonly HashSet<string> _coreCleared = new(StringComparer.Ordinal);

    /// <summary>
    /// Mode follows the presence of _core, and StockWriteGate uses it to decide whether manual
    /// writes are allowed.
    /// </summary>
    private FuneralCRM.Application.Stock.StockBackend Backend =>
        _core is not null ? StockBackend.CoreApi : StockBackend.Firestore;
    // Критический остаток выделяется ярким красным цветом.
    private readonly SolidColorBrush _critical = new(Microsoft.UI.ColorHelper.FromArgb(255, 179, 38, 30));
    // Товары, пополненные в этом сеансе, убираются из фильтра «Нет в наличии».
    // Набор живёт у страницы и не сохраняется в снимке каталога.
    private readonly HashSet<long> _clearedOutOfStock = [];

    public StockPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Raised by the back button; the page does not navigate by itself, so the host must handle it.
    /// </summary>
    public event EventHandler? BackRequested;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _active = true;
        // Any other parameter leaves both _session and _core null, so the check below falls back
        // to the Worker role.
        switch (e.Parameter)
        {
            case StockParameter parameter:
                _session = parameter.Session;
                _shortageOnly = parameter.ShortageOnly;
                _highlightProductId = parameter.HighlightProductId;
                break;
            case CoreStockNavigation parameter:
                _core = parameter.Context;
                _shortageOnly = parameter.ShortageOnly;
                _highlightProductId = parameter.HighlightProductId;
                break;
        }

        // Для облачного входа права берутся из контекста core.
        var accessAllowed = _core is not null
            ? AccessPolicy.Allows(_core.Role, Permission.EditStock) || _core.Permissions.Contains("canManageCatalog")
            : AccessPolicy.Allows(_session?.Role ?? UserRole.Worker, Permission.EditStock);

        // Доступ проверяется прямо при открытии страницы; меняется только
        // содержимое страницы.
        if (!accessAllowed)
        {
            AccessDeniedPanel.Visibility = Visibility.Visible;
            ContentPanel.Visibility = Visibility.Collapsed;
            UiDiagnostics.Write($"StockPage denied: core={_core is not null}");
            return;
        }
        // The chip is drawn before any data arrives and is redrawn on every RenderRows.
        TitleText.Text = StockProjection.Title(_shortageOnly);
        RenderChip();
        if (_core is not null)
        {
            // В облаке другая рецепция меняет остатки независимо. Пока страница
            // открыта, данные обновляются раз в минуту.
            _poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(PollSeconds) };
            // Each tick also retries stuck writes, so queued changes are resent roughly once a
            // minute while the page is open.
            _poll.Tick += async (_, _) => { if (_active) await ReloadAsync(retryStuck: true); };
            _poll.Start();
        }
        // The first load also retries queued changes before reading.
        await ReloadAsync(retryStuck: true);
    }

    /// <summary>
    /// Stops polling and cancels any load still in flight, so a result arriving after the page is
    /// left is dropped.
    /// </summary>
    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        _active = false;
        _poll?.Stop();
        _poll = null;
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = null;
        base.OnNavigatedFrom(e);
    }

    /// <summary>
    /// Used after the page's own writes; unlike the timer and the refresh button, it does not retry
    /// queued changes.
    /// </summary>
    private Task ReloadAsync() => ReloadAsync(retryStuck: false);

    /// <summary>
    /// Cloud mode is delegated entirely. The local branch needs a session and loads the catalog
    /// first, then the pending changes.
    /// </summary>
    private async Task ReloadAsync(bool retryStuck)
    {
        if (_core is not null)
        {
            await ReloadCoreAsync(retryStuck);
            return;
        }
        if (_session is null)
        {
            // Без входа пользователя данные не запрашиваются.
            StateText.Text = "Сессия пользователя недоступна.";
            return;
        }
        // Cancelling the previous source makes that load exit through its
        // OperationCanceledException handler.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var token = _loadCancellation.Token;
        RefreshButton.IsEnabled = false;
        StateText.Text = "Загрузка остатков...";
        try
        {
            var result = await Host().CreateCatalogCoordinator().LoadAsync(_session, token);
            var pending = await Stock().PendingAsync(_session, token);
            // Checked after both awaits, so a load that was superseded while waiting never assigns
            // _snapshot or _pending.
            token.ThrowIfCancellationRequested();
            _snapshot = result.Snapshot;
            _pending = pending;
            // При ошибке вместо времени обновления показывается её сообщение.
            StateText.Text = result.ErrorMessage
                ?? $"Обновлено {result.Snapshot.SynchronizedAtUtc.ToLocalTime():dd.MM, HH:mm}";
            // Если запись остатков сейчас недоступна, это показывается явно,
            // чтобы изменения не терялись молча.
            var blocked = StockWriteGate.BlockReason(Backend);
            if (blocked is not null)
                StateText.Text += Environment.NewLine + blocked;
            // Rows are rebuilt only after both snapshot and pending changes are stored, so the
            // shown quantities include pending edits.
            RenderRows();
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // After navigation away the field is null, so the button stays disabled; it also stays
            // disabled while the current source is cancelled.
            if (_loadCancellation is not null && !_loadCancellation.IsCancellationRequested)
                RefreshButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Keeps this call's own source in a local variable, so every later check refers to this load
    /// and not to one started afterwards.
    /// </summary>
    private async Task ReloadCoreAsync(bool retryStuck)
    {
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        var cancellation = _loadCancellation = new CancellationTokenSource();
        RefreshButton.IsEnabled = false;
        // The loading text appears only on the very first cloud load; later refreshes keep the
        // previous rows and timestamp until new data arrives.
        if (_coreData is null) StateText.Text = "Загрузка остатков...";
        try
        {
            // Сначала дослать отложенные изменения: иначе пересчитанный ниже
            // остаток затёр бы локально сохранённое изменение.
            if (retryStuck)
            {
                // Queued changes are retried first. A CoreApiException here is swallowed so that
                // the read below still runs.
                try
                {
                    var scope = await CoreScopeAsync(cancellation.Token);
                    if (scope is not null)
                        await Host().CoreStock.RetryAsync(scope.Scope, scope.Transport,
                            null, false, cancellation.Token);
                }
                catch (CoreApiException) { }
            }
            // Called only when _core is set. The stuck set is read after the catalog data, with a
            // fresh scope.
            _coreData = await Host().CoreReads.CatalogDataAsync(_core!, cancellation.Token);
            var retryScope = await CoreScopeAsync(cancellation.Token);
            if (retryScope is not null)
                _coreStuck = await Host().CoreStock.StuckAsync(retryScope.Scope, cancellation.Token);
            // The data fields are already assigned at this point; only the screen update is
            // skipped when the page was left or this load was superseded.
            if (!_active || cancellation.IsCancellationRequested) return;
            StateText.Text = $"Обновлено {_coreData.FetchedAt.ToLocalTime():dd.MM, HH:mm}";
            RenderRows();
        }
        catch (OperationCanceledException)
        {
        }
        catch (CoreApiException ex)
        {
            if (_active && !cancellation.IsCancellationRequested)
            {
                // Status 401 or 403 means the server session ended or the rights changed, so the
                // user is asked to sign in again. Any other status asks for a manual refresh.
                StateText.Text = ex.Status is 401 or 403
                    ? "Сеанс сервера TalneNia завершён или права изменились. Войдите снова."
                    : "Не удалось загрузить остатки с сервера TalneNia. Проверьте соединение и нажмите «Обновить».";
            }
        }
        catch (HttpRequestException)
        {
            // Connection failures only update the status; the timer or the refresh button tries
            // again later.
            if (_active && !cancellation.IsCancellationRequested)
                StateText.Text = "Нет связи с сервером TalneNia. Остатки обновятся при восстановлении связи.";
        }
        finally
        {
            // A cancelled load leaves the button as it is, because a newer load or navigation away
            // manages it.
            if (!cancellation.IsCancellationRequested) RefreshButton.IsEnabled = true;
        }
    }

    // Свежие транспорт и область создаются для каждого действия из текущего
    // снимка сессии.
    private async Task<CoreWriteScope?> CoreScopeAsync(CancellationToken ct)
    {
        if (_core is null) return null;
        var snapshot = await Host().CoreClient.Session.SnapshotAsync(ct);
        _core.Validate(snapshot);
        var scope = new CoreDataScope(snapshot.Credentials.User.Id,
            snapshot.TenantId ?? throw new CoreApiException("service_unavailable"));
        return new CoreWriteScope(scope, new CoreStockTransport(Host().CoreClient, snapshot));
    }

    /// <summary>
    /// Needs both the catalog permission and a writable service. The page-level check also accepts
    /// the role alone, so such a user can open the page but gets no action buttons.
    /// </summary>
    private bool CanWriteCore =>
        _core?.Permissions.Contains("canManageCatalog") == true && _core.Service.CanWrite;

    // Строка каталога — карточка на белом фоне с рамкой и скруглением.
    private void RenderRows()
    {
        RowsPanel.Children.Clear();
        // RowView приводит облачные и локальные строки к одной форме.
        IReadOnlyList<RowView> rows;
        if (_core is not null)
        {
            // With no cloud data yet the list is empty. Untracked rows get a note, and rows in
            // _coreStuck are flagged for the retry and discard controls.
            rows = _coreData is null ? [] : CoreStockProjection
                .Rows(_coreData, _shortageOnly, SearchBox.Text, _outOfStockOnly, _coreCleared)
                .Select(r => new RowView(r.LocalId, r.ProductId, r.Name, r.CoverUrl,
                    CoreStockLabels.QuantityLine(r), CoreStockLabels.IsOut(r), r.RestockBlocked,
                    r.Tracked ? null : "Складской учёт не настроен", _coreStuck.Contains(r.ProductId),
                    CoreStockLabels.RowCaption(r)))
                .ToArray();
        }
        else
        {
            // Local rows fold pending unsent changes into the shown quantity; the note keeps the
            // server value visible.
            rows = StockProjection.Rows(_snapshot?.Products ?? [], _shortageOnly, SearchBox.Text, _outOfStockOnly, _clearedOutOfStock)
                .Select(row =>
                {
                    // The shown quantity combines the loaded value with the pending change for the
                    // product, as StockRules.Effective computes it.
                    var presented = StockRules.Effective(row.Quantity, _pending.For(row.ProductId));
                    // When a change is pending, the note shows the quantity as loaded, so the
                    // operator can compare it with the shown one.
                    var note = _pending.Any(row.ProductId)
                        ? "Ожидает отправки: было " + row.Quantity.ToString(CultureInfo.InvariantCulture)
                        : null;
                    // Подпись строки: товар скрыт из каталога или закончился.
                    var stockState = row.RestockBlocked ? "Не показывается в каталоге"
                        : presented <= 0 ? "Нет в наличии" : null;
                    // Critical is judged on a copy carrying the shown quantity, so a pending
                    // change also affects the red highlight. LocalId is the product id and
                    // CoreProductId stays null, which keeps cloud-only controls off local rows.
                    return new RowView(row.ProductId, null, row.Name, row.CoverUrl, presented.ToString(CultureInfo.InvariantCulture),
                        StockProjection.IsCritical(row with { Quantity = presented }), row.RestockBlocked, note, false, stockState);
                })
                .ToArray();
        }
        // The chip count is refreshed on every render so it follows pending changes and restocks.
        RenderChip();
        // The empty message depends on both filters and the search text.
        if (rows.Count == 0)
        {
            RowsPanel.Children.Add(new TextBlock
            {
                Text = CoreStockLabels.EmptyMessage(_shortageOnly, _outOfStockOnly, SearchBox.Text),
                Foreground = Brush("MutedBrush"),
                FontSize = 18,
                Margin = new Thickness(8, 24, 8, 24)
            });
            return;
        }
        FrameworkElement? highlighted = null;
        foreach (var row in rows)
        {
            var card = CreateRowCard(row);
            RowsPanel.Children.Add(card);
            // If several rows share the highlighted id, the last card wins.
            if (row.LocalId == _highlightProductId) highlighted = card;
        }
        // Scrolling is requested only after all cards are added, so the target card is already in
        // the panel.
        highlighted?.StartBringIntoView();
        UiDiagnostics.Write($"StockPage rendered: rows={rows.Count}, core={_core is not null}, shortageOnly={_shortageOnly}, outOfStockOnly={_outOfStockOnly}");
    }

    /// <summary>
    /// Builds a white bordered card: the thumbnail on the left, then a stack holding the name,
    /// quantity, caption pill, note, stuck controls and action buttons.
    /// </summary>
    private Border CreateRowCard(RowView row)
    {
        // The highlighted card gets the primary brush and a 2-pixel border instead of the default
        // 1.
        var highlighted = row.LocalId == _highlightProductId;
        var card = new Border
        {
            Background = new SolidColorBrush(Microsoft.UI.Colors.White),
            BorderBrush = highlighted ? Brush("PrimaryBrush") : Brush("BorderBrush"),
            BorderThickness = new Thickness(highlighted ? 2 : 1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 12, 16, 12)
        };
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var thumb = ProductThumbnail.Create(row.CoverUrl, 56, XamlRoot);
        Grid.SetColumn(thumb, 0);
        grid.Children.Add(thumb);

        var stack = new StackPanel { Spacing = 4 };
        Grid.SetColumn(stack, 1);
        stack.Children.Add(new TextBlock
        {
            // У товара может быть пустое название — без плейсхолдера строка выглядит сломанной.
            Text = string.IsNullOrWhiteSpace(row.Name) ? "Без названия" : row.Name,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        // The quantity line turns red when the row is critical and is muted otherwise.
        stack.Children.Add(new TextBlock
        {
            Text = row.QuantityText,
            FontSize = 14,
            Foreground = row.Critical ? _critical : Brush("MutedBrush")
        });
        // A caption such as "not in catalog" or "out of stock" is shown as a small pink pill in
        // the critical colour.
        if (row.Caption is { } caption)
        {
            stack.Children.Add(new Border
            {
                Background = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 253, 228, 227)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 2, 8, 2),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = new TextBlock { Text = caption, FontSize = 12, Foreground = _critical }
            });
        }
        grid.Children.Add(stack);
        if (row.Note is not null)
        {
            stack.Children.Add(new TextBlock
            {
                Text = row.Note,
                FontSize = 13,
                Foreground = Brush("MutedBrush")
            });
        }
        // Only cloud rows can reach this branch, since local rows set Stuck to false and have no
        // core id.
        if (row.Stuck && row.CoreProductId is { } stuckId)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "Изменение остатка не отправлено",
                FontSize = 13,
                Foreground = _critical
            });
            var recovery = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            // Both recovery buttons carry the core id in Tag, which their handlers read back as a
            // string.
            var retry = new Button { Content = "Повторить сейчас", Tag = stuckId };
            retry.Click += RetryStuckButton_Click;
            var discard = new Button { Content = "Отменить изменение", Tag = stuckId };
            discard.Click += DiscardStuckButton_Click;
            recovery.Children.Add(retry);
            recovery.Children.Add(discard);
            stack.Children.Add(recovery);
        }

        // Действия с остатком — прямо в строке товара.
        var canAdjust = _core is not null
            ? CanWriteCore
            : AccessPolicy.Allows(_session?.Role ?? UserRole.Worker, Permission.EditStock);
        if (canAdjust)
        {
            // When writes are blocked the buttons stay visible but disabled, and the tooltip below
            // explains why.
            var writeAllowed = StockWriteGate.AllowsManualWrites(Backend);
            // Сетевая команда ссылается только на стабильный идентификатор core;
            // локальный id в вызовы сети не входит.
            var target = row.CoreProductId is { } coreId ? (object)coreId : row.LocalId;
            // Four columns: "out of stock" on the left, the edit button, an empty star column used
            // as a spacer, and the ± pair on the right edge.
            var actions = new Grid
            {
                ColumnSpacing = 8,
                Margin = new Thickness(0, 6, 0, 0)
            };
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var outOfStock = new Button
            {
                Content = "Нет в наличии",
                Tag = target,
                HorizontalAlignment = HorizontalAlignment.Left,
                IsEnabled = writeAllowed,
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Thickness(0),
                Foreground = _critical
            };
            outOfStock.Click += OutOfStockButton_Click;
            Grid.SetColumn(outOfStock, 0);
            actions.Children.Add(outOfStock);

            var setQuantity = new Button
            {
                Content = "✎ Изм.",
                Tag = target,
                IsEnabled = writeAllowed
            };
            setQuantity.Click += SetQuantityButton_Click;
            Grid.SetColumn(setQuantity, 1);
            actions.Children.Add(setQuantity);

            var adjust = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            adjust.Children.Add(AdjustButton(target, -1, "−", writeAllowed));
            adjust.Children.Add(AdjustButton(target, 1, "+", writeAllowed));
            Grid.SetColumn(adjust, 3);
            actions.Children.Add(adjust);

            if (!writeAllowed)
            {
                ToolTipService.SetToolTip(actions, "Изменение остатков доступно в версии, подключённой к серверу TalneNia");
            }
            stack.Children.Add(actions);
        }

        card.Child = grid;
        return card;
    }

    // Списание/приёмка ±1. «+» снимает товар с фильтра «Нет в наличии» в этом
    // сеансе.
    private Button AdjustButton(object productTag, int delta, string caption, bool enabled)
    {
        var button = new Button
        {
            Content = caption,
            Tag = new StockAdjustCommand(productTag, delta),
            MinWidth = 48,
            IsEnabled = enabled
        };
        button.Click += AdjustButton_Click;
        return button;
    }

    /// <summary>
    /// Rechecks the write gate at click time, because the button was built earlier and the state
    /// may have changed. The button is disabled while the change runs to stop double clicks.
    /// </summary>
    private async void AdjustButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: StockAdjustCommand command } button)
        {
            return;
        }
        var blocked = StockWriteGate.BlockReason(Backend);
        if (blocked is not null)
        {
            StateText.Text = blocked;
            return;
        }
        button.IsEnabled = false;
        try
        {
            if (command.Product is string coreId)
            {
                // Cloud changes go through CoreChangeAsync; the reason is chosen by the sign of
                // the delta.
                await CoreChangeAsync(coreId, command.Delta, command.Delta > 0 ? "MANUAL_INC" : "MANUAL_DEC");
                return;
            }
            // The local path needs a long id and a signed-in session; otherwise the click does
            // nothing.
            if (command.Product is not long productId || _session is null) return;
            var result = await Stock().AdjustAsync(_session, productId, command.Delta);
            if (!result.Success)
            {
                StateText.Text = result.ErrorMessage ?? "Не удалось изменить остаток.";
                return;
            }
            // A successful "+" takes the product out of the out-of-stock filter for this session.
            if (command.Delta > 0) _clearedOutOfStock.Add(productId);
            await ReloadAsync();
        }
        finally
        {
            // Re-enabled on every path. After a successful reload this button is usually already
            // replaced by a new card.
            button.IsEnabled = true;
        }
    }

    // «Задать»: абсолютный остаток вместо текущего.
    private async void SetQuantityButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is null)
        {
            return;
        }
        var blocked = StockWriteGate.BlockReason(Backend);
        if (blocked is not null)
        {
            StateText.Text = blocked;
            return;
        }
        var entry = new TextBox { Header = "Остаток", PlaceholderText = "0" };
        var confirmed = await new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Задать остаток",
            Content = entry,
            PrimaryButtonText = "Сохранить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary
        }.ShowAsync() == ContentDialogResult.Primary;
        if (!confirmed)
        {
            return;
        }
        // Невалидное число — не 0 и не отказ молча: оператор должен увидеть,
        // что именно не сохранилось.
        if (StockRules.ParseQuantity(entry.Text) is not { } quantity)
        {
            StateText.Text = "Остаток вводится целым числом.";
            return;
        }
        // Cloud mode requires a tracked row, and the check below rejects negative values before
        // anything is sent.
        if (button.Tag is string coreId)
        {
            // Для core абсолютное значение переводится в сдвиг от текущего
            // остатка строки; версия строки защищает от одновременного списания.
            var row = CoreRow(coreId);
            if (row is not { Tracked: true })
            {
                StateText.Text = "Сначала явно настройте складской учёт товара.";
                return;
            }
            // Отрицательное значение отклоняется до отправки.
            if (quantity < 0)
            {
                StateText.Text = "Остаток не может быть отрицательным.";
                return;
            }
            // Example: entering 5 when the row shows 8 sends a delta of −3 with reason MANUAL_SET.
            // Entering 8 gives a delta of 0, which CoreChangeAsync drops without a request.
            await CoreChangeAsync(coreId, quantity - row.Quantity, "MANUAL_SET");
            return;
        }
        // The local path passes the parsed value to the stock coordinator as an absolute quantity.
        if (button.Tag is not long productId || _session is null) return;
        var result = await Stock().SetAsync(_session, productId, quantity);
        if (!result.Success)
        {
            StateText.Text = result.ErrorMessage ?? "Не удалось изменить остаток.";
            return;
        }
        await ReloadAsync();
    }

    // «Нет в наличии» убирает товар из каталога, поэтому действие требует
    // подтверждения.
    private async void OutOfStockButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is null)
        {
            return;
        }
        var blocked = StockWriteGate.BlockReason(Backend);
        if (blocked is not null)
        {
            StateText.Text = blocked;
            return;
        }
        var confirmed = await new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Нет в наличии?",
            Content = "Товар временно пропадёт из каталога, пока вы не увеличите его количество.",
            PrimaryButtonText = "Подтвердить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close
        }.ShowAsync() == ContentDialogResult.Primary;
        if (!confirmed)
        {
            return;
        }
        if (button.Tag is string coreId)
        {
            // A null delta means "mark out of stock" in CoreChangeAsync; the reason is the Russian
            // label text.
            await CoreChangeAsync(coreId, null, "Нет в наличии");
            return;
        }
        if (button.Tag is not long productId || _session is null) return;
        var result = await Stock().MarkOutOfStockAsync(_session, productId);
        if (!result.Success)
        {
            StateText.Text = result.ErrorMessage ?? "Не удалось изменить остаток.";
            return;
        }
        // Товар снова попадает под фильтр «Нет в наличии».
        _clearedOutOfStock.Remove(productId);
        await ReloadAsync();
    }

    /// <summary>
    /// Searches the full unfiltered projection (no search text, both filters off, no cleared set)
    /// so the row is found even when hidden on screen. Returns null before cloud data loads or when
    /// the id is absent.
    /// </summary>
    private CoreStockRow? CoreRow(string productId) =>
        _coreData is null ? null : CoreStockProjection
            .Rows(_coreData, false, null, false, null).FirstOrDefault(r => r.ProductId == productId);

    // delta = null — отметка «нет в наличии». Версия строки берётся из текущих
    // данных, чтобы одновременное изменение на другом устройстве не затёрлось.
    private async Task CoreChangeAsync(string productId, decimal? delta, string reason)
    {
        if (CoreRow(productId) is not { Tracked: true } row || row.Version is not { } version)
        {
            StateText.Text = "Сначала явно настройте складской учёт товара.";
            return;
        }
        if (delta == 0) return;
        // Отказ до отправки, если остаток стал бы отрицательным: иначе оператор
        // увидел бы только общий сбой.
        if (delta is { } change && row.Quantity + change < 0)
        {
            StateText.Text = "Остаток не может стать отрицательным.";
            return;
        }
        CoreStockOutcome outcome;
        try
        {
            // Uses CancellationToken.None, so a write is not abandoned when the page's load is
            // cancelled.
            var scope = await CoreScopeAsync(CancellationToken.None);
            if (scope is null) return;
            outcome = delta is { } amount
                ? await Host().CoreStock.AdjustAsync(scope.Scope, scope.Transport, productId, version, amount, reason)
                : await Host().CoreStock.MarkOutOfStockAsync(scope.Scope, scope.Transport, productId, version, reason);
        }
        catch (CoreApiException ex)
        {
            StateText.Text = ex.Status is 401 or 403
                ? "Сеанс сервера TalneNia завершён или права изменились. Войдите снова."
                : $"Не удалось изменить остаток ({ex.Code}).";
            return;
        }
        // Applied reloads. Conflict reloads and then asks the operator. Stuck does nothing, so the
        // change stays queued and its marker appears on the next reload or poll. Anything else
        // reloads and shows the outcome message.
        switch (outcome.Kind)
        {
            case CoreStockOutcomeKind.Applied:
                // «+» снимает товар с фильтра «Нет в наличии», отметка
                // «нет в наличии» возвращает его туда.
                if (delta is > 0) _coreCleared.Add(productId);
                if (delta is null) _coreCleared.Remove(productId);
                await ReloadAsync();
                break;
            case CoreStockOutcomeKind.Conflict:
                // The reload comes before the dialog, so the conflict is judged against the fresh
                // quantity.
                await ReloadAsync();
                await ShowConflictAsync(productId, row.Name, delta, reason);
                break;
            case CoreStockOutcomeKind.Stuck:
                break;
            default:
                await ReloadAsync();
                // The status is set after the reload, so the reload's own timestamp text does not
                // hide the failure message.
                StateText.Text = outcome.Message ?? "Не удалось изменить остаток.";
                break;
        }
    }

    // Конфликт показывается явно, а не перезаписывается молча; повтор — по
    // решению оператора.
    private async Task ShowConflictAsync(string productId, string name, decimal? delta, string reason)
    {
        var current = CoreRow(productId);
        if (current is not { Tracked: true })
        {
            StateText.Text = "Остаток уже изменён на другом устройстве.";
            return;
        }
        var conflict = new CoreStockConflict(productId, name, delta, current.Quantity);
        var retry = await new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Остаток уже изменён",
            Content = conflict.Message,
            PrimaryButtonText = conflict.CanRetry ? "Повторить" : "",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close
        }.ShowAsync() == ContentDialogResult.Primary;
        if (retry && conflict.CanRetry)
            await CoreChangeAsync(productId, delta, reason);
    }

    /// <summary>
    /// Resends the queued change for one product. It reloads before writing the status, so a
    /// non-Applied result is not overwritten by the reload's timestamp text.
    /// </summary>
    private async void RetryStuckButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string productId } button) return;
        button.IsEnabled = false;
        try
        {
            var scope = await CoreScopeAsync(CancellationToken.None);
            if (scope is null) return;
            var results = await Host().CoreStock.RetryAsync(scope.Scope, scope.Transport,
                productId, true);
            await ReloadAsync();
            // Результат, отличный от Applied, показывается в строке состояния.
            if (results.TryGetValue(productId, out var result) && result.Kind != CoreStockOutcomeKind.Applied)
            {
                StateText.Text = result.Kind == CoreStockOutcomeKind.Conflict
                    ? "Остаток уже изменён на другом устройстве. Повторите изменение."
                    : result.Message ?? "Не удалось отправить изменение.";
            }
        }
        catch (CoreApiException ex)
        {
            StateText.Text = $"Не удалось отправить изменение ({ex.Code}).";
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Removes the queued change without sending it, then reloads so the row returns to the server
    /// quantity.
    /// </summary>
    private async void DiscardStuckButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string productId }) return;
        try
        {
            var scope = await CoreScopeAsync(CancellationToken.None);
            if (scope is null) return;
            await Host().CoreStock.DiscardAsync(scope.Scope, productId);
            await ReloadAsync();
        }
        catch (CoreApiException ex)
        {
            StateText.Text = $"Не удалось отменить изменение ({ex.Code}).";
        }
    }

    private static App Host() => (App)Microsoft.UI.Xaml.Application.Current;

    private static FuneralCRM.Application.Stock.StockCoordinator Stock() => Host().Stock;

    /// <summary>
    /// The filter is applied on the client: toggling only re-renders, with no request.
    /// </summary>
    private void OutOfStockChip_Click(object sender, RoutedEventArgs e)
    {
        _outOfStockOnly = !_outOfStockOnly;
        RenderChip();
        RenderRows();
    }

    private static readonly SolidColorBrush ChipBackground =
        new(Microsoft.UI.ColorHelper.FromArgb(255, 227, 242, 253));

    /// <summary>
    /// In local mode the chip counts unfiltered rows that are blocked or have an effective quantity
    /// of zero or less, with this session's restocks passed to the projection. In cloud mode the
    /// label comes from CoreStockLabels, or the plain label before data loads.
    /// </summary>
    private void RenderChip()
    {
        OutOfStockChip.Content = _core is not null
            ? (_coreData is null ? "Нет в наличии" : CoreStockLabels.ChipTitle(_coreData, _coreCleared))
            : CoreStockLabels.ChipTitle(StockProjection
                .Rows(_snapshot?.Products ?? [], false, null, false, _clearedOutOfStock)
                .Count(r => r.RestockBlocked || StockRules.Effective(r.Quantity, _pending.For(r.ProductId)) <= 0));
        // When active, the chip uses the light blue background and border; otherwise it has a
        // white background and the normal border.
        OutOfStockChip.Background = _outOfStockOnly ? ChipBackground : new SolidColorBrush(Microsoft.UI.Colors.White);
        OutOfStockChip.BorderBrush = _outOfStockOnly ? ChipBackground : Brush("BorderBrush");
        OutOfStockChip.Foreground = Brush("PrimaryBrush");
    }

    /// <summary>
    /// Each keystroke re-renders from the loaded data without asking the server.
    /// </summary>
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => RenderRows();

    /// <summary>
    /// A manual refresh also retries queued changes, like the timer.
    /// </summary>
    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await ReloadAsync(retryStuck: true);

    private void BackButton_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// The key must exist in the application resources and hold a SolidColorBrush, or the cast
    /// throws.
    /// </summary>
    private static SolidColorBrush Brush(string key) => (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources[key];

    // Остатки меняются удалённой рецепцией без действий локального оператора,
    // поэтому открытый экран раз в минуту подтягивается заново.
    private const int PollSeconds = 60;

    // Область данных и транспорт для одной записи в core.
    private sealed record CoreWriteScope(CoreDataScope Scope, ICoreStockTransport Transport);

    // Строка экрана со стабильным идентификатором core-строки; сетевые вызовы
    // принимают только его, а не локальный id.
    private sealed record RowView(long LocalId, string? CoreProductId,
        string Name, string? CoverUrl, string QuantityText, bool Critical, bool RestockBlocked,
        string? Note, bool Stuck, string? Caption);

    // Команда ±1 для Tag кнопки: товар (id core или локальный) и сдвиг.
    private sealed record StockAdjustCommand(object Product, int Delta);
}
