/*
 * Turns supplier data into Russian user-facing text. Fixed terms cover placement, status labels
 * mapped from server status codes, and error messages mapped from error codes. It also rebuilds
 * form fields from a stored submission by parsing its exact JSON body. Unknown status or error
 * codes fall back to generic messages, and a null error code yields an empty string.
 */
using System.Text.Json;

namespace FuneralCRM.Application.CoreApi;

public static class CoreSupplierPresentation
{
    public const string Terms = "Размещение бесплатно, комиссия — 0. Поставщик выставляет покупателю счёт напрямую и организует доставку. Перед публикацией требуется модерация.";

    /// <summary>
    /// A null status means no application has been filed; any status not listed maps to an
    /// unconfirmed-status label.
    /// </summary>
    public static string Status(string? status) => status switch
    {
        null => "Заявка ещё не подана",
        "submitted" => "На модерации",
        "needs_info" => "Нужно дополнить сведения",
        "rejected" => "Заявка отклонена",
        "approved" => "Заявка одобрена. Профиль создан как черновик; публикация ещё не выполнена.",
        _ => "Статус не подтверждён",
    };

    /// <summary>
    /// Reads the five fields back from the journaled body's "details" object. A missing property
    /// throws from GetProperty, and a malformed body throws from JsonDocument.Parse.
    /// </summary>
    public static CoreSupplierDetails Details(CoreSupplierSubmission command)
    {
        using var json = JsonDocument.Parse(command.ExactBody);
        var details = json.RootElement.GetProperty("details");
        return new CoreSupplierDetails(
            details.GetProperty("displayName").GetString()!,
            details.GetProperty("contactName").GetString()!,
            details.GetProperty("email").GetString()!,
            details.GetProperty("phone").GetString()!,
            details.GetProperty("deliveryTerms").GetString()!);
    }

    /// <summary>
    /// Several codes share one message, for example "supplier_owner_required" and "forbidden". Any
    /// unlisted code gets the generic advice to check connectivity and retry the saved attempt
    /// unchanged.
    /// </summary>
    public static string Error(string? code) => code switch
    {
        null => "",
        "invalid_supplier_details" => "Проверьте все поля и адрес почты. Не используйте переносы строк и управляющие символы.",
        "supplier_owner_required" or "forbidden" => "Заявку может подать только действующий владелец организации.",
        "supplier_application_changed" => "Заявка изменилась на сервере. Введённые поля сохранены. Перед отправкой используйте актуальные данные сервера.",
        "version_conflict" or "invalid_transition" => "Состояние заявки изменилось. Обновите статус. Сохранённая попытка остаётся без изменений.",
        "supplier_journal_corrupt" or "invalid_supplier_submission" => "Не удалось прочитать сохранённую заявку. Отправка заблокирована; данные не удалены.",
        "storage_failure" => "Не удалось сохранить или прочитать заявку на устройстве. Повторите после проверки доступности хранилища.",
        "invalid_response" => "Сервер вернул неподтверждённый результат. Сохранённая попытка остаётся доступна для точного повтора.",
        "supplier_submission_changed" or "supplier_submission_unresolved" => "Сначала проверьте сохранённую попытку. Её поля и номер команды менять нельзя.",
        _ => "Не удалось подтвердить результат. Проверьте подключение и доступ, затем обновите статус или повторите сохранённую попытку без изменений.",
    };
}
