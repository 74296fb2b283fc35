namespace FuneralCRM.Application.CoreApi;

// Core team item: role/perms as sent by the server; permissionMode defaults to "legacy".
public sealed record CoreMember(string Uid, string Role, string[] Perms, bool IsActive, string Name, string Email,
    string? FirstName = null, string? LastName = null, string PermissionMode = "legacy")
{
    /// <summary>First and last name, falls back to the server-built name.</summary>
    public string DisplayName
    {
        get
        {
            // Blank or whitespace-only name parts are dropped, so "Ivan" with a null last name
            // gives "Ivan", not "Ivan ".
            var s = string.Join(' ', new[] { FirstName, LastName }.Where(x => !string.IsNullOrWhiteSpace(x)));
            return s.Length > 0 ? s : Name;
        }
    }
}

public sealed record CoreMemberList(CoreMember[] Members);

public sealed record CoreMemberInvite(string Code, string TenantId, string Role, string[] Perms, string PermissionMode, DateTimeOffset ExpiresAt);
// Staff roles, permission flags/labels and the mutation-outcome classification.
public static class CoreMemberPolicy
{
    // Single outcome-copy seam: an indeterminate outcome must never be presented as rejected.
    public const string UnknownMessage = "Результат изменения не подтверждён. Откройте раздел заново и проверьте сотрудников перед повтором. Приглашение могло быть создано.";
    public const string ConflictMessage = "Данные сотрудника изменил другой пользователь. Список обновлён — проверьте и повторите.";
    public const string DefaultInviteRole = "WORKER";
    public const string ChangeRightsTitle = "Изменить права?";
    // Single source of the mutation outcome copy for invite/assign/toggle/delete: anything not rejected or conflicting is Unknown.
    public static (CoreMemberMutationOutcome Outcome, string Text) MutationFailure(Exception error)
    {
        // A null error code falls into the permission branch, so a rejection without a code reads
        // as missing rights.
        var (outcome, msg) = CoreMutationFailure.Classify(error, code => code switch
        {
            "last_owner" => "Нельзя отключить последнего владельца.",
            "seat_limit" => "В подписке закончились свободные места.",
            "permission_denied" or "forbidden" or null => "Недостаточно прав. Обновите данные.",
            "invalid_email" => "Введите корректный email сотрудника.",
            _ => "Сервер отклонил изменение. Проверьте данные; изменение не выполнено."
        });
        // Only Rejected keeps the code-specific text; every other outcome gets the fixed Unknown
        // copy.
        return outcome switch
        {
            CoreMutationOutcome.Rejected => (CoreMemberMutationOutcome.Rejected, msg),
            CoreMutationOutcome.Conflict => (CoreMemberMutationOutcome.Conflict, ConflictMessage),
            _ => (CoreMemberMutationOutcome.Unknown, UnknownMessage)
        };
    }
    /// <summary>
    /// OWNER is not listed, so it is never offered or accepted as a grant target.
    /// </summary>
    public static readonly string[] Roles = ["ADMIN", "MANAGER", "AGENT", "EMPLOYEE", DefaultInviteRole];
    public static readonly string[] Keys = ["canSeeClientPhone", "canSeeFinancials", "canManageKb", "canUseAts",
        "canListenRecordings", "canEditSizeGroups", "canAssignWorkers", "canManageSalary", "canManageCatalog", "canManageStaff", "canManageBilling"];
    /// <summary>
    /// Labels are matched to Keys by index, so both arrays must keep the same length and order.
    /// </summary>
    public static readonly string[] Labels = ["Контакты клиентов", "Финансовые данные", "База знаний", "Телефония",
        "Записи звонков", "Размеры товаров", "Назначение сотрудников", "Расчёт зарплаты", "Управление каталогом", "Управление сотрудниками", "Управление подпиской"];
    // ADMIN holds every flag except canManageBilling; MANAGER also lacks canManageStaff.
    public static string[] Defaults(string role) => role switch
    {
        "OWNER" => [.. Keys],
        "ADMIN" => [.. Keys.Where(k => k != "canManageBilling")],
        "MANAGER" => [.. Keys.Where(k => k is not "canManageBilling" and not "canManageStaff")],
        "AGENT" or "EMPLOYEE" => ["canUseAts"],
        _ => []
    };

    // Core rank hierarchy used by every permission decision (worker<employee<agent<manager<admin<owner).
    public static int Rank(string role) => role switch
    {
        "OWNER" => 60,
        "ADMIN" => 50,
        "MANAGER" => 40,
        "AGENT" => 30,
        "EMPLOYEE" => 20,
        DefaultInviteRole => 10,
        _ => 0
    };

    /// <summary>
    /// AGENT and EMPLOYEE share one title; unknown roles are shown as their raw code.
    /// </summary>
    public static string Title(string role) => role switch
    {
        "OWNER" => "Владелец",
        "ADMIN" => "Администратор",
        "MANAGER" => "Менеджер",
        "AGENT" or "EMPLOYEE" => "Агент",
        DefaultInviteRole => "Рабочий",
        _ => role
    };

    /// <summary>Roles the caller may grant: those ranked at or below their own role. EMPLOYEE is offered only
    /// to a row that already carries it, or when AGENT is not grantable.</summary>
    public static string[] PickerRoles(string callerRole, string? current = null)
    {
        // An unknown caller role ranks 0, so the result is empty.
        var grantable = Roles.Where(r => Rank(r) <= Rank(callerRole)).ToArray();
        // For an ADMIN caller with current null, EMPLOYEE is dropped because AGENT is grantable;
        // with current "EMPLOYEE" it stays.
        return grantable.Where(r => r != "EMPLOYEE" || current == "EMPLOYEE" || !grantable.Contains("AGENT")).ToArray();
    }

    /// <summary>
    /// The email is trimmed before matching, so surrounding spaces pass, but it still needs one @
    /// and a dot after it.
    /// </summary>
    public static bool IsValidEmail(string? email)
        => email is not null && System.Text.RegularExpressions.Regex.IsMatch(email.Trim(), @"^[^\s@]+@[^\s@]+\.[^\s@]+$");

    /// <summary>
    /// The count is passed in by the caller rather than derived from member.Perms.
    /// </summary>
    public static string ChangeRightsMessage(CoreMember member, string role, int permissions)
        => $"{member.DisplayName}: роль «{Title(role)}», прав включено: {permissions}.";

    /// <summary>Fully-spelled Да/Нет pairs for the member detail (status chips are too short to read the flag names).</summary>
    public static (string Label, string Value)[] PermissionRows(CoreMember member)
        => Keys.Select((k, i) => (Labels[i], member.Perms.Contains(k) ? "Да" : "Нет")).ToArray();

    // Single source of the destructive-primary rule (roster card + member detail consume; a disable can strip its own access).
    public static string ToggleActiveAction(CoreMember member) => member.IsActive ? "Отключить" : "Активировать";
    public static string ToggleActiveTitle(CoreMember member) => member.IsActive ? "Отключить сотрудника?" : "Активировать сотрудника?";
    public static string ToggleActiveMessage(CoreMember member) => $"{member.DisplayName} · {member.Email}";
    /// <summary>
    /// Only disabling is destructive, since it removes access; activating never is.
    /// </summary>
    public static bool ToggleActiveIsDestructive(CoreMember member) => member.IsActive;

    /// <summary>
    /// Equal rank is allowed, so an ADMIN may edit another ADMIN, but an OWNER row is never
    /// editable.
    /// </summary>
    public static bool CanEdit(CoreOrganization caller, CoreMember member)
        => caller.Service.CanWrite && caller.Perms.Contains("canManageStaff") &&
           Rank(caller.Role) >= Rank(member.Role) && member.Role != "OWNER";

    // A grant must stay within the caller's own role rank and the flags the caller holds.
    public static void ValidateGrant(CoreOrganization caller, string role, string[] permissions)
    {
        // An unknown role or flag fails the same way as a rank or ownership breach, and an empty
        // permissions array passes the flag check.
        if (!caller.Service.CanWrite || !caller.Perms.Contains("canManageStaff") || !Roles.Contains(role) ||
            Rank(role) > Rank(caller.Role) ||
            permissions.Any(p => !Keys.Contains(p) || !caller.Perms.Contains(p)))
            throw new CoreApiException("permission_denied", 403);
    }
}
