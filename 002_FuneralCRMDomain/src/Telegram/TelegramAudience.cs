namespace FuneralCRM.Domain.Telegram;

/// <summary>
/// Аудитории уведомлений Telegram. Код адресует настройки конкретной конечной группе.
/// </summary>
public static class TelegramAudience
{
    /// <summary>Администраторы.</summary>
    public const string Admins = "ADMINS";
    /// <summary>Менеджеры.</summary>
    public const string Managers = "MANAGERS";
    /// <summary>Бригада.</summary>
    public const string Crew = "CREW";
    /// <summary>Склад.</summary>
    public const string Warehouse = "WAREHOUSE";

    /// <summary>Русский заголовок аудитории для экрана маршрутизации.</summary>
    public static string Title(string audience) => audience switch
    {
        Crew => "Бригада",
        Managers => "Менеджеры",
        Warehouse => "Склад",
        _ => "Администраторы"
    };
}
