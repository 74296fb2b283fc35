namespace FuneralCRM.Domain.Navigation;

/// <summary>
/// Identifies a whole settings section (left-rail entry).
/// </summary>
public enum SettingsSectionKind
{
    Profile,
    AdminPanel,
    Ats,
    Salary,
    Management,
    Documents,
    Integrations,
    Security,
    Legal,
    Account
}

/// <summary>
/// Identifies each settings leaf page / action. The numbering is frozen;
/// append new items at the end and never reorder or renumber.
/// </summary>
public enum SettingsItem
{
    // Профиль
    Profile = 0,
    /// <summary>
    /// Grouped by the section headings above; numbers continue across groups, so a new item goes
    /// after LegalInfo, not into its group.
    /// </summary>
    Dashboard = 1,
    AccessRights = 2,

    // Админ-панель
    AtsSettings = 3,
    CallLog = 4,
    RoutingRules = 5,
    Whisper = 6,

    // Зарплата
    SalaryAdmin = 7,
    SalaryRates = 8,
    StaffPayments = 9,
    WorkHistory = 10,
    Penalties = 11,

    // Управление
    Stock = 12,
    Clients = 13,
    SizeGroups = 14,
    Deceased = 15,
    CompanyContacts = 16,
    CompanyAssets = 17,

    // Документы
    DocumentPrinting = 18,
    Analytics = 19,

    // Интеграции
    Telegram = 20,
    Cemeteries = 21,
    ReviewLinks = 22,

    // Безопасность
    Pin = 23,

    // Аккаунт
    Logout = 24,
    /// <summary>
    /// PushNotifications and LegalInfo follow DeleteAccount because they were appended after the
    /// freeze.
    /// </summary>
    DeleteAccount = 25,
    PushNotifications = 26,
    LegalInfo = 27,

    // Names the shell and the settings page use for the items above.
    Messenger = Telegram,
    LegalContacts = CompanyContacts,
    DocumentPrintSettings = DocumentPrinting,
    PinSettings = Pin,
    CallRouting = RoutingRules,
    WhisperSettings = Whisper,
    Salary = SalaryAdmin,
    StaffPaymentSettings = StaffPayments,
    PushPreferences = PushNotifications,
    DeleteAccountInfo = LegalInfo,
}

/// <summary>
/// Identifies a shell destination reachable by deep route. These values are frozen;
/// append only, never reorder or renumber.
/// </summary>
public enum ShellDeepRoute
{
    // ---- Top-level tabs / standalone top-level pages ----
    Tasks = 0,
    /// <summary>
    /// Numbering runs across all groups; a new route takes the next free number, currently 45,
    /// whatever group it belongs to.
    /// </summary>
    Stock = 1,
    // Начало tab pushes
    Profile = 2,
    AccessRights = 3,
    TaskEditor = 4,
    Dispatch = 5,
    Clients = 6,
    Deceased = 7,
    CompanyAssets = 8,
    Cemeteries = 9,
    Checkout = 10,
    Salary = 11,
    SalaryRates = 12,
    SalaryStaff = 13,
    Penalties = 14,
    WorkHistory = 15,
    Dashboard = 16,

    // Каталог tab pushes
    ProductCard = 17,
    ProductEditor = 18,
    CategoryEditor = 19,
    SizeGroups = 20,
    Knowledge = 21,
    KnowledgeContacts = 22,
    KnowledgeAdmin = 23,
    KnowledgeFolder = 24,
    Telegram = 25,
    TelegramSettings = 26,
    TelegramOutbox = 27,
    CompanyContacts = 28,
    ReviewLinks = 29,
    PinSettings = 30,
    DocumentPrinting = 31,

    // Admin sub-pages
    Ats = 32,
    AtsRouting = 33,
    CallLog = 34,
    OrderCallLog = 35,
    Whisper = 36,
    TriggerAlerts = 37,
    Analytics = 38,
    Lock = 39,

    // ---- Deep-only viewer routes ----
    OrderWorkers = 40,
    Report = 41,
    Document = 42,
    OrderFiles = 43,
    ContractAttachmentsList = 44,

    // Route names the shell reads for the destinations above.
    StockAlerts = Stock,
    SettingsProfile = Profile,
    SettingsAccessRights = AccessRights,
    TaskAdd = TaskEditor,
    CheckoutAdd = Checkout,
    StaffPaymentSettings = SalaryStaff,
    ProductAdd = ProductEditor,
    CategoryEdit = CategoryEditor,
    Size = SizeGroups,
    LegalContacts = CompanyContacts,
    DocumentPrintSettings = DocumentPrinting,
    AtsSettings = Ats,
    CallRouting = AtsRouting,
    WhisperSettings = Whisper,
    PinLock = Lock,
    OrderAssignment = OrderWorkers,
    ReportPreview = Report,
    DocumentPreview = Document,
    OrderDocuments = OrderFiles,
    ContractAttachmentsPicker = OrderFiles,
}

/// <summary>
/// Identifies each bottom-tab top-level destination by its frozen index in the
/// shell's tab list. Append only; never renumber.
/// </summary>
public enum ShellTab
{
    /// <summary>
    /// Each value is the position in the tab list, so the tab list must keep this order.
    /// </summary>
    Home = 0,
    Orders = 1,
    Catalog = 2,
    Cart = 3,
    Outbox = 4,
    Settings = 5,
}
