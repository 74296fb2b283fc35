using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using FuneralCRM.Domain.Security;
using FuneralCRM.Domain.Time;

namespace FuneralCRM.Domain.Attachments;

/// <summary>
/// Правила для вложений: права, размер, типы файлов, ссылки и имена.
/// </summary>
public static class AttachmentRules
{
    /// <summary>Потолок размера вложения — 50 МБ.</summary>
    public const long MaxBytes = 52_428_800L;

    /// <summary>Тип загрузки для вложений.</summary>
    public const string UploadType = "attachment";

    /// <summary>Добавлять вложения могут менеджер и администратор.</summary>
    public static bool CanAdd(UserRole role) =>
        role is UserRole.Manager or UserRole.Admin;

    /// <summary>Удалять вложения могут менеджер и администратор.</summary>
    public static bool CanRemove(UserRole role) =>
        role is UserRole.Manager or UserRole.Admin;

    /// <summary>
    /// Значение владельца в нижнем регистре; по умолчанию — заказ.
    /// </summary>
    public static string OwnerValue(AttachmentOwner owner) => owner switch
    {
        AttachmentOwner.Client => "client",
        AttachmentOwner.Deceased => "deceased",
        AttachmentOwner.Product => "product",
        _ => "order",
    };

    /// <summary>
    /// Значение владельца в верхнем регистре.
    /// </summary>
    public static string OwnerField(AttachmentOwner owner) =>
        OwnerValue(owner).ToUpperInvariant();

    /// <summary>Разбор владельца из строки. Регистр и пробелы по краям не важны.</summary>
    public static AttachmentOwner? ParseOwner(string? value) => value?.Trim().ToUpperInvariant() switch
    {
        "ORDER" => AttachmentOwner.Order,
        "CLIENT" => AttachmentOwner.Client,
        "DECEASED" => AttachmentOwner.Deceased,
        "PRODUCT" => AttachmentOwner.Product,
        _ => null,
    };

    /// <summary>
    /// Путь хранения файла с префиксом «vps:».
    /// </summary>
    public static string StoragePath(string fileId) => "vps:" + fileId;

    /// <summary>Идентификатор файла из пути хранения — null, если префикса «vps:» нет.</summary>
    public static string? FileIdOf(string? path) =>
        path != null && path.StartsWith("vps:", StringComparison.Ordinal) ? path[4..] : null;

    /// <summary>
    /// URL для скачивания файла через собственный API; идентификатор экранируется.
    /// </summary>
    public static string DownloadUrl(string baseUrl, string fileId)
    {
        // A blank identifier would yield a URL pointing at the files endpoint itself, so it throws
        // instead.
        ArgumentException.ThrowIfNullOrWhiteSpace(fileId);
        // A null base becomes empty, giving a relative "/api/files/..." URL; trailing slashes are
        // cut to avoid "//".
        return (baseUrl ?? string.Empty).Trim().TrimEnd('/') + "/api/files/" + Uri.EscapeDataString(fileId);
    }

    /// <summary>
    /// Проверка файла до загрузки. Возвращает первое сообщение об ошибке
    /// или null, если всё в порядке.
    /// </summary>
    public static string? Validate(string fileName, long sizeBytes)
    {
        // Checks run in order and only the first failure is reported, so an empty name wins over a
        // bad size.
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return "Файл не выбран.";
        }
        // Zero and negative sizes are both treated as an empty file.
        if (sizeBytes <= 0)
        {
            return "Файл пустой.";
        }
        // Exactly MaxBytes (50 × 1024 × 1024) passes; one byte more fails.
        if (sizeBytes > MaxBytes)
        {
            // Integer division: 52428800 / 1048576 prints 50.
            return $"Файл больше {MaxBytes / (1024 * 1024)} МБ — сервер его не примет.";
        }
        return null;
    }

    /// <summary>
    /// MIME-тип по расширению имени файла; для неизвестных — application/octet-stream.
    /// </summary>
    public static string ContentType(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf",
        ".png" => "image/png",
        ".webp" => "image/webp",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".heic" => "image/heic",
        ".doc" => "application/msword",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ".xls" => "application/vnd.ms-excel",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ".txt" => "text/plain",
        ".zip" => "application/zip",
        _ => "application/octet-stream",
    };

    /// <summary>
    /// Расширение с точкой. Сначала из имени, затем из MIME, иначе `.bin`.
    /// </summary>
    public static string Extension(string? mime, string displayName)
    {
        // A name ending in a dot gives an empty extension, so the MIME fallback applies.
        var fromName = Path.GetExtension(displayName);
        if (!string.IsNullOrWhiteSpace(fromName))
        {
            // Returned with the name's original case, unlike the lowered MIME mapping.
            return fromName;
        }

        // Only types listed here map back; Office and zip types fall to ".bin" although
        // ContentType knows them.
        return mime?.Trim().ToLowerInvariant() switch
        {
            "application/pdf" => ".pdf",
            "image/png" => ".png",
            "image/webp" => ".webp",
            "image/jpeg" => ".jpg",
            "image/heic" => ".heic",
            "text/plain" => ".txt",
            _ => ".bin",
        };
    }

    /// <summary>Изображение ли вложение: по MIME, затем по расширению.</summary>
    public static bool IsImage(AttachmentRecord attachment)
    {
        ArgumentNullException.ThrowIfNull(attachment);
        // Null MIME counts as not an image and falls through to the extension check.
        if (attachment.Mime?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true)
        {
            return true;
        }
        var ext = Path.GetExtension(attachment.DisplayName).ToLowerInvariant();
        return ext is ".jpg" or ".jpeg" or ".png" or ".webp" or ".heic";
    }

    /// <summary>
    /// Размер файла в читаемом виде (Б, КБ, МБ, ГБ), числа в формате ru-RU.
    /// </summary>
    public static string SizeTitle(long bytes)
    {
        // The ru-RU culture gives a comma decimal separator, e.g. 1536 bytes shows as "1,5 КБ".
        var culture = CultureInfo.GetCultureInfo("ru-RU");
        if (bytes < 1024L)
        {
            // Whole bytes need no culture, so invariant formatting is used.
            return bytes.ToString(CultureInfo.InvariantCulture) + " Б";
        }

        var kb = bytes / 1024.0;
        if (kb < 1024.0)
        {
            // "0.#" keeps at most one decimal and drops a trailing zero: 2048 bytes shows as "2
            // КБ".
            return kb.ToString("0.#", culture) + " КБ";
        }

        var mb = kb / 1024.0;
        if (mb < 1024.0)
        {
            return mb.ToString("0.#", culture) + " МБ";
        }

        // Anything at or above 1024 МБ is shown in ГБ; there is no larger unit.
        var gb = mb / 1024.0;
        return gb.ToString("0.#", culture) + " ГБ";
    }

    /// <summary>Подзаголовок строки списка: размер и дата создания.</summary>
    public static string Subtitle(AttachmentRecord attachment)
    {
        ArgumentNullException.ThrowIfNull(attachment);
        // Converted to business time before formatting so the list shows local wall-clock time,
        // not the stored offset.
        var date = BusinessTime.ToBusiness(attachment.CreatedAt).ToString("dd.MM.yyyy HH:mm");
        return SizeTitle(attachment.SizeBytes) + " · " + date;
    }

    /// <summary>
    /// Вложения заказа: сначала новые, при равной дате — по убыванию Id.
    /// </summary>
    public static IReadOnlyList<AttachmentRecord> OfOrder(IEnumerable<AttachmentRecord> attachments, long orderId)
    {
        ArgumentNullException.ThrowIfNull(attachments);
        var list = new List<AttachmentRecord>();
        // Id breaks ties between attachments created at the same instant, keeping the order
        // stable.
        list.AddRange(attachments
            .Where(attachment => attachment.Owner == AttachmentOwner.Order && attachment.OwnerId == orderId)
            .OrderByDescending(attachment => attachment.CreatedAt)
            .ThenByDescending(attachment => attachment.Id));
        return list.AsReadOnly();
    }

    /// <summary>
    /// Имя для сохранения файла. Пустое имя заменяется на «file» с расширением по MIME;
    /// недопустимые в имени файла символы заменяются знаком подчёркивания.
    /// </summary>
    public static string SafeFileName(AttachmentRecord attachment)
    {
        ArgumentNullException.ThrowIfNull(attachment);
        // DisplayName must not be null; Trim would throw.
        var name = attachment.DisplayName.Trim();
        if (string.IsNullOrEmpty(name))
        {
            // With an empty name passed, Extension always derives the extension from the MIME
            // type, e.g. "file.pdf".
            name = "file" + Extension(attachment.Mime, string.Empty);
        }

        // The invalid-character set depends on the host OS, so the same name can differ between
        // platforms.
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(c, '_');
        }

        return name;
    }
}
