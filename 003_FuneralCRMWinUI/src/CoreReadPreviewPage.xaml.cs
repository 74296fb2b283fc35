/*
 * Hosts the Core pages in an inner frame and routes between them, using the presentation context
 * passed when the shell is navigated to. OnNavigatedTo stores that context, hooks the
 * session-ended and consent-required events, opens the home page, checks consent, queues recovery
 * and starts the Telegram timer; OnNavigatedFrom unhooks the events and stops the timer.
 * ContentFrame_Navigated connects each newly shown page's request events to the Go, Back and Open
 * helpers. Sign-out and account deletion raise _endedByUser around their awaits, and Session_Ended
 * reads it to pick how the sign-in page opens.
 */
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Application.Presentation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace FuneralCRM.WinUI;

/// <summary>
/// The shell of the Core API mode: one frame for the Core pages, given the presentation context
/// the sign-in produced, and the routes between them. Each page's host events are wired whenever
/// it is shown, so going back to a page wires it again. An ended session returns to the sign-in.
/// While the shell is shown it asks for consent where the server requires it and sends the Core
/// Telegram queue.
/// </summary>
public sealed partial class CoreReadPreviewPage : Page
{
    /// <summary>
    /// Null until a context arrives and again after the session ends; every routing helper returns
    /// early on null, so no page opens without a session.
    /// </summary>
    private PresentationContext? _context;
    /// <summary>
    /// Started in OnNavigatedTo; stopped when the shell is left or the session ends, so no pass is
    /// sent without a session.
    /// </summary>
    private readonly DispatcherTimer _telegramTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// True only while a sign-out or deletion is being awaited; the finally blocks reset it even
    /// when the call throws.
    /// </summary>
    private bool _endedByUser;

    public CoreReadPreviewPage()
    {
        InitializeComponent();
        // Hooked once here, because the inner frame lives as long as this page; the handler then
        // runs on every inner navigation.
        ContentFrame.Navigated += ContentFrame_Navigated;
        // SendTelegramAsync catches its own exceptions, so a failed pass cannot escape this async
        // lambda.
        _telegramTimer.Tick += async (_, _) => await SendTelegramAsync();
    }

    private static App CurrentApp => (App)Microsoft.UI.Xaml.Application.Current;

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _context = e.Parameter as PresentationContext;
        // Removing before adding keeps one subscription when the shell is navigated to more than
        // once.
        CurrentApp.CoreClient.Session.SessionEnded -= Session_Ended;
        CurrentApp.CoreClient.Session.SessionEnded += Session_Ended;
        CoreLegal.ConsentRequiredReceived -= Core_ConsentRequired;
        CoreLegal.ConsentRequiredReceived += Core_ConsentRequired;
        // Without a context the events stay hooked, but no page opens and the timer does not
        // start.
        if (_context is null) return;
        Go(typeof(CoreHomePage), _context);
        // Neither task is awaited, so the home page shows at once; both log or handle their own
        // outcome.
        _ = EnsureConsentAsync();
        _ = RecoverTelegramAsync();
        _telegramTimer.Start();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        CurrentApp.CoreClient.Session.SessionEnded -= Session_Ended;
        CoreLegal.ConsentRequiredReceived -= Core_ConsentRequired;
        _telegramTimer.Stop();
        base.OnNavigatedFrom(e);
    }

    /// <summary>A session the user ended opens the sign-in plainly; any other end, as a dropped session.</summary>
    private void Session_Ended()
    {
        // Read before queuing, because the finally in SignOutAsync or DeleteAccountAsync may reset
        // the flag before the queued callback runs.
        var byUser = _endedByUser;
        DispatcherQueue.TryEnqueue(() =>
        {
            _context = null;
            _telegramTimer.Stop();
            // A user-ended session passes no parameter; any other end passes LoginNavigation with
            // SkipRestore set.
            Frame.Navigate(typeof(LoginPage), byUser ? null : new LoginNavigation(SkipRestore: true));
            // Cleared after navigating, so Back from the sign-in page cannot return to this shell.
            Frame.BackStack.Clear();
        });
    }

    private void NavigationButton_Click(object sender, RoutedEventArgs e)
    {
        // The target comes from the clicked element's Tag; an unknown tag matches no case and does
        // nothing.
        if (_context is null || sender is not FrameworkElement { Tag: string tag }) return;
        switch (tag)
        {
            case "Home": Go(typeof(CoreHomePage), _context); break;
            case "Orders": Go(typeof(OrdersPage), _context); break;
            case "Catalog": Go(typeof(CatalogPage), _context); break;
            case "Cart": Go(typeof(CoreCartPage), _context); break;
            case "Tasks": Go(typeof(CoreTasksPage), _context); break;
            case "Notifications": Go(typeof(CoreNotificationsPage), _context); break;
            case "Knowledge": Go(typeof(CoreKnowledgePage), _context); break;
            case "Directories": Go(typeof(CoreDirectoriesPage), _context); break;
        }
    }

    /// <summary>
    /// async void because it is an event handler; the dialog and sign-out cases are awaited so
    /// their outcome finishes inside the click.
    /// </summary>
    private async void SettingsItem_Click(object sender, RoutedEventArgs e)
    {
        if (_context is null || sender is not FrameworkElement { Tag: string tag }) return;
        switch (tag)
        {
            case "Members": Go(typeof(CoreMembersPage), _context); break;
            case "Requisites": Go(typeof(CoreRequisitesPage), _context); break;
            case "TelegramConfiguration": Go(typeof(CoreTelegramConfigurationPage), _context); break;
            case "TelegramOutbox": Go(typeof(CoreTelegramOutboxPage), _context); break;
            case "Report": Go(typeof(CoreReportPage), _context); break;
            case "Salary": Go(typeof(CoreSalaryPage), _context); break;
            // The catalog editor alone takes a CoreCatalogNavigation wrapper instead of the bare
            // context.
            case "CatalogEditor": Go(typeof(CoreCatalogEditorPage), new CoreCatalogNavigation(_context)); break;
            // DeleteAccountAsync is handed in as a callback, so a deletion started from the legal
            // info dialog also sets _endedByUser.
            case "LegalInfo": await LegalDialogs.ShowLegalInfoAsync(XamlRoot, DeleteAccountAsync); break;
            case "PushPreferences": await LegalDialogs.ShowPushPreferencesAsync(XamlRoot, CurrentApp.CoreClient); break;
            case "DeleteAccount": await DeleteAccountAsync(); break;
            case "Logout": await SignOutAsync(); break;
        }
    }

    /// <summary>A confirmed deletion signs out inside the dialog; the ended session returns to the sign-in.</summary>
    private async Task DeleteAccountAsync()
    {
        // Set before the dialog, because the session may end while the dialog is still awaited.
        _endedByUser = true;
        try { await LegalDialogs.DeleteAccountAsync(XamlRoot, CurrentApp.CoreClient); }
        finally { _endedByUser = false; }
    }

    /// <summary>Signing out ends the session, and <see cref="Session_Ended"/> returns to the sign-in.</summary>
    private async Task SignOutAsync()
    {
        _endedByUser = true;
        // A failed logout is only logged; the page stays and the flag is still reset.
        try { await CurrentApp.CoreClient.LogoutAsync(); }
        catch (Exception error) { UiDiagnostics.Write("CoreReadPreviewPage logout: " + error.GetType().Name); }
        finally { _endedByUser = false; }
    }

    private async Task EnsureConsentAsync()
    {
        // Dialogs need a XamlRoot, which is null until the page is loaded; the handler removes
        // itself and completes the wait once.
        if (XamlRoot is null)
        {
            var ready = new TaskCompletionSource();
            RoutedEventHandler? h = null;
            h = (_, _) => { Loaded -= h; ready.TrySetResult(); };
            Loaded += h;
            await ready.Task;
        }
        await HandleConsentOutcomeAsync(await LegalDialogs.EnsureConsentAsync(XamlRoot!, CurrentApp.CoreClient));
    }

    /// <summary>
    /// The event may be raised off the UI thread, so the dialog is queued onto it; an unloaded page
    /// skips the request.
    /// </summary>
    private void Core_ConsentRequired() => DispatcherQueue.TryEnqueue(async () =>
    {
        if (XamlRoot is null) return;
        await HandleConsentOutcomeAsync(await LegalDialogs.RequireConsentAsync(XamlRoot, CurrentApp.CoreClient));
    });

    /// <summary>A declined consent signs the Core user out.</summary>
    private async Task HandleConsentOutcomeAsync(LegalDialogs.ConsentOutcome outcome)
    {
        // Any outcome other than Declined leaves the session as it is.
        if (outcome == LegalDialogs.ConsentOutcome.Declined) await SignOutAsync();
    }

    /// <summary>Foreground recovery, once on arrival: confirmed orders not yet in the Telegram queue are queued.</summary>
    private static async Task RecoverTelegramAsync()
    {
        try
        {
            // A fresh session snapshot is read for each call, so recovery uses the identity
            // current at that moment.
            var snapshot = await CurrentApp.CoreClient.Session.SnapshotAsync();
            await CurrentApp.CoreOrders.Telegram.RecoverAsync(snapshot, CurrentApp.CoreOrders.Journal);
        }
        catch (Exception error) { UiDiagnostics.Write("CoreReadPreviewPage telegram recovery: " + error.GetType().Name); }
    }

    /// <summary>One pass over the Telegram queue; a failed pass is tried again on the next tick.</summary>
    private static async Task SendTelegramAsync()
    {
        try
        {
            // Each tick reads its own snapshot; an exception here ends only this pass.
            var snapshot = await CurrentApp.CoreClient.Session.SnapshotAsync();
            await CurrentApp.CoreOrders.Telegram.ProcessAsync(snapshot);
        }
        catch (Exception error) { UiDiagnostics.Write("CoreReadPreviewPage telegram: " + error.GetType().Name); }
    }

    private void Go(Type page, object parameter) => ContentFrame.Navigate(page, parameter);

    /// <summary>
    /// With empty frame history, Back opens the home page instead of doing nothing.
    /// </summary>
    private void Back()
    {
        if (ContentFrame.CanGoBack) ContentFrame.GoBack();
        else if (_context is not null) Go(typeof(CoreHomePage), _context);
    }

    private void OpenOrder(long localId)
    {
        if (_context is not null) Go(typeof(CoreOrderDetailsPage), new CoreOrderDetailsNavigation(_context, localId));
    }

    /// <summary>The order editor names an order by its server id; the card is opened by its local one.</summary>
    private async void OpenOrderByServerId(string orderId)
    {
        // Copied to a local so the mapping uses the context from before the await.
        if (_context is not { } context) return;
        try
        {
            var ids = await CurrentApp.CoreOrders.Ids.MapAsync(new CoreDataScope(context.UserId, context.TenantId), "orders", [orderId], CancellationToken.None);
            // Opens the order only if the id was mapped and the session context is still the same
            // object; if the session ended or changed meanwhile, nothing opens.
            if (ids.TryGetValue(orderId, out var localId) && ReferenceEquals(context, _context)) OpenOrder(localId);
        }
        catch (Exception error)
        {
            UiDiagnostics.Write("CoreReadPreviewPage order: " + error.GetType().Name);
        }
    }

    /// <summary>A task id opens the task card; without one, the task list.</summary>
    private void OpenTask(string? taskId)
    {
        if (_context is null) return;
        // Both null and empty ids open the list.
        if (string.IsNullOrEmpty(taskId)) Go(typeof(CoreTasksPage), _context);
        else Go(typeof(CoreTaskDetailPage), new CoreTaskDetailNavigation(_context, taskId));
    }

    /// <summary>
    /// Zero or a negative count shows the plain label; 3 shows the label followed by "(3)".
    /// </summary>
    private void ShowUnread(int count) =>
        NotificationsButton.Content = count > 0 ? $"Уведомления ({count})" : "Уведомления";

    private void ContentFrame_Navigated(object sender, NavigationEventArgs e)
    {
        // context is captured by the lambdas below, so later routes use the context current when
        // the page was shown.
        if (_context is not { } context) return;
        // Adapts the (sender, args) event shape to the parameterless Back helper.
        void Back(object? s, EventArgs a) => this.Back();
        switch (e.Content)
        {
            case CoreHomePage home:
                // The stock page gets the shortage and product id from the home page's request.
                home.StockRequested += request => Go(typeof(StockPage), new CoreStockNavigation(context, request.Shortage, request.ProductId));
                home.TaskRequested += OpenTask;
                home.KnowledgeRequested += () => Go(typeof(CoreKnowledgePage), context);
                break;
            case OrdersPage orders:
                orders.OrderRequested += OpenOrder;
                orders.BackRequested += Back;
                break;
            case CatalogPage catalog:
                catalog.CategoryRequested += id => Go(typeof(CategoryProductsPage), new CoreCategoryNavigation(context, id));
                catalog.BackRequested += Back;
                break;
            case CategoryProductsPage products:
                products.ProductRequested += id => Go(typeof(CoreProductCardPage), new CoreProductNavigation(context, id));
                products.BackRequested += Back;
                break;
            case CoreProductCardPage card:
                card.CartRequested += (_, _) => Go(typeof(CoreCartPage), context);
                card.BackRequested += Back;
                break;
            case CoreCartPage cart:
                cart.CatalogRequested += (_, _) => Go(typeof(CatalogPage), context);
                cart.CheckoutRequested += orderId => Go(typeof(CoreCheckoutPage), new CoreCheckoutNavigation(context, orderId));
                cart.BackRequested += Back;
                break;
            case CoreCheckoutPage checkout:
                checkout.OrderOpened += OpenOrder;
                checkout.BackRequested += Back;
                break;
            case CoreOrderDetailsPage details:
                // Editing opens the order editor in "amendment" mode for that order id, with null
                // in the third slot.
                details.EditRequested += orderId => Go(typeof(CoreOrderPage), new CoreOrderNavigation(context, "amendment", null, orderId));
                // The task list gets an empty string and the order id, through
                // CoreTasksNavigation.
                details.TasksRequested += orderId => Go(typeof(CoreTasksPage), new CoreTasksNavigation(context, "", orderId));
                details.BackRequested += Back;
                break;
            case CoreOrderPage editor:
                // The editor has no back route here; it leaves only by asking for the order card.
                editor.OrderDetailsRequested += OpenOrderByServerId;
                break;
            case CoreTasksPage tasks:
                tasks.TaskRequested += OpenTask;
                tasks.BackRequested += Back;
                break;
            case CoreNotificationsPage notifications:
                notifications.TaskRequested += OpenTask;
                notifications.OrderRequested += OpenOrder;
                notifications.UnreadChanged += ShowUnread;
                notifications.BackRequested += Back;
                break;
            case CoreDirectoriesPage directories:
                // Directories open orders by local id, as the orders list does.
                directories.OrderRequested += OpenOrder;
                break;
            case CoreTaskDetailPage task: task.BackRequested += Back; break;
            case CoreKnowledgePage knowledge: knowledge.BackRequested += Back; break;
            case StockPage stock: stock.BackRequested += Back; break;
            case CoreRequisitesPage requisites: requisites.BackRequested += Back; break;
            case CoreTelegramConfigurationPage telegram: telegram.BackRequested += Back; break;
            case CoreTelegramOutboxPage outbox: outbox.BackRequested += Back; break;
            case CoreReportPage report: report.BackRequested += Back; break;
            case CoreSalaryPage salary: salary.BackRequested += Back; break;
        }
    }
}
