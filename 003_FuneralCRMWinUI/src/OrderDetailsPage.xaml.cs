/*
 * Shows one order's card and runs the actions a user can take on it. OnNavigatedTo reads the
 * session and order id from the navigation parameter, picks a starting tab and calls ReloadAsync.
 * ReloadAsync fetches the order snapshot together with locally pending payments and a pending
 * status, and Render then rebuilds the hero block, finance block, tab strip and current tab
 * entirely in code. Button handlers ask for confirmation in a ContentDialog, call an App-level
 * coordinator and, on success, reload or redraw; going back, editing, documents, tasks and calls
 * are handed to the host through events. Attachments load lazily when the Files tab is shown and
 * are downloaded once into a per-user cache folder, which preview, open, save and Telegram sending
 * all read from. The tab renderers use _snapshot with the null-forgiving operator, so they run
 * only after Render has seen a non-null snapshot.
 */
using FuneralCRM.Application.Attachments;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Orders;
using FuneralCRM.Domain.Attachments;
using FuneralCRM.Domain.Ats;
using FuneralCRM.Domain.Navigation;
using FuneralCRM.Domain.Orders;
using FuneralCRM.Domain.Security;
using FuneralCRM.Domain.Tasks;
using FuneralCRM.Domain.Time;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FuneralCRM.WinUI;

/// <summary>Order card: fields, financial totals, payments, staff and attachments.</summary>
public sealed partial class OrderDetailsPage : Page
{
    /// <summary>
    /// Brushes built once per page. _white serves both as the card background and as text on the
    /// finance block, and _translucent backs the payment-status badge. _green and _red mark settled
    /// versus outstanding amounts, and _red also colours destructive buttons and the deleted-order
    /// notice.
    /// </summary>
    private readonly SolidColorBrush _white = new(Colors.White);
    private readonly SolidColorBrush _translucent = new(ColorHelper.FromArgb(0x2E, 0xFF, 0xFF, 0xFF));
    private readonly SolidColorBrush _green = new(ColorHelper.FromArgb(255, 0x2E, 0x7D, 0x32));
    private readonly SolidColorBrush _red = new(ColorHelper.FromArgb(255, 0xE5, 0x39, 0x35));

    /// <summary>
    /// Session and order id are set only from an OrderDetailsParameter on navigation. With no
    /// session, ReloadAsync stops at a message and nothing else renders.
    /// </summary>
    private AuthSession? _session;
    private long _orderId;
    /// <summary>
    /// _snapshot is the last loaded order. When _pendingStatus is not null, it is a status change
    /// still queued locally, and it overrides the server status through EffectiveStatus.
    /// </summary>
    private OrderDetailsSnapshot? _snapshot;
    private string? _pendingStatus;
    /// <summary>
    /// Server payments merged with pending local additions and removals. Finance totals, the
    /// payments tab and the completion auto-payment are all computed from this list, not from
    /// _snapshot.Payments.
    /// </summary>
    private IReadOnlyList<OrderPaymentRow> _payments = Array.Empty<OrderPaymentRow>();
    /// <summary>
    /// Current tab. Deep routes and tab buttons only assign tabs that AvailableTabs returns for the
    /// role.
    /// </summary>
    private OrderDetailsTab _tab;
    /// <summary>
    /// Owns the token of the load in flight. A new ReloadAsync call or leaving the page cancels it.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;
    /// <summary>
    /// A null value means not loaded yet, and RenderFiles then starts a load. ReloadAsync leaves
    /// these two fields alone, so the list is refetched only after an attach or a remove resets
    /// them to null.
    /// </summary>
    private IReadOnlyList<AttachmentRecord>? _attachments;
    private string? _attachmentsError;

    public OrderDetailsPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// BackRequested fires from the back button and after a successful delete. EditRequested hands
    /// the current snapshot to the host once the user accepts the edit warning.
    /// </summary>
    public event EventHandler? BackRequested;
    public event Action<OrderDetailsSnapshot>? EditRequested;

    /// <summary>Documents preview for the order.</summary>
    public event Action<DocumentPreviewParameter>? DocumentRequested;

    /// <summary>Per-order task list.</summary>
    public event Action<long>? TasksRequested;

    /// <summary>Per-order call history.</summary>
    public event Action<long>? CallsRequested;

    /// <summary>
    /// Order of steps: read the parameter, choose the tab, set a provisional title, then load. The
    /// tab must be settled before ReloadAsync renders.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);

        // When the parameter is missing or of another type, the previous session and id stay. On a
        // fresh page that means no session.
        if (e.Parameter is OrderDetailsParameter parameter)
        {
            _session = parameter.Session;
            _orderId = parameter.OrderId;
        }

        // Without a session, the role falls back to the enum default, both for the default tab and
        // for the list of allowed tabs.
        _tab = OrderDetailsProjection.DefaultTab(_session?.Role ?? default);
        // A deep route read from the FUNERALCRM_UI_ROUTE environment variable can open the page on
        // Files or Workers. This happens only when that tab is in the role's list; otherwise the
        // role's default tab stays.
        var route = ShellStartupRoute.ResolveDeep(Environment.GetEnvironmentVariable("FUNERALCRM_UI_ROUTE"));
        var tabs = OrderDetailsProjection.AvailableTabs(_session?.Role ?? default);
        if (route == ShellDeepRoute.OrderDocuments && tabs.Contains(OrderDetailsTab.Files))
        {
            _tab = OrderDetailsTab.Files;
        }
        else if (route == ShellDeepRoute.OrderAssignment && tabs.Contains(OrderDetailsTab.Workers))
        {
            _tab = OrderDetailsTab.Workers;
        }

        // Provisional title built from the id. RenderHero replaces it with the card title once the
        // snapshot is loaded.
        TitleText.Text = $"Заказ №{_orderId}";
        await ReloadAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Cancelling here stops a load that is still running. ReloadAsync swallows the
        // cancellation and leaves the refresh button untouched.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = null;
        base.OnNavigatedFrom(e);
    }

    /// <summary>
    /// Load sequence: the order snapshot first, then pending payments and the pending status only
    /// if a snapshot came back, then the status line and Render. All awaits share one token, so a
    /// cancellation at any step skips the remaining steps and Render.
    /// </summary>
    private async Task ReloadAsync()
    {
        if (_session is null)
        {
            StateText.Text = "Сессия пользователя недоступна.";
            return;
        }

        // Cancel and dispose the previous source before replacing it. The local variable keeps
        // this call tied to its own source even after a later call swaps the field.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        var cancellation = new CancellationTokenSource();
        _loadCancellation = cancellation;

        // Refresh stays disabled while loading, so the button cannot start overlapping reloads.
        RefreshButton.IsEnabled = false;
        StateText.Text = "Загрузка заказа...";

        try
        {
            // A fresh order details coordinator is created from App for every load.
            var result = await ((App)Microsoft.UI.Xaml.Application.Current)
                .CreateOrderDetailsCoordinator()
                .LoadAsync(_session, _orderId, cancellation.Token);

            _snapshot = result.Snapshot;
            // Without a snapshot, both pending lookups are skipped and the payments and status are
            // reset to empty.
            var pending = _snapshot is null
                ? PendingPayments.Empty
                : await Payments().PendingAsync(_session, _orderId, cancellation.Token);
            // MergePayments combines the server rows with the pending additions and the removed
            // ids. Rows it flags as Pending get the waiting chip in the payments tab.
            _payments = _snapshot is null ? Array.Empty<OrderPaymentRow>() : OrderDetailsProjection.MergePayments(_snapshot.Payments, pending.Added, pending.RemovedIds);
            _pendingStatus = _snapshot is null ? null : await Workflow().PendingStatusAsync(_session, _orderId, cancellation.Token);
            // An error message from the coordinator takes priority. Otherwise the sync time is
            // shown in local time as day.month, hours:minutes.
            StateText.Text = result.ErrorMessage
                ?? $"Обновлено {result.Snapshot.SynchronizedAtUtc.ToLocalTime():dd.MM, HH:mm}";
            Render();
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // A cancelled call leaves the button alone, because the newer load or the page exit
            // now owns it. A finished or failed call re-enables it.
            if (!cancellation.IsCancellationRequested)
            {
                RefreshButton.IsEnabled = true;
            }
        }
    }

    private void Render()
    {
        // With no snapshot, the whole content panel hides and only the status text remains.
        ContentPanel.Visibility = _snapshot is null ? Visibility.Collapsed : Visibility.Visible;

        if (_snapshot is null)
        {
            return;
        }

        // Each section clears its own panel before filling it, so Render can run again after every
        // reload without duplicating elements.
        RenderHero(_snapshot.Order);
        RenderFinance();
        RenderTabs();
        RenderTabContent();
    }

    private void RenderHero(OrderRecord order)
    {
        // The hero is rebuilt from scratch on each render, including the action buttons that
        // RenderWorkflowActions appends at the end.
        HeroPanel.Children.Clear();
        // Фоновая картинка карточки, фон лёгкий.
        HeroCard.Background = new ImageBrush
        {
            ImageSource = new BitmapImage(new Uri("ms-appx:///Assets/home_card_orders.jpg")),
            Stretch = Stretch.UniformToFill,
            Opacity = 0.22
        };
        // The page title and the large heading both use CardTitle.
        TitleText.Text = OrderDetailsProjection.CardTitle(order);
        HeroPanel.Children.Add(new TextBlock
        {
            Text = OrderDetailsProjection.CardTitle(order),
            FontFamily = new FontFamily("Georgia"),
            FontSize = 24,
            FontWeight = FontWeights.Bold,
            Foreground = Brush("PrimaryBrush"),
            TextWrapping = TextWrapping.Wrap
        });
        // AddLine skips blank values, so a missing client, address or author leaves no empty row.
        AddLine(HeroPanel, "Клиент", order.ClientName);
        AddLine(HeroPanel, "Адрес", order.Address);
        AddLine(HeroPanel, "Создан", OrderDetailsProjection.DateTime(order.CreatedAt));
        AddLine(HeroPanel, "Ответственный", order.CreatedByName);
        // The status shown is EffectiveStatus, so a locally queued change appears before the
        // server confirms it, with the pending chip right below.
        AddLine(HeroPanel, "Статус", OrderDetailsProjection.StatusTitle(EffectiveStatus));
        if (_pendingStatus is not null)
        {
            HeroPanel.Children.Add(PendingChip());
        }
        RenderWorkflowActions();
    }

    /// <summary>
    /// A pending local status wins over the snapshot status. The result is null when neither
    /// exists.
    /// </summary>
    private string? EffectiveStatus => _pendingStatus ?? _snapshot?.Order.Status;

    /// <summary>
    /// Builds the row of action buttons from the role's permissions and the effective status, then
    /// appends it to HeroPanel.
    /// </summary>
    private void RenderWorkflowActions()
    {
        var role = _session?.Role ?? default;
        var status = EffectiveStatus;
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(0, 10, 0, 0)
        };

        // A deleted order gets a red notice and returns before any button is added, so it has no
        // actions at all.
        if (OrderDetailsProjection.IsDeleted(status))
        {
            HeroPanel.Children.Add(new TextBlock
            {
                Text = "Заказ удалён.",
                Foreground = _red,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 10, 0, 0)
            });
            return;
        }

        // Confirm needs both the ConfirmOrder permission and a status that
        // OrderWorkflowRules.CanConfirm accepts.
        if (AccessPolicy.Allows(role, Permission.ConfirmOrder) && OrderWorkflowRules.CanConfirm(status))
        {
            var confirm = new Button { Content = "Подтвердить заказ", Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["PrimaryButtonStyle"] };
            confirm.Click += ConfirmOrderButton_Click;
            actions.Children.Add(confirm);
        }

        // Complete is offered for every status except DONE, compared case-insensitively, so "done"
        // also hides the button.
        if (AccessPolicy.Allows(role, Permission.CompleteOrder) && !string.Equals(status, "DONE", StringComparison.OrdinalIgnoreCase))
        {
            var complete = new Button { Content = "Завершить заказ" };
            complete.Click += CompleteOrderButton_Click;
            actions.Children.Add(complete);
        }

        if (AccessPolicy.Allows(role, Permission.UseCart))
        {
            var edit = new Button { Content = "Редактировать" };
            edit.Click += EditOrderButton_Click;
            actions.Children.Add(edit);
        }

        if (AccessPolicy.Allows(role, Permission.DeleteOrder))
        {
            var delete = new Button { Content = "Удалить заказ", Foreground = _red };
            delete.Click += DeleteOrderButton_Click;
            actions.Children.Add(delete);
        }

        // The Tasks button is always present. The Calls button depends on CallLogRules, given the
        // role and whether the App's admin gate is open for that role.
        var tasks = new Button { Content = "Задачи" };
        tasks.Click += TasksButton_Click;
        actions.Children.Add(tasks);
        if (CallLogRules.CanOpen(role, ((App)Microsoft.UI.Xaml.Application.Current).AdminGate.IsOpen(role)))
        {
            var calls = new Button { Content = "Звонки" };
            calls.Click += CallsButton_Click;
            actions.Children.Add(calls);
        }

        // Финансовые листы содержат суммы, поэтому видны только тем, кто видит финансы.
        if (_snapshot!.CanSeeFinancials)
        {
            // The status is passed so the menu can disable documents that are not yet available
            // for it.
            actions.Children.Add(DocumentsButton(status));
        }
        if (actions.Children.Count > 0)
        {
            HeroPanel.Children.Add(actions);
        }
    }

    /// <summary>
    /// Opening tasks and calls is left to the host, keyed by the order id.
    /// </summary>
    private void TasksButton_Click(object sender, RoutedEventArgs e) => TasksRequested?.Invoke(_orderId);
    private void CallsButton_Click(object sender, RoutedEventArgs e) => CallsRequested?.Invoke(_orderId);

    /// <summary>
    /// Adds one menu item per DocumentKind value. Items not available for the current status stay
    /// in the list but are disabled, and the kind rides in Tag for the click handler.
    /// </summary>
    private Button DocumentsButton(string? status)
    {
        var menu = new MenuFlyout();
        foreach (var kind in Enum.GetValues<Domain.Documents.DocumentKind>())
        {
            var item = new MenuFlyoutItem
            {
                Text = Domain.Documents.DocumentRenderer.Title(kind),
                Tag = kind,
                IsEnabled = Domain.Documents.DocumentRenderer.IsAvailable(kind, status)
            };
            item.Click += DocumentMenuItem_Click;
            menu.Items.Add(item);
        }

        var button = new Button { Content = "Документы", Flyout = menu };
        return button;
    }

    private void DocumentMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Clicks from anything other than a menu item carrying a DocumentKind are ignored.
        if (sender is not MenuFlyoutItem { Tag: Domain.Documents.DocumentKind kind })
        {
            return;
        }

        // Financial visibility is checked again at click time against the current snapshot before
        // the preview request goes out.
        if (_session is null || _snapshot is null || !_snapshot.CanSeeFinancials)
        {
            return;
        }

        DocumentRequested?.Invoke(new DocumentPreviewParameter(_session, _snapshot, kind));
    }

    /// <summary>
    /// Delete flow: recheck the permission, warn, call the workflow, and on success leave the page
    /// instead of reloading.
    /// </summary>
    private async void DeleteOrderButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null || _snapshot is null)
        {
            return;
        }

        if (!AccessPolicy.Allows(_session.Role, Permission.DeleteOrder))
        {
            return;
        }

        // When NeedsStockReconcile holds for the effective status, the warning says written-off
        // goods will not go back to stock. Otherwise it says the deletion cannot be undone.
        var note = OrderEditRules.NeedsStockReconcile(EffectiveStatus)
            ? "Заказ и его позиции исчезнут у всех. Списанные по заказу товары на склад НЕ вернутся — при необходимости верните их вручную."
            : "Заказ и его позиции исчезнут у всех. Отменить это действие нельзя.";
        var confirmed = await AskAsync("Удалить заказ?", note, "Удалить");
        if (!confirmed)
        {
            return;
        }

        var result = await Workflow().DeleteAsync(_session, _snapshot);
        if (!result.Success)
        {
            StateText.Text = result.ErrorMessage ?? "Не удалось удалить заказ.";
            return;
        }

        // A deleted order has nothing left to show, so the page asks the host to go back.
        BackRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Edit only raises EditRequested after the warning is accepted; the page itself changes no
    /// data here.
    /// </summary>
    private async void EditOrderButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null || _snapshot is null)
        {
            return;
        }

        if (!AccessPolicy.Allows(_session.Role, Permission.UseCart))
        {
            return;
        }

        // The warning differs for orders needing stock reconciliation, where saving recalculates
        // stock by the difference. For the rest, it says the cart contents will be replaced.
        var warning = OrderEditRules.NeedsStockReconcile(EffectiveStatus)
            ? "Позиции заказа вернутся в корзину. Заказ уже подтверждён — после сохранения склад пересчитается по разнице."
            : "Позиции заказа вернутся в корзину. Текущее содержимое корзины будет заменено.";
        var confirmed = await AskAsync("Открыть заказ на правку?", warning, "Открыть");
        if (!confirmed)
        {
            return;
        }

        EditRequested?.Invoke(_snapshot);
    }

    private async void ConfirmOrderButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null || _snapshot is null)
        {
            return;
        }

        // WriteOffs decides which items leave stock. Example: if it returns three entries, the
        // dialog ends with "позиций: 3"; with none, it says there is nothing to write off.
        var writeOffs = OrderWorkflowRules.WriteOffs(_snapshot.Items);
        var content = writeOffs.Count > 0
            ? $"Заказ перейдёт в «Подтверждён», со склада спишется позиций: {writeOffs.Count}."
            : "Заказ перейдёт в «Подтверждён». Товаров для списания со склада нет.";

        var confirmed = await AskAsync("Подтвердить заказ?", content, "Подтвердить");
        if (!confirmed)
        {
            return;
        }

        // On failure the error goes to the status line and the snapshot stays as it was. On
        // success a full reload picks up the new status.
        var result = await Workflow().ConfirmAsync(_session, _snapshot);
        if (!result.Success)
        {
            StateText.Text = result.ErrorMessage ?? "Не удалось подтвердить заказ.";
            return;
        }

        await ReloadAsync();
    }

    /// <summary>
    /// Complete flow: compute the auto-payment for the remainder, count open tasks, confirm, then
    /// pass the same payments and tasks to CompleteAsync. What runs therefore matches what the
    /// dialog described.
    /// </summary>
    private async void CompleteOrderButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null || _snapshot is null)
        {
            return;
        }

        // These payments include pending local rows, because _payments is the merged list.
        var payments = _payments.Select(row => row.Payment).ToArray();
        // CompletionPayment receives the current local time. A null result means there is no
        // remainder, and the dialog says nothing is due.
        var payment = OrderWorkflowRules.CompletionPayment(
            _snapshot.Order,
            payments,
            DateTimeOffset.Now);

        // If task loading fails, OrderTasksAsync returns an empty list. Then no open tasks are
        // mentioned and none are passed to CompleteAsync.
        var tasks = await OrderTasksAsync();
        // Open tasks are those whose status TaskStatuses.IsDone rejects. The count is appended to
        // the message only when it is above zero.
        var openTasks = tasks.Count(task => !TaskStatuses.IsDone(task.Status));

        var content = payment is null
            ? "Заказ перейдёт в «Завершён». Остатка к доплате нет."
            : $"Заказ перейдёт в «Завершён». На остаток {OrderDetailsProjection.Money(payment.Amount)} будет создана авто-оплата.";
        if (openTasks > 0)
        {
            content += $" Незакрытых задач будет закрыто: {openTasks}.";
        }

        var confirmed = await AskAsync("Завершить заказ?", content, "Завершить");
        if (!confirmed)
        {
            return;
        }

        var result = await Workflow().CompleteAsync(_session, _snapshot, payments, tasks);
        if (!result.Success)
        {
            StateText.Text = result.ErrorMessage ?? "Не удалось завершить заказ.";
            return;
        }

        await ReloadAsync();
    }

    /// <summary>
    /// Loads the session's tasks and pending local task changes, then TaskRules.Merge with
    /// TaskFilter.ByOrder narrows them to this order id.
    /// </summary>
    private async Task<IReadOnlyList<TaskRecord>> OrderTasksAsync()
    {
        if (_session is null)
        {
            return Array.Empty<TaskRecord>();
        }

        // Any exception is logged by type name and turned into an empty list, so completion can go
        // ahead without task information.
        try
        {
            var app = (App)Microsoft.UI.Xaml.Application.Current;
            var loaded = await app.Tasks.LoadAsync(_session);
            var pending = await app.Tasks.PendingAsync(_session);

            // Показываются задачи по этому заказу, с учётом локальных незаписанных правок.
            return FuneralCRM.Domain.Tasks.TaskRules
                .Merge(loaded.Snapshot.Tasks, pending.Changed, pending.RemovedIds,
                       FuneralCRM.Domain.Tasks.TaskFilter.ByOrder, DateTimeOffset.Now, _orderId)
                .Select(row => row.Task)
                .ToArray();
        }
        catch (Exception exception)
        {
            UiDiagnostics.Write($"OrderDetailsPage tasks load failed: {exception.GetType().Name}");
            return Array.Empty<TaskRecord>();
        }
    }

    /// <summary>
    /// Close is the default button, so pressing Enter cancels; only the primary button returns
    /// true.
    /// </summary>
    private async Task<bool> AskAsync(string title, string content, string primary)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = content,
            PrimaryButtonText = primary,
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close
        };

        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    private static OrderWorkflowCoordinator Workflow()
    {
        // Returns the workflow coordinator held by App. Unlike the order details and attachments
        // coordinators, it is not created per call.
        return ((App)Microsoft.UI.Xaml.Application.Current).OrderWorkflow;
    }

    private void RenderFinance()
    {
        // The block is cleared first so repeated renders don't stack totals.
        FinancePanel.Children.Clear();

        // Users without financial access get no finance block at all.
        if (!_snapshot!.CanSeeFinancials)
        {
            FinanceCard.Visibility = Visibility.Collapsed;
            return;
        }

        FinanceCard.Visibility = Visibility.Visible;
        // Totals are computed from the order, its items and the merged payments, so pending
        // payments already count.
        var finance = OrderDetailsProjection.Finance(
            _snapshot.Order,
            _snapshot.Items,
            _payments.Select(row => row.Payment));

        var totals = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        totals.Children.Add(Metric("Итого", OrderDetailsProjection.Money(finance.Total), Brush("PrimaryBrush")));
        totals.Children.Add(Metric("Оплачено", OrderDetailsProjection.Money(finance.Paid), _green));
        // Remaining is green only when it equals zero exactly; any other value, positive or
        // negative, shows red.
        totals.Children.Add(Metric(
            "Остаток",
            OrderDetailsProjection.Money(finance.Remaining),
            finance.Remaining == 0 ? _green : _red));
        FinancePanel.Children.Add(totals);

        // Label plus a rounded badge with PaymentStatusTitle text on the translucent brush.
        var statusRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = "Статус оплаты", Foreground = _white, Opacity = 0.72, VerticalAlignment = VerticalAlignment.Center },
                new Border
                {
                    Background = _translucent,
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(10, 4, 10, 4),
                    Child = new TextBlock
                    {
                        Text = OrderDetailsProjection.PaymentStatusTitle(finance.Status),
                        Foreground = _white,
                        FontWeight = FontWeights.SemiBold
                    }
                }
            }
        };
        FinancePanel.Children.Add(statusRow);
    }

    /// <summary>
    /// White tile with a small muted label over a large value in the accent colour. MinWidth 180
    /// gives each of the three totals the same minimum width.
    /// </summary>
    private Border Metric(string label, string value, Brush accent)
    {
        return new Border
        {
            Background = _white,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 8, 12, 8),
            MinWidth = 180,
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = label, FontSize = 12, Foreground = Brush("MutedBrush") },
                    new TextBlock { Text = value, FontSize = 17, FontWeight = FontWeights.Bold, Foreground = accent }
                }
            }
        };
    }

    private void RenderTabs()
    {
        // One button per allowed tab, with the tab value in Tag. The selected tab is drawn filled
        // with PrimaryBrush and white text, the rest inverted.
        TabsPanel.Children.Clear();
        foreach (var tab in OrderDetailsProjection.AvailableTabs(_session?.Role ?? default))
        {
            var selected = tab == _tab;
            var button = new Button
            {
                Content = OrderDetailsProjection.TabTitle(tab),
                Tag = tab,
                MinWidth = 150,
                Background = selected ? Brush("PrimaryBrush") : _white,
                Foreground = selected ? _white : Brush("PrimaryBrush")
            };
            button.Click += TabButton_Click;
            TabsPanel.Children.Add(button);
        }
    }

    private void RenderTabContent()
    {
        // Clears TabContentPanel and fills it for _tab. Any value not listed falls through to
        // RenderPlan.
        TabContentPanel.Children.Clear();
        switch (_tab)
        {
            case OrderDetailsTab.Payments:
                RenderPayments();
                break;
            case OrderDetailsTab.Items:
                RenderItems(_snapshot!.Items);
                break;
            case OrderDetailsTab.Workers:
                RenderWorkers();
                break;
            case OrderDetailsTab.Files:
                RenderFiles();
                break;
            default:
                RenderPlan();
                break;
        }
    }

    private void RenderPayments()
    {
        // Without financial access, the tab shows only a notice, even when the role has payment
        // permissions.
        if (!_snapshot!.CanSeeFinancials)
        {
            TabContentPanel.Children.Add(Empty("Доступ к финансам не выдан"));
            return;
        }

        var role = _session?.Role ?? default;
        // The add button comes before the list, so it is still there when no payments exist.
        if (AccessPolicy.Allows(role, Permission.AddPayment))
        {
            var add = new Button
            {
                Content = "Добавить платёж",
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["PrimaryButtonStyle"]
            };
            add.Click += AddPaymentButton_Click;
            TabContentPanel.Children.Add(add);
        }

        if (_payments.Count == 0)
        {
            TabContentPanel.Children.Add(Empty("Платежей пока нет"));
            return;
        }

        // Read once per render; it decides whether every row gets a delete button.
        var canDelete = AccessPolicy.Allows(role, Permission.DeletePayment);
        foreach (var row in _payments)
        {
            var payment = row.Payment;
            var grid = new Grid { ColumnSpacing = 12 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var texts = new StackPanel { Spacing = 3 };
            texts.Children.Add(new TextBlock
            {
                Text = OrderDetailsProjection.Money(payment.Amount),
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Foreground = Brush("PrimaryBrush")
            });
            texts.Children.Add(new TextBlock
            {
                Text = OrderDetailsProjection.PaymentTypeTitle(payment.Type) + " · " + OrderDetailsProjection.DateTime(payment.CreatedAt),
                Foreground = Brush("MutedBrush")
            });
            if (!string.IsNullOrWhiteSpace(payment.Note))
            {
                texts.Children.Add(new TextBlock { Text = payment.Note, TextWrapping = TextWrapping.Wrap });
            }
            // Rows that are not sent yet carry the waiting chip.
            if (row.Pending)
            {
                texts.Children.Add(PendingChip());
            }
            grid.Children.Add(texts);

            if (canDelete)
            {
                // payment.Id goes into Tag, and the delete handler acts only when Tag holds a
                // long.
                var delete = new Button { Content = "Удалить", Tag = payment.Id, VerticalAlignment = VerticalAlignment.Center };
                delete.Click += DeletePaymentButton_Click;
                Grid.SetColumn(delete, 1);
                grid.Children.Add(delete);
            }

            TabContentPanel.Children.Add(Card(grid));
        }
    }

    /// <summary>
    /// Small muted badge reading "waiting to be sent", used for pending payments and for a pending
    /// order status.
    /// </summary>
    private Border PendingChip()
    {
        return new Border
        {
            Background = Brush("MutedBrush"),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 3, 8, 3),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = "Ожидает отправки",
                Foreground = _white,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold
            }
        };
    }

    /// <summary>
    /// Add payment: recheck the permission, show a dialog with amount, method and note, then send
    /// the digit-only amount text, method tag and note to PaymentsCoordinator.AddAsync.
    /// </summary>
    private async void AddPaymentButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null || _snapshot is null)
        {
            return;
        }

        if (!AccessPolicy.Allows(_session.Role, Permission.AddPayment))
        {
            return;
        }

        var amount = new TextBox { Header = "Сумма, целые рубли", PlaceholderText = "0" };
        amount.TextChanged += (_, _) =>
        {
            // Только целые рубли: оставляем лишь цифры, без запятых и точек.
            var digits = PaymentRules.DigitsOnly(amount.Text);
            // Comparing first means the handler's own assignment, which raises TextChanged again,
            // finds nothing left to strip and stops. The caret then moves to the end of the
            // cleaned text.
            if (digits != amount.Text)
            {
                amount.Text = digits;
                amount.SelectionStart = digits.Length;
            }
        };

        var type = new ComboBox { Header = "Способ оплаты" };
        // Index 0 is set after the items are added; if nothing ends up selected, method is null
        // and AddAsync receives that.
        foreach (var value in PaymentRules.Types)
        {
            // Tag keeps the raw type value that is submitted; the visible text is only its title.
            type.Items.Add(new ComboBoxItem { Content = OrderDetailsProjection.PaymentTypeTitle(value), Tag = value });
        }
        type.SelectedIndex = 0;

        var note = new TextBox { Header = "Примечание (необязательно)", AcceptsReturn = true, Height = 72 };

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Новый платёж",
            Content = new StackPanel { Spacing = 12, Children = { amount, type, note } },
            PrimaryButtonText = "Добавить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary
        };

        // Only the primary button submits; closing the dialog discards the inputs.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // The selected item's Tag is read as a string, and any other Tag type also yields null.
        var method = (type.SelectedItem as ComboBoxItem)?.Tag as string;
        var submitted = await Payments().AddAsync(_session, _orderId, amount.Text, method, note.Text);
        if (!submitted.Success)
        {
            StateText.Text = submitted.ErrorMessage ?? "Не удалось добавить платёж.";
            return;
        }

        // A successful add reloads, so the new pending row and the updated totals appear.
        await ReloadAsync();
    }

    private async void DeletePaymentButton_Click(object sender, RoutedEventArgs e)
    {
        // The handler needs a Tag holding a long id and a session, and then checks DeletePayment
        // again before asking.
        if (sender is not Button { Tag: long paymentId } || _session is null)
        {
            return;
        }

        if (!AccessPolicy.Allows(_session.Role, Permission.DeletePayment))
        {
            return;
        }

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Удалить платёж?",
            Content = "Платёж исчезнет из заказа, сумма оплаты пересчитается.",
            PrimaryButtonText = "Удалить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // Both the payment id and the order id are passed. A successful delete reloads, which also
        // recalculates the finance block.
        var result = await Payments().DeleteAsync(_session, paymentId, _orderId);
        if (!result.Success)
        {
            StateText.Text = result.ErrorMessage ?? "Не удалось удалить платёж.";
            return;
        }

        await ReloadAsync();
    }

    private static PaymentsCoordinator Payments()
    {
        // Payments coordinator held by App, shared by loading, adding and deleting payments.
        return ((App)Microsoft.UI.Xaml.Application.Current).Payments;
    }

    /// <summary>
    /// One card per item: thumbnail, name, quantity with unit and unit price, optional note, and
    /// the subtotal on the right. Used by the items tab and at the end of the plan tab.
    /// </summary>
    private void RenderItems(IReadOnlyList<OrderItemRecord> items)
    {
        if (items.Count == 0)
        {
            TabContentPanel.Children.Add(Empty("Позиции отсутствуют"));
            return;
        }

        foreach (var item in items)
        {
            var grid = new Grid { ColumnSpacing = 12 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var thumbnail = ProductThumbnail.Create(item.CoverUri, size: 56, XamlRoot);
            Grid.SetColumn(thumbnail, 0);
            grid.Children.Add(thumbnail);

            var texts = new StackPanel { Spacing = 3 };
            Grid.SetColumn(texts, 1);
            texts.Children.Add(new TextBlock
            {
                Text = item.Name,
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            // The unit falls back to "шт" when null, and the subtotal comes from
            // OrderDetailsProjection.Subtotal rather than being multiplied here.
            texts.Children.Add(new TextBlock
            {
                Text = $"{OrderDetailsProjection.Quantity(item.Quantity)} {item.Unit ?? "шт"} × {OrderDetailsProjection.Money(item.UnitPrice)}",
                Foreground = Brush("MutedBrush")
            });
            if (!string.IsNullOrWhiteSpace(item.Note))
            {
                texts.Children.Add(new TextBlock { Text = item.Note, Foreground = Brush("MutedBrush"), TextWrapping = TextWrapping.Wrap });
            }
            grid.Children.Add(texts);

            var subtotal = new TextBlock
            {
                Text = OrderDetailsProjection.Money(OrderDetailsProjection.Subtotal(item)),
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(subtotal, 2);
            grid.Children.Add(subtotal);

            TabContentPanel.Children.Add(Card(grid));
        }
    }

    /// <summary>
    /// Assignment dialog: loads staff through the salary coordinator, narrows them with
    /// StaffDirectory.Assignable, then offers a staff picker, work checkboxes, start time, a lead
    /// switch and a live amount preview before calling AssignAsync.
    /// </summary>
    private async void AssignButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null || _snapshot is null)
        {
            return;
        }

        var coordinator = ((App)Microsoft.UI.Xaml.Application.Current).CreateAssignmentsCoordinator();
        var staff = await ((App)Microsoft.UI.Xaml.Application.Current).CreateSalaryCoordinator().StaffAsync(_session);
        var candidates = Domain.Staff.StaffDirectory.Assignable(staff);
        // With no candidates, a message explains it and no dialog opens.
        if (candidates.Count == 0)
        {
            await Message("Некого назначить", "Список сотрудников пуст или недоступен.");
            return;
        }

        // Items are display names, and SelectedIndex maps back to candidates by position, so both
        // sequences must keep the same order.
        var people = new ComboBox
        {
            Header = "Сотрудник",
            ItemsSource = candidates.Select(member => member.DisplayName).ToArray(),
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var works = Domain.Salary.AssignmentRules.WorkTypes
            .Select(type => new CheckBox { Content = Domain.Salary.AssignmentRules.TypeLabel(type), Tag = type })
            .ToArray();
        // The placeholder shows the farewell time, or the current time when that is missing,
        // converted with ToBusiness. It is only a hint: an empty field sends no start time.
        var start = new TextBox
        {
            Header = "Начало работ (ДД.ММ.ГГГГ ЧЧ:ММ)",
            PlaceholderText = (_snapshot.Order.FarewellAt ?? DateTimeOffset.UtcNow).ToBusiness().ToString("dd.MM.yyyy HH:mm")
        };
        var lead = new ToggleSwitch { Header = "Старший смены" };
        var amount = new TextBlock { Foreground = Brush("MutedBrush"), Text = "Сумма: —" };

        // Recomputes the preview on every checkbox toggle and staff change. With no work checked
        // or no staff selected, it shows a dash instead of calling the coordinator.
        async void Recalculate(object? _, RoutedEventArgs? __)
        {
            var selected = works.Where(box => box.IsChecked == true).Select(box => (string)box.Tag!).ToArray();
            if (selected.Length == 0 || people.SelectedIndex < 0)
            {
                amount.Text = "Сумма: —";
                return;
            }

            // The preview uses the chosen candidate's Uid and the Tag strings of the checked work
            // types.
            var value = await coordinator.PreviewAmountAsync(_session, _orderId, candidates[people.SelectedIndex].Uid, selected);
            amount.Text = "Сумма: " + OrderDetailsProjection.Money(value);
        }

        foreach (var box in works)
        {
            box.Checked += Recalculate;
            box.Unchecked += Recalculate;
        }

        // Nulls are passed because Recalculate ignores its arguments.
        people.SelectionChanged += (_, _) => Recalculate(null, null);

        var panel = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                people,
                new TextBlock { Text = "Работы", FontWeight = FontWeights.SemiBold }
            }
        };
        foreach (var box in works)
        {
            panel.Children.Add(box);
        }
        panel.Children.Add(start);
        panel.Children.Add(lead);
        panel.Children.Add(amount);

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Назначить на заказ",
            Content = new ScrollViewer { Content = panel, MaxHeight = 460 },
            PrimaryButtonText = "Назначить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // Works are read again after the dialog closes. With none checked, the empty array goes to
        // AssignAsync as is.
        var selectedWorks = works.Where(box => box.IsChecked == true).Select(box => (string)box.Tag!).ToArray();
        // Math.Max turns a SelectedIndex of -1 into 0, so with no selection the first candidate is
        // used.
        var chosen = candidates[Math.Max(0, people.SelectedIndex)];
        DateTimeOffset? startedAt = null;
        if (!string.IsNullOrWhiteSpace(start.Text))
        {
            // Exact parse with the invariant culture: two digits each for day, month, hours and
            // minutes, in the shown layout. Any other shape stops with a message, and nothing is
            // assigned.
            if (!DateTime.TryParseExact(start.Text.Trim(), "dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed))
            {
                await Message("Не понял время", "Формат времени: ДД.ММ.ГГГГ ЧЧ:ММ.");
                return;
            }

            // FromBusiness turns the parsed wall-clock time into an offset, mirroring the
            // ToBusiness used for the placeholder.
            startedAt = parsed.FromBusiness();
        }

        var result = await coordinator.AssignAsync(_session, _orderId, chosen.Uid, chosen.DisplayName, selectedWorks, startedAt, lead.IsOn);
        if (!result.Success)
        {
            await Message("Не назначено", result.ErrorMessage ?? "Не удалось назначить сотрудника.");
            return;
        }

        // A successful assignment reloads so the Workers tab lists the new entry.
        await ReloadAsync();
    }

    private async void RemoveAssignmentButton_Click(object sender, RoutedEventArgs e)
    {
        // The Tag holds the assignment id as a long; other senders or tags are ignored.
        if (_session is null || _snapshot is null || sender is not Button { Tag: long assignmentId })
        {
            return;
        }

        // The assignment is looked up in the current snapshot. If it is no longer there, nothing
        // happens.
        var assignment = _snapshot.Assignments.FirstOrDefault(item => item.Id == assignmentId);
        if (assignment is null)
        {
            return;
        }

        var confirm = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Снять назначение?",
            Content = new TextBlock
            {
                Text = assignment.StaffName + " перестанет числиться на заказе, а начисление за эту работу будет удалено.",
                TextWrapping = TextWrapping.Wrap
            },
            PrimaryButtonText = "Снять",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close
        };
        if (await confirm.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        var result = await ((App)Microsoft.UI.Xaml.Application.Current)
            .CreateAssignmentsCoordinator()
            .RemoveAsync(_session, ToDomain(assignment));
        if (!result.Success)
        {
            await Message("Не снято", result.ErrorMessage ?? "Не удалось снять назначение.");
            return;
        }

        await ReloadAsync();
    }

    /// <summary>
    /// Maps the record onto the domain constructor by position, so the argument order must follow
    /// that constructor's parameter list.
    /// </summary>
    private static FuneralCRM.Domain.Salary.OrderAssignment ToDomain(OrderAssignmentRecord record)
    {
        return new FuneralCRM.Domain.Salary.OrderAssignment(
            record.Id, record.OrderId, record.StaffId, record.StaffName, record.ServiceType,
            string.Empty, record.AssignedAt, record.ScheduledStartAt, record.ScheduledEndAt,
            record.IsLead, record.Status, record.ConfirmedAt, record.CompletedAt,
            record.CalculatedAmount, record.Notes, record.AssignedAt);
    }

    private async Task Message(string title, string text)
    {
        // Information dialog with a single close button, used for errors and results in the
        // assignment and attachment flows.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
            CloseButtonText = "Понятно"
        };
        await dialog.ShowAsync();
    }

    private void RenderWorkers()
    {
        // CanAssign controls both the assign button and the remove button on every row.
        var canAssign = Domain.Salary.AssignmentRules.CanAssign(_session?.Role ?? default);
        if (canAssign)
        {
            var add = new Button
            {
                Content = "Назначить сотрудника",
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["PrimaryButtonStyle"]
            };
            add.Click += AssignButton_Click;
            TabContentPanel.Children.Add(add);
        }

        if (_snapshot!.Assignments.Count == 0)
        {
            TabContentPanel.Children.Add(Empty("Нет назначенных сотрудников"));
            return;
        }

        foreach (var assignment in _snapshot.Assignments)
        {
            var panel = new StackPanel { Spacing = 3 };
            // A lead is marked by a suffix after the name.
            panel.Children.Add(new TextBlock
            {
                Text = assignment.IsLead ? $"{assignment.StaffName} • старший" : assignment.StaffName,
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            panel.Children.Add(new TextBlock
            {
                Text = OrderDetailsProjection.ServiceTypeTitle(assignment.ServiceType),
                Foreground = Brush("MutedBrush")
            });
            panel.Children.Add(new TextBlock
            {
                Text = OrderDetailsProjection.AssignmentStatusTitle(assignment.Status),
                Foreground = Brush("ActionBrush")
            });
            // The accrued amount is shown only to users with financial access.
            if (_snapshot.CanSeeFinancials)
            {
                panel.Children.Add(new TextBlock { Text = "Сумма: " + OrderDetailsProjection.Money(assignment.CalculatedAmount) });
            }
            panel.Children.Add(new TextBlock { Text = "Назначен: " + OrderDetailsProjection.DateTime(assignment.AssignedAt), Foreground = Brush("MutedBrush") });
            // The work time shows the start, plus " - end" when an end time exists.
            if (assignment.ScheduledStartAt is { } startedAt)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = "Время работ: " + OrderDetailsProjection.DateTime(startedAt) + (assignment.ScheduledEndAt is { } finishedAt ? " - " + OrderDetailsProjection.DateTime(finishedAt) : string.Empty),
                    Foreground = Brush("MutedBrush")
                });
            }
            if (assignment.ConfirmedAt is { } confirmedAt)
            {
                panel.Children.Add(new TextBlock { Text = "Подтверждено: " + OrderDetailsProjection.DateTime(confirmedAt), Foreground = Brush("MutedBrush") });
            }
            if (assignment.CompletedAt is { } completedAt)
            {
                panel.Children.Add(new TextBlock { Text = "Завершено: " + OrderDetailsProjection.DateTime(completedAt), Foreground = Brush("MutedBrush") });
            }
            if (!string.IsNullOrWhiteSpace(assignment.Notes))
            {
                panel.Children.Add(new TextBlock { Text = assignment.Notes, TextWrapping = TextWrapping.Wrap });
            }

            if (canAssign)
            {
                // The assignment id goes into Tag for RemoveAssignmentButton_Click.
                var remove = new Button { Content = "Снять", Tag = assignment.Id, Foreground = _red };
                remove.Click += RemoveAssignmentButton_Click;
                panel.Children.Add(remove);
            }

            TabContentPanel.Children.Add(Card(panel));
        }
    }

    private void RenderPlan()
    {
        // Plan tab: BuildPlan receives CanSeePhone so the plan's own fields can hide phones. The
        // header card, titled sections, extra contacts and the item list follow in that order.
        var plan = OrderDetailsProjection.BuildPlan(_snapshot!.Order, _snapshot.CanSeePhone);

        var header = new StackPanel { Spacing = 4 };
        header.Children.Add(new TextBlock
        {
            Text = plan.Title,
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            Foreground = Brush("PrimaryBrush"),
            TextWrapping = TextWrapping.Wrap
        });
        header.Children.Add(new TextBlock { Text = plan.Subtitle, Foreground = Brush("MutedBrush"), TextWrapping = TextWrapping.Wrap });
        TabContentPanel.Children.Add(Card(header));

        foreach (var section in plan.Sections)
        {
            // Sections without a title render their fields only.
            if (section.Title is { } title)
            {
                TabContentPanel.Children.Add(SectionTitle(title));
            }

            foreach (var field in section.Fields)
            {
                // Each field becomes its own card with the label on the left.
                TabContentPanel.Children.Add(Field(field.Label, field.Value));
            }
        }

        if (_snapshot.Contacts.Count > 0)
        {
            TabContentPanel.Children.Add(SectionTitle("Дополнительные контакты"));
            foreach (var contact in _snapshot.Contacts)
            {
                var panel = new StackPanel { Spacing = 3 };
                panel.Children.Add(new TextBlock { Text = contact.Name, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
                panel.Children.Add(new TextBlock { Text = OrderDetailsProjection.RelationTitle(contact.Relation), Foreground = Brush("MutedBrush") });
                // Contacts with a blank phone get no phone line. The others show the number, or
                // "Скрыт" without phone access.
                if (!string.IsNullOrWhiteSpace(contact.Phone))
                {
                    panel.Children.Add(new TextBlock { Text = _snapshot.CanSeePhone ? contact.Phone : "Скрыт" });
                }
                TabContentPanel.Children.Add(Card(panel));
            }
        }

        TabContentPanel.Children.Add(SectionTitle("Отборочный лист"));
        // RenderItems appends to the same TabContentPanel, and with no items it adds its empty
        // notice under this heading.
        RenderItems(_snapshot.Items);
    }

    /// <summary>
    /// Bold PrimaryBrush heading with top padding, used between plan sections.
    /// </summary>
    private Border SectionTitle(string text)
    {
        return new Border
        {
            Padding = new Thickness(2, 10, 2, 0),
            Child = new TextBlock
            {
                Text = text,
                FontSize = 17,
                FontWeight = FontWeights.Bold,
                Foreground = Brush("PrimaryBrush")
            }
        };
    }

    private Border Field(string label, string value)
    {
        // The label sits in a fixed 220-pixel column and the value wraps in the remaining width.
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(new TextBlock { Text = label, Foreground = Brush("MutedBrush"), TextWrapping = TextWrapping.Wrap });
        var valueText = new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(valueText, 1);
        grid.Children.Add(valueText);
        return Card(grid);
    }

    private Border Card(UIElement content)
    {
        // Common card frame for every list entry, field and notice on the page.
        return new Border
        {
            Background = _white,
            BorderBrush = Brush("BorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 10, 14, 10),
            Child = content
        };
    }

    /// <summary>
    /// Muted text in a card, used for empty states, access notices and the attachment loading or
    /// error text.
    /// </summary>
    private Border Empty(string text)
    {
        return Card(new TextBlock { Text = text, Foreground = Brush("MutedBrush"), TextWrapping = TextWrapping.Wrap });
    }

    private static void AddLine(Panel panel, string label, string value)
    {
        // Null, empty or whitespace values add nothing.
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        panel.Children.Add(new TextBlock
        {
            Text = $"{label}: {value}",
            FontSize = 15,
            TextWrapping = TextWrapping.Wrap
        });
    }

    private void TabButton_Click(object sender, RoutedEventArgs e)
    {
        // Tag carries the tab. A tab not allowed for the role is ignored.
        if (sender is not Button { Tag: OrderDetailsTab tab })
        {
            return;
        }

        var available = OrderDetailsProjection.AvailableTabs(_session?.Role ?? default);
        if (!available.Contains(tab))
        {
            return;
        }

        // Only the strip and the content are redrawn; no data is reloaded.
        _tab = tab;
        RenderTabs();
        RenderTabContent();
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // A manual refresh goes through the same path as the initial load.
        await ReloadAsync();
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        BackRequested?.Invoke(this, EventArgs.Empty);
    }

    // --- Вложения: приложить, открыть, убрать -------------------------------------

    private void RenderFiles()
    {
        // Checks run in order: add button, then stored error, then loading, then empty, then the
        // list. A stored error replaces the list entirely.
        var role = _session?.Role ?? default;

        if (AttachmentRules.CanAdd(role))
        {
            var attach = new Button
            {
                Content = "Приложить файл",
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["PrimaryButtonStyle"]
            };
            attach.Click += AttachButton_Click;
            TabContentPanel.Children.Add(attach);
        }

        if (_attachmentsError is not null)
        {
            TabContentPanel.Children.Add(Empty(_attachmentsError));
            return;
        }

        if (_attachments is null)
        {
            TabContentPanel.Children.Add(Empty("Загрузка вложений..."));
            // Fire-and-forget load. It redraws the tab itself when done, and only if Files is
            // still selected.
            _ = LoadAttachmentsAsync();
            return;
        }

        if (_attachments.Count == 0)
        {
            TabContentPanel.Children.Add(Empty("Вложений пока нет"));
            return;
        }

        foreach (var attachment in _attachments)
        {
            TabContentPanel.Children.Add(FileCard(attachment, role));
        }
    }

    /// <summary>
    /// Card with the name, subtitle, an optional image preview and action buttons. Open and Save
    /// appear for everyone who sees the tab, Telegram for roles that can add files, and Remove for
    /// roles that can remove them. Every button carries the attachment in Tag.
    /// </summary>
    private Border FileCard(AttachmentRecord attachment, UserRole role)
    {
        var info = new StackPanel { Spacing = 3 };
        info.Children.Add(new TextBlock
        {
            Text = attachment.DisplayName,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        info.Children.Add(new TextBlock
        {
            Text = AttachmentRules.Subtitle(attachment),
            Foreground = Brush("MutedBrush")
        });

        // Превью — только картинки и только из локального кэша. Видео и PDF не
        // отображаются внутри приложения: тащить в него чужой движок — лишняя
        // поверхность, а открывать наружу — обычное дело.
        if (AttachmentRules.IsImage(attachment))
        {
            // Collapsed until ShowPreviewAsync loads the image, so a failed preview leaves no
            // empty box.
            var preview = new Image
            {
                MaxHeight = 200,
                MaxWidth = 320,
                Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 6, 0, 0),
                Visibility = Visibility.Collapsed
            };
            info.Children.Add(preview);
            // The preview loads in the background; the card is returned right away.
            _ = ShowPreviewAsync(attachment, preview);
        }

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 6, 0, 0)
        };

        // Open and Save share the cache, so whichever runs first downloads and the second reuses
        // the file.
        var open = new Button { Content = "Открыть", Tag = attachment };
        open.Click += OpenAttachmentButton_Click;
        actions.Children.Add(open);

        // Сохранить — видно всем, кто видит вложения: это скачивание своего же файла.
        var save = new Button { Content = "Сохранить как…", Tag = attachment };
        save.Click += SaveAttachmentButton_Click;
        actions.Children.Add(save);

        if (AttachmentRules.CanAdd(role))
        {
            // Отправить документ в Telegram-чат — только ролям, которые могут прикладывать файлы.
            var share = new Button { Content = "В Telegram", Tag = attachment };
            share.Click += SendAttachmentButton_Click;
            actions.Children.Add(share);
        }

        if (AttachmentRules.CanRemove(role))
        {
            var remove = new Button { Content = "Убрать", Tag = attachment };
            remove.Click += RemoveAttachmentButton_Click;
            actions.Children.Add(remove);
        }

        info.Children.Add(actions);
        return Card(info);
    }

    /// <summary>
    /// Downloads into the cache if needed, then decodes the file into a BitmapImage. Any failure is
    /// logged with type and message, and the preview stays collapsed.
    /// </summary>
    private async Task ShowPreviewAsync(AttachmentRecord attachment, Image target)
    {
        try
        {
            var path = await EnsureCachedAsync(attachment);
            if (path is null)
            {
                return;
            }

            var bitmap = new BitmapImage();
            using (var stream = File.OpenRead(path))
            {
                bitmap.SetSource(stream.AsRandomAccessStream());
            }

            target.Source = bitmap;
            target.Visibility = Visibility.Visible;
        }
        catch (Exception exception)
        {
            UiDiagnostics.Write($"OrderDetailsPage preview: {exception.GetType().Name}: {exception.Message}");
        }
    }

    /// <summary>
    /// Fills both the list and the error from the coordinator's view. Without a session it returns,
    /// and the tab keeps the loading text.
    /// </summary>
    private async Task LoadAttachmentsAsync()
    {
        if (_session is null)
        {
            return;
        }

        var view = await Coordinator().LoadAsync(_session, _orderId);
        _attachments = view.Attachments;
        _attachmentsError = view.ErrorMessage;

        // The user may have switched tabs during the load, so the tab is redrawn only when Files
        // is still current.
        if (_tab == OrderDetailsTab.Files)
        {
            TabContentPanel.Children.Clear();
            RenderFiles();
        }
    }

    /// <summary>
    /// Attach: a file picker bound to the main window handle, which desktop WinUI pickers need,
    /// then an upload of the opened stream with the file name and the file-system length.
    /// </summary>
    private async void AttachButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null)
        {
            return;
        }

        var window = ((App)Microsoft.UI.Xaml.Application.Current).MainWindowInstance;
        if (window is null)
        {
            return;
        }

        var picker = new Windows.Storage.Pickers.FileOpenPicker();
        WinRT.Interop.InitializeWithWindow.Initialize(
            picker, WinRT.Interop.WindowNative.GetWindowHandle(window));
        // "*" lets the picker accept any file type.
        picker.FileTypeFilter.Add("*");

        var file = await picker.PickSingleFileAsync();
        if (file is null)
        {
            return;
        }

        // The clicked button stays disabled during the upload, and finally re-enables it on every
        // path.
        if (sender is Button button)
        {
            button.IsEnabled = false;
        }

        try
        {
            // Длину берём из файловой системы.
            var info = new FileInfo(file.Path);
            using var stream = File.OpenRead(file.Path);
            var result = await Coordinator().AddAsync(
                _session, _orderId, info.Name, stream, info.Length);

            if (!result.Success)
            {
                await Message("Файл не приложен", result.ErrorMessage ?? "Не удалось приложить файл.");
                return;
            }

            // Resetting both fields makes RenderFiles show loading and fetch the list again, now
            // including the new file.
            _attachments = null;
            _attachmentsError = null;
            TabContentPanel.Children.Clear();
            RenderFiles();
        }
        catch (Exception exception)
        {
            // Read or upload exceptions are logged with type and message; the user sees a generic
            // text.
            UiDiagnostics.Write($"OrderDetailsPage attach: {exception.GetType().Name}: {exception.Message}");
            await Message("Файл не приложен", "Не удалось прочитать файл.");
        }
        finally
        {
            if (sender is Button button2)
            {
                button2.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Open: make sure the cached copy exists, then hand its path to the shell with
    /// UseShellExecute, which opens it in the app registered for its extension.
    /// </summary>
    private async void OpenAttachmentButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null || sender is not Button { Tag: AttachmentRecord attachment } button)
        {
            return;
        }

        // Disabled during the download so repeated clicks don't start parallel downloads of the
        // same file.
        button.IsEnabled = false;
        try
        {
            var path = await EnsureCachedAsync(attachment);
            if (path is null)
            {
                await Message("Файл не открыт", _attachmentsError ?? "Не удалось скачать файл.");
                return;
            }

            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path)
            {
                UseShellExecute = true
            });
        }
        catch (Exception exception)
        {
            UiDiagnostics.Write($"OrderDetailsPage open attachment: {exception.GetType().Name}: {exception.Message}");
            await Message("Файл не открыт", "Не удалось открыть файл.");
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// The cache lives under LocalApplicationData in FuneralCRM\attachments. CreateDirectory runs
    /// on each call and does nothing when the folder exists. If Extension returns ".pdf",
    /// attachment id 42 is cached as "42.pdf".
    /// </summary>
    private static string CachePath(AttachmentRecord attachment)
    {
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FuneralCRM", "attachments");
        Directory.CreateDirectory(directory);
        // Номер вложения — имя кэша: файл на сервере не меняется никогда,
        // новая версия даёт новый номер, подмена по имени исключена.
        return Path.Combine(directory,
            attachment.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + AttachmentRules.Extension(attachment.Mime, attachment.DisplayName));
    }

    /// <summary>Возвращает путь к скачанному файлу, скачивая его один раз.</summary>
    private async Task<string?> EnsureCachedAsync(AttachmentRecord attachment)
    {
        // A cached file counts only when it exists and is not empty; a zero-length file is
        // downloaded again.
        var path = CachePath(attachment);
        if (File.Exists(path) && new FileInfo(path).Length > 0)
        {
            return path;
        }

        var error = await DownloadToAsync(attachment, path);
        if (error is null)
        {
            return path;
        }

        // On failure the stored list error is cleared, so the Files tab keeps showing the list
        // instead of an error card. The download error goes only to the log.
        _attachmentsError = null;
        UiDiagnostics.Write($"OrderDetailsPage download attachment {attachment.Id}: {error}");
        return null;
    }

    /// <summary>
    /// Telegram send: pick a chat, make sure the file is cached, copy it to a reserved temporary
    /// path, enqueue it, then nudge the outbox dispatcher.
    /// </summary>
    private async void SendAttachmentButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null
            || sender is not Button button
            || button.Tag is not AttachmentRecord attachment)
        {
            return;
        }

        // В какой чат уйдёт документ — решает отправитель, а не настройка аккаунта:
        // один и тот же договор по заказу можно прислать и директору, и руководству.
        var audience = await AskAudienceAsync();
        // Cancelling the chat dialog ends the flow before anything is downloaded.
        if (audience is null)
        {
            return;
        }

        button.IsEnabled = false;
        try
        {
            var path = await EnsureCachedAsync(attachment);
            if (path is null)
            {
                await Message("Файл не отправлен", "Не удалось скачать вложение.");
                return;
            }

            // В очередь уходит не кэш, а копия во временном каталоге.
            var queued = TelegramFiles.Reserve(AttachmentRules.Extension(attachment.Mime, attachment.DisplayName));
            File.Copy(path, queued, overwrite: true);

            var result = await ((App)Microsoft.UI.Xaml.Application.Current)
                .CreateTelegramCoordinator()
                .EnqueueDocumentAsync(
                    _session,
                    audience,
                    queued,
                    AttachmentRules.SafeFileName(attachment),
                    attachment.DisplayName + " — заказ №" + _orderId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    attachment.Mime);

            // A rejected enqueue deletes the copy before reporting the error.
            if (!result.Success)
            {
                File.Delete(queued);
                await Message("Файл не отправлен", result.ErrorMessage ?? "Очередь не приняла файл.");
                return;
            }

            ((App)Microsoft.UI.Xaml.Application.Current).OutboxDispatcher.Kick();
            // Kick on the App's outbox dispatcher is called without awaiting delivery. The message
            // reports the file as on its way to the chat's title.
            await Message("Файл отправляется", attachment.DisplayName + " → " + FuneralCRM.Domain.Telegram.TelegramAudience.Title(audience));
        }
        catch (Exception exception)
        {
            UiDiagnostics.Write($"OrderDetailsPage send attachment: {exception.GetType().Name}: {exception.Message}");
            await Message("Файл не отправлен", "Не удалось отправить вложение.");
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    /// <summary>Выбор чата коротким списком.</summary>
    private async Task<string?> AskAudienceAsync()
    {
        // Audience codes in display order. The box shows their titles, and the chosen index maps
        // back to this array.
        string[] all = ["ADMINS", "MANAGERS", "CREW", "WAREHOUSE"];
        var box = new ComboBox { Header = "Чат", MinWidth = 220 };
        foreach (var audience in all)
        {
            box.Items.Add(Domain.Telegram.TelegramAudience.Title(audience));
        }
        box.SelectedIndex = 0;

        var dialog = new ContentDialog
        {
            Title = "Отправить в Telegram",
            Content = box,
            PrimaryButtonText = "Отправить",
            CloseButtonText = "Отмена",
            XamlRoot = XamlRoot,
            DefaultButton = ContentDialogButton.Primary
        };
        // The index is clamped, so a SelectedIndex of -1 gives ADMINS. Cancelling returns null.
        return await dialog.ShowAsync() == ContentDialogResult.Primary
            ? all[Math.Clamp(box.SelectedIndex, 0, all.Length - 1)]
            : null;
    }

    /// <summary>
    /// Save: a save picker offering the extension derived from the MIME type and safe file name,
    /// then a copy from the cache into the chosen path.
    /// </summary>
    private async void SaveAttachmentButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null || sender is not Button button || button.Tag is not AttachmentRecord attachment)
        {
            return;
        }

        var window = ((App)Microsoft.UI.Xaml.Application.Current).MainWindowInstance;
        if (window is null)
        {
            return;
        }

        var picker = new Windows.Storage.Pickers.FileSavePicker();
        WinRT.Interop.InitializeWithWindow.Initialize(
            picker, WinRT.Interop.WindowNative.GetWindowHandle(window));

        var safeName = AttachmentRules.SafeFileName(attachment);
        var extension = AttachmentRules.Extension(attachment.Mime, safeName);
        picker.FileTypeChoices.Add("Файл", new List<string> { extension });
        // The suggested name drops the extension, which the single type choice supplies.
        picker.SuggestedFileName = Path.GetFileNameWithoutExtension(safeName);

        var destination = await picker.PickSaveFileAsync();
        if (destination is null)
        {
            return;
        }

        // The picker runs before the button is disabled, so cancelling it leaves the button
        // untouched.
        button.IsEnabled = false;
        try
        {
            var cached = await EnsureCachedAsync(attachment);
            if (cached is null)
            {
                await Message("Файл не сохранён", "Не удалось скачать вложение.");
                return;
            }

            // Скачанное уже лежит в кэше: берём его, а не идём на сервер второй раз.
            File.Copy(cached, destination.Path, overwrite: true);
            // The confirmation shows the destination path.
            await Message("Файл сохранён", destination.Path);
        }
        catch (Exception exception)
        {
            UiDiagnostics.Write($"OrderDetailsPage save attachment: {exception.GetType().Name}: {exception.Message}");
            await Message("Файл не сохранён", "Не удалось сохранить файл.");
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns null on success, or the coordinator's error text. Unexpected exceptions delete the
    /// partial file and propagate to the caller's catch.
    /// </summary>
    private async Task<string?> DownloadToAsync(AttachmentRecord attachment, string path)
    {
        // Качаем во временный файл и переименовываем: недокачанный файл под
        // настоящим именем потом читался бы как готовый и подсовывался пользователю.
        var temporary = path + ".download";
        try
        {
            await using (var file = File.Create(temporary))
            {
                // The stream is disposed at the end of this block, before the move, so the file is
                // closed when it is renamed.
                var error = await Coordinator().DownloadAsync(_session, attachment, file);
                if (error is not null)
                {
                    File.Delete(temporary);
                    return error;
                }
            }

            // Overwrite replaces an older cached copy, such as an empty one that EnsureCachedAsync
            // rejected.
            File.Move(temporary, path, overwrite: true);
            return null;
        }
        catch
        {
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
            throw;
        }
    }

    /// <summary>
    /// Remove attachment: confirm, remove it through the coordinator, then reset the list so it is
    /// fetched again. The cached copy on disk is left as is.
    /// </summary>
    private async void RemoveAttachmentButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null || sender is not Button { Tag: AttachmentRecord attachment })
        {
            return;
        }

        var confirm = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Убрать вложение?",
            Content = new TextBlock
            {
                Text = $"{attachment.DisplayName} исчезнет из заказа на всех устройствах.",
                TextWrapping = TextWrapping.Wrap
            },
            PrimaryButtonText = "Убрать",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close
        };

        // Close is the default button, so Enter keeps the attachment.
        if (await confirm.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        var result = await Coordinator().RemoveAsync(_session, attachment);
        if (!result.Success)
        {
            await Message("Вложение осталось", result.ErrorMessage ?? "Не удалось убрать вложение.");
            return;
        }

        // Clearing both fields sends RenderFiles back to the loading state and a fresh fetch.
        _attachments = null;
        _attachmentsError = null;
        TabContentPanel.Children.Clear();
        RenderFiles();
    }

    private static AttachmentsCoordinator Coordinator()
    {
        // A new attachments coordinator comes from the App factory on every call.
        return ((App)Microsoft.UI.Xaml.Application.Current).CreateAttachmentsCoordinator();
    }

    private static SolidColorBrush Brush(string key)
    {
        // Looks up a theme brush by key in the application resources. The cast requires the
        // resource to be a SolidColorBrush.
        return (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources[key];
    }
}
