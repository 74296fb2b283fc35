/*
 * Builds the Settings menu from a fixed table of row definitions, filtered by the person's role
 * and by whether the password gate is open. Build walks the section kinds in enum order, keeps
 * each section's rows that Visible allows, turns them into entries through Entry, and drops any
 * section left empty. CanOpen runs the same Visible test on a single item, so opening a row
 * directly follows the same rule as the menu. RequiresGate is the one place where the caller's
 * flag replaces the table's gate setting for the Access rights row. Subtitles for PIN and document
 * printing come from caller state; all other subtitles come from the table.
 */
using FuneralCRM.Domain.Documents;
using FuneralCRM.Domain.Security;

namespace FuneralCRM.Domain.Navigation;

/// <summary>A section of the Settings menu and the rows it contains.</summary>
public sealed record SettingsSectionView(
    SettingsSectionKind Kind,
    string Title,
    IReadOnlyList<SettingsEntry> Entries);

/// <summary>Decides which Settings rows a person sees.</summary>
/// <remarks>
/// <para>
/// Menu visibility is not security — every server endpoint must still authorise the
/// request itself. This only keeps the device from advertising functions the person
/// cannot use.
/// </para>
/// </remarks>
public static class SettingsSectionPolicy
{
    /// <summary>
    /// Whether the Access rights row waits for the password gate by default.
    /// </summary>
    public const bool AccessRightsRequiresGate = true;

    /// <summary>
    /// One menu row as laid out in the table; Implemented and Destructive are false unless a row
    /// sets them.
    /// </summary>
    private sealed record Definition(
        SettingsItem Item,
        SettingsSectionKind Section,
        string Title,
        string Subtitle,
        bool AdminOnly,
        bool RequiresGate,
        bool Implemented = false,
        bool Destructive = false);

    /// <summary>Menu layout.</summary>
    private static readonly Definition[] Definitions =
    [
        new(SettingsItem.Profile, SettingsSectionKind.Profile, "Мой профиль", "Данные и контакты", false, false, Implemented: true),
        new(SettingsItem.DeleteAccount, SettingsSectionKind.Profile, "Удалить аккаунт", "Безвозвратно, с подтверждением паролем", false, false, Implemented: true, Destructive: true),

        new(SettingsItem.Dashboard, SettingsSectionKind.AdminPanel, "Дашборд", "Ключевые показатели и отчёты", true, true, Implemented: true),
        new(SettingsItem.Analytics, SettingsSectionKind.AdminPanel, "Аналитика", "Воронка «звонок → заявка → заказ»", true, true, Implemented: true),

        new(SettingsItem.AccessRights, SettingsSectionKind.AdminPanel, "Доступ", "Сотрудники и роли", true, true, Implemented: true),

        new(SettingsItem.AtsSettings, SettingsSectionKind.Ats, "Настройки АТС", "Интеграция с GoIP и виртуальной АТС", true, true, Implemented: true),
        new(SettingsItem.CallLog, SettingsSectionKind.Ats, "Журнал звонков", "История входящих и исходящих звонков", true, true, Implemented: true),
        new(SettingsItem.RoutingRules, SettingsSectionKind.Ats, "Маршрутизация звонков", "Как сервер выбирает адресата", true, true, Implemented: true),
        new(SettingsItem.Whisper, SettingsSectionKind.Ats, "Транскрипция звонков", "Распознавание разговоров, оценки и триггеры", true, true, Implemented: true),

        new(SettingsItem.SalaryAdmin, SettingsSectionKind.Salary, "Зарплаты сотрудников", "Расчёт начислений и выплат", true, true, Implemented: true),
        new(SettingsItem.SalaryRates, SettingsSectionKind.Salary, "Базовые ставки", "Настройки ставок для расчёта зарплаты", true, true, Implemented: true),
        new(SettingsItem.StaffPayments, SettingsSectionKind.Salary, "Оплата сотрудников", "Правила оплаты по ролям и работам", true, true, Implemented: true),
        new(SettingsItem.WorkHistory, SettingsSectionKind.Salary, "История работы", "Работы сотрудников по заказам", true, true, Implemented: true),
        new(SettingsItem.Penalties, SettingsSectionKind.Salary, "Штрафы", "Управление штрафами сотрудников", true, true, Implemented: true),
        new(SettingsItem.Stock, SettingsSectionKind.Management, "Склад", "Остатки и история движений", true, false, Implemented: true),
        new(SettingsItem.Clients, SettingsSectionKind.Management, "Клиентская база", "Список клиентов, поиск, карточки", true, true, Implemented: true),
        new(SettingsItem.SizeGroups, SettingsSectionKind.Management, "Размерные группы", "Группы размеров и наценки для каталога", true, false, Implemented: true),
        new(SettingsItem.Deceased, SettingsSectionKind.Management, "Покойные", "Список, поиск, карточки", true, true, Implemented: true),
        new(SettingsItem.CompanyContacts, SettingsSectionKind.Management, "Контакты компании", "Телефоны и данные для документов", true, false, Implemented: true),
        new(SettingsItem.CompanyAssets, SettingsSectionKind.Management, "Подпись и печать", "Шаблоны и реквизиты", true, false, Implemented: true),

        new(SettingsItem.DocumentPrinting, SettingsSectionKind.Documents, "Печать документов", "Печать и подпись директора", false, false, Implemented: true),

        new(SettingsItem.Telegram, SettingsSectionKind.Integrations, "Telegram", "Уведомления и бот", true, true, Implemented: true),
        new(SettingsItem.Cemeteries, SettingsSectionKind.Integrations, "Кладбища", "Справочник кладбищ и районов", true, false, Implemented: true),
        new(SettingsItem.ReviewLinks, SettingsSectionKind.Integrations, "Запрос отзывов", "Ссылки и авто-SMS с просьбой об отзыве", true, false, Implemented: true),

        new(SettingsItem.Pin, SettingsSectionKind.Security, "Безопасность / PIN", "PIN-код выключен", false, false, Implemented: true),
        new(SettingsItem.PushNotifications, SettingsSectionKind.Legal, "Уведомления", "Отключить push целиком или по категориям", false, false, Implemented: true),
        new(SettingsItem.LegalInfo, SettingsSectionKind.Legal, "Правовая информация", "Политика, данные, лицензии, реквизиты, удаление аккаунта", false, false, Implemented: true),
        new(SettingsItem.Logout, SettingsSectionKind.Account, "Выйти", "Выход из аккаунта", false, false, Implemented: true, Destructive: true),
    ];

    /// <summary>
    /// The menu contains only the rows this account may open, grouped into sections
    /// in their fixed order with empty sections removed.
    /// </summary>
    public static IReadOnlyList<SettingsSectionView> Build(
        UserRole role,
        bool gateOpen,
        bool pinEnabled,
        bool accessRightsRequiresGate = AccessRightsRequiresGate,
        DocumentPrintSettings? documentPrinting = null)
    {
        // Only sections that end up with at least one row are added here.
        var sections = new List<SettingsSectionView>();

        // Enum.GetValues returns values ordered by their underlying numbers, so section order
        // follows the enum and not the table; within a section, Where keeps the table's row order.
        foreach (SettingsSectionKind kind in Enum.GetValues<SettingsSectionKind>())
        {
            // Example for an Employee with the gate closed: every row in AdminPanel, Ats, Salary,
            // Management and Integrations is admin-only, so those sections come out empty. Only
            // Profile, Documents, Security, Legal and Account keep rows.
            SettingsEntry[] entries = Definitions
                .Where(definition => definition.Section == kind)
                .Where(definition => Visible(definition, role, gateOpen, accessRightsRequiresGate))
                .Select(definition => Entry(definition, pinEnabled, accessRightsRequiresGate, documentPrinting))
                .ToArray();

            // Example for an Admin with the gate closed: all AdminPanel, Ats and Salary rows are
            // gated and are removed. Management still shows Stock, SizeGroups, CompanyContacts and
            // CompanyAssets, which are ungated.
            if (entries.Length > 0)
            {
                // The section heading comes from SectionTitle, not from the table.
                sections.Add(new SettingsSectionView(kind, SectionTitle(kind), entries));
            }
        }

        // The Profile row is neither admin-only nor gated, so the Profile section is present for
        // every role and the list is never empty.
        return sections;
    }

    /// <summary>
    /// Whether a row may be opened.
    /// </summary>
    public static bool CanOpen(
        SettingsItem item,
        UserRole role,
        bool gateOpen,
        bool accessRightsRequiresGate = AccessRightsRequiresGate)
    {
        // If the item has no row in the table, the result is null and CanOpen returns false.
        Definition? definition = Definitions.FirstOrDefault(candidate => candidate.Item == item);
        // This uses the same Visible test as Build, so a row hidden from the menu cannot be opened
        // by naming its item.
        return definition is not null && Visible(definition, role, gateOpen, accessRightsRequiresGate);
    }

    private static bool Visible(
        Definition definition,
        UserRole role,
        bool gateOpen,
        bool accessRightsRequiresGate)
    {
        // The role check runs before the gate check, so an open gate never reveals admin-only rows
        // to a non-admin.
        if (definition.AdminOnly && role != UserRole.Admin)
        {
            return false;
        }

        // Ungated rows show whatever the value of gateOpen; gated rows need it to be true.
        // Example: for an admin, Stock shows with the gate closed, and Access rights shows too
        // when accessRightsRequiresGate is false.
        return !RequiresGate(definition, accessRightsRequiresGate) || gateOpen;
    }

    /// <summary>
    /// For Access rights, the table's RequiresGate value is ignored and the caller's flag is used
    /// in its place, both for visibility and for the entry's flag.
    /// </summary>
    private static bool RequiresGate(Definition definition, bool accessRightsRequiresGate) =>
        definition.Item == SettingsItem.AccessRights
            ? accessRightsRequiresGate
            : definition.RequiresGate;

    /// <summary>
    /// The entry carries the effective gate requirement, not the raw table value, so the caller
    /// sees the Access rights override.
    /// </summary>
    private static SettingsEntry Entry(
        Definition definition,
        bool pinEnabled,
        bool accessRightsRequiresGate,
        DocumentPrintSettings? documentPrinting) =>
        new(
            definition.Item,
            definition.Title,
            Subtitle(definition, pinEnabled, documentPrinting),
            RequiresGate(definition, accessRightsRequiresGate),
            definition.Implemented,
            definition.Destructive);

    /// <summary>
    /// The PIN subtitle depends only on pinEnabled, so the table's PIN subtitle is never shown.
    /// Document printing falls back to DocumentPrintSettings.Default when no settings are passed.
    /// </summary>
    private static string Subtitle(
        Definition definition,
        bool pinEnabled,
        DocumentPrintSettings? printing) =>
        definition.Item switch
        {
            SettingsItem.Pin => pinEnabled ? "PIN-код включён" : "PIN-код выключен",
            SettingsItem.DocumentPrinting => (printing ?? DocumentPrintSettings.Default).Title,
            _ => definition.Subtitle,
        };

    /// <summary>
    /// The default arm covers Account and any section kind not listed above.
    /// </summary>
    private static string SectionTitle(SettingsSectionKind kind) => kind switch
    {
        SettingsSectionKind.Profile => "Профиль",
        SettingsSectionKind.AdminPanel => "Админ-панель",
        SettingsSectionKind.Ats => "АТС",
        SettingsSectionKind.Salary => "Зарплаты",
        SettingsSectionKind.Management => "Управление",
        SettingsSectionKind.Documents => "Документы",
        SettingsSectionKind.Integrations => "Интеграции",
        SettingsSectionKind.Security => "Безопасность",
        SettingsSectionKind.Legal => "Уведомления и право",
        _ => "Аккаунт",
    };
}
