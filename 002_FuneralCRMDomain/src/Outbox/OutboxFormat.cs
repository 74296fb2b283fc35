/*
 * Turns outbox operations and timestamps into short Russian display text for the queue view. It
 * produces a label naming the operation kind and its aggregate id, a status title, and a compact
 * local timestamp. Each method is a stateless lookup or format.
 */
using System.Globalization;
namespace FuneralCRM.Domain.Outbox;
public static class OutboxFormat
{
    /// <summary>
    /// The label is picked by an exact match on Type. Three kinds leave the aggregate id out of
    /// their text. Any unmatched type falls through to a generic label showing the raw type and id,
    /// so a new type still renders.
    /// </summary>
    public static string Describe(OutboxOperation operation) => operation.Type switch
    {
        OutboxTypes.OrderUpload => $"Заказ №{operation.AggregateId} — выгрузка данных",
        OutboxTypes.OrderStatus => $"Заказ №{operation.AggregateId} — смена статуса",
        OutboxTypes.PaymentUpload => $"Платёж №{operation.AggregateId} — выгрузка",
        OutboxTypes.PaymentDelete => $"Платёж №{operation.AggregateId} — удаление",
        OutboxTypes.StockMove => $"Склад — движение {operation.AggregateId}",
        OutboxTypes.StockSet => $"Склад — остаток товара №{operation.AggregateId}",
        OutboxTypes.OrderDelete => $"Заказ №{operation.AggregateId} — удаление",
        OutboxTypes.TaskUpload => $"Задача №{operation.AggregateId} — выгрузка",
        OutboxTypes.TaskStatus => $"Задача №{operation.AggregateId} — смена статуса",
        OutboxTypes.TaskDelete => $"Задача №{operation.AggregateId} — удаление",
        OutboxTypes.RequestUpload => $"Заявка №{operation.AggregateId} — выгрузка",
        OutboxTypes.CemeteryUpload => $"Кладбище №{operation.AggregateId} — выгрузка",
        OutboxTypes.SalaryRecordUpload => $"Зарплата: запись №{operation.AggregateId}",
        OutboxTypes.SalaryConfigUpload => $"Зарплата: ставка №{operation.AggregateId}",
        OutboxTypes.StaffSalarySettingsUpload => "Зарплата: схема оплаты сотрудника",
        OutboxTypes.PenaltyReasonUpload => $"Штрафы: причина №{operation.AggregateId}",
        OutboxTypes.ContactUpsert => $"Контакт {operation.AggregateId} — телефон",
        OutboxTypes.TelegramMessage => "Сообщение в Telegram",
        OutboxTypes.TelegramDocument => "Документ в Telegram",
        OutboxTypes.ProfileUpdate => "Профиль — телефон для АТС",
        _ => $"Операция {operation.Type} ({operation.AggregateId})"
    };
    /// <summary>
    ///     Заголовок состояния операции; без операции — «С ошибкой».
    /// </summary>
    public static string StatusTitle(OutboxOperation? operation) =>
        operation is null ? "С ошибкой" : operation.Blocked ? "Требует внимания" :
            operation.Status switch
            {
                OutboxStatus.Pending => "Ожидает отправки",
                OutboxStatus.Sending => "Отправляется",
                OutboxStatus.Sent => "Отправлено",
                _ => "С ошибкой"
            };
    /// <summary>
    /// The value is read as milliseconds since the Unix epoch and shifted to the machine's local
    /// time zone before formatting. The pattern keeps only day, month, hours and minutes, so the
    /// year and seconds are dropped. Values outside the DateTimeOffset range make
    /// FromUnixTimeMilliseconds throw.
    /// </summary>
    public static string Moment(long unixMilliseconds) =>
        DateTimeOffset.FromUnixTimeMilliseconds(unixMilliseconds)
            .ToLocalTime().ToString("dd.MM HH:mm", CultureInfo.GetCultureInfo("ru-RU"));
}
