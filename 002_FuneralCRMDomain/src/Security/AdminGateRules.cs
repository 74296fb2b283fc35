using System;

namespace FuneralCRM.Domain.Security;

/// <summary>
/// Состояние скрытого раздела администратора: открыт ли он и до какого момента (монотонные миллисекунды).
/// </summary>
public sealed record AdminGateState(bool Unlocked, long DeadlineMonotonicMs)
{
    public static AdminGateState Locked { get; } = new(false, 0);
}

/// <summary>
/// Rules for the time-limited admin unlock: window length, whether it is open, and refusal texts.
/// </summary>
public static class AdminGateRules
{
    /// <summary>Дефолт окна разблокировки, когда сервер не прислал unlockMinutes.</summary>
    public static readonly TimeSpan DefaultUnlock = TimeSpan.FromMinutes(30);

    /// <summary>Нижняя страховка от нулевого/отрицательного ответа API.</summary>
    public static readonly TimeSpan MinUnlock = TimeSpan.FromMinutes(1);

    /// <summary>Верхняя страховка: слишком длинный ответ API не должен жить на телефоне.</summary>
    public static readonly TimeSpan MaxUnlock = TimeSpan.FromHours(12);

    /// <summary><paramref name="minutesFromServer"/> из server contract; null → дефолт, неположительное → минимум.</summary>
    public static TimeSpan Normalize(int? minutesFromServer)
    {
        // Clamps the server value: null gives 30 min, 0 or negative gives 1 min, and 1000 gives 12
        // h. 45 stays 45.
        if (minutesFromServer is not { } minutes) return DefaultUnlock;
        if (minutes <= 0) return MinUnlock;
        var unlock = TimeSpan.FromMinutes(minutes);
        return unlock > MaxUnlock ? MaxUnlock : unlock;
    }

    /// <summary>
    /// Open only for Admin, an unlocked state and a strictly future deadline; at deadline == now it
    /// is already closed. Times must come from the same monotonic clock.
    /// </summary>
    public static bool IsOpen(UserRole role, AdminGateState state, long nowMonotonicMs)
    {
        ArgumentNullException.ThrowIfNull(state);
        return role == UserRole.Admin && state.Unlocked && state.DeadlineMonotonicMs > nowMonotonicMs;
    }

    /// <summary>
    /// Текст отказа на PIN-окне.
    /// </summary>
    public static string Message(AdminGateFailure failure) => failure switch
    {
        AdminGateFailure.WrongPassword => "Неверный пароль",
        AdminGateFailure.NotConfigured => "Скрытый раздел не настроен на сервере",
        AdminGateFailure.Forbidden => "Недостаточно прав",
        AdminGateFailure.Offline => "Нет связи с сервером. Скрытый раздел открывается только онлайн",
        _ => "Не удалось открыть скрытый раздел",
    };
}
