namespace FuneralCRM.Application.CoreApi;

/// <summary>Действие «Сделать активным»/«Снять из активных» карточки заказа: нажатие на активный заказ снимает его, на другой — делает активным.</summary>
public static class CoreActiveOrder
{
    /// <summary>
    /// A null order id is never active, even if the store has no active order.
    /// </summary>
    public static bool IsActive(ICoreActiveOrderStore store, string orderId) => orderId != null && store.ActiveId() == orderId;

    /// <summary>Переключает активный заказ через <see cref="ICoreActiveOrderStore.SetActive"/>.</summary>
    public static void Toggle(ICoreActiveOrderStore store, string orderId) => store.SetActive(IsActive(store, orderId) ? null : orderId);
}
