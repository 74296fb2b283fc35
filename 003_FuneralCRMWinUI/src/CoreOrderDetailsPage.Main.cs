/*
 * Shows one order in the Core API mode. Navigation supplies a route; Load resolves its local id to
 * a server id, reads the order details and the journal's unresolved commands for that order, then
 * Render draws the header buttons, the tabs, the money metrics and the selected tab. Every load
 * increments generation and creates a new CancellationTokenSource. After its awaits, a load calls
 * Guard, which checks both of these and a fresh session snapshot, so results from an earlier load
 * or from a page already left end as cancellations instead of drawing over the current card. Clear
 * resets all of this on navigation both to and from the page. Switching tabs re-renders from the
 * snapshot already read, while files and staff fill their panels asynchronously.
 */
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Application.Presentation;
using FuneralCRM.Domain;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace FuneralCRM.WinUI;

/// <summary>
/// The order card of the Core API mode: the order named by <see cref="CoreOrderDetailsNavigation"/>,
/// its commands still in flight, documents, files and the four tabs the pieces of this page build.
/// </summary>
public sealed partial class CoreOrderDetailsPage : Page
{
    private readonly ICoreActiveOrderStore activeStore;
    private CoreOrderDetailsNavigation? route;
    private string? orderId;
    private CoreOrderDetailsSnapshot? details;
    /// <summary>
    /// Token source of the current load. Each Load and each Clear cancels it and disposes it.
    /// </summary>
    private CancellationTokenSource? stop;
    /// <summary>
    /// Load version counter, incremented by Clear and by Load. Callbacks capture its value and stop
    /// when it has moved on.
    /// </summary>
    private long generation;
    /// <summary>
    /// True only between navigating to a valid route and the next Clear.
    /// </summary>
    private bool active;
    /// <summary>
    /// Decides whether confirm, edit and other write actions are shown; it is recomputed on each
    /// load.
    /// </summary>
    private bool canAct;
    private Tab tab = Tab.Plan;

    public CoreOrderDetailsPage()
    {
        InitializeComponent();
        activeStore = App.CoreOrders.ActiveOrder;
    }

    public event EventHandler? BackRequested;

    /// <summary>The order's server id, to open it for editing.</summary>
    public event Action<string>? EditRequested;

    /// <summary>The order's server id, to list its tasks.</summary>
    public event Action<string>? TasksRequested;

    private App App => (App)Microsoft.UI.Xaml.Application.Current;
    private CoreOrderWorkspace Services => App.CoreOrders;
    private PresentationContext Context => route!.Context;
    /// <summary>
    /// Built anew from the route's user and tenant on each access.
    /// </summary>
    private CoreDataScope Scope => new(Context.UserId, Context.TenantId);

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Clear runs first so nothing from the previous order stays visible or running.
        Clear();
        // Any other parameter leaves the page empty and inactive.
        if (e.Parameter is not CoreOrderDetailsNavigation navigation) return;
        route = navigation;
        active = true;
        // Started without awaiting; Load catches its own failures.
        _ = Load();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        Clear();
        base.OnNavigatedFrom(e);
    }

    /// <summary>Every callback of an earlier load compares its version with generation and stops.</summary>
    private void Clear()
    {
        active = false;
        generation++;
        stop?.Cancel();
        stop?.Dispose();
        stop = null;
        details = null;
        orderId = null;
        canAct = false;
        tab = Tab.Plan;
        body.Children.Clear();
        tabs.Children.Clear();
        state.Text = "";
    }

    private async Task Guard(long version, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Checked before the session call and again after it, because a Clear during that await
        // would otherwise go unnoticed.
        if (!active || version != generation) throw new OperationCanceledException(ct);
        // The session is re-read and checked against the route's context before any result may be
        // used.
        Context.Validate(await App.CoreClient.Session.SnapshotAsync(ct));
        if (!active || version != generation) throw new OperationCanceledException(ct);
    }

    private async Task Load()
    {
        if (!active || route is null) return;
        stop?.Cancel();
        stop?.Dispose();
        stop = new CancellationTokenSource();
        var ct = stop.Token;
        var version = ++generation;
        state.Text = "Загружаем заказ…";
        state.Foreground = Brush("MutedBrush");
        try
        {
            var snapshot = await App.CoreClient.Session.SnapshotAsync(ct);
            Context.Validate(snapshot);
            // After the first load the server id is kept, so a reload skips resolving it.
            var id = orderId ?? await Services.Ids.ResolveAsync(Scope, "orders", route.LocalId, ct);
            var read = await Services.Details.ReadAsync(snapshot, id, ct);
            // Only commands for this order that are still unresolved are kept.
            var unresolved = (await Services.Journal.ListAsync(Scope, ct)).Where(i => i.OrderId == id && i.Unresolved).ToArray();
            // The guard comes before any field is assigned, so a superseded load never stores its
            // results.
            await Guard(version, ct);
            orderId = id;
            details = read;
            // Pending unresolved commands count against acting, together with write access and
            // role.
            canAct = CoreOrderCard.CanAct(Context.Service.CanWrite, Context.ServerRole, unresolved.Length > 0);
            Render(read, unresolved, version, ct);
            state.Text = "";
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            // Errors from a superseded or left load are dropped silently.
            if (!active || version != generation) return;
            state.Text = Message(exception);
            state.Foreground = Hex("#E53935");
        }
    }

    private void Render(CoreOrderDetailsSnapshot read, IReadOnlyList<CoreOrderIntent> unresolved, long version, CancellationToken ct)
    {
        // An order without a status reads as an empty string.
        var status = read.Order.Text("status") ?? "";
        title.Text = "Заказ " + CoreOrderNumber.Human(read.Order);
        confirm.Visibility = CoreOrderCard.ShowsConfirm(status) && canAct ? Visibility.Visible : Visibility.Collapsed;
        // Editing is hidden once the status is DONE, compared without regard to case.
        edit.Visibility = canAct && !string.Equals(status, "DONE", StringComparison.OrdinalIgnoreCase) ? Visibility.Visible : Visibility.Collapsed;
        BuildMenu(status, read.Order.Id);

        var finance = CoreOrderCard.ShowsFinance(Context.Permissions);
        tabs.Children.Clear();
        foreach (var (value, caption) in new[] { (Tab.Plan, "Заказ"), (Tab.Items, "Позиции"), (Tab.Staff, "Сотрудники"), (Tab.Payments, "Оплата") })
        {
            // Payments carry money, so the tab is offered only with the finance permission.
            if (value == Tab.Payments && !finance) continue;
            // The button of the current tab is disabled, which marks it as selected.
            var button = new Button { Content = caption, IsEnabled = value != tab };
            button.Click += (_, _) =>
            {
                // A click on a tab from an earlier load does nothing.
                if (!active || version != generation) return;
                tab = value;
                // The same snapshot is drawn again; switching tabs fetches nothing.
                Render(read, unresolved, version, ct);
            };
            tabs.Children.Add(button);
        }

        body.Children.Clear();
        // Unresolved command cards always come first, above the metrics and any tab.
        foreach (var intent in unresolved) body.Children.Add(Card(IntentPanel(intent, version, ct)));
        if (finance)
        {
            // The stored total wins; without one, line totals are summed. Example: lines of 1500
            // and 2500 cents give 4000.
            var total = read.Order.Cents("totalPrice") ?? read.Items.Sum(line => line.LineTotalCents);
            // With no payments read, paid counts as 0.
            var paid = read.Payments?.PaidAmountCents ?? 0;
            var metrics = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            metrics.Children.Add(Metric("Итого", Money.Format(total), Brush("PrimaryBrush")));
            metrics.Children.Add(Metric("Оплачено", Money.Format(paid), Brush("PrimaryBrush")));
            metrics.Children.Add(Metric("Остаток", CoreOrderCard.RemainingText(total, paid), Hex(CoreOrderCard.RemainingColor(total, paid))));
            body.Children.Add(metrics);
        }

        switch (tab)
        {
            case Tab.Plan:
                var plan = CoreOrderCard.Plan(read.Checkout?.Fields, CoreOrderCard.CanSeePhone(Context.ServerRole, Context.Permissions), Context.Country.Timezone);
                foreach (var section in plan)
                {
                    if (section.Title is { } heading) body.Children.Add(SectionTitle(heading));
                    body.Children.Add(FieldGroup(section.Rows));
                }
                body.Children.Add(Card(SignaturePanel(CoreClientSignatureFlow.ReadOrder(read.Order.Data))));
                var files = new StackPanel { Spacing = 6 };
                body.Children.Add(Card(files));
                // Files load in the background, with this load's version and token so they can
                // stop.
                _ = Files(files, version, ct);
                break;
            case Tab.Items:
                Items(body);
                break;
            case Tab.Staff:
                var staff = new StackPanel { Spacing = 10 };
                body.Children.Add(staff);
                // The staff panel is filled asynchronously, like the files.
                _ = Staff(staff, status, version, ct);
                break;
            case Tab.Payments:
                Payments(body, status);
                break;
        }
    }
}
