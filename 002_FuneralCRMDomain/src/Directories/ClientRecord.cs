namespace FuneralCRM.Domain.Directories;

/// <summary>
/// Контрагент центра — запись каталога (ТЗ п. 3.11, таблица clients).
/// </summary>
/// <param name="PhoneMasked">
/// Маскированный номер телефона для пользователя, которому полный номер не виден.
/// Заполняется только в записях, отданных такому пользователю:
/// иначе запись без номера нельзя отличить от записи о человеке, не оставившем контакта.
/// </param>
public sealed record ClientRecord(
    long Id,
    string FullName,
    string? Phone = null,
    string? Address = null,
    string? Note = null,
    DateTimeOffset CreatedAt = default,
    DateTimeOffset UpdatedAt = default,
    string? PhoneMasked = null);
