using System;
using System.Collections.Generic;

namespace FuneralCRM.Domain.Catalog;

/// <summary>
/// Товар прайс-каталога. <c>UnitPrice</c> хранится в минорных единицах (копейках).
/// </summary>
public sealed record CatalogProduct(
    /// <summary>Локальный id товара (PK таблицы catalog_product).</summary>
    long Id,

    /// <summary>FK на <c>catalog_category.id</c>.</summary>
    long CategoryId,

    /// <summary>Имя товара.</summary>
    string Name,

    /// <summary>
    /// Цена за единицу в копейках.
    /// </summary>
    long UnitPrice,

    /// <summary>Единица измерения («шт», «уп.» и т. д.).</summary>
    string Unit,

    /// <summary>Описание/комментарий. Nullable — <c>null</c> означает «не задано».</summary>
    string? Description,

    /// <summary>URL иконки. Nullable — <c>null</c> означает «не задано».</summary>
    string? CoverUrl,

    /// <summary>
    /// Момент последнего изменения товара.
    /// </summary>
    DateTimeOffset UpdatedAt,

    /// <summary>
    /// Привязки товара к подкатегориям — пустой список валиден
    /// (товар может не относиться ни к одной подкатегории).
    /// </summary>
    IReadOnlyList<long> SubcategoryIds,

    /// <summary>
    /// Учётное количество товара. <c>null</c> → учёт количества выключен.
    /// </summary>
    int? StockQuantity,

    bool RestockBlocked,

    /// <summary>
    /// Себестоимость. Минорные единицы (копейки), как и <see cref="UnitPrice"/>.
    /// </summary>
    long CostPrice = 0,

    /// <summary>ЗП водителю, минорные единицы. 0 — не добавлять водителю.</summary>
    long SalaryDriverAmount = 0,

    /// <summary>ЗП бригаде, минорные единицы. 0 — не добавлять бригаде.</summary>
    long SalaryBrigadeAmount = 0,

    /// <summary>ЗП санитару, минорные единицы. 0 — не добавлять санитару.</summary>
    long SalarySanitaryAmount = 0,

    /// <summary>ЗП работнику, минорные единицы. 0 — не добавлять работнику.</summary>
    long SalaryWorkerAmount = 0,

    /// <summary>Исключить из расчёта процента ЗП.</summary>
    bool ExcludeFromSalaryPercent = false,

    /// <summary>Авто-задача при добавлении включена.</summary>
    bool AutoTaskEnabled = false,

    /// <summary>Текст задачи.</summary>
    string? AutoTaskText = null,

    /// <summary>Напоминание для задачи за N минут.</summary>
    int? AutoTaskReminderMinutes = null,

    /// <summary>
    /// Дата/время создания товара. <c>null</c> — не задано.
    /// </summary>
    DateTimeOffset? CreatedAt = null);
