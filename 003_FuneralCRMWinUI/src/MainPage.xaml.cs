/*
 * Hosts the signed-in shell: a six-tab bottom bar, a content frame for every screen, a PIN lock
 * overlay and the legal consent dialogs. OnNavigatedTo takes the session from the navigation
 * parameter, applies any role override, then shows only the tabs that role may use. It then picks
 * a starting tab and, in the background, starts any deep startup route, the lock coordinator and
 * the consent check. Each NavigateTo method loads one page into ContentFrame and subscribes to
 * that page's events, passing along a back action that rebuilds the previous screen. Badges, lock
 * state and consent results come in through app-wide events and are queued onto the UI thread.
 */
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Catalog;
using FuneralCRM.Application.Cart;
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Application.Dashboard;
using FuneralCRM.Application.Knowledge;
using FuneralCRM.Application.Orders;
using FuneralCRM.Application.Ats;
using FuneralCRM.Application.Security;
using FuneralCRM.Application.Attachments;
using FuneralCRM.Domain.Cart;
using FuneralCRM.Domain.Catalog;
using FuneralCRM.Domain.Dashboard;
using FuneralCRM.Domain.Documents;
using FuneralCRM.Domain.Knowledge;
using FuneralCRM.Domain.Navigation;
using FuneralCRM.Domain.Outbox;
using FuneralCRM.Domain.Orders;
using FuneralCRM.Domain.Ats;
using FuneralCRM.Domain.Security;
using FuneralCRM.Domain.Stock;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Input;
using Windows.System;

namespace FuneralCRM.WinUI;

public sealed partial class MainPage : Microsoft.UI.Xaml.Controls.Page
{
    /// <summary>
    /// Maps each shell tab to the four XAML parts that ApplyRole and SelectTab restyle together.
    /// The grid column is included so that hiding a tab also removes its width, and the remaining
    /// visible tabs share the bar equally.
    /// </summary>
    private readonly Dictionary<ShellTab, (Microsoft.UI.Xaml.Controls.Button Item, Microsoft.UI.Xaml.Controls.Image Icon, Microsoft.UI.Xaml.Controls.TextBlock Label, Microsoft.UI.Xaml.Controls.ColumnDefinition Column)> _items;
    /// <summary>
    /// Starts empty, so tab clicks, accelerators and startup routes accept nothing until ApplyRole
    /// has run once. It is replaced as a whole on every ApplyRole call and never changed in place.
    /// </summary>
    private IReadOnlyList<ShellTab> _visibleTabs = [];
    private ShellTab _selectedTab;
    /// <summary>
    /// Null when the navigation parameter was not an AuthSession. Almost every navigation method
    /// then returns without doing anything. It may hold a copy with an overridden role rather than
    /// the object that was passed in.
    /// </summary>
    private AuthSession? _session;
    /// <summary>
    /// Kept exactly as it arrived, before any role override, so that accepting consent can rebuild
    /// the shell with the same parameter.
    /// </summary>
    private object? _navigationParameter;
    /// <summary>
    /// Created on the first StartLockAsync call and reused on later calls. It ticks once a minute
    /// to check for idleness.
    /// </summary>
    private DispatcherTimer? _idleTimer;

    public MainPage()
    {
        InitializeComponent();
        UiDiagnostics.Write("MainPage constructed");
        // The keys here are the only tabs that ApplyRole, ApplyAccelerators and SelectTab iterate
        // over. A ShellTab value missing from this map can never be shown, and indexing _items
        // with it in ApplyAccelerators or Page_KeyDown would throw.
        _items = new()
        {
            [ShellTab.Home] = (HomeButton, HomeIcon, HomeLabel, HomeColumn),
            [ShellTab.Orders] = (OrdersButton, OrdersIcon, OrdersLabel, OrdersColumn),
            [ShellTab.Catalog] = (CatalogButton, CatalogIcon, CatalogLabel, CatalogColumn),
            [ShellTab.Cart] = (CartButton, CartIcon, CartLabel, CartColumn),
            [ShellTab.Outbox] = (OutboxButton, OutboxIcon, OutboxLabel, OutboxColumn),
            [ShellTab.Settings] = (SettingsButton, SettingsIcon, SettingsLabel, SettingsColumn)
        };
        // Passing true for handledEventsToo means the lock coordinator is touched even when a
        // child control has already handled the press. Any pointer activity anywhere on the page
        // therefore resets the idle timer.
        AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, _) => Lock().Touch()), true);
        // Same registration for key presses, so typing inside text boxes also counts as activity.
        AddHandler(UIElement.KeyDownEvent, new KeyEventHandler((_, _) => Lock().Touch()), true);

    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // A parameter of any other type leaves _session null, and the shell then shows the tabs
        // for UserRole.Unknown.
        _session = e.Parameter as AuthSession;
        _navigationParameter = e.Parameter;
        // Unsubscribing before subscribing keeps exactly one handler per page instance when
        // OnNavigatedTo runs more than once on the same page.
        CoreLegal.ConsentRequiredReceived -= Core_ConsentRequired;
        CoreLegal.ConsentRequiredReceived += Core_ConsentRequired;
        var outbox = ((App)Microsoft.UI.Xaml.Application.Current).Outbox;
        // Same remove-then-add pattern on the app-wide outbox service. OnNavigatedFrom removes it
        // again when the page is left.
        outbox.CountersChanged -= Outbox_CountersChanged;
        outbox.CountersChanged += Outbox_CountersChanged;
        // Seeds the Orders badge from the last known counters. Without this the badge would stay
        // empty until the next CountersChanged event.
        UpdateOrdersBadge(outbox.LastKnownCounters);
        // Acceptance hook: the role may be overridden from the environment.
        // Mutates only the in-memory session.
        if (_session is { } authSession)
        {
            // The override is applied before ApplyRole so that the visible tabs and every later
            // permission check use the resolved role.
            var roleName = Environment.GetEnvironmentVariable("FUNERALCRM_UI_ROLE");
            var asRole = AcceptanceRole.Resolve(authSession.Role, roleName);
            if (asRole != authSession.Role)
            {
                // A record with-expression creates a new session with only Role changed. The
                // original parameter kept in _navigationParameter is left untouched.
                _session = authSession with { Role = asRole };
                UiDiagnostics.Write($"acceptance role: {authSession.Role} → {asRole}");
            }
        }

        // Must run before route resolution, because ShellStartupRoute.Resolve picks only from the
        // tabs made visible here.
        ApplyRole(_session?.Role ?? UserRole.Unknown);
        var route = Environment.GetEnvironmentVariable("FUNERALCRM_UI_ROUTE");
        // Returns null when the route names no visible tab. In that case Home is shown first and
        // ApplyStartupAsync may still open a deep route.
        var startupTab = ShellStartupRoute.Resolve(route, _visibleTabs);
        SelectTab(startupTab ?? ShellTab.Home);
        // The next three calls are started without awaiting them, so the shell renders
        // immediately. Their results arrive later on the UI thread.
        _ = ApplyStartupAsync(route, startupTab);

        _ = StartLockAsync();
        _ = EnsureConsentAsync();
    }

    private async Task ApplyStartupAsync(string? route, ShellTab? startupTab)
    {
        // Acceptance hook: unlock the role gate for the route.
        var gatePassword = Environment.GetEnvironmentVariable("FUNERALCRM_GATE_PASSWORD");
        // Only an Admin session with a non-blank variable tries the gate. For every other case,
        // the code goes straight to the deep-route checks below.
        if (!string.IsNullOrWhiteSpace(gatePassword) && _session?.Role == UserRole.Admin)
        {
            // Awaited before the deep routes, so any screen opened below already sees the opened
            // gate through HiddenAdminAccess.
            var result = await ((App)Microsoft.UI.Xaml.Application.Current).AdminGate.UnlockAsync(_session, gatePassword);
            UiDiagnostics.Write("acceptance gate: " + (result.Opened
                ? "open"
                : $"denied ({result.Failure})"));
            if (result.Opened)
            {
                // Opening the gate can change the tabs that ShellNavigationPolicy returns. The
                // role is reapplied here to show the newly allowed tabs.
                ApplyRole(_session.Role);
                // A route that named a hidden tab resolved to null in OnNavigatedTo. It is
                // resolved again here because that tab may now be visible.
                startupTab ??= ShellStartupRoute.Resolve(route, _visibleTabs);
                if (startupTab is { } tab) SelectTab(tab);
            }
        }

        // The deep routes are tested one after another, and the first match opens its screen and
        // returns. ApplyDeepStartupRoute is reached only when none of them match and no tab was
        // selected from the route.
        if (ShellStartupRoute.ResolveDeep(route) is ShellDeepRoute.ProductAdd or ShellDeepRoute.CategoryEdit)
        {
            // The null-forgiving operator holds because the pattern test just above matched a
            // non-null value.
            await ApplyCatalogRouteAsync(ShellStartupRoute.ResolveDeep(route)!.Value);
            return;
        }
        if (ShellStartupRoute.ResolveDeep(route) == ShellDeepRoute.ContractAttachmentsPicker)
        {
            await ApplyOrderFilesRouteAsync();
            return;
        }
        if (ShellStartupRoute.ResolveDeep(route) == ShellDeepRoute.ContractAttachmentsList)
        {
            var coordinator = ((App)Microsoft.UI.Xaml.Application.Current).CreateOrdersCoordinator();
            // The cached snapshot is preferred and a full load happens only when the cache returns
            // null. The same pattern appears in the other order-based routes.
            var cached = await coordinator.CachedAsync(_session!);
            var orders = cached ?? (await coordinator.LoadAsync(_session!)).Snapshot;
            // With no orders, nothing is opened and the tab chosen earlier stays on screen.
            var first = orders.Orders.FirstOrDefault();
            // The back action selects the Orders tab, which both highlights the tab and reloads
            // the list.
            if (first is not null)
                NavigateToOrderDetails(first.Id, () => SelectTab(ShellTab.Orders));
            return;
        }
        if (ShellStartupRoute.ResolveDeep(route) == ShellDeepRoute.OrderCallLog)
        {
            await ApplyOrderCallLogRouteAsync();
            return;
        }
        if (ShellStartupRoute.ResolveDeep(route) == ShellDeepRoute.ReportPreview)
        {
            await ApplyReportRouteAsync();
            return;
        }
        if (ShellStartupRoute.ResolveDeep(route) == ShellDeepRoute.DocumentPreview)
        {
            await ApplyDocumentRouteAsync();
            return;
        }
        if (ShellStartupRoute.ResolveDeep(route) == ShellDeepRoute.KnowledgeFolder)
        {
            await ApplyKnowledgeFolderRouteAsync();
            return;
        }
        if (startupTab is null)
            ApplyDeepStartupRoute(route);
    }

    private async Task ApplyReportRouteAsync()
    {
        // Each of these route helpers returns quietly without a session, leaving the initially
        // selected tab in place.
        if (_session is null) return;
        // When the dashboard is not allowed for this role and gate state, the code calls
        // NavigateToDashboard instead of building the report preview.
        if (!DashboardRules.CanOpen(_session.Role, HiddenAdminAccess()))
        {
            NavigateToDashboard();
            return;
        }
        // Acceptance hook: builds the preview straight from live data and renders it.
        var (from, to) = Domain.Salary.SalaryPeriods.Range(Domain.Salary.SalaryPeriodKind.Month, DateTimeOffset.UtcNow);
        var snapshot = await ((App)Microsoft.UI.Xaml.Application.Current).CreateDashboardCoordinator().LoadAsync(_session, from, to);
        // The leads note is built from the period start that the loaded snapshot returns, not from
        // the locally computed range.
        NavigateToReport(new ReportPreviewParameter(_session, snapshot.Metrics, snapshot.From, snapshot.To, DashboardRules.LeadsNote(snapshot.From, DateTimeOffset.UtcNow)));
    }

    private async Task ApplyDocumentRouteAsync()
    {
        if (_session is null) return;
        // Acceptance hook: preview the document of an order that has items,
        // falling back to the first order that loads at all.
        var app = (App)Microsoft.UI.Xaml.Application.Current;
        var orders = app.CreateOrdersCoordinator();
        var cached = await orders.CachedAsync(_session);
        var snapshot = cached ?? (await orders.LoadAsync(_session)).Snapshot;
        var details = app.CreateOrderDetailsCoordinator();
        OrderDetailsSnapshot? fallback = null;
        // Loads details one order at a time, for at most the first 15 orders. For example, if
        // orders A, B and C have details that are null, holding no items, and holding three items,
        // then A is skipped, B becomes the fallback and C is opened.
        foreach (var order in snapshot.Orders.Take(15))
        {
            var candidate = (await details.LoadAsync(_session, order.Id)).Snapshot;
            // Orders whose details fail to load are skipped and are never used as the fallback.
            if (candidate is null) continue;
            // Only the first order that loads is kept as the fallback. Later loaded orders do not
            // replace it.
            fallback ??= candidate;
            if (candidate.Items.Count > 0)
            {
                NavigateToDocument(new DocumentPreviewParameter(_session, candidate, DocumentKind.Contract));
                return;
            }
        }
        // If none of the scanned orders loads, nothing is opened.
        if (fallback is not null)
            NavigateToDocument(new DocumentPreviewParameter(_session, fallback, DocumentKind.Contract));
    }

    private async Task ApplyOrderFilesRouteAsync()
    {
        if (_session is null) return;
        // Acceptance hook: pick an order whose Attachments tab actually has
        // slips, so the section is seen with a real list rather than the
        // empty state. Scans a bounded number of orders in batches.
        var app = (App)Microsoft.UI.Xaml.Application.Current;
        var orders = app.CreateOrdersCoordinator();
        var ordersCache = await orders.CachedAsync(_session);
        var snapshot = ordersCache ?? (await orders.LoadAsync(_session)).Snapshot;
        // An empty list returns here, because the final fallback below indexes Orders[0].
        if (snapshot.Orders.Count == 0) return;
        var coordinator = app.CreateAttachmentsCoordinator();
        // Scanning starts from the end of the order list and covers at most 120 orders, loaded ten
        // at a time in parallel. For example, 25 orders give three batches of 10, 10 and 5, and
        // scanning stops at the first batch that contains a hit.
        foreach (var chunk in snapshot.Orders.Reverse().Take(120).Chunk(10))
        {
            // Task.WhenAll keeps results in the same order as the batch. The match chosen is
            // therefore the first one in list order within the batch, not the first load to
            // finish.
            var loaded = await Task.WhenAll(chunk.Select(async candidate =>
            {
                var view = await coordinator.LoadAsync(_session, candidate.Id);
                return (Id: candidate.Id, Count: view.Attachments.Count);
            }));
            // When no row matches, FirstOrDefault returns a default tuple with Count 0. The Count
            // test below then treats that as no hit.
            var hit = loaded.FirstOrDefault(row => row.Count > 0);
            if (hit.Count > 0)
            {
                NavigateToOrderDetails(hit.Id, () => SelectTab(ShellTab.Orders));
                return;
            }
        }
        // No scanned order had any — open the first order, whose list shows
        // the empty state.
        NavigateToOrderDetails(snapshot.Orders[0].Id, () => SelectTab(ShellTab.Orders));
    }

    private async Task ApplyOrderCallLogRouteAsync()
    {
        if (_session is null) return;
        // Acceptance hook: open the calls list of an order that actually has
        // linked calls, so per-order filtering is seen against real history.
        var app = (App)Microsoft.UI.Xaml.Application.Current;
        var log = await app.CreateCallLogCoordinator().LoadAsync(_session);
        // Call records whose OrderId is missing or not a number map to 0 and are skipped. For
        // example, the values "", "abc" and "57" give order 57.
        var orderId = log.Calls
            .Select(call => long.TryParse(call.OrderId, out var parsed) ? parsed : 0L)
            .FirstOrDefault(id => id > 0);
        if (orderId > 0)
        {
            NavigateToOrderCallLog(orderId, () => SelectTab(ShellTab.Home));
            return;
        }
        // The fallback reads only the cached orders and does not load them, so with no cache the
        // order id becomes 0.
        var snapshot = await app.CreateOrdersCoordinator().CachedAsync(_session);
        var firstOrder = snapshot?.Orders.FirstOrDefault();
        // The back action goes to Home, unlike the default for an order call log, which returns to
        // the order details.
        NavigateToOrderCallLog(firstOrder?.Id ?? 0, () => SelectTab(ShellTab.Home));
    }

    private async Task ApplyKnowledgeFolderRouteAsync()
    {
        if (_session is null) return;
        var view = await ((App)Microsoft.UI.Xaml.Application.Current).CreateKnowledgeCoordinator().LoadAsync(_session);
        // Picks the first folder that directly holds at least one place, contact or article.
        // Folders whose contents sit only in subfolders do not count.
        var folder = view.Snapshot.Folders.FirstOrDefault(item =>
            view.Snapshot.Places.Any(place => place.FolderId == item.Id) ||
            view.Snapshot.Contacts.Any(contact => contact.FolderId == item.Id) ||
            view.Snapshot.Articles.Any(article => article.FolderId == item.Id));
        if (folder is null)
        {
            NavigateToKnowledge();
            return;
        }
        // Opens the folder with no custom back action, so going back from it returns to the
        // knowledge root.
        NavigateToKnowledgeFolder(folder.CategoryId, folder.Id);
    }

    private async Task ApplyCatalogRouteAsync(ShellDeepRoute route)
    {
        if (_session is null) return;
        var snapshot = await ((App)Microsoft.UI.Xaml.Application.Current).CreateCatalogCoordinator().LoadAsync(_session);
        var product = snapshot.Snapshot.Products.FirstOrDefault();
        // The category comes from the first product if there is one, otherwise from the first
        // category, otherwise 0.
        var categoryId = product?.CategoryId ?? snapshot.Snapshot.Categories.FirstOrDefault()?.Id ?? 0;
        switch (route)
        {
            case ShellDeepRoute.ProductAdd:
                // This route opens the details of the first product in the catalog and does
                // nothing when the catalog has no products.
                if (product is not null) NavigateToProductDetails(product.Id, categoryId);
                break;
            case ShellDeepRoute.CategoryEdit:
                // A category id of 0 is passed to the edit page as null.
                NavigateToCategoryEdit(categoryId > 0 ? categoryId : null);
                break;
        }
    }

    private void ApplyDeepStartupRoute(string? route)
    {
        if (_session is null) return;
        // Route values with no case here, including those handled in ApplyStartupAsync, open
        // nothing.
        switch (ShellStartupRoute.ResolveDeep(route))
        {
            case ShellDeepRoute.Tasks: NavigateToTasks(); break;
            case ShellDeepRoute.StockAlerts: NavigateToStock(); break;
            case ShellDeepRoute.SettingsProfile: NavigateToProfileSettings(); break;
            case ShellDeepRoute.SettingsAccessRights: NavigateToAccessRights(); break;
            // A null task passed to the editor parameter opens it empty. Both closing and saving
            // return to the task list.
            case ShellDeepRoute.TaskAdd: NavigateToTaskEditor(new TaskEditorParameter(_session, null), () => NavigateToTasks()); break;
            case ShellDeepRoute.Dispatch: NavigateToDispatch(); break;
            case ShellDeepRoute.Clients: NavigateToClients(); break;
            case ShellDeepRoute.Deceased: NavigateToDeceased(); break;
            case ShellDeepRoute.CompanyAssets: NavigateToCompanyAssets(); break;
            case ShellDeepRoute.Cemeteries: NavigateToCemeteries(); break;
            case ShellDeepRoute.CheckoutAdd: NavigateToCheckout(); break;
            case ShellDeepRoute.Salary: NavigateToSalary(); break;
            case ShellDeepRoute.SalaryRates: NavigateToSalaryRates(); break;
            case ShellDeepRoute.StaffPaymentSettings: NavigateToStaffPaymentSettings(); break;
            case ShellDeepRoute.Penalties: NavigateToPenalties(); break;
            case ShellDeepRoute.WorkHistory: NavigateToWorkHistory(); break;
            case ShellDeepRoute.Dashboard: NavigateToDashboard(); break;
            case ShellDeepRoute.Size: NavigateToSizeGroups(); break;
            case ShellDeepRoute.Knowledge: NavigateToKnowledge(); break;
            case ShellDeepRoute.KnowledgeContacts: NavigateToKnowledgeContacts(); break;
            case ShellDeepRoute.KnowledgeAdmin: NavigateToKnowledgeAdmin(); break;
            case ShellDeepRoute.Telegram: NavigateToTelegram(); break;
            case ShellDeepRoute.TelegramSettings: NavigateToTelegramSettings(); break;
            case ShellDeepRoute.TelegramOutbox: NavigateToTelegramOutbox(); break;
            case ShellDeepRoute.LegalContacts: NavigateToCompanyContacts(); break;
            case ShellDeepRoute.ReviewLinks: NavigateToReviewLinks(); break;
            case ShellDeepRoute.PinSettings: NavigateToPinSettings(); break;
            case ShellDeepRoute.DocumentPrintSettings: NavigateToDocumentPrintSettings(); break;
            case ShellDeepRoute.AtsSettings: NavigateToAtsSettings(); break;
            case ShellDeepRoute.CallRouting: NavigateToCallRouting(); break;
            case ShellDeepRoute.CallLog: NavigateToCallLog(); break;
            case ShellDeepRoute.WhisperSettings: NavigateToWhisperSettings(); break;
            case ShellDeepRoute.TriggerAlerts: NavigateToTriggerAlerts(); break;
            case ShellDeepRoute.Analytics: NavigateToAnalytics(); break;
        }
    }

    private void ApplyRole(UserRole role)
    {
        // The gate state is read on every call, so calling this again after the admin gate changes
        // updates the bar.
        _visibleTabs = ShellNavigationPolicy.GetVisibleTabs(role, HiddenAdminAccess());
        foreach (var (tab, parts) in _items)
        {
            var visible = _visibleTabs.Contains(tab);
            parts.Item.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            // A star width of 1 for each visible column spreads the buttons evenly. For example,
            // four visible tabs each take a quarter of the bar, and hidden columns take none.
            parts.Column.Width = visible ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        }
        // Accelerators are rebuilt with the tabs because Ctrl+digit follows the position of each
        // tab among the visible tabs.
        ApplyAccelerators();
        UiDiagnostics.Write($"Shell role={role}; tabs={string.Join(',', _visibleTabs)}");
    }

    private void ApplyAccelerators()
    {
        // Clears the accelerators on every button, including hidden ones, so that no stale
        // shortcut survives a role change.
        foreach (var (_, parts) in _items) parts.Item.KeyboardAccelerators.Clear();
        // Gives Ctrl+1 to Ctrl+6 to the first six visible tabs, in the order that GetVisibleTabs
        // returns them.
        for (var index = 0; index < _visibleTabs.Count && index < 6; index++)
        {
            var tab = _visibleTabs[index];
            var accelerator = new KeyboardAccelerator
            {
                Modifiers = VirtualKeyModifiers.Control,
                Key = VirtualKey.Number1 + index
            };
            accelerator.Invoked += (_, args) =>
            {
                args.Handled = true;
                // The tab is captured when the accelerator is built, so visibility is checked
                // again at the moment of use.
                if (_visibleTabs.Contains(tab)) SelectTab(tab);
            };
            _items[tab].Item.KeyboardAccelerators.Add(accelerator);
        }
    }

    private void NavigationButton_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must be the name of a ShellTab value. Unknown names and hidden tabs are
        // ignored.
        if (sender is Microsoft.UI.Xaml.Controls.Button { Tag: string tag } && Enum.TryParse(tag, out ShellTab tab) && _visibleTabs.Contains(tab))
            SelectTab(tab);
    }

    private void SelectTab(ShellTab tab)
    {
        // Every tab change counts as user activity for the idle lock.
        Lock().Touch();
        _selectedTab = tab;
        foreach (var (itemTab, parts) in _items)
        {
            var selected = itemTab == tab;
            // New brushes are created on every call for every tab. The selected tab gets a filled
            // background and the others are made transparent.
            parts.Item.Background = selected ? new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 233, 237, 242)) : new SolidColorBrush(Microsoft.UI.Colors.Transparent);
            parts.Label.Foreground = new SolidColorBrush(selected ? Microsoft.UI.ColorHelper.FromArgb(255, 47, 128, 237) : Microsoft.UI.ColorHelper.FromArgb(255, 28, 36, 48));
            parts.Label.FontWeight = selected ? Microsoft.UI.Text.FontWeights.Bold : Microsoft.UI.Text.FontWeights.Medium;
            // The selected icon is drawn two pixels larger than the others.
            parts.Icon.Width = selected ? 36 : 34;
            parts.Icon.Height = selected ? 36 : 34;
        }
        // Selecting a tab always reloads its root page, even when it is already selected.
        NavigateContent(tab);
        UiDiagnostics.Write($"Shell selected tab={tab}");
    }

    private void NavigateContent(ShellTab tab)
    {
        if (tab == ShellTab.Home)
        {
            // Home receives the session directly, possibly null, and its navigation requests are
            // routed through HomePage_NavigationRequested.
            ContentFrame.Navigate(typeof(HomePage), _session);
            // Handlers are attached to the page instance that the frame holds right after
            // Navigate. If Content is some other type, no events are wired.
            if (ContentFrame.Content is HomePage home) home.NavigationRequested += HomePage_NavigationRequested;
            return;
        }
        if (tab == ShellTab.Orders)
        {
            ContentFrame.Navigate(typeof(OrdersPage), _session);
            if (ContentFrame.Content is OrdersPage orders)
            {
                orders.BackRequested += (_, _) => SelectTab(ShellTab.Home);
                // An order chosen from the list opens with the default back action, which reloads
                // the Orders list.
                orders.OrderRequested += NavigateToOrderDetails;
            }
            return;
        }
        if (tab == ShellTab.Catalog)
        {
            NavigateToCatalogRoot();
            return;
        }
        if (tab == ShellTab.Cart)
        {
            NavigateToCartRoot();
            return;
        }
        if (tab == ShellTab.Outbox)
        {
            NavigateToOutboxRoot();
            return;
        }
        if (tab == ShellTab.Settings)
        {
            NavigateToSettingsRoot();
            return;
        }
        // Any tab without its own branch shows the placeholder page, with the tab passed as its
        // parameter.
        ContentFrame.Navigate(typeof(ShellPlaceholderPage), tab);
    }

    private void NavigateToSettingsRoot()
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(SettingsPage), _session);
        if (ContentFrame.Content is SettingsPage page)
        {
            page.ItemRequested += SettingsPage_ItemRequested;
            // Items that the settings page itself treats as unavailable open a placeholder page
            // showing the given title.
            page.PlaceholderRequested += title => ContentFrame.Navigate(typeof(ShellPlaceholderPage), title);
            // Logout replaces the whole shell through the outer Frame, not ContentFrame.
            page.LoggedOut += (_, _) => Frame.Navigate(typeof(LoginPage));
        }
    }

    private void SettingsPage_ItemRequested(SettingsItem item)
    {
        if (_session is null) return;
        // Refreshes the visible tabs from the current role and gate state before any settings
        // screen opens.
        ApplyRole(_session.Role);
        switch (item)
        {
            case SettingsItem.Profile: NavigateToProfileSettings(); break;
            case SettingsItem.AccessRights: NavigateToAccessRights(); break;
            case SettingsItem.Stock: NavigateToStock(); break;
            case SettingsItem.Clients: NavigateToClients(); break;
            case SettingsItem.Deceased: NavigateToDeceased(); break;
            case SettingsItem.CompanyAssets: NavigateToCompanyAssets(); break;
            case SettingsItem.Cemeteries: NavigateToCemeteries(); break;
            case SettingsItem.Messenger: NavigateToTelegram(); break;
            case SettingsItem.LegalContacts: NavigateToCompanyContacts(); break;
            case SettingsItem.ReviewLinks: NavigateToReviewLinks(); break;
            case SettingsItem.DocumentPrintSettings: NavigateToDocumentPrintSettings(); break;
            case SettingsItem.PinSettings: NavigateToPinSettings(); break;
            case SettingsItem.AtsSettings: NavigateToAtsSettings(); break;
            case SettingsItem.CallRouting: NavigateToCallRouting(); break;
            case SettingsItem.CallLog: NavigateToCallLog(); break;
            case SettingsItem.WhisperSettings: NavigateToWhisperSettings(); break;
            case SettingsItem.Analytics: NavigateToAnalytics(); break;
            case SettingsItem.SizeGroups: NavigateToSizeGroups(); break;
            case SettingsItem.Dashboard: NavigateToDashboard(); break;
            case SettingsItem.Salary: NavigateToSalary(); break;
            case SettingsItem.SalaryRates: NavigateToSalaryRates(); break;
            case SettingsItem.StaffPaymentSettings: NavigateToStaffPaymentSettings(); break;
            case SettingsItem.Penalties: NavigateToPenalties(); break;
            case SettingsItem.WorkHistory: NavigateToWorkHistory(); break;
            // Settings items without a dedicated screen open the placeholder page, titled with the
            // enum name.
            default: ContentFrame.Navigate(typeof(ShellPlaceholderPage), item.ToString()); break;
        }
    }

    private void NavigateToAtsSettings()
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(AtsSettingsPage), _session);
        if (ContentFrame.Content is AtsSettingsPage page)
        {
            page.BackRequested += (_, _) => NavigateToSettingsRoot();
            page.RoutingRequested += (_, _) => NavigateToCallRouting();
        }
    }

    private void NavigateToCallRouting()
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(CallRoutingPage), _session);
        if (ContentFrame.Content is CallRoutingPage page)
        {
            page.BackRequested += (_, _) => NavigateToSettingsRoot();
            page.SettingsRequested += (_, _) => NavigateToAtsSettings();
        }
    }

    private void NavigateToCallLog(string? phone = null, Action? back = null)
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(CallLogPage), new CallLogParameter(_session, phone));
        // With no back action given, back returns to the settings root. Callers such as client
        // details and trigger alerts pass their own screen instead.
        if (ContentFrame.Content is CallLogPage page) page.BackRequested += (_, _) => (back ?? NavigateToSettingsRoot)();
    }

    private void NavigateToOrderCallLog(long orderId, Action? back = null)
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(OrderCallLogPage), new OrderCallLogParameter(_session, orderId));
        // With no back action given, back reopens the details of the same order.
        if (ContentFrame.Content is OrderCallLogPage page) page.BackRequested += (_, _) => (back ?? (() => NavigateToOrderDetails(orderId)))();
    }

    private void NavigateToWhisperSettings()
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(WhisperSettingsPage), _session);
        if (ContentFrame.Content is WhisperSettingsPage page)
        {
            page.BackRequested += (_, _) => NavigateToSettingsRoot();
            page.HistoryRequested += (_, _) => NavigateToTriggerAlerts();
        }
    }

    private void NavigateToTriggerAlerts()
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(TriggerAlertsPage), _session);
        if (ContentFrame.Content is TriggerAlertsPage page)
        {
            page.BackRequested += (_, _) => NavigateToWhisperSettings();
            // The chosen phone number filters the call log. Its back action returns to trigger
            // alerts rather than to settings.
            page.CallsRequested += phone => NavigateToCallLog(phone, () => NavigateToTriggerAlerts());
        }
    }

    private void NavigateToAnalytics()
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(AnalyticsPage), _session);
        if (ContentFrame.Content is AnalyticsPage page) page.BackRequested += (_, _) => NavigateToSettingsRoot();
    }

    private void NavigateToCompanyContacts()
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(CompanyContactsPage), _session);
        if (ContentFrame.Content is CompanyContactsPage page) page.BackRequested += (_, _) => NavigateToSettingsRoot();
    }

    private void NavigateToReviewLinks()
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(ReviewLinksPage), _session);
        if (ContentFrame.Content is ReviewLinksPage page) page.BackRequested += (_, _) => NavigateToSettingsRoot();
    }

    private void NavigateToDocumentPrintSettings()
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(DocumentPrintSettingsPage), _session);
        if (ContentFrame.Content is DocumentPrintSettingsPage page) page.BackRequested += (_, _) => NavigateToSettingsRoot();
    }

    private void NavigateToPinSettings()
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(PinSettingsPage), _session);
        if (ContentFrame.Content is PinSettingsPage page) page.BackRequested += (_, _) => NavigateToSettingsRoot();
    }

    private void NavigateToTelegram()
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(TelegramHubPage), _session);
        if (ContentFrame.Content is TelegramHubPage page)
        {
            page.BackRequested += (_, _) => NavigateToSettingsRoot();
            page.SettingsRequested += (_, _) => NavigateToTelegramSettings();
            page.OutboxRequested += (_, _) => NavigateToTelegramOutbox();
        }
    }

    private void NavigateToTelegramSettings()
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(TelegramSettingsPage), _session);
        if (ContentFrame.Content is TelegramSettingsPage page) page.BackRequested += (_, _) => NavigateToTelegram();
    }

    private void NavigateToTelegramOutbox()
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(TelegramOutboxPage), _session);
        if (ContentFrame.Content is TelegramOutboxPage page) page.BackRequested += (_, _) => NavigateToTelegram();
    }

    private void NavigateToKnowledge()
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(KnowledgePage), _session);
        if (ContentFrame.Content is KnowledgePage page)
        {
            page.BackRequested += (_, _) => SelectTab(ShellTab.Home);
            page.CategoryRequested += categoryId => NavigateToKnowledgeFolder(categoryId, null);
            page.ContactsRequested += (_, _) => NavigateToKnowledgeContacts();
            page.AdminRequested += (_, _) => NavigateToKnowledgeAdmin();
        }
    }

    /// <summary>
    /// Back actions are chained closures instead of the frame's back stack. Each screen rebuilds
    /// its parent by calling that parent's NavigateTo method again with the parent's own back
    /// action.
    /// </summary>
    private void NavigateToKnowledgeFolder(long categoryId, long? folderId, Action? back = null)
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(KbFolderPage), new KbFolderParameter(_session, categoryId, folderId));
        if (ContentFrame.Content is KbFolderPage folderPage)
        {
            // A null back action means this folder was opened from the knowledge root, so back
            // returns there.
            folderPage.BackRequested += (_, _) => (back ?? NavigateToKnowledge)();
            // A subfolder's back action reopens this folder with this folder's back action. Going
            // two folders deep and pressing back twice therefore lands in the top folder and then
            // the knowledge root.
            folderPage.FolderRequested += (category, folder) => NavigateToKnowledgeFolder(category, folder, () => NavigateToKnowledgeFolder(categoryId, folderId, back));
            // The category, folder and back action are passed down so the article can rebuild this
            // exact folder view on back.
            folderPage.ArticleRequested += articleId => NavigateToKnowledgeArticle(articleId, categoryId, folderId, back);
        }
    }

    private void NavigateToKnowledgeArticle(long articleId, long categoryId, long? folderId, Action? back = null)
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(KbArticlePage), new KbArticleParameter(_session, articleId));
        if (ContentFrame.Content is KbArticlePage article)
        {
            // Returning from an article rebuilds the folder it came from, including that folder's
            // own back chain.
            article.BackRequested += (_, _) => NavigateToKnowledgeFolder(categoryId, folderId, back);
            article.QuizRequested += id => NavigateToKnowledgeQuiz(id, categoryId, folderId, back);
        }
    }

    private void NavigateToKnowledgeQuiz(long articleId, long categoryId, long? folderId, Action? back = null)
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(KbQuizPage), new KbArticleParameter(_session, articleId));
        // The quiz reuses the article parameter type and goes back to the same article, keeping
        // the whole folder chain.
        if (ContentFrame.Content is KbQuizPage quiz) quiz.BackRequested += (_, _) => NavigateToKnowledgeArticle(articleId, categoryId, folderId, back);
    }

    private void NavigateToKnowledgeContacts()
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(KbContactsPage), _session);
        if (ContentFrame.Content is KbContactsPage page) page.BackRequested += (_, _) => NavigateToKnowledge();
    }

    private void NavigateToKnowledgeAdmin()
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(KbAdminPage), _session);
        if (ContentFrame.Content is KbAdminPage page) page.BackRequested += (_, _) => NavigateToKnowledge();
    }

    private void NavigateToSizeGroups()
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(SizeGroupsPage), _session);
        if (ContentFrame.Content is SizeGroupsPage page) page.BackRequested += (_, _) => NavigateToSettingsRoot();
    }

    private void NavigateToDashboard()
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(DashboardPage), _session);
        if (ContentFrame.Content is DashboardPage page)
        {
            page.BackRequested += (_, _) => NavigateToSettingsRoot();
            // The dashboard builds the report parameter itself, and the preview's back action
            // always returns to the dashboard.
            page.ReportRequested += NavigateToReport;
        }
    }

    private void NavigateToReport(ReportPreviewParameter parameter)
    {
        // Unlike most methods here, this one uses the session inside the parameter and does not
        // check _session.
        ContentFrame.Navigate(typeof(ReportPreviewPage), parameter);
        if (ContentFrame.Content is ReportPreviewPage page) page.BackRequested += (_, _) => NavigateToDashboard();
    }

    private void NavigateToSalary()
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(SalaryAdminPage), _session);
        if (ContentFrame.Content is SalaryAdminPage page)
        {
            page.BackRequested += (_, _) => NavigateToSettingsRoot();
            page.RatesRequested += (_, _) => NavigateToSalaryRates();
            page.StaffSettingsRequested += (_, _) => NavigateToStaffPaymentSettings();
            page.PenaltiesRequested += (_, _) => NavigateToPenalties();
            // A staff id from the salary screen opens the work history filtered to that person.
            page.HistoryRequested += staffId => NavigateToWorkHistory(staffId);
        }
    }

    private void NavigateToSalaryRates()
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(SalaryRatesPage), _session);
        if (ContentFrame.Content is SalaryRatesPage page) page.BackRequested += (_, _) => NavigateToSalary();
    }

    private void NavigateToStaffPaymentSettings()
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(StaffPaymentSettingsPage), _session);
        if (ContentFrame.Content is StaffPaymentSettingsPage page) page.BackRequested += (_, _) => NavigateToSalary();
    }

    private void NavigateToPenalties()
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(PenaltiesPage), _session);
        if (ContentFrame.Content is PenaltiesPage page) page.BackRequested += (_, _) => NavigateToSalary();
    }

    private void NavigateToWorkHistory(string? staffId = null)
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(StaffWorkHistoryPage), new WorkHistoryParameter(_session, staffId));
        if (ContentFrame.Content is StaffWorkHistoryPage page)
        {
            page.BackRequested += (_, _) => NavigateToSalary();
            // An order opened from the work history returns to the same filtered history.
            page.OrderRequested += orderId => NavigateToOrderDetails(orderId, () => NavigateToWorkHistory(staffId));
        }
    }

    private void NavigateToCemeteries()
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(CemeteriesPage), _session);
        if (ContentFrame.Content is CemeteriesPage page)
            page.BackRequested += (_, _) => NavigateToSettingsRoot();
    }

    private void NavigateToCompanyAssets()
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(CompanyAssetsPage), _session);
        if (ContentFrame.Content is CompanyAssetsPage page)
            page.BackRequested += (_, _) => NavigateToSettingsRoot();
    }

    private void NavigateToClients()
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(ClientsPage), _session);
        if (ContentFrame.Content is ClientsPage page)
        {
            page.BackRequested += (_, _) => NavigateToSettingsRoot();
            // The client list passes itself as the back target, so details opened from here return
            // to the list.
            page.ClientRequested += clientId => NavigateToClientDetails(clientId, NavigateToClients);
        }
    }

    private void NavigateToDeceased()
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(DeceasedPage), _session);
        if (ContentFrame.Content is DeceasedPage page)
        {
            page.BackRequested += (_, _) => NavigateToSettingsRoot();
            page.DeceasedRequested += deceasedId => NavigateToDeceasedDetails(deceasedId, NavigateToDeceased);
        }
    }

    private void NavigateToClientDetails(long clientId, Action back)
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(ClientDetailsPage), new ClientDetailsParameter(_session, clientId));
        if (ContentFrame.Content is ClientDetailsPage page)
        {
            page.BackRequested += (_, _) => back();
            // Order and call screens opened from client details return to this client with its
            // original back action.
            page.OrderRequested += orderId => NavigateToOrderDetails(orderId, () => NavigateToClientDetails(clientId, back));
            page.CallsRequested += phone => NavigateToCallLog(phone, () => NavigateToClientDetails(clientId, back));
        }
    }

    private void NavigateToDeceasedDetails(long deceasedId, Action back)
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(DeceasedDetailsPage), new DeceasedDetailsParameter(_session, deceasedId));
        if (ContentFrame.Content is DeceasedDetailsPage page)
        {
            page.BackRequested += (_, _) => back();
            page.OrderRequested += orderId => NavigateToOrderDetails(orderId, () => NavigateToDeceasedDetails(deceasedId, back));
            // A client opened from a deceased record returns to that deceased record, and from
            // there back to wherever the record was opened.
            page.ClientRequested += clientId => NavigateToClientDetails(clientId, () => NavigateToDeceasedDetails(deceasedId, back));
        }
    }

    private void NavigateToProfileSettings()
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(ProfileSettingsPage), _session);
        if (ContentFrame.Content is ProfileSettingsPage page) page.BackRequested += (_, _) => NavigateToSettingsRoot();
    }

    private void NavigateToAccessRights()
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(AccessRightsPage), _session);
        if (ContentFrame.Content is AccessRightsPage page) page.BackRequested += (_, _) => NavigateToSettingsRoot();
    }

    private void NavigateToDispatch(string? phone = null)
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(DispatchPage), new DispatchParameter(_session, phone));
        if (ContentFrame.Content is DispatchPage page)
        {
            page.BackRequested += (_, _) => SelectTab(ShellTab.Home);
            page.RequestRequested += NavigateToRequestDetails;
            // An order requested from dispatch goes straight to checkout with the originating
            // request attached.
            page.OrderRequested += NavigateToCheckoutFromRequest;
        }
    }

    private void NavigateToRequestDetails(long requestId)
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(RequestDetailsPage), new RequestDetailsParameter(_session, requestId));
        if (ContentFrame.Content is RequestDetailsPage page)
        {
            page.BackRequested += (_, _) => NavigateToDispatch();
            page.OrderRequested += NavigateToCheckoutFromRequest;
            page.LinkedOrderRequested += NavigateToOrderDetails;
        }
    }

    private void NavigateToCheckoutFromRequest(FuneralCRM.Domain.Dispatch.OrderRequestRecord request)
    {
        // Without the UseCart permission nothing happens and the current screen stays.
        if (_session is null || !AccessPolicy.Allows(_session.Role, Permission.UseCart)) return;
        ContentFrame.Navigate(typeof(CheckoutPage), new CheckoutParameter(_session));
        if (ContentFrame.Content is CheckoutPage page)
        {
            page.BackRequested += (_, _) => NavigateToRequestDetails(request.Id);
            page.OrderCreated += async orderId =>
            {
                // Resets the cart badge to zero after an order is created, on the same basis as
                // the regular checkout flow.
                UpdateCartBadge(0);
                // The order is linked to the request before the order details open. If this await
                // throws, the details screen is not opened.
                await ((App)Microsoft.UI.Xaml.Application.Current).Requests.LinkOrderAsync(_session, request, orderId);
                NavigateToOrderDetails(orderId);
            };
        }
    }

    /// <summary>
    /// True only when there is a session and the app's admin gate is open for that session's role.
    /// Tab visibility, outbox access and the dashboard check all read this.
    /// </summary>
    private bool HiddenAdminAccess() => _session is not null && ((App)Microsoft.UI.Xaml.Application.Current).AdminGate.IsOpen(_session.Role);

    /// <summary>
    /// The default back action re-renders the Orders list in the frame without calling SelectTab.
    /// The tab highlight stays as it is and the lock is not touched.
    /// </summary>
    private void NavigateToOrderDetails(long orderId) => NavigateToOrderDetails(orderId, () => NavigateContent(ShellTab.Orders));
    private void NavigateToOrderDetails(long orderId, Action back)
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(OrderDetailsPage), new OrderDetailsParameter(_session, orderId));
        if (ContentFrame.Content is OrderDetailsPage page)
        {
            page.BackRequested += (_, _) => back();
            page.EditRequested += NavigateToCheckout;
            page.DocumentRequested += NavigateToDocument;
            // Tasks opened from an order are filtered to that order, and their back action returns
            // to it.
            page.TasksRequested += taskOrderId => NavigateToTasks(taskOrderId);
            // The call log's back action reopens this order with the default back action, not with
            // this page's own back action.
            page.CallsRequested += callOrderId => NavigateToOrderCallLog(callOrderId, () => NavigateToOrderDetails(callOrderId));
        }
    }

    private void NavigateToTasks(long? orderId = null)
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(TasksPage), new TasksParameter(_session, orderId));
        if (ContentFrame.Content is TasksPage page)
        {
            // A task list filtered to an order returns to that order. An unfiltered list returns
            // to Home.
            page.BackRequested += (_, _) => { if (orderId is { } value) NavigateToOrderDetails(value); else SelectTab(ShellTab.Home); };
            page.OrderRequested += NavigateToOrderDetails;
            // The current order filter is passed on, so the task detail can return to the same
            // filtered list.
            page.TaskRequested += taskId => NavigateToTaskDetail(taskId, orderId);
            page.EditorRequested += parameter => NavigateToTaskEditor(parameter, () => NavigateToTasks(orderId));
        }
    }

    private void NavigateToTaskDetail(long taskId, long? fromOrderId = null)
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(TaskDetailPage), new TaskDetailParameter(_session, taskId));
        if (ContentFrame.Content is TaskDetailPage page)
        {
            page.BackRequested += (_, _) => NavigateToTasks(fromOrderId);
            page.OrderRequested += NavigateToOrderDetails;
            page.EditorRequested += parameter => NavigateToTaskEditor(parameter, () => NavigateToTaskDetail(taskId, fromOrderId));
        }
    }

    private void NavigateToTaskEditor(TaskEditorParameter parameter, Action back)
    {
        // Requires the AddTask permission. Without it, the editor does not open and the caller's
        // screen stays.
        if (_session is null || !AccessPolicy.Allows(_session.Role, Permission.AddTask)) return;
        ContentFrame.Navigate(typeof(TaskEditorPage), parameter);
        if (ContentFrame.Content is TaskEditorPage page)
        {
            page.BackRequested += (_, _) => back();
            // Saving and cancelling both run the same back action, so the previous screen reloads
            // and shows the saved change.
            page.Saved += (_, _) => back();
        }
    }

    private void NavigateToDocument(DocumentPreviewParameter parameter)
    {
        ContentFrame.Navigate(typeof(DocumentPreviewPage), parameter);
        // Back always opens the details of the order in the previewed snapshot, using the default
        // back action.
        if (ContentFrame.Content is DocumentPreviewPage page) page.BackRequested += (_, _) => NavigateToOrderDetails(parameter.Snapshot.Order.Id);
    }

    private void NavigateToCatalogRoot()
    {
        // The session is passed as it stands, so the catalog page receives null when there is no
        // session.
        ContentFrame.Navigate(typeof(CatalogPage), _session);
        if (ContentFrame.Content is CatalogPage page)
        {
            page.BackRequested += (_, _) => SelectTab(ShellTab.Home);
            page.CategoryRequested += NavigateToCategoryProducts;
            // Category editing is gated by EditCatalog inside NavigateToCategoryEdit. Without that
            // permission, the request is ignored.
            page.EditCategoryRequested += NavigateToCategoryEdit;
        }
    }

    private void NavigateToProductDetails(long productId, long categoryId)
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(ProductDetailsPage), new ProductParameter(_session, productId));
        if (ContentFrame.Content is ProductDetailsPage page)
        {
            page.BackRequested += (_, _) => NavigateToCategoryProducts(categoryId);
            // The note entered on the product page is passed into the cart entry.
            page.AddToCartRequested += async (id, note) => await AddToCartAsync(id, note);
        }
    }

    private void NavigateToCategoryEdit(long? categoryId)
    {
        // A null category id is passed through unchanged to the edit page.
        if (_session is null || !AccessPolicy.Allows(_session.Role, Permission.EditCatalog)) return;
        ContentFrame.Navigate(typeof(CategoryEditPage), new CategoryEditParameter(_session, categoryId));
        if (ContentFrame.Content is CategoryEditPage page)
        {
            page.BackRequested += (_, _) => NavigateToCatalogRoot();
            page.Saved += _ => NavigateToCatalogRoot();
        }
    }

    private void NavigateToSubcategoryEdit(long? subcategoryId, long categoryId)
    {
        if (_session is null || !AccessPolicy.Allows(_session.Role, Permission.EditCatalog)) return;
        ContentFrame.Navigate(typeof(SubcategoryEditPage), new SubcategoryEditParameter(_session, subcategoryId, categoryId));
        if (ContentFrame.Content is SubcategoryEditPage page)
        {
            page.BackRequested += (_, _) => NavigateToCategoryProducts(categoryId);
            page.Saved += _ => NavigateToCategoryProducts(categoryId);
        }
    }

    private void NavigateToCategoryProducts(long categoryId)
    {
        if (_session is null) return;
        ContentFrame.Navigate(typeof(CategoryProductsPage), new CategoryProductsParameter(_session, categoryId));
        if (ContentFrame.Content is CategoryProductsPage page)
        {
            page.BackRequested += (_, _) => NavigateToCatalogRoot();
            // The category id is carried along so that the product page's back action returns to
            // this category.
            page.ProductRequested += productId => NavigateToProductDetails(productId, categoryId);
            page.AddToCartRequested += async productId => await AddToCartAsync(productId);
            page.EditSubcategoryRequested += subcategoryId => NavigateToSubcategoryEdit(subcategoryId, categoryId);
        }
    }

    private async Task AddToCartAsync(long productId, string? note = null)
    {
        if (_session is null || !AccessPolicy.Allows(_session.Role, Permission.UseCart)) return;
        // Reloads the catalog so the cart receives the current product record and auto-add rules,
        // instead of data held by the calling page.
        var catalog = await ((App)Microsoft.UI.Xaml.Application.Current).CreateCatalogCoordinator().LoadAsync(_session);
        var product = catalog.Snapshot.Products.FirstOrDefault(item => item.Id == productId);
        // Ids that are not in the catalog, and products with RestockBlocked set, are silently not
        // added.
        if (product is null || product.RestockBlocked) return;
        // Passes the whole product list along with the auto-add data so the cart can add related
        // products.
        var snapshot = await ((App)Microsoft.UI.Xaml.Application.Current).Cart.AddOrIncrementAsync(_session, product, note, catalog.Snapshot.AutoAdd, catalog.Snapshot.Products);
        // The badge shows the cart total returned by the cart service after the add.
        UpdateCartBadge(CartProjection.Total(snapshot.Items));
    }

    private void NavigateToCartRoot()
    {
        if (_session is null) return;
        // Without the UseCart permission, the Cart tab sends the user back to Home instead.
        if (!AccessPolicy.Allows(_session.Role, Permission.UseCart))
        {
            SelectTab(ShellTab.Home);
            return;
        }
        ContentFrame.Navigate(typeof(CartPage), new CartParameter(_session));
        if (ContentFrame.Content is CartPage page)
        {
            page.BackRequested += (_, _) => SelectTab(ShellTab.Home);
            // The cart page reports its own total changes, so the badge also follows edits made on
            // the cart page.
            page.TotalChanged += UpdateCartBadge;
            page.CheckoutRequested += _ => NavigateToCheckout();
        }
    }

    private void NavigateToCheckout() => NavigateToCheckout(null);

    private void NavigateToCheckout(OrderDetailsSnapshot? editing)
    {
        if (_session is null || !AccessPolicy.Allows(_session.Role, Permission.UseCart)) return;
        // A null snapshot starts a new order from the cart. A snapshot opens that existing order
        // for editing.
        ContentFrame.Navigate(typeof(CheckoutPage), new CheckoutParameter(_session, editing));
        if (ContentFrame.Content is CheckoutPage page)
        {
            // A new checkout goes back to the cart, and an edit goes back to the edited order.
            page.BackRequested += (_, _) => { if (editing is null) NavigateToCartRoot(); else NavigateToOrderDetails(editing.Order.Id); };
            page.OrderCreated += orderId =>
            {
                UpdateCartBadge(0);
                // A new order moves to the Orders tab. An edited order opens its refreshed
                // details.
                if (editing is null) SelectTab(ShellTab.Orders);
                else NavigateToOrderDetails(orderId);
            };
        }
    }

    private void NavigateToOutboxRoot()
    {
        if (_session is null) return;
        // Users who may not view the outbox are sent to Home, which runs SelectTab again.
        if (!OutboxAccess.CanView(_session.Role, HiddenAdminAccess()))
        {
            SelectTab(ShellTab.Home);
            return;
        }
        // The gate state is passed to the page as it is at the moment of navigation.
        ContentFrame.Navigate(typeof(OutboxPage), new OutboxParameter(_session, HiddenAdminAccess()));
        if (ContentFrame.Content is OutboxPage page)
        {
            page.BackRequested += (_, _) => SelectTab(ShellTab.Home);
            page.CountersChanged += UpdateOrdersBadge;
        }
    }

    private void NavigateToStock(bool shortageOnly = false, long? highlightProductId = null)
    {
        if (_session is null) return;
        // Both filters default to showing all stock with nothing highlighted. The home screen's
        // stock routes set them.
        ContentFrame.Navigate(typeof(StockPage), new StockParameter(_session, shortageOnly, highlightProductId));
        if (ContentFrame.Content is StockPage page) page.BackRequested += (_, _) => SelectTab(ShellTab.Home);
    }

    private void UpdateCartBadge(long totalCents)
    {
        // The value is in cents, and CartProjection.ShortMoney formats it for the badge text.
        CartBadgeText.Text = CartProjection.ShortMoney(totalCents);
        // The badge is hidden for zero and for negative totals.
        CartBadge.Visibility = totalCents > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Updates are queued onto this page's dispatcher, so the badge is only changed on the UI
    /// thread, whichever thread raised the event.
    /// </summary>
    private void Outbox_CountersChanged(OutboxCounters counters) => DispatcherQueue.TryEnqueue(() => UpdateOrdersBadge(counters));

    /// <summary>The Orders tab shows what is not sent yet: waiting and failed operations.</summary>
    private void UpdateOrdersBadge(OutboxCounters counters)
    {
        // For example, 2 waiting and 1 failed show "3". Operations in other states are not
        // counted.
        var unsent = counters.Waiting + counters.Failed;
        // Invariant culture keeps the digits free of locale-specific formatting.
        OrdersBadgeText.Text = unsent.ToString(System.Globalization.CultureInfo.InvariantCulture);
        OrdersBadge.Visibility = unsent > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void HomePage_NavigationRequested(object? sender, HomeNavigationRequestedEventArgs e)
    {
        // For example, "Task:42" opens task 42. "Task:" or "Task:abc" fails to parse and opens the
        // task list instead.
        if (e.Route.StartsWith("Task:", StringComparison.Ordinal))
        {
            if (long.TryParse(e.Route["Task:".Length..], out var taskId)) NavigateToTaskDetail(taskId);
            else NavigateToTasks();
        }
        else if (StockProjection.FromHomeRoute(e.Route) is { } stock)
            NavigateToStock(stock.ShortageOnly, stock.ProductId);
        else if (e.Route == "Catalog") { SelectTab(ShellTab.Catalog); }
        else if (e.Route == "Services")
        {
            // Selecting the Catalog tab first highlights it and loads the catalog root. The
            // category products page then replaces that content, and its back action returns to
            // the catalog root.
            SelectTab(ShellTab.Catalog);
            NavigateToCategoryProducts(1760881949284); // Funeral service category
        }
        else if (e.Route == "Orders") SelectTab(ShellTab.Orders);
        else if (e.Route == "Dispatch") NavigateToDispatch();
        else if (e.Route == "Tasks") NavigateToTasks();
        else if (e.Route == "Knowledge") NavigateToKnowledge();
    }

    /// <summary>
    /// Handles Ctrl+1 to Ctrl+6 directly, by position among the visible tabs, alongside the
    /// accelerators that ApplyAccelerators registers.
    /// </summary>
    private void Page_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // The Control key state is read from the current thread's keyboard at the moment the key
        // goes down.
        if (!IsControlPressed()) return;
        var index = e.Key switch
        {
            VirtualKey.Number1 => 0,
            VirtualKey.Number2 => 1,
            VirtualKey.Number3 => 2,
            VirtualKey.Number4 => 3,
            VirtualKey.Number5 => 4,
            VirtualKey.Number6 => 5,
            _ => -1
        };
        // Digits beyond the number of visible tabs are ignored, and the key is not marked handled.
        if (index >= 0 && index < _visibleTabs.Count)
        {
            SelectTab(_visibleTabs[index]);
            // Moving keyboard focus to the tab's button leaves focus visibly on the chosen tab.
            _items[_visibleTabs[index]].Item.Focus(FocusState.Keyboard);
            e.Handled = true;
        }
    }

    private async Task StartLockAsync()
    {
        var coordinator = Lock();
        // Remove-then-add keeps a single handler on the app-wide coordinator when this method runs
        // again for a new page.
        coordinator.ForcedLogout -= Lock_ForcedLogout;
        coordinator.ForcedLogout += Lock_ForcedLogout;
        var state = await coordinator.StartAsync();
        var lockDeep = ShellStartupRoute.ResolveDeep(Environment.GetEnvironmentVariable("FUNERALCRM_UI_ROUTE")) == ShellDeepRoute.PinLock;
        // The overlay shows when the coordinator reports the app as locked, or when the startup
        // route asks for the PIN lock screen.
        ShowLock(state.Locked || lockDeep);
        _idleTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        // Re-subscribing the same timer avoids doubled ticks if StartLockAsync is called again on
        // this page.
        _idleTimer.Tick -= IdleTimer_Tick;
        _idleTimer.Tick += IdleTimer_Tick;
        _idleTimer.Start();
    }

    private async void IdleTimer_Tick(object? sender, object e)
    {
        // Skips the check while the overlay is already showing, so the PIN box is not cleared
        // mid-entry.
        if (LockOverlay.Visibility == Visibility.Visible) return;
        // ShowLock only runs when the coordinator reports that it has just locked for idleness.
        if (await Lock().LockIfIdleAsync()) ShowLock(true);
    }

    private async Task EnsureConsentAsync()
    {
        // The consent dialogs need a XamlRoot, which is null until the page is in the visual tree.
        // The method waits for the first Loaded event in that case.
        if (XamlRoot is null)
        {
            var ready = new TaskCompletionSource();
            RoutedEventHandler? h = null;
            // The handler removes itself so it runs only once. TrySetResult tolerates the case
            // where it is called again.
            h = (_, _) => { Loaded -= h; ready.TrySetResult(); };
            Loaded += h;
            await ready.Task;
        }
        var app = (App)Microsoft.UI.Xaml.Application.Current;
        var outcome = await LegalDialogs.EnsureConsentAsync(XamlRoot!, app.CoreClient);
        await HandleConsentOutcomeAsync(outcome);
    }

    private void Core_ConsentRequired()
    {
        DispatcherQueue.TryEnqueue(async () =>
        {
            // A page that is no longer in the visual tree ignores the request instead of showing a
            // dialog without a root.
            if (XamlRoot is null) return;
            var app = (App)Microsoft.UI.Xaml.Application.Current;
            var outcome = await LegalDialogs.RequireConsentAsync(XamlRoot, app.CoreClient);
            await HandleConsentOutcomeAsync(outcome);
        });
    }

    private async Task HandleConsentOutcomeAsync(LegalDialogs.ConsentOutcome outcome)
    {
        switch (outcome)
        {
            case LegalDialogs.ConsentOutcome.Accepted:
                // Accepting rebuilds the whole shell with the original parameter. OnNavigatedTo
                // then runs again on a new page, including the role override and the startup
                // route.
                Frame.Navigate(typeof(MainPage), _navigationParameter);
                break;
            case LegalDialogs.ConsentOutcome.Declined:
                // Declining logs out only when there is a session, and the login page is shown in
                // either case.
                if (_session is { } session)
                    await ((App)Microsoft.UI.Xaml.Application.Current).Logout.LogoutAsync(session);
                Frame.Navigate(typeof(LoginPage));
                break;
        }
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Removes the app-wide subscriptions so that a page which has been left no longer reacts
        // to consent requests or outbox counters.
        CoreLegal.ConsentRequiredReceived -= Core_ConsentRequired;
        ((App)Microsoft.UI.Xaml.Application.Current).Outbox.CountersChanged -= Outbox_CountersChanged;
        base.OnNavigatedFrom(e);
    }

    /// <summary>
    /// Forced logout is queued onto the UI thread. It hides the overlay, ends the session when
    /// there is one, and replaces the shell with the login page.
    /// </summary>
    private void Lock_ForcedLogout(object? sender, EventArgs e) => DispatcherQueue.TryEnqueue(async () =>
    {
        ShowLock(false);
        if (_session is not null) await ((App)Microsoft.UI.Xaml.Application.Current).Logout.LogoutAsync(_session);
        Frame.Navigate(typeof(LoginPage));
    });

    private void ShowLock(bool locked)
    {
        LockOverlay.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
        // Every show or hide clears the previous error and the typed PIN, so no old input is left
        // behind.
        LockErrorText.Visibility = Visibility.Collapsed;
        LockPinBox.Password = string.Empty;
        // Focus is placed in the PIN box only when locking, so the user can type straight away.
        if (locked) LockPinBox.Focus(FocusState.Programmatic);
    }

    private async void LockUnlockButton_Click(object sender, RoutedEventArgs e) => await UnlockAsync();
    private async void LockPinBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter) return;
        // Marks Enter as handled so it does not also reach other key handlers on the page.
        e.Handled = true;
        await UnlockAsync();
    }

    private async Task UnlockAsync()
    {
        // Disabling the button while verifying prevents a second submission. The finally block
        // re-enables it, even when verification throws.
        LockUnlockButton.IsEnabled = false;
        try
        {
            var result = await Lock().VerifyAsync(LockPinBox.Password);
            if (result.Success) ShowLock(false);
            else if (result.State.Locked || result.State.IsSet)
            {
                LockPinBox.Password = string.Empty;
                // The coordinator's message is shown when it has one, otherwise the fixed fallback
                // text.
                LockErrorText.Text = result.ErrorMessage ?? "Неверный PIN.";
                LockErrorText.Visibility = Visibility.Visible;
            }
        }
        finally { LockUnlockButton.IsEnabled = true; }
    }

    /// <summary>
    /// Always returns the single lock coordinator owned by the App. Every activity touch, idle
    /// check and PIN check goes through it.
    /// </summary>
    private static AppLockCoordinator Lock() => ((App)Microsoft.UI.Xaml.Application.Current).AppLock;

    private static bool IsControlPressed()
        => InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
}
