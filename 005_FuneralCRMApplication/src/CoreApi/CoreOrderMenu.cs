namespace FuneralCRM.Application.CoreApi;

/// <summary>Пункты верхнего меню карточки заказа: подписи, состав по правам и разделители.</summary>
public static class CoreOrderMenu
{
    /// <summary>Мягкое удаление заказов выключено.</summary>
    public const bool OrderSoftDelete = false;

    /// <summary>
    /// Any item not listed above falls to the delete label.
    /// </summary>
    public static string Label(CoreOrderMenuItem item) => item switch
    {
        CoreOrderMenuItem.Complete => "Завершить заказ",
        CoreOrderMenuItem.Tasks => "Задачи",
        CoreOrderMenuItem.MakeActive => "Сделать активным",
        CoreOrderMenuItem.ClearActive => "Снять из активных",
        _ => "Удалить заказ…",
    };

    /// <summary>Пункты для карточки по правам. <see cref="CoreOrderMenuItem.MakeActive"/>/<see cref="CoreOrderMenuItem.ClearActive"/> — только если <paramref name="isActive"/> не <c>null</c>.</summary>
    public static IReadOnlyList<CoreOrderMenuItem> Items(bool canComplete, bool canTasks, bool canDelete, bool? isActive = null)
    {
        // The order of the adds sets the menu order: complete, tasks, active toggle, delete.
        // DividerBefore relies on the toggle and delete coming last.
        var items = new List<CoreOrderMenuItem>();
        if (canComplete) items.Add(CoreOrderMenuItem.Complete);
        if (canTasks) items.Add(CoreOrderMenuItem.Tasks);
        // True offers ClearActive and false offers MakeActive. Null leaves the toggle out
        // entirely, even when other rights allow it.
        if (isActive is not null) items.Add(isActive.Value ? CoreOrderMenuItem.ClearActive : CoreOrderMenuItem.MakeActive);
        if (canDelete) items.Add(CoreOrderMenuItem.Delete);
        return items;
    }

    /// <summary>Разделитель перед пунктами активного заказа и удаления.</summary>
    public static bool DividerBefore(CoreOrderMenuItem item) => item is CoreOrderMenuItem.MakeActive or CoreOrderMenuItem.ClearActive or CoreOrderMenuItem.Delete;

    /// <summary>Управлять активным заказом можно только у незавершённого заказа и при праве подтверждения, завершения или правки.</summary>
    public static bool CanManageActive(string status, bool canConfirm, bool canComplete, bool canEdit)
        => !string.Equals(status?.Trim(), "DONE", StringComparison.OrdinalIgnoreCase) && (canConfirm || canComplete || canEdit);

    /// <summary>Удаление заказа — только владельцу или администратору, при праве записи и включённом флаге.</summary>
    public static bool CanDelete(string serverRole, bool canWrite, bool flag = false)
        => flag && canWrite && (serverRole ?? "").Trim().ToUpperInvariant() is "OWNER" or "ADMIN";
}
