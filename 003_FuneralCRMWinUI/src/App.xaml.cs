/*
 * Builds the WinUI application's object graph and handles process-wide errors. The constructor
 * creates the long-lived coordinators, which share one HttpClient, one outbox, one
 * MonotonicIdFactory and one TenantContext. The public Create methods build a fresh coordinator on
 * each call instead. Nearly every remote-backed piece reads FUNERALCRM_FIREBASE_PROJECT_ID; when
 * that value is blank it gets a nested stub that faults or returns empty, in place of a Firestore
 * or Firebase client. The core API members are built lazily on first read and cached in their
 * fields, while OnLaunched starts a background temp-file cleanup, opens the main window, and
 * unhandled XAML exceptions end in at most one notice dialog.
 */
using FuneralCRM.Application.Cart;
using FuneralCRM.Application.Attachments;
using FuneralCRM.Application.Ats;
using FuneralCRM.Application.Catalog;
using FuneralCRM.Application.Company;
using FuneralCRM.Application.Cemeteries;
using FuneralCRM.Application.Dashboard;
using FuneralCRM.Application.Orders;
using FuneralCRM.Application.Outbox;
using FuneralCRM.Application.Profile;
using FuneralCRM.Application.Security;
using FuneralCRM.Application.Tasks;
using FuneralCRM.Application.Directories;
using FuneralCRM.Application.Knowledge;
using FuneralCRM.Application.Dispatch;
using FuneralCRM.Application.Contacts;
using FuneralCRM.Application.Home;
using FuneralCRM.Application.Salary;
using FuneralCRM.Application.Stock;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Updates;
using FuneralCRM.Application.Addresses;
using FuneralCRM.Contracts.Authentication;
using FuneralCRM.Domain.Catalog;
using FuneralCRM.Domain.Orders;
using FuneralCRM.Domain.Outbox;
using FuneralCRM.Infrastructure;
using FuneralCRM.Infrastructure.Authentication;
using FuneralCRM.Infrastructure.Attachments;
using FuneralCRM.Application.Telegram;
using FuneralCRM.Infrastructure.Telegram;
using FuneralCRM.Infrastructure.Ats;
using FuneralCRM.Infrastructure.Catalog;
using FuneralCRM.Infrastructure.Cemeteries;
using FuneralCRM.Infrastructure.Company;
using FuneralCRM.Infrastructure.Dashboard;
using FuneralCRM.Infrastructure.Directories;
using FuneralCRM.Infrastructure.Security;
using FuneralCRM.Infrastructure.Knowledge;
using FuneralCRM.Infrastructure.Dispatch;
using FuneralCRM.Infrastructure.Contacts;
using FuneralCRM.Infrastructure.Home;
using FuneralCRM.Infrastructure.Addresses;
using FuneralCRM.Infrastructure.Orders;
using FuneralCRM.Infrastructure.Outbox;
using FuneralCRM.Infrastructure.Salary;
using FuneralCRM.Infrastructure.Updates;
using FuneralCRM.Infrastructure.Tasks;
using FuneralCRM.Persistence;
using FuneralCRM.Persistence.Authentication;
using FuneralCRM.Persistence.CoreApi;
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Persistence.Cart;
using FuneralCRM.Persistence.Outbox;
using FuneralCRM.Persistence.Catalog;
using FuneralCRM.Persistence.Cemeteries;
using FuneralCRM.Persistence.Company;
using FuneralCRM.Persistence.Dashboard;
using FuneralCRM.Persistence.Directories;
using FuneralCRM.Persistence.Security;
using FuneralCRM.Persistence.Home;
using FuneralCRM.Persistence.Knowledge;
using FuneralCRM.Persistence.Dispatch;
using FuneralCRM.Persistence.Orders;
using FuneralCRM.Persistence.Salary;
using FuneralCRM.Persistence.Staff;
using FuneralCRM.Persistence.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DispatcherQueueHandler = Microsoft.UI.Dispatching.DispatcherQueueHandler;
using System.Net.Http;

namespace FuneralCRM.WinUI;

public partial class App : Microsoft.UI.Xaml.Application
{
    /// <summary>
    /// Assigned only in OnLaunched, so it is null while the constructor runs and at any moment
    /// before launch. MainWindowInstance and the crash dialog read it as is.
    /// </summary>
    private Window? _window;
    /// <summary>
    /// One HttpClient for every Firebase, Firestore, Telegram and VPS client built in this class.
    /// The core API client does not use it and builds its own through
    /// CoreApiClient.CreateHttpClient.
    /// </summary>
    private readonly HttpClient _httpClient = new();
    /// <summary>
    /// Encrypted session store under %LOCALAPPDATA%\FuneralPro\auth-session.v1. It is shared by the
    /// profile, logout, session-restore and post-login persistence paths, so all of them see the
    /// same saved session.
    /// </summary>
    private readonly IAuthSessionStore _sessionStore;
    /// <summary>
    /// Same MonotonicIdFactory that the constructor hands to Payments, Stock, Tasks, Checkout,
    /// OrderEdit and Requests. The Create methods that need ids pass this field, so every
    /// coordinator draws from one sequence.
    /// </summary>
    private readonly MonotonicIdFactory _ids;
    /// <summary>
    /// Protected Telegram token store. It is assigned before OutboxDispatcher is built because
    /// building that dispatcher calls CreateTelegramCoordinator, which passes this store on.
    /// </summary>
    private readonly ITelegramTokenStore _telegramTokens;
    /// <summary>
    /// ATS server base address, null until RememberAtsBaseUrl is called. The update and
    /// address-suggest sources hold a lambda that reads this field, not a copy of its value.
    /// </summary>
    private string? _atsBaseUrl;
    /// <summary>
    /// Holds 0 until the first crash notice is claimed and 1 for the rest of the process. It is
    /// only changed through Interlocked.Exchange in OnUnhandledException.
    /// </summary>
    private int _crashNoticeShown;
    /// <summary>
    /// Backing fields for the lazy core API properties further down. Each stays null until its
    /// property is first read; the ??= then stores the new instance and returns the stored one on
    /// later reads.
    /// </summary>
    private FuneralCRM.Infrastructure.CoreApi.CoreApiClient? _coreClient;
    private FuneralCRM.Application.CoreApi.CorePresentationReads? _coreReads;
    private FuneralCRM.Infrastructure.CoreApi.CoreHomeTasksSource? _coreHomeTasks;
    private FuneralCRM.Infrastructure.CoreApi.CoreTasksWrites? _coreTasks;
    private FuneralCRM.Persistence.CoreApi.CoreOpaqueIds? _coreIds;
    private FuneralCRM.Infrastructure.CoreApi.CoreKnowledgeWrites? _coreKnowledgeWrites;
    private FuneralCRM.Application.CoreApi.CoreStockWorkflow? _coreStock;
    private CoreOrderWorkspace? _coreOrderWorkspace;

    public Window? MainWindowInstance => _window;
    /// <summary>
    /// Coordinators built once in the constructor and shared by every screen. Several are
    /// constructor arguments of others, so a property read before its assignment in the constructor
    /// would still be null.
    /// </summary>
    public CartCoordinator Cart { get; }
    public OutboxCoordinator Outbox { get; }
    public OutboxDispatcher OutboxDispatcher { get; }
    public CheckoutCoordinator Checkout { get; }
    public StockCoordinator Stock { get; }
    public TasksCoordinator Tasks { get; }
    public OrderWorkflowCoordinator OrderWorkflow { get; }
    public OrderEditCoordinator OrderEdit { get; }
    public PaymentsCoordinator Payments { get; }
    public SessionHost SessionHost { get; }
    public AdminGateCoordinator AdminGate { get; }

    /// <summary>
    /// Plain assignment with no validation. Sources built earlier still see the new value, because
    /// they capture a delegate over this field rather than the string itself.
    /// </summary>
    public void RememberAtsBaseUrl(string url) => _atsBaseUrl = url;

    public AppLockCoordinator AppLock { get; }
    public LogoutCoordinator Logout { get; }
    public PermissionGrantsProvider Grants { get; }
    public RequestsCoordinator Requests { get; }
    /// <summary>
    /// One TenantContext for the whole process. Its initializer runs before the constructor body,
    /// so every FirestoreProfileOptions built there or later refers to this same instance, and so
    /// do login, restore and logout.
    /// </summary>
    public TenantContext Tenant { get; } = new();
    /// <summary>
    /// Pairs a tenant marker file, data-tenant.v1, with a purge over the whole app data folder; the
    /// login and session-restore coordinators receive it. The static AppDataRoot can be used in
    /// this initializer because it needs no instance state.
    /// </summary>
    public TenantDataGuard DataGuard { get; } = new(
        new FuneralCRM.Persistence.FileTenantDataMarkerStore(
            Path.Combine(AppDataRoot, "data-tenant.v1")),
        new FuneralCRM.Persistence.LocalTenantDataPurge(AppDataRoot));

    /// <summary>
    /// The construction order follows dependencies. Outbox comes before everything that queues
    /// operations, Tasks and Stock before Checkout and OrderWorkflow, Checkout before OrderEdit,
    /// and SessionHost and AdminGate before Logout. Moving a line above one of its arguments passes
    /// null to that constructor.
    /// </summary>
    public App()
    {
        InitializeComponent();
        // Hooked in the constructor so that exceptions from the first window and its pages already
        // reach OnUnhandledException.
        UnhandledException += OnUnhandledException;
        // Receives exceptions from tasks that faulted without anyone observing them, such as
        // fire-and-forget work.
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException +=
            (_, e) =>
            {
                // e.Exception is an AggregateException, so the inner exception's type name is
                // logged when there is one and the wrapper's name otherwise. Only type names are
                // written, never messages.
                UiDiagnostics.Write("unobserved task exception: " +
                                    (e.Exception.InnerException?.GetType().Name ?? e.Exception.GetType().Name));
                // Marks the exception observed so the runtime's unobserved-exception policy no
                // longer applies to it.
                e.SetObserved();
            };
        // Resolves to the same folder as AppDataRoot. The session file there is encrypted with the
        // Windows data protection protector.
        var sessionRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FuneralPro",
            "auth-session.v1");
        _sessionStore = new FuneralCRM.Persistence.Authentication.ProtectedFileAuthSessionStore(
            sessionRoot,
            new WindowsDataProtectionSessionProtector());
        // Cart storage lives in the cart subfolder of %LOCALAPPDATA%\FuneralPro, written out by
        // hand rather than through AppDataRoot.
        Cart = new CartCoordinator(
            new FuneralCRM.Persistence.Cart.JsonCartStore(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "FuneralPro",
                    "cart")));
        // The outbox folder also holds device-id.txt and id-watermark.txt. Moving or purging this
        // folder therefore affects the queue, the device identity and the id watermark together.
        var outboxRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FuneralPro",
            "outbox");
        // Outbox pairs the JSON operation store with a device identity kept in device-id.txt.
        Outbox = new OutboxCoordinator(
            new JsonOutboxStore(outboxRoot),
            new FuneralCRM.Persistence.Outbox.FileDeviceIdentity(
                Path.Combine(outboxRoot, "device-id.txt")));
        // Telegram tokens are stored encrypted in telegram-token.v1. This must stay above
        // OutboxDispatcher, whose Telegram sender is built by CreateTelegramCoordinator from this
        // field.
        _telegramTokens = new FuneralCRM.Persistence.Telegram.ProtectedTelegramTokenStore(
            Path.Combine(AppDataRoot, "telegram-token.v1"),
            new WindowsDataProtectionSessionProtector());
        // The dispatcher drains Outbox through a composite of the Firestore sender (or its stub)
        // and a Telegram sender, and it reports background failures to the diagnostics log by type
        // name. CreateBootstrap also registers it as a post-login task.
        OutboxDispatcher = new OutboxDispatcher(
            Outbox,
            new CompositeOutboxSender(
                CreateOutboxSender(),
                new TelegramOutboxSender(_httpClient, CreateTelegramCoordinator())),
            new DiagnosticsFailureSink());
        // The id factory keeps its watermark in id-watermark.txt inside the outbox folder. The
        // local ids feeds the constructor's own calls, and _ids keeps it for the Create methods.
        var ids = new MonotonicIdFactory(
            new FuneralCRM.Persistence.Outbox.JsonIdWatermarkStore(
                Path.Combine(outboxRoot, "id-watermark.txt")));
        _ids = ids;
        // The notifier gets its own TelegramCoordinator, separate from the one inside the
        // dispatcher's Telegram sender, because each CreateTelegramCoordinator call builds a new
        // instance. Checkout and OrderWorkflow then share this one notifier.
        var notifier = new TelegramOrderNotifier(CreateTelegramCoordinator());
        Payments = new PaymentsCoordinator(Outbox, ids);
        Stock = new StockCoordinator(Outbox, ids);
        // Tasks combines the Firestore tasks source (or its stub) with a local JSON store, the
        // shared outbox and the id factory. Checkout and OrderWorkflow take it as an argument, so
        // it has to be built before them.
        Tasks = new TasksCoordinator(
            CreateTasksRemoteSource(),
            CreateTasksStore(),
            Outbox,
            ids);
        // Checkout gets a catalog coordinator built just for it. Screens that call
        // CreateCatalogCoordinator get their own, separate instances.
        Checkout = new CheckoutCoordinator(
            Outbox,
            Cart,
            ids,
            notifier: notifier,
            catalog: CreateCatalogCoordinator(),
            tasks: Tasks);
        // OrderWorkflow uses the same Stock, Tasks and notifier instances as Checkout.
        OrderWorkflow = new OrderWorkflowCoordinator(Outbox, Stock, Tasks, notifier: notifier);
        // OrderEdit depends on Checkout, Cart and Stock, so it must follow all three.
        OrderEdit = new OrderEditCoordinator(Checkout, Cart, Stock, Outbox, ids);
        SessionHost = new SessionHost();
        // With a project id, the verifier calls Firebase functions. Without one, the stub answers
        // with an Offline failure instead of throwing.
        AdminGate = new AdminGateCoordinator(
            CreateAdminGateVerifier());
        // App lock pairs an encrypted pin.v1 store with a PBKDF2 hasher.
        AppLock = new AppLockCoordinator(
            new FuneralCRM.Persistence.Security.ProtectedPinStore(
                Path.Combine(AppDataRoot, "pin.v1"),
                new WindowsDataProtectionSessionProtector()),
            new FuneralCRM.Infrastructure.Security.Pbkdf2PinHasher());
        // Grants pairs the remote grants source with an encrypted local grants.v1 store. The same
        // provider instance later goes to every orders and order details coordinator.
        Grants = new PermissionGrantsProvider(
            CreatePermissionGrantsSource(),
            new FuneralCRM.Persistence.Security.ProtectedGrantsStore(
                Path.Combine(AppDataRoot, "grants.v1"),
                new WindowsDataProtectionSessionProtector()));
        // Logout receives the singletons it resets along with the shared Tenant. Its purge is
        // LocalDataPurge over the app data folder, a different type from the LocalTenantDataPurge
        // that DataGuard uses.
        Logout = new LogoutCoordinator(
            _sessionStore,
            SessionHost,
            Outbox,
            Cart,
            AdminGate,
            new FuneralCRM.Persistence.LocalDataPurge(AppDataRoot),
            Tenant);
        // Requests is the only dispatch coordinator kept as a singleton. The dashboard and
        // analytics factories reuse it instead of building their own.
        Requests = new RequestsCoordinator(
            CreateRequestsRemoteSource(),
            new FuneralCRM.Persistence.Dispatch.JsonRequestsStore(
                Path.Combine(AppDataRoot, "requests")),
            Outbox,
            ids);
    }

    /// <summary>
    /// Recomputed on every read. For example, with LocalApplicationData at %LOCALAPPDATA% it yields
    /// %LOCALAPPDATA%\FuneralPro, the same folder that several hand-written paths in this class
    /// reach.
    /// </summary>
    private static string AppDataRoot =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FuneralPro");

    /// <summary>
    /// Returns the Firestore tasks source only when the project id setting is non-blank; otherwise
    /// it returns a stub whose download faults.
    /// </summary>
    private ITasksRemoteSource CreateTasksRemoteSource()
    {
        // The setting is read again on every call, in this method and in each factory below. A
        // changed value therefore reaches only the coordinators built after the change.
        var projectId = AppSettingsFile.Read("FUNERALCRM_FIREBASE_PROJECT_ID");

        return string.IsNullOrWhiteSpace(projectId)
            ? new MissingTasksRemoteSource()
            : new FirestoreTasksSource(
                _httpClient,
                new FirestoreProfileOptions(projectId, Tenant));
    }

    /// <summary>
    /// Static because it needs no instance state. Every call returns a new JSON store on the same
    /// tasks folder.
    /// </summary>
    private static ITasksStore CreateTasksStore() =>
        new FuneralCRM.Persistence.Tasks.JsonTasksStore(
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FuneralPro",
                "tasks"));

    /// <summary>
    /// A blank project id gives a profile service that returns a null profile instead of faulting.
    /// The coordinator also gets the shared outbox, session host and session store.
    /// </summary>
    public ProfileCoordinator CreateProfileCoordinator()
    {
        var projectId = AppSettingsFile.Read("FUNERALCRM_FIREBASE_PROJECT_ID");
        var service = string.IsNullOrWhiteSpace(projectId)
            ? new MissingConfigurationProfileService()
            : (IUserProfileService)
              new FirestoreUserProfileService(
                  _httpClient,
                  new FirestoreProfileOptions(projectId, Tenant));

        return new ProfileCoordinator(
            service,
            Outbox,
            SessionHost,
            _sessionStore);
    }

    /// <summary>
    /// Without a project id, every remote part faults with an Offline access error. The local
    /// staff store is still used, so cached staff can still be shown.
    /// </summary>
    public AccessRightsCoordinator CreateAccessRightsCoordinator()
    {
        var projectId = AppSettingsFile.Read("FUNERALCRM_FIREBASE_PROJECT_ID");

        if (string.IsNullOrWhiteSpace(projectId))
        {
            return new AccessRightsCoordinator(
                new MissingStaffDirectorySource(),
                CreateStaffStore(),
                new MissingPermissionGrantsSource(),
                new MissingPermissionGrantsWriter());
        }

        // One options instance serves all three Firestore clients here, whereas most other
        // factories build a separate options object per client.
        var options = new FirestoreProfileOptions(projectId, Tenant);
        return new AccessRightsCoordinator(
            new FirestoreStaffDirectorySource(_httpClient, options),
            CreateStaffStore(),
            new FirestorePermissionGrantsSource(_httpClient, options),
            new FirestorePermissionGrantsWriter(_httpClient, options));
    }

    /// <summary>
    /// Each call builds a new JsonStaffStore, but every instance points at the same staff folder,
    /// so the access-rights and salary coordinators see the same cached staff.
    /// </summary>
    private static IStaffStore CreateStaffStore() =>
        new JsonStaffStore(Path.Combine(AppDataRoot, "staff"));

    /// <summary>
    /// The region argument is fixed in code and passed with the project id to
    /// FirebaseFunctionsOptions.FromEnvironment. CreateLoginCoordinator passes the same region for
    /// tenant resolution.
    /// </summary>
    private IAdminGateVerifier CreateAdminGateVerifier()
    {
        var projectId = AppSettingsFile.Read("FUNERALCRM_FIREBASE_PROJECT_ID");

        return string.IsNullOrWhiteSpace(projectId)
            ? new MissingAdminGateVerifier()
            : new FirebaseAdminGateVerifier(_httpClient,
                FirebaseFunctionsOptions.FromEnvironment(projectId,
                    "europe-west3"));
    }

    /// <summary>
    /// Used only by the Grants singleton. With a blank project id the stub resolves the user's own
    /// grants to PermissionGrants.None instead of an error.
    /// </summary>
    private IPermissionGrantsSource CreatePermissionGrantsSource()
    {
        var projectId = AppSettingsFile.Read("FUNERALCRM_FIREBASE_PROJECT_ID");

        return string.IsNullOrWhiteSpace(projectId)
            ? new MissingPermissionGrantsSource()
            : new FirestorePermissionGrantsSource(
                _httpClient,
                new FirestoreProfileOptions(projectId, Tenant));
    }

    /// <summary>
    /// Returns null for a blank id. Every shown caller invokes it only inside its Firestore branch,
    /// where the id is already known to be non-blank, and passes the result as the optional
    /// contacts argument.
    /// </summary>
    private IContactsSource? CreateContactsSource(string projectId) =>
        string.IsNullOrWhiteSpace(projectId)
            ? null
            : new FirestoreContactsSource(
                _httpClient,
                new FirestoreProfileOptions(projectId, Tenant));

    /// <summary>
    /// Only the Requests singleton in the constructor uses this. The Firestore requests source also
    /// receives the contacts source built from the same id.
    /// </summary>
    private IRequestsRemoteSource CreateRequestsRemoteSource()
    {
        var projectId = AppSettingsFile.Read("FUNERALCRM_FIREBASE_PROJECT_ID");

        return string.IsNullOrWhiteSpace(projectId)
            ? new MissingRequestsRemoteSource()
            : new FirestoreRequestsSource(
                _httpClient,
                new FirestoreProfileOptions(projectId, Tenant),
                contacts: CreateContactsSource(projectId));
    }

    /// <summary>
    /// This is the outbox-sender half of the dispatcher's composite. Its stub reports no supported
    /// types and faults any send.
    /// </summary>
    private IOutboxSender CreateOutboxSender()
    {
        var projectId = AppSettingsFile.Read("FUNERALCRM_FIREBASE_PROJECT_ID");

        return string.IsNullOrWhiteSpace(projectId)
            ? new MissingOutboxSender()
            : new FirestoreOutboxSender(
                _httpClient,
                new FirestoreProfileOptions(projectId, Tenant));
    }

    /// <summary>
    /// WinUI calls this at startup. The cleanup task is started but not awaited, so the window is
    /// created and activated without waiting for the cleanup to finish.
    /// </summary>
    protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        UiDiagnostics.Reset("App.OnLaunched");

        // Файлы, выгруженные предпросмотром и «открыть во внешней программе» в прошлом запуске,
        // лежат под %TEMP%. Очищаем без блокировки старта и в фоновом потоке.
        _ = Task.Run(() =>
        {
            try
            {
                CoreOrderFilesCache.Cleanup(
                    CoreOrderFilesCache.Root(Path.GetTempPath()),
                    DateTime.UtcNow);
                // The second pass targets the preview root and passes TimeSpan.Zero as the age
                // argument, while the first pass over the order files cache leaves that argument
                // at its default.
                CoreOrderFilesCache.Cleanup(
                    CoreSessionTempFiles.PreviewRoot(Path.GetTempPath()),
                    DateTime.UtcNow,
                    TimeSpan.Zero);
            }
            catch (Exception ex)
            {
                // A cleanup failure is logged by type name inside the task, so the discarded task
                // does not fault and never reaches the unobserved-exception handler.
                UiDiagnostics.Write(
                    "order-files cleanup failed: " + ex.GetType().Name);
            }
        });
        // The window is stored before Activate so that MainWindowInstance and the crash dialog can
        // reach it from then on.
        _window = new MainWindow();
        _window.Activate();
    }

    /// <summary>
    /// XAML-исключение в обработчике события или в шаблоне элемента списка
    /// иначе завершает процесс молча. Здесь исключение оставляется в журнале,
    /// а пользователь получает уведомление. Повтор вторичного уведомления исключён флагом,
    /// чтобы обрушение одного экрана не создавало волну окон.
    /// </summary>
    private void OnUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        // Only the type name is logged. A null exception is written as unknown.
        var exceptionType = e.Exception?.GetType().Name ?? "unknown";

        // Журнал может быть закрыт штатным выходом: ошибка уже
        // достигла обработчика, запись не должна становиться второй ошибкой.
        try
        {
            // This log write sits in its own try so that a failing write cannot stop the exception
            // from being marked handled below.
            UiDiagnostics.Write("unhandled exception: " + exceptionType);
        }
        catch
        {
        }

        // Катастрофические ошибки процесса не подавляются: состояние
        // приложения уже непригодно, а подавление маскирует повреждение.
        if (e.Exception is OutOfMemoryException or StackOverflowException
            or System.AccessViolationException)
        {
            // Returning before Handled is set leaves these exceptions to the default unhandled
            // path, so the process is not kept alive.
            return;
        }

        // Every other exception is marked handled, so the app keeps running even though the failed
        // action may have done only part of its work.
        e.Handled = true;

        // Exchange returns the old value. On the first exception it swaps 0 for 1 and returns 0,
        // so the dialog is shown; every later exception gets back 1 and returns. The flag is never
        // reset, so at most one notice appears per run.
        if (System.Threading.Interlocked.Exchange(ref _crashNoticeShown, 1) != 0)
        {
            return;
        }

        try
        {
            // No dialog appears when the window has no FrameworkElement content yet or that
            // content has no XamlRoot. The exception has already been logged and handled either
            // way.
            if (_window?.Content is FrameworkElement root)
            {
                var xamlRoot = root.XamlRoot;
                if (xamlRoot is not null)
                {
                    // The dialog is queued on the UI dispatcher instead of being shown inside the
                    // handler. The boolean result of TryEnqueue is ignored, so a refused enqueue
                    // simply means no notice.
                    root.DispatcherQueue.TryEnqueue(async () =>
                    {
                        try
                        {
                            // ShowAsync can throw, for example when another ContentDialog is
                            // already open on the same XamlRoot. That failure is swallowed so the
                            // notice itself cannot become a second unhandled exception.
                            await new ContentDialog
                            {
                                Title = "Что-то пошло не так",
                                Content = "Произошла непредвиденная ошибка. "
                                          + "Последнее действие могло не выполниться — "
                                          + "проверьте данные и повторите. "
                                          + "Если ошибка повторяется, перезапустите приложение.",
                                CloseButtonText = "Понятно",
                                XamlRoot = xamlRoot
                            }.ShowAsync();
                        }
                        catch
                        {
                        }
                    });
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Built on the first read and then reused. The client has its own HttpClient and a session
    /// whose credentials are stored encrypted under core-api-v1.
    /// </summary>
    public FuneralCRM.Infrastructure.CoreApi.CoreApiClient CoreClient =>
        _coreClient ??= CreateCoreClient();

    private FuneralCRM.Infrastructure.CoreApi.CoreApiClient CreateCoreClient()
    {
        // Credentials live in core-api-v1\credentials.v1 under the app data folder and are
        // protected with the Windows protector.
        var session = new CoreApiSession(
            new FuneralCRM.Persistence.Authentication.ProtectedFileCoreCredentialStore(
                Path.Combine(AppDataRoot, "core-api-v1", "credentials.v1"),
                new WindowsDataProtectionSessionProtector()));
        // По окончании сессии временные файлы сессии удаляются в фоне.
        session.SessionEnded += () => _ = Task.Run(() =>
        {
            try
            {
                CoreSessionTempFiles.Wipe(Path.GetTempPath());
            }
            catch (Exception ex)
            {
                // A wipe failure is logged by type name and kept inside the task, so the discarded
                // task never faults.
                UiDiagnostics.Write(
                    "session temp wipe failed: " + ex.GetType().Name);
            }
        });
        return new FuneralCRM.Infrastructure.CoreApi.CoreApiClient(
            FuneralCRM.Infrastructure.CoreApi.CoreApiClient.CreateHttpClient(), session);
    }

    /// <summary>
    /// Reading this also forces CoreClient to be created. Each source gets its own CoreOpaqueIds
    /// object, but these, CoreHomeTasks and CoreIds all point at the same core-api-v1\ids folder.
    /// The two encrypted snapshot stores share the cache folder and differ only in snapshot type.
    /// </summary>
    public FuneralCRM.Application.CoreApi.CorePresentationReads CoreReads =>
        _coreReads ??= new FuneralCRM.Application.CoreApi.CorePresentationReads(
            CoreClient.Session,
            new FuneralCRM.Infrastructure.CoreApi.CoreCatalogSource(
                CoreClient,
                new FuneralCRM.Persistence.CoreApi.CoreOpaqueIds(
                    Path.Combine(AppDataRoot, "core-api-v1", "ids"))),
            new FuneralCRM.Infrastructure.CoreApi.CoreOrdersSource(
                CoreClient,
                new FuneralCRM.Persistence.CoreApi.CoreOpaqueIds(
                    Path.Combine(AppDataRoot, "core-api-v1", "ids"))),
            new FuneralCRM.Persistence.CoreApi.CoreSnapshotStore<
                FuneralCRM.Application.CoreApi.CoreCatalogSnapshot>(
                    Path.Combine(AppDataRoot, "core-api-v1", "cache"),
                    new WindowsDataProtectionSessionProtector()),
            new FuneralCRM.Persistence.CoreApi.CoreSnapshotStore<
                FuneralCRM.Application.CoreApi.CoreOrdersSnapshot>(
                    Path.Combine(AppDataRoot, "core-api-v1", "cache"),
                    new WindowsDataProtectionSessionProtector()));

    /// <summary>
    /// Home tasks read through the shared core client and keep one more CoreOpaqueIds instance on
    /// the ids folder.
    /// </summary>
    public FuneralCRM.Infrastructure.CoreApi.CoreHomeTasksSource CoreHomeTasks =>
        _coreHomeTasks ??= new FuneralCRM.Infrastructure.CoreApi.CoreHomeTasksSource(
            CoreClient,
            new FuneralCRM.Persistence.CoreApi.CoreOpaqueIds(
                Path.Combine(AppDataRoot, "core-api-v1", "ids")));

    /// <summary>
    /// Task writes go straight through the shared core client, with no local command store.
    /// </summary>
    public FuneralCRM.Infrastructure.CoreApi.CoreTasksWrites CoreTasks =>
        _coreTasks ??= new FuneralCRM.Infrastructure.CoreApi.CoreTasksWrites(CoreClient);

    /// <summary>
    /// Knowledge writes keep an encrypted command store in core-api-v1\knowledge-commands beside
    /// the shared core client.
    /// </summary>
    public FuneralCRM.Infrastructure.CoreApi.CoreKnowledgeWrites CoreKnowledgeWrites =>
        _coreKnowledgeWrites ??=
            new FuneralCRM.Infrastructure.CoreApi.CoreKnowledgeWrites(CoreClient,
                new FuneralCRM.Persistence.CoreApi.CoreKnowledgeCommandStore(
                    Path.Combine(AppDataRoot, "core-api-v1", "knowledge-commands"),
                    new WindowsDataProtectionSessionProtector()));

    /// <summary>
    /// Все подключённые экранам заказов, задач и знаний записи идентичности
    /// строковых идентификаторов ядра.
    /// </summary>
    public FuneralCRM.Application.CoreApi.ICoreOpaqueIds CoreIds =>
        _coreIds ??= new FuneralCRM.Persistence.CoreApi.CoreOpaqueIds(
            Path.Combine(AppDataRoot, "core-api-v1", "ids"));

    /// <summary>
    /// Unlike the other core members, the stock workflow never touches CoreClient. It only gets an
    /// encrypted command store in core-api-v1\stock-commands.
    /// </summary>
    public FuneralCRM.Application.CoreApi.CoreStockWorkflow CoreStock =>
        _coreStock ??= new FuneralCRM.Application.CoreApi.CoreStockWorkflow(
            new FuneralCRM.Persistence.CoreApi.CoreStockCommandStore(
                Path.Combine(AppDataRoot, "core-api-v1", "stock-commands"),
                new WindowsDataProtectionSessionProtector()));

    /// <summary>
    /// Рабочее пространство заказа в ядре.
    /// </summary>
    public CoreOrderWorkspace CoreOrders =>
        _coreOrderWorkspace ??= new CoreOrderWorkspace(
            CoreClient,
            Path.Combine(AppDataRoot, "core-api-v1"),
            new WindowsDataProtectionSessionProtector());

    /// <summary>
    /// Both the API key and the project id must be non-blank. If either is blank, every service is
    /// a stub and sign-in faults with the missing-configuration error. Each call builds a new
    /// bootstrap that uses the shared session store and dispatcher.
    /// </summary>
    public LoginCoordinator CreateLoginCoordinator()
    {
        var apiKey = AppSettingsFile.Read("FUNERALCRM_FIREBASE_API_KEY");
        var projectId = AppSettingsFile.Read("FUNERALCRM_FIREBASE_PROJECT_ID");

        if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(projectId))
        {
            return new LoginCoordinator(
                new MissingConfigurationAuthenticationService(),
                new MissingConfigurationTenantLoginService(),
                new MissingConfigurationTokenRefreshService(),
                Tenant,
                new MissingConfigurationProfileService(),
                CreateBootstrap(),
                DataGuard);
        }

        // Sign-in and token refresh each get their own FirebaseAuthOptions built from the same API
        // key. Tenant resolution goes through the functions endpoint in the same fixed region as
        // the admin gate.
        return new LoginCoordinator(
            new FirebaseAuthenticationService(
                _httpClient,
                new FirebaseAuthOptions(apiKey)),
            new FirebaseTenantLoginService(
                _httpClient,
                FirebaseFunctionsOptions.FromEnvironment(projectId, "europe-west3")),
            new FirebaseTokenRefreshService(
                _httpClient,
                new FirebaseAuthOptions(apiKey)),
            Tenant,
            new FirestoreUserProfileService(
                _httpClient,
                new FirestoreProfileOptions(projectId, Tenant)),
            CreateBootstrap(),
            DataGuard);
    }

    /// <summary>
    /// Login preferences are a plain JSON file in the app data folder, while the session, PIN,
    /// grants and Telegram files use the Windows protector.
    /// </summary>
    public FileLoginPreferencesStore CreateLoginPreferencesStore() =>
        new(Path.Combine(AppDataRoot, "login-preferences.json"));

    /// <summary>
    /// A new restore coordinator is built for each call. Without an API key, token refresh faults
    /// as transient, so a saved session cannot be refreshed.
    /// </summary>
    public Task<SessionRestoreResult> RestoreSessionAsync(
        CancellationToken cancellationToken = default)
    {
        // Only the API key is checked here; a blank project id does not stop a restore.
        var apiKey = AppSettingsFile.Read("FUNERALCRM_FIREBASE_API_KEY");

        // The coordinator is not kept. The returned task is RestoreAsync's own, so cancellation
        // and faults pass straight to the caller.
        return new SessionRestoreCoordinator(
            _sessionStore,
            string.IsNullOrWhiteSpace(apiKey)
                ? new MissingConfigurationTokenRefreshService()
                : new FirebaseTokenRefreshService(
                    _httpClient,
                    new FirebaseAuthOptions(apiKey)),
            CreateBootstrap(),
            tenantContext: Tenant,
            dataGuard: DataGuard).RestoreAsync(cancellationToken);
    }

    /// <summary>
    /// Both branches use a store from CreateHomeDashboardStore, so the local dashboard store is the
    /// same with or without the remote source.
    /// </summary>
    public HomeDashboardCoordinator CreateHomeDashboardCoordinator()
    {
        var projectId = AppSettingsFile.Read("FUNERALCRM_FIREBASE_PROJECT_ID");

        return string.IsNullOrWhiteSpace(projectId)
            ? new HomeDashboardCoordinator(
                new MissingHomeDashboardRemoteSource(),
                CreateHomeDashboardStore())
            : new HomeDashboardCoordinator(
                new FirestoreHomeDashboardSource(
                    _httpClient,
                    new FirestoreProfileOptions(projectId, Tenant)),
                CreateHomeDashboardStore());
    }

    /// <summary>
    /// The directory's Firestore source also gets the contacts source built from the same project
    /// id. The JSON store in the directory folder is used with either remote.
    /// </summary>
    public DirectoryCoordinator CreateDirectoryCoordinator()
    {
        var projectId = AppSettingsFile.Read("FUNERALCRM_FIREBASE_PROJECT_ID");

        IDirectoryRemoteSource remote = string.IsNullOrWhiteSpace(projectId)
            ? new MissingDirectoryRemoteSource()
            : new FirestoreDirectorySource(
                _httpClient,
                new FirestoreProfileOptions(projectId, Tenant),
                contacts: CreateContactsSource(projectId));

        return new DirectoryCoordinator(
            remote,
            new FuneralCRM.Persistence.Directories.JsonDirectoryStore(
                Path.Combine(AppDataRoot, "directory")));
    }

    /// <summary>
    /// Each call builds new orders, salary and catalog coordinators for the dashboard but reuses
    /// the Requests singleton. Sold items are stored under reports, and diagnostics go to
    /// UiDiagnostics.Write.
    /// </summary>
    public DashboardCoordinator CreateDashboardCoordinator()
    {
        var projectId = AppSettingsFile.Read("FUNERALCRM_FIREBASE_PROJECT_ID");

        IOrderItemsRemoteSource items = string.IsNullOrWhiteSpace(projectId)
            ? new MissingOrderItemsSource()
            : new FirestoreOrderItemsSource(
                _httpClient,
                new FirestoreProfileOptions(projectId, Tenant));

        return new DashboardCoordinator(
            CreateOrdersCoordinator(), items,
            new FuneralCRM.Persistence.Dashboard.JsonOrderItemsStore(
                Path.Combine(AppDataRoot, "reports")),
            CreateSalaryCoordinator(), Requests, CreateCatalogCoordinator(),
            diagnostics: UiDiagnostics.Write);
    }

    /// <summary>
    /// The project id is read once and decides both the salary source and the staff directory
    /// source, so the two are either both remote or both stubs.
    /// </summary>
    public SalaryCoordinator CreateSalaryCoordinator()
    {
        var projectId = AppSettingsFile.Read("FUNERALCRM_FIREBASE_PROJECT_ID");

        ISalaryRemoteSource remote = string.IsNullOrWhiteSpace(projectId)
            ? new MissingSalaryRemoteSource()
            : new FirestoreSalarySource(
                _httpClient,
                new FirestoreProfileOptions(projectId, Tenant));

        IStaffDirectorySource staff = string.IsNullOrWhiteSpace(projectId)
            ? new MissingStaffDirectorySource()
            : new FirestoreStaffDirectorySource(
                _httpClient,
                new FirestoreProfileOptions(projectId, Tenant));

        // Salary shares the outbox and id factory with the singletons, and its staff store is the
        // same staff folder that access rights uses.
        return new SalaryCoordinator(
            remote,
            new JsonSalaryStore(
                Path.Combine(AppDataRoot, "salary")),
            Outbox,
            _ids,
            staff,
            CreateStaffStore());
    }

    /// <summary>
    /// Follows the same pattern as the salary factory: a remote source or a stub, a JSON store in
    /// cemeteries, and the shared outbox and ids.
    /// </summary>
    public CemeteriesCoordinator CreateCemeteriesCoordinator()
    {
        var projectId = AppSettingsFile.Read("FUNERALCRM_FIREBASE_PROJECT_ID");

        ICemeteriesRemoteSource remote = string.IsNullOrWhiteSpace(projectId)
            ? new MissingCemeteriesRemoteSource()
            : new FirestoreCemeteriesSource(
                _httpClient,
                new FirestoreProfileOptions(projectId, Tenant));

        return new CemeteriesCoordinator(
            remote,
            new JsonCemeteriesStore(
                Path.Combine(AppDataRoot, "cemeteries")),
            Outbox,
            _ids);
    }

    public CompanyAssetsCoordinator CreateCompanyAssetsCoordinator()
    {
        var projectId = AppSettingsFile.Read("FUNERALCRM_FIREBASE_PROJECT_ID");

        ICompanyAssetsRemoteSource remote;

        if (string.IsNullOrWhiteSpace(projectId))
        {
            remote = new MissingCompanyAssetsSource();
        }
        else
        {
            // The bucket setting is read only when a project id exists. A blank bucket falls back
            // to FirebaseStorageOptions.ForProject(projectId), and any non-blank value is used as
            // given.
            var bucket = AppSettingsFile.Read(
                "FUNERALCRM_FIREBASE_STORAGE_BUCKET");
            var storage = string.IsNullOrWhiteSpace(bucket)
                ? FirebaseStorageOptions.ForProject(projectId)
                : new FirebaseStorageOptions(bucket);
            remote = new FirebaseCompanyAssetsSource(
                _httpClient,
                new FirestoreProfileOptions(projectId, Tenant),
                storage);
        }

        // Asset files stay in company_assets whichever remote is chosen.
        return new CompanyAssetsCoordinator(
            remote,
            new FileCompanyAssetsStore(
                Path.Combine(AppDataRoot, "company_assets")));
    }

    /// <summary>
    /// Document settings get only a local JSON file store, with no remote source.
    /// </summary>
    public DocumentSettingsCoordinator CreateDocumentSettingsCoordinator() =>
        new(new FileDocumentSettingsStore(
            Path.Combine(AppDataRoot, "document-settings.json")));

    /// <summary>
    /// Prefetch gets new catalog, orders and order details coordinators, so it works on its own
    /// instances rather than on those a screen holds.
    /// </summary>
    public OfflinePrefetchCoordinator CreateOfflinePrefetchCoordinator() =>
        new(
            CreateCatalogCoordinator(),
            CreateOrdersCoordinator(),
            CreateOrderDetailsCoordinator());

    /// <summary>
    /// The release source holds a delegate over _atsBaseUrl, so it sees a RememberAtsBaseUrl call
    /// made after this coordinator was built. Until that call, the delegate returns null.
    /// </summary>
    public AppUpdateCoordinator CreateAppUpdateCoordinator() =>
        new(new VpsAppReleaseSource(_httpClient, () => _atsBaseUrl));

    /// <summary>
    /// Uses the same delegate over _atsBaseUrl as the update coordinator.
    /// </summary>
    public AddressSuggestCoordinator CreateAddressSuggestCoordinator() =>
        new(new VpsAddressSuggestSource(_httpClient, () => _atsBaseUrl));

    /// <summary>
    /// Orders and order details share the orders folder through different store types, and both
    /// receive the Grants singleton.
    /// </summary>
    public OrdersCoordinator CreateOrdersCoordinator()
    {
        var projectId = AppSettingsFile.Read("FUNERALCRM_FIREBASE_PROJECT_ID");

        IOrdersRemoteSource remote = string.IsNullOrWhiteSpace(projectId)
            ? new MissingOrdersRemoteSource()
            : new FirestoreOrdersSource(
                _httpClient,
                new FirestoreProfileOptions(projectId, Tenant),
                contacts: CreateContactsSource(projectId));

        // This is the same path as AppDataRoot\orders, written out by hand.
        var storeRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FuneralPro",
            "orders");

        return new OrdersCoordinator(
            remote,
            new JsonOrdersStore(storeRoot),
            grants: Grants);
    }

    public OrderDetailsCoordinator CreateOrderDetailsCoordinator()
    {
        var projectId = AppSettingsFile.Read("FUNERALCRM_FIREBASE_PROJECT_ID");

        // The order details source also gets the contacts source, built only in the non-blank
        // branch.
        IOrderDetailsRemoteSource remote = string.IsNullOrWhiteSpace(projectId)
            ? new MissingOrderDetailsRemoteSource()
            : new FirestoreOrderDetailsSource(
                _httpClient,
                new FirestoreProfileOptions(projectId, Tenant),
                contacts: CreateContactsSource(projectId));

        var storeRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FuneralPro",
            "orders");

        return new OrderDetailsCoordinator(
            remote,
            new JsonOrderDetailsStore(storeRoot),
            Grants);
    }

    public CatalogEditCoordinator CreateCatalogEditCoordinator()
    {
        var projectId = AppSettingsFile.Read("FUNERALCRM_FIREBASE_PROJECT_ID");
        // The cover storage exists only when there is a project id. Its base URL falls back to
        // VpsCoverStorage.DefaultBaseUrl only when FUNERALCRM_FILES_URL reads as null; an empty or
        // blank value is passed on as is.
        ICatalogWriter remote = string.IsNullOrWhiteSpace(projectId)
            ? new MissingCatalogWriter()
            : new FirestoreCatalogWriter(
                _httpClient,
                new FirestoreProfileOptions(projectId, Tenant));

        // Обложки хранятся на VPS.
        var cover = string.IsNullOrWhiteSpace(projectId)
            ? null
            : new VpsCoverStorage(
                _httpClient,
                AppSettingsFile.Read("FUNERALCRM_FILES_URL")
                ?? VpsCoverStorage.DefaultBaseUrl);

        // coverWriter is the remote writer when it also implements ICoverWriter, and null
        // otherwise. MissingCatalogWriter does not implement it, so the stub branch passes null
        // for both cover arguments.
        return new CatalogEditCoordinator(
            remote,
            coverStorage: cover,
            coverWriter: remote as ICoverWriter);
    }

    /// <summary>
    /// Recordings are downloaded over the shared HttpClient, with no configuration check.
    /// </summary>
    public IRecordingDownloader CreateRecordingDownloader() =>
        new HttpRecordingDownloader(_httpClient);

    /// <summary>
    /// No stub is chosen here: a null project id becomes an empty string and the Firestore
    /// attachments source is built anyway. Files go to the same VPS base URL as catalog covers,
    /// with the same null-only fallback.
    /// </summary>
    public AttachmentsCoordinator CreateAttachmentsCoordinator() =>
        new(
            new FirestoreAttachmentsSource(
                _httpClient,
                new FirestoreProfileOptions(
                    AppSettingsFile.Read("FUNERALCRM_FIREBASE_PROJECT_ID") ?? string.Empty,
                    Tenant)),
            new VpsAttachmentStorage(
                _httpClient,
                AppSettingsFile.Read("FUNERALCRM_FILES_URL")
                ?? VpsCoverStorage.DefaultBaseUrl),
            _ids);

    /// <summary>
    /// Every call makes a new coordinator. The token store, outbox and id factory it receives are
    /// the shared ones.
    /// </summary>
    public TelegramCoordinator CreateTelegramCoordinator()
    {
        var projectId = AppSettingsFile.Read("FUNERALCRM_FIREBASE_PROJECT_ID");
        ITelegramSettingsSource remote = string.IsNullOrWhiteSpace(projectId)
            ? new MissingTelegramSettingsSource()
            : new FirestoreTelegramSettingsSource(
                _httpClient,
                new FirestoreProfileOptions(projectId, Tenant));
        return new TelegramCoordinator(remote, _telegramTokens, Outbox, _ids);
    }

    public CallLogCoordinator CreateCallLogCoordinator()
    {
        var projectId = AppSettingsFile.Read("FUNERALCRM_FIREBASE_PROJECT_ID");
        // Without a project id, the call log stub faults all three queries.
        var remote = string.IsNullOrWhiteSpace(projectId)
            ? (ICallLogSource)new MissingCallLogSource()
            : new FirestoreCallLogSource(
                _httpClient, new FirestoreProfileOptions(projectId, Tenant));
        return new CallLogCoordinator(remote);
    }

    public AtsSettingsCoordinator CreateAtsSettingsCoordinator()
    {
        var projectId = AppSettingsFile.Read("FUNERALCRM_FIREBASE_PROJECT_ID");
        var remote = string.IsNullOrWhiteSpace(projectId)
            ? (IAtsSettingsSource)new MissingAtsSettingsSource()
            : new FirestoreAtsSettingsSource(
                _httpClient, new FirestoreProfileOptions(projectId, Tenant));
        // The ATS health probe is built on the shared HttpClient whichever settings source is
        // chosen.
        return new AtsSettingsCoordinator(remote, new HttpAtsHealthProbe(_httpClient));
    }

    public WhisperCoordinator CreateWhisperCoordinator()
    {
        var projectId = AppSettingsFile.Read("FUNERALCRM_FIREBASE_PROJECT_ID");
        // The Whisper stub faults every read and write, including the trigger phrase operations.
        var remote = string.IsNullOrWhiteSpace(projectId)
            ? (IWhisperSource)new MissingWhisperSource()
            : new FirestoreWhisperSource(
                _httpClient, new FirestoreProfileOptions(projectId, Tenant));
        return new WhisperCoordinator(remote);
    }

    public AnalyticsCoordinator CreateAnalyticsCoordinator()
    {
        var projectId = AppSettingsFile.Read("FUNERALCRM_FIREBASE_PROJECT_ID");
        var remote = string.IsNullOrWhiteSpace(projectId)
            ? (ICallLogSource)new MissingCallLogSource()
            : new FirestoreCallLogSource(
                _httpClient, new FirestoreProfileOptions(projectId, Tenant));
        // Analytics reuses the call log source type and adds a new orders coordinator plus the
        // Requests singleton.
        return new AnalyticsCoordinator(remote, CreateOrdersCoordinator(), Requests);
    }

    /// <summary>
    /// Contacts and review links both read through CreateCompanySettingsSource, so each call gets
    /// its own source instance.
    /// </summary>
    public CompanyContactsCoordinator CreateCompanyContactsCoordinator() =>
        new(CreateCompanySettingsSource());

    /// <summary>
    /// Review links also get a new cemeteries coordinator built for this call.
    /// </summary>
    public ReviewLinksCoordinator CreateReviewLinksCoordinator() =>
        new(CreateCompanySettingsSource(), CreateCemeteriesCoordinator());

    /// <summary>
    /// The stub chosen for a blank project id implements the contacts and review-link interfaces as
    /// well, so it fails the same way in every role.
    /// </summary>
    private ICompanySettingsSource CreateCompanySettingsSource()
    {
        var projectId = AppSettingsFile.Read("FUNERALCRM_FIREBASE_PROJECT_ID");

        return string.IsNullOrWhiteSpace(projectId)
            ? new MissingCompanySettingsSource()
            : new FirestoreCompanySettingsSource(
                _httpClient,
                new FirestoreProfileOptions(projectId, Tenant));
    }

    public AssignmentsCoordinator CreateAssignmentsCoordinator()
    {
        var projectId = AppSettingsFile.Read("FUNERALCRM_FIREBASE_PROJECT_ID");
        if (string.IsNullOrWhiteSpace(projectId))
        {
            var missing = new MissingAssignmentsSource();
            // One stub object fills the three source roles. The fourth argument, the salary
            // source, is null when there is no project id.
            return new AssignmentsCoordinator(missing, missing, missing, null);
        }
        var firestore = new FirestoreAssignmentsSource(
            _httpClient, new FirestoreProfileOptions(projectId, Tenant));
        // One Firestore object fills the three roles here. The salary source is a separate
        // FirestoreSalarySource with its own options instance.
        return new AssignmentsCoordinator(
            firestore, firestore, firestore,
            new FirestoreSalarySource(
                _httpClient, new FirestoreProfileOptions(projectId, Tenant)));
    }

    public KnowledgeCoordinator CreateKnowledgeCoordinator()
    {
        var projectId = AppSettingsFile.Read("FUNERALCRM_FIREBASE_PROJECT_ID");

        IKnowledgeRemoteSource remote = string.IsNullOrWhiteSpace(projectId)
            ? new MissingKnowledgeSource()
            : new FirestoreKnowledgeSource(
                _httpClient,
                new FirestoreProfileOptions(projectId, Tenant));

        // Knowledge keeps a JSON store in the knowledge folder with either remote.
        return new KnowledgeCoordinator(
            remote,
            new FuneralCRM.Persistence.Knowledge.JsonKnowledgeStore(
                Path.Combine(AppDataRoot, "knowledge")));
    }

    public SizeGroupsCoordinator CreateSizeGroupsCoordinator()
    {
        var projectId = AppSettingsFile.Read("FUNERALCRM_FIREBASE_PROJECT_ID");
        ISizeGroupsSource remote = string.IsNullOrWhiteSpace(projectId)
            ? new MissingSizeGroupsSource()
            : new FirestoreSizeGroupsSource(
                _httpClient,
                new FirestoreProfileOptions(projectId, Tenant));
        // Size groups have no local store; the coordinator gets only the remote source or the
        // stub.
        return new SizeGroupsCoordinator(remote);
    }

    public CatalogCoordinator CreateCatalogCoordinator()
    {
        var projectId = AppSettingsFile.Read("FUNERALCRM_FIREBASE_PROJECT_ID");

        ICatalogRemoteSource remote = string.IsNullOrWhiteSpace(projectId)
            ? new MissingCatalogRemoteSource()
            : new FirestoreCatalogSource(
                _httpClient,
                new FirestoreProfileOptions(projectId, Tenant));

        // Resolves to AppDataRoot\catalog, written out by hand.
        var storeRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FuneralPro",
            "catalog");

        return new CatalogCoordinator(
            remote,
            new JsonCatalogStore(storeRoot));
    }

    public ProductImagesCoordinator CreateProductImagesCoordinator()
    {
        var projectId = AppSettingsFile.Read("FUNERALCRM_FIREBASE_PROJECT_ID");
        // Without a project id, the images source succeeds with an empty list instead of faulting,
        // so the images coordinator sees no error.
        IProductImagesSource remote = string.IsNullOrWhiteSpace(projectId)
            ? new EmptyProductImagesSource()
            : new FirestoreProductImagesSource(
                _httpClient,
                new FirestoreProfileOptions(projectId, Tenant));
        return new ProductImagesCoordinator(remote);
    }

    /// <summary>
    /// Each call returns a new store, always on the dashboard folder.
    /// </summary>
    private IHomeDashboardStore CreateHomeDashboardStore() =>
        new JsonHomeDashboardStore(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FuneralPro",
            "dashboard"));

    /// <summary>
    /// The post-login tasks are listed in this order: persist the auth session, then the outbox
    /// dispatcher. Each call builds a new bootstrap with its own diagnostics failure sink.
    /// </summary>
    private IPostLoginBootstrap CreateBootstrap() =>
        new PostLoginBootstrap(
            new IPostLoginTask[]
            {
                new AuthSessionPersistenceTask(_sessionStore),
                OutboxDispatcher
            },
            new DiagnosticsFailureSink());

    private sealed class EmptyProductImagesSource : IProductImagesSource
    {
        /// <summary>
        /// Ignores the session and product id and completes with a shared empty array.
        /// </summary>
        public Task<IReadOnlyList<ProductImage>> LoadAsync(
            AuthSession session, long productId, CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyList<ProductImage>>(Array.Empty<ProductImage>());
    }

    private sealed class DiagnosticsFailureSink : IBackgroundFailureSink
    {
        /// <summary>
        /// Only the operation name and the exception type name are logged; the message and stack
        /// trace are left out.
        /// </summary>
        public void Report(string operation, Exception exception) =>
            UiDiagnostics.Write(
                $"Background operation '{operation}' failed: {exception.GetType().Name}");
    }

    /// <summary>
    /// A missing configuration is reported as transient, so callers treat it like being
    /// offline rather than like a rejected token.
    /// </summary>
    private sealed class MissingConfigurationTokenRefreshService
        : FuneralCRM.Application.Authentication.ITokenRefreshService
    {
        public Task<TokenRefreshResult> RefreshAsync(
            string refreshToken,
            CancellationToken cancellationToken) =>
            Task.FromException<TokenRefreshResult>(
                new TokenRefreshException(TokenRefreshFailure.Transient));
    }

    /// <summary>
    /// Like every faulting stub below, this returns an already faulted task rather than throwing.
    /// The error therefore surfaces where the caller awaits, not at the call itself.
    /// </summary>
    private sealed class MissingHomeDashboardRemoteSource
        : IHomeDashboardRemoteSource
    {
        public Task<FuneralCRM.Domain.Home.HomeDashboardSnapshot> DownloadAsync(
            AuthSession session,
            CancellationToken cancellationToken) =>
            Task.FromException<FuneralCRM.Domain.Home.HomeDashboardSnapshot>(
                new InvalidOperationException(
                    "Firebase configuration is missing."));
    }

    /// <summary>
    /// Reports no supported operation types and faults any send.
    /// </summary>
    private sealed class MissingOutboxSender : IOutboxSender
    {
        public IReadOnlyCollection<string> SupportedTypes { get; } = Array.Empty<string>();

        public Task SendAsync(
            AuthSession session,
            OutboxOperation operation,
            CancellationToken cancellationToken) =>
            Task.FromException(
                new InvalidOperationException(
                    "Firebase configuration is missing."));
    }

    private sealed class MissingCatalogRemoteSource : ICatalogRemoteSource
    {
        public Task<CatalogSnapshot> DownloadAsync(
            AuthSession session,
            CancellationToken cancellationToken) =>
            Task.FromException<CatalogSnapshot>(
                new InvalidOperationException(
                    "Firebase configuration is missing."));
    }

    /// <summary>
    /// The orders download always faults, so the coordinator can only work from its local store.
    /// </summary>
    private sealed class MissingOrdersRemoteSource : IOrdersRemoteSource
    {
        public Task<OrdersSnapshot> DownloadAsync(
            AuthSession session,
            CancellationToken cancellationToken) =>
            Task.FromException<OrdersSnapshot>(
                new InvalidOperationException(
                    "Firebase configuration is missing."));
    }

    private sealed class MissingTasksRemoteSource : ITasksRemoteSource
    {
        public Task<FuneralCRM.Domain.Tasks.TasksSnapshot> DownloadAsync(
            AuthSession session,
            CancellationToken cancellationToken) =>
            Task.FromException<FuneralCRM.Domain.Tasks.TasksSnapshot>(
                new InvalidOperationException(
                    "Firebase configuration is missing."));
    }

    private sealed class MissingOrderDetailsRemoteSource
        : IOrderDetailsRemoteSource
    {
        /// <summary>
        /// The order id is ignored; every request faults.
        /// </summary>
        public Task<OrderDetailsSnapshot> DownloadAsync(
            AuthSession session,
            long orderId,
            CancellationToken cancellationToken) =>
            Task.FromException<OrderDetailsSnapshot>(
                new InvalidOperationException(
                    "Firebase configuration is missing."));
    }

    private sealed class MissingConfigurationTenantLoginService
        : ITenantLoginService
    {
        /// <summary>
        /// The unp and id token are ignored; tenant resolution always faults.
        /// </summary>
        public Task<TenantLoginResult> ResolveAsync(
            string unp,
            string idToken,
            CancellationToken cancellationToken) =>
            Task.FromException<TenantLoginResult>(
                new InvalidOperationException(
                    "Firebase configuration is missing."));
    }

    private sealed class MissingConfigurationAuthenticationService
        : IAuthenticationService
    {
        /// <summary>
        /// Used when the API key or project id is blank. It faults for any email and password.
        /// </summary>
        public Task<FuneralCRM.Contracts.Authentication.FirebasePasswordSignInResponse>
            SignInAsync(
                string email,
                string password,
                CancellationToken cancellationToken) =>
            Task.FromException<FuneralCRM.Contracts.Authentication.FirebasePasswordSignInResponse>(
                new InvalidOperationException(
                    "Firebase configuration is missing."));
    }

    /// <summary>
    /// From here on the stubs carry a Russian message text instead of the English one above, and
    /// they still use InvalidOperationException.
    /// </summary>
    private sealed class MissingTelegramSettingsSource : ITelegramSettingsSource
    {
        public Task<FuneralCRM.Domain.Telegram.TelegramSettings> LoadAsync(
            AuthSession session,
            CancellationToken cancellationToken) =>
            Task.FromException<FuneralCRM.Domain.Telegram.TelegramSettings>(
                new InvalidOperationException("Проект Firebase не настроен."));

        public Task SaveAsync(
            AuthSession session,
            FuneralCRM.Domain.Telegram.TelegramSettings settings,
            CancellationToken cancellationToken) =>
            Task.FromException(new InvalidOperationException("Проект Firebase не настроен."));
    }

    private sealed class MissingCallLogSource : ICallLogSource
    {
        /// <summary>
        /// All three call log queries fault, whatever limit, order id or transcript id is asked
        /// for.
        /// </summary>
        public Task<IReadOnlyList<FuneralCRM.Domain.Ats.CallRecord>> RecentAsync(
            AuthSession session,
            int limit,
            CancellationToken cancellationToken) =>
            Task.FromException<IReadOnlyList<FuneralCRM.Domain.Ats.CallRecord>>(
                new InvalidOperationException("Проект Firebase не настроен."));

        public Task<IReadOnlyList<FuneralCRM.Domain.Ats.CallRecord>> OfOrderAsync(
            AuthSession session,
            long orderId,
            int limit,
            CancellationToken cancellationToken) =>
            Task.FromException<IReadOnlyList<FuneralCRM.Domain.Ats.CallRecord>>(
                new InvalidOperationException("Проект Firebase не настроен."));

        public Task<FuneralCRM.Domain.Ats.CallTranscript> TranscriptAsync(
            AuthSession session,
            string transcriptId,
            CancellationToken cancellationToken) =>
            Task.FromException<FuneralCRM.Domain.Ats.CallTranscript>(
                new InvalidOperationException("Проект Firebase не настроен."));
    }

    private sealed class MissingAtsSettingsSource : IAtsSettingsSource
    {
        /// <summary>
        /// Both load and save fault; the settings passed to SaveAsync are ignored.
        /// </summary>
        public Task<FuneralCRM.Domain.Ats.AtsSettings> LoadAsync(
            AuthSession session, CancellationToken cancellationToken) =>
            Task.FromException<FuneralCRM.Domain.Ats.AtsSettings>(
                new InvalidOperationException("Проект Firebase не настроен."));

        public Task SaveAsync(
            AuthSession session, FuneralCRM.Domain.Ats.AtsSettings settings,
            CancellationToken cancellationToken) =>
            Task.FromException(new InvalidOperationException("Проект Firebase не настроен."));
    }

    private sealed class MissingWhisperSource : IWhisperSource
    {
        public Task<FuneralCRM.Domain.Ats.WhisperSettings> LoadAsync(
            AuthSession session, CancellationToken cancellationToken) =>
            Task.FromException<FuneralCRM.Domain.Ats.WhisperSettings>(
                new InvalidOperationException("Проект Firebase не настроен."));

        /// <summary>
        /// The plain-Task members share NotConfigured, while the typed results build their faulted
        /// task inline.
        /// </summary>
        public Task SaveAsync(
            AuthSession session, FuneralCRM.Domain.Ats.WhisperSettings settings,
            CancellationToken cancellationToken) => NotConfigured();

        public Task<IReadOnlyList<FuneralCRM.Domain.Ats.TriggerPhrase>> TriggersAsync(
            AuthSession session, CancellationToken cancellationToken) =>
            Task.FromException<IReadOnlyList<FuneralCRM.Domain.Ats.TriggerPhrase>>(
                new InvalidOperationException("Проект Firebase не настроен."));

        public Task<string> AddTriggerAsync(
            AuthSession session, string word,
            FuneralCRM.Domain.Ats.TriggerSeverity severity,
            CancellationToken cancellationToken) =>
            Task.FromException<string>(
                new InvalidOperationException("Проект Firebase не настроен."));

        public Task DeleteTriggerAsync(
            AuthSession session, string id, CancellationToken cancellationToken) =>
            NotConfigured();

        public Task<IReadOnlyList<FuneralCRM.Domain.Ats.TriggerAlert>> AlertsAsync(
            AuthSession session, int limit, CancellationToken cancellationToken) =>
            Task.FromException<IReadOnlyList<FuneralCRM.Domain.Ats.TriggerAlert>>(
                new InvalidOperationException("Проект Firebase не настроен."));

        private static Task NotConfigured() =>
            Task.FromException(new InvalidOperationException("Проект Firebase не настроен."));
    }

    private sealed class MissingCompanySettingsSource
        : ICompanySettingsSource, ICompanyContactsSource, IReviewLinksSource
    {
        /// <summary>
        /// CompanyContacts load and save, review config and links all fault with the same message.
        /// </summary>
        public Task<FuneralCRM.Domain.Company.CompanyContacts> LoadAsync(
            AuthSession session,
            CancellationToken cancellationToken) =>
            Task.FromException<FuneralCRM.Domain.Company.CompanyContacts>(
                new InvalidOperationException("Проект Firebase не настроен."));

        public Task SaveAsync(
            AuthSession session,
            FuneralCRM.Domain.Company.CompanyContacts contacts,
            CancellationToken cancellationToken) => NotConfigured();

        public Task<FuneralCRM.Domain.Company.ReviewRequestConfig> LoadConfigAsync(
            AuthSession session, CancellationToken cancellationToken) =>
            Task.FromException<FuneralCRM.Domain.Company.ReviewRequestConfig>(
                new InvalidOperationException("Проект Firebase не настроен."));

        public Task<IReadOnlyList<FuneralCRM.Domain.Company.ReviewLinks>> LoadLinksAsync(
            AuthSession session, CancellationToken cancellationToken) =>
            Task.FromException<IReadOnlyList<FuneralCRM.Domain.Company.ReviewLinks>>(
                new InvalidOperationException("Проект Firebase не настроен."));

        public Task SaveConfigAsync(
            AuthSession session, FuneralCRM.Domain.Company.ReviewRequestConfig config,
            CancellationToken cancellationToken) => NotConfigured();

        public Task SaveLinksAsync(
            AuthSession session, FuneralCRM.Domain.Company.ReviewLinks links,
            CancellationToken cancellationToken) => NotConfigured();

        private static Task NotConfigured() =>
            Task.FromException(new InvalidOperationException("Проект Firebase не настроен."));
    }

    private sealed class MissingKnowledgeSource : IKnowledgeRemoteSource
    {
        /// <summary>
        /// The download and every save or delete fault, whatever collection or id is given.
        /// </summary>
        public Task<FuneralCRM.Domain.Knowledge.KnowledgeSnapshot> DownloadAsync(
            AuthSession session,
            CancellationToken cancellationToken) =>
            Task.FromException<FuneralCRM.Domain.Knowledge.KnowledgeSnapshot>(
                new InvalidOperationException("Проект Firebase не настроен."));

        public Task SaveProgressAsync(
            AuthSession session,
            FuneralCRM.Domain.Knowledge.KbProgress progress,
            CancellationToken cancellationToken) => NotConfigured();

        public Task SaveCategoryAsync(
            AuthSession session,
            FuneralCRM.Domain.Knowledge.KbCategory category,
            CancellationToken cancellationToken) => NotConfigured();

        public Task SaveFolderAsync(
            AuthSession session,
            FuneralCRM.Domain.Knowledge.KbFolder folder,
            CancellationToken cancellationToken) => NotConfigured();

        public Task SaveArticleAsync(
            AuthSession session,
            FuneralCRM.Domain.Knowledge.KbArticle article,
            CancellationToken cancellationToken) => NotConfigured();

        public Task SaveQuestionAsync(
            AuthSession session,
            FuneralCRM.Domain.Knowledge.KbQuizQuestion question,
            CancellationToken cancellationToken) => NotConfigured();

        public Task DeleteAsync(
            AuthSession session,
            string collection,
            long id,
            CancellationToken cancellationToken) => NotConfigured();

        private static Task NotConfigured() =>
            Task.FromException(
                new InvalidOperationException("Проект Firebase не настроен."));
    }

    private sealed class MissingSizeGroupsSource : ISizeGroupsSource
    {
        /// <summary>
        /// Every size group read and write faults; the group id and size name are ignored.
        /// </summary>
        public Task<FuneralCRM.Domain.Catalog.SizeGroupsSnapshot> DownloadAsync(
            AuthSession session,
            CancellationToken cancellationToken) =>
            Task.FromException<FuneralCRM.Domain.Catalog.SizeGroupsSnapshot>(
                new InvalidOperationException("Проект Firebase не настроен."));

        public Task SaveGroupAsync(
            AuthSession session,
            FuneralCRM.Domain.Catalog.SizeGroup group,
            CancellationToken cancellationToken) => NotConfigured();

        public Task DeleteGroupAsync(
            AuthSession session,
            long groupId,
            CancellationToken cancellationToken) => NotConfigured();

        public Task SaveOptionAsync(
            AuthSession session,
            FuneralCRM.Domain.Catalog.SizeOption option,
            CancellationToken cancellationToken) => NotConfigured();

        public Task DeleteOptionAsync(
            AuthSession session,
            long groupId,
            string sizeName,
            CancellationToken cancellationToken) => NotConfigured();

        private static Task NotConfigured() =>
            Task.FromException(
                new InvalidOperationException("Проект Firebase не настроен."));
    }

    private sealed class MissingCatalogWriter : ICatalogWriter
    {
        /// <summary>
        /// NotConfigured&lt;long&gt; also serves the Task-returning deletes, because a
        /// Task&lt;long&gt; is a Task.
        /// </summary>
        public Task<long> SaveProductAsync(
            AuthSession session, FuneralCRM.Domain.Catalog.ProductDraft draft,
            CancellationToken cancellationToken) => NotConfigured<long>();

        public Task DeleteProductAsync(
            AuthSession session, long productId,
            CancellationToken cancellationToken) => NotConfigured<long>();

        public Task<long> SaveCategoryAsync(
            AuthSession session, FuneralCRM.Domain.Catalog.CategoryDraft draft,
            CancellationToken cancellationToken) => NotConfigured<long>();

        public Task<long> SaveSubcategoryAsync(
            AuthSession session, FuneralCRM.Domain.Catalog.SubcategoryDraft draft,
            CancellationToken cancellationToken) => NotConfigured<long>();

        public Task DeleteSubcategoryAsync(
            AuthSession session, long subcategoryId,
            CancellationToken cancellationToken) => NotConfigured<long>();

        private static Task<T> NotConfigured<T>() =>
            Task.FromException<T>(
                new InvalidOperationException("Проект Firebase не настроен."));
    }

    private sealed class MissingOrderItemsSource : IOrderItemsRemoteSource
    {
        /// <summary>
        /// The order ids are ignored and the download faults.
        /// </summary>
        public Task<IReadOnlyList<FuneralCRM.Domain.Dashboard.SoldItem>> DownloadAsync(
            AuthSession session, IReadOnlyList<long> orderIds,
            CancellationToken cancellationToken) =>
            Task.FromException<IReadOnlyList<FuneralCRM.Domain.Dashboard.SoldItem>>(
                new InvalidOperationException("Проект Firebase не настроен."));
    }

    /// <summary>
    /// IAssignmentsSource and ISalaryRecordWriter both declare DeleteAsync taking a long id, so
    /// each is implemented explicitly. The two public SaveAsync overloads differ only by parameter
    /// type.
    /// </summary>
    private sealed class MissingAssignmentsSource
        : IAssignmentsSource, IOrderSalarySource, ISalaryRecordWriter
    {
        public Task<IReadOnlyList<FuneralCRM.Domain.Salary.OrderAssignment>> OfOrderAsync(
            AuthSession session, long orderId, CancellationToken cancellationToken) =>
            NotConfigured<IReadOnlyList<FuneralCRM.Domain.Salary.OrderAssignment>>();

        public Task<IReadOnlyList<FuneralCRM.Domain.Salary.OrderAssignment>> OfStaffAsync(
            AuthSession session, string staffId, CancellationToken cancellationToken) =>
            NotConfigured<IReadOnlyList<FuneralCRM.Domain.Salary.OrderAssignment>>();

        /// <summary>
        /// NotConfigured&lt;object&gt; yields a faulted Task&lt;object&gt;, which can be returned
        /// where a plain Task is expected.
        /// </summary>
        public Task SaveAsync(
            AuthSession session,
            FuneralCRM.Domain.Salary.OrderAssignment assignment,
            CancellationToken cancellationToken) => NotConfigured<object>();

        Task IAssignmentsSource.DeleteAsync(
            AuthSession session, long assignmentId,
            CancellationToken cancellationToken) =>
            NotConfigured<object>();

        public Task<FuneralCRM.Domain.Salary.ProductSalaryTotals> TotalsAsync(
            AuthSession session, long orderId, CancellationToken cancellationToken) =>
            NotConfigured<FuneralCRM.Domain.Salary.ProductSalaryTotals>();

        /// <summary>
        /// The tuple is repeated without element names in the NotConfigured call; tuple names do
        /// not change the type.
        /// </summary>
        public Task<(long TotalPrice, DateTimeOffset? BurialAt)> OrderAsync(
            AuthSession session, long orderId, CancellationToken cancellationToken) =>
            NotConfigured<(long, DateTimeOffset?)>();

        public Task SaveAsync(
            AuthSession session,
            FuneralCRM.Domain.Salary.SalaryRecord record,
            CancellationToken cancellationToken) => NotConfigured<object>();

        Task ISalaryRecordWriter.DeleteAsync(
            AuthSession session, long recordId,
            CancellationToken cancellationToken) =>
            NotConfigured<object>();

        private static Task<T> NotConfigured<T>() =>
            Task.FromException<T>(new InvalidOperationException("Проект Firebase не настроен."));
    }

    private sealed class MissingSalaryRemoteSource : ISalaryRemoteSource
    {
        /// <summary>
        /// The salary download always faults.
        /// </summary>
        public Task<SalarySnapshot> DownloadAsync(
            AuthSession session,
            CancellationToken cancellationToken) =>
            Task.FromException<SalarySnapshot>(
                new InvalidOperationException(
                    "Проект Firebase не настроен."));
    }

    private sealed class MissingCemeteriesRemoteSource : ICemeteriesRemoteSource
    {
        public Task<FuneralCRM.Domain.Cemeteries.CemeteriesSnapshot> DownloadAsync(
            AuthSession session,
            CancellationToken cancellationToken) =>
            Task.FromException<FuneralCRM.Domain.Cemeteries.CemeteriesSnapshot>(
                new InvalidOperationException(
                    "Проект Firebase не настроен."));
    }

    private sealed class MissingCompanyAssetsSource
        : ICompanyAssetsRemoteSource
    {
        /// <summary>
        /// Read, download, upload and remove of company assets all fault; the content and timestamp
        /// passed to upload are ignored.
        /// </summary>
        public Task<FuneralCRM.Domain.Company.CompanyAssetsState> ReadStateAsync(
            AuthSession session,
            CancellationToken cancellationToken) =>
            Task.FromException<FuneralCRM.Domain.Company.CompanyAssetsState>(
                new InvalidOperationException(
                    "Проект Firebase не настроен."));

        public Task<byte[]> DownloadAsync(
            FuneralCRM.Domain.Company.CompanyAsset asset,
            AuthSession session,
            CancellationToken cancellationToken) =>
            Task.FromException<byte[]>(
                new InvalidOperationException(
                    "Проект Firebase не настроен."));

        public Task UploadAsync(
            FuneralCRM.Domain.Company.CompanyAsset asset,
            byte[] content,
            DateTimeOffset updatedAt,
            AuthSession session,
            CancellationToken cancellationToken) =>
            Task.FromException(
                new InvalidOperationException(
                    "Проект Firebase не настроен."));

        public Task RemoveAsync(
            FuneralCRM.Domain.Company.CompanyAsset asset,
            AuthSession session,
            CancellationToken cancellationToken) =>
            Task.FromException(
                new InvalidOperationException(
                    "Проект Firebase не настроен."));
    }

    private sealed class MissingDirectoryRemoteSource
        : IDirectoryRemoteSource
    {
        public Task<FuneralCRM.Domain.Directories.DirectorySnapshot> DownloadAsync(
            AuthSession session,
            CancellationToken cancellationToken) =>
            Task.FromException<FuneralCRM.Domain.Directories.DirectorySnapshot>(
                new InvalidOperationException(
                    "Проект Firebase не настроен."));
    }

    private sealed class MissingRequestsRemoteSource
        : FuneralCRM.Application.Dispatch.IRequestsRemoteSource
    {
        /// <summary>
        /// The requests download always faults.
        /// </summary>
        public Task<FuneralCRM.Domain.Dispatch.RequestsSnapshot> DownloadAsync(
            AuthSession session,
            CancellationToken cancellationToken) =>
            Task.FromException<FuneralCRM.Domain.Dispatch.RequestsSnapshot>(
                new InvalidOperationException(
                    "Проект Firebase не настроен."));
    }

    /// <summary>
    /// Returns a failed verification with Offline instead of throwing, so the admin gate
    /// reports it as a connection problem.
    /// </summary>
    private sealed class MissingAdminGateVerifier : IAdminGateVerifier
    {
        /// <summary>
        /// Completes successfully with a negative verification whatever password is given. The
        /// Offline kind lets the gate treat it as a connection problem.
        /// </summary>
        public Task<AdminGateVerification> VerifyAsync(
            AuthSession session,
            string password,
            CancellationToken cancellationToken) =>
            Task.FromResult(
                new AdminGateVerification(
                    false,
                    FailureKind: FuneralCRM.Domain.Security
                        .AdminGateFailure.Offline));
    }

    private sealed class MissingPermissionGrantsSource
        : IPermissionGrantsSource
    {
        /// <summary>
        /// The user's own grants complete as PermissionGrants.None without an error, while listing
        /// phone or finance grants faults as Offline.
        /// </summary>
        public Task<FuneralCRM.Domain.Security.PermissionGrants> LoadOwnAsync(
            AuthSession session,
            CancellationToken cancellationToken) =>
            Task.FromResult(FuneralCRM.Domain.Security.PermissionGrants.None);

        public Task<IReadOnlySet<string>> ListPhoneGrantsAsync(
            AuthSession session,
            CancellationToken cancellationToken) =>
            Task.FromException<IReadOnlySet<string>>(
                new PermissionAccessException(
                    PermissionAccessFailure.Offline));

        public Task<IReadOnlySet<string>> ListFinanceGrantsAsync(
            AuthSession session,
            CancellationToken cancellationToken) =>
            Task.FromException<IReadOnlySet<string>>(
                new PermissionAccessException(
                    PermissionAccessFailure.Offline));
    }

    private sealed class MissingPermissionGrantsWriter
        : IPermissionGrantsWriter
    {
        /// <summary>
        /// Both writes fault with an Offline PermissionAccessException, the same kind the
        /// grants-source stub uses.
        /// </summary>
        public Task SetPhoneAsync(
            AuthSession session,
            string targetUid,
            bool granted,
            CancellationToken cancellationToken) =>
            Task.FromException(
                new PermissionAccessException(
                    PermissionAccessFailure.Offline));

        public Task SetFinanceAsync(
            AuthSession session,
            string targetUid,
            bool granted,
            CancellationToken cancellationToken) =>
            Task.FromException(
                new PermissionAccessException(
                    PermissionAccessFailure.Offline));
    }

    private sealed class MissingStaffDirectorySource
        : IStaffDirectorySource
    {
        /// <summary>
        /// Faults with an Offline PermissionAccessException rather than InvalidOperationException,
        /// consistent with the other access-rights stubs.
        /// </summary>
        public Task<IReadOnlyList<FuneralCRM.Domain.Staff.StaffMember>>
            DownloadAsync(
                AuthSession session,
                CancellationToken cancellationToken) =>
            Task.FromException<IReadOnlyList<FuneralCRM.Domain.Staff.StaffMember>>(
                new PermissionAccessException(
                    PermissionAccessFailure.Offline));
    }

    private sealed class MissingConfigurationProfileService
        : IUserProfileService
    {
        /// <summary>
        /// Completes with a null profile for any user id and token, instead of faulting.
        /// </summary>
        public Task<UserProfileDocument?> GetAsync(
            string userId,
            string idToken,
            CancellationToken cancellationToken) =>
            Task.FromResult<UserProfileDocument?>(null);
    }
}
