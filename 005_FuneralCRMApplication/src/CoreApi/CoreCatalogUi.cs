/*
 * Static helpers behind a catalog editing screen. They turn catalog keys, families, stored command
 * states, operations, readback states and API error codes into Russian display text. Field values
 * are checked and shown by handing parsing to CoreCatalogWriteSchema. They also build pick lists,
 * titles and mismatch warnings for the three link families: product–subcategory, product–size
 * group and automatic addition. No state is shared; every member works only on its arguments, and
 * AppliedNoticeAsync only awaits the callbacks it is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Threading.Tasks;

namespace FuneralCRM.Application.CoreApi;

public static class CoreCatalogUi
{
    public const string InitialQuantityLabel = "Количество на складе";
    public const string DeleteCategoryTitle = "Удалить категорию?";
    public const string CategorySortLabel = "Порядок (для новых категорий вне макета)";

    /// <summary>
    /// Shown only when originalVersion is 0 and the category is known. Stock tracking counts as on
    /// when it is true or null, so only an explicit false hides the field.
    /// </summary>
    public static bool ShowsInitialQuantity(long originalVersion, bool? categoryStockTracked, bool categoryKnown) =>
        originalVersion == 0 && categoryKnown && categoryStockTracked != false;

    public static bool TryParseInitialQuantity(string? text, out decimal? quantity)
    {
        // Ordinary and non-breaking spaces are stripped and a comma becomes a dot, so "1 234,5"
        // becomes "1234.5" and parses as 1234.5.
        var value = (text ?? "").Trim().Replace(" ", "", StringComparison.Ordinal).Replace("\u00A0", "", StringComparison.Ordinal).Replace(',', '.');
        // Empty input is a valid "no quantity" result, not an error.
        if (value.Length == 0)
        {
            quantity = null;
            return true;
        }
        // AllowDecimalPoint allows no sign, exponent or group separator, so "-1" or "1e3" fail to
        // parse. Parsed values must lie between 0 and 1 000 000 000 inclusive.
        if (!decimal.TryParse(value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var parsed) || parsed < 0 || parsed > 1000000000m)
        {
            quantity = null;
            return false;
        }
        quantity = parsed;
        return true;
    }

    public static string Display(CoreCatalogKey key, CoreCheckoutRawValue value)
    {
        // An explicit null and an omitted field get different texts, so the user can tell
        // "cleared" from "not sent".
        if (value.Presence == CoreCheckoutPresence.Null) return "Не указано";
        if (value.Presence == CoreCheckoutPresence.Omitted) return "Поле не задано";
        // Money values are re-parsed through the write schema so they show in its normalised text
        // form.
        if (CoreCatalogWriteSchema.Kind(key) == CoreCatalogValueKind.Money)
        {
            try
            {
                // ExtraPrice is parsed as a SizeOptions field and every other money key as a
                // Products field. The tenant id is passed as an empty string.
                var family = key == CoreCatalogKey.ExtraPrice ? CoreCatalogFamily.SizeOptions : CoreCatalogFamily.Products;
                return CoreCatalogWriteSchema.Parse(family, key, value, "").Raw().Text;
            }
            catch (CoreApiException) { }
        }
        // Reached when parsing fails or the key is not money. The literals "true" and "false"
        // become yes/no, and anything else shows as the raw text.
        return value.Text switch { "true" => "Да", "false" => "Нет", _ => value.Text ?? "" };
    }

    /// <summary>
    /// Checks only the numeric enum range 0 to 7. Family throws invalid_catalog_family for any
    /// value that has no label.
    /// </summary>
    public static bool Supported(CoreCatalogFamily f) => (int)f is >= 0 and <= 7;
    public static string Family(CoreCatalogFamily f) => f switch
    {
        CoreCatalogFamily.Categories => "Категория",
        CoreCatalogFamily.Products => "Товар",
        CoreCatalogFamily.Subcategories => "Подкатегория",
        CoreCatalogFamily.SizeGroups => "Группа размеров",
        CoreCatalogFamily.SizeOptions => "Размер",
        CoreCatalogFamily.ProductSubcategories => "Связь товара с подкатегорией",
        CoreCatalogFamily.ProductSizeGroupLinks => "Связь товара с группой размеров",
        CoreCatalogFamily.ProductAutoAdd => "Автодобавление товаров",
        _ => throw new CoreApiException("invalid_catalog_family"),
    };
    public static bool CanWrite(CoreSnapshot s, CoreCatalogFamily f)
    {
        // The service-level write flag is checked first, so OperationRights is never consulted for
        // a read-only service.
        if (!s.Context.Organization.Service.CanWrite) return false;
        // Only whether OperationRights throws matters here; any CoreApiException it raises is read
        // as "no write rights".
        try { CoreCatalogExecutor.OperationRights(s, f, false); return true; } catch (CoreApiException) { return false; }
    }
    /// <summary>
    /// Names match with current-culture case folding and ids with ordinal case folding. The first
    /// 50 matches are kept in source order. An empty search matches everything, giving the first 50
    /// entries.
    /// </summary>
    public static IReadOnlyList<(string Id, string Name)> ParentChoices(IEnumerable<(string Id, string Name)> source, string search) =>
        source.Where(x => x.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase) || x.Id.Contains(search, StringComparison.OrdinalIgnoreCase)).Take(50).ToArray();
    /// <summary>
    /// A known id shows its name. An unknown id gets a prefix chosen by key plus the id, so GroupId
    /// "g7" missing from names gives "Недоступная группа g7". Keys not listed fall back to the
    /// "Категория " prefix.
    /// </summary>
    public static string ParentLabel(CoreCatalogKey key, string? id, IReadOnlyDictionary<string, string> names) => id == null
        ? "Не выбрана"
        : names.GetValueOrDefault(id) ?? (key == CoreCatalogKey.GroupId ? "Недоступная группа " : key is CoreCatalogKey.ProductId or CoreCatalogKey.ParentProductId or CoreCatalogKey.ChildProductId ? "Недоступный товар " : key == CoreCatalogKey.SubcategoryId ? "Недоступная подкатегория " : "Категория ") + id;
    public static bool IsLink(CoreCatalogFamily f) => f is CoreCatalogFamily.ProductSubcategories or CoreCatalogFamily.ProductSizeGroupLinks or CoreCatalogFamily.ProductAutoAdd;
    public static bool IsEndpoint(CoreCatalogKey key) => key is CoreCatalogKey.CategoryId or CoreCatalogKey.GroupId or CoreCatalogKey.ProductId or CoreCatalogKey.SubcategoryId or CoreCatalogKey.ParentProductId or CoreCatalogKey.ChildProductId;
    public static string LinkTitle(CoreCatalogFamily family, CoreCatalogRawForm form, Func<CoreCatalogKey, string?, string> label)
    {
        // Only the three link families have a title; any other family throws.
        if (!IsLink(family)) throw new CoreApiException("invalid_catalog_family");
        // The auto-add title reads "parent → child × qty". The quantity text is appended as typed,
        // and a missing quantity adds nothing after the "×".
        if (family == CoreCatalogFamily.ProductAutoAdd)
            return label(CoreCatalogKey.ParentProductId, form.Fields.GetValueOrDefault(CoreCatalogKey.ParentProductId)?.Text) + " → " + label(CoreCatalogKey.ChildProductId, form.Fields.GetValueOrDefault(CoreCatalogKey.ChildProductId)?.Text) + " × " + form.Fields.GetValueOrDefault(CoreCatalogKey.Qty)?.Text;
        // Subcategory links show the subcategory, and size-group links show the group.
        var key = family == CoreCatalogFamily.ProductSubcategories ? CoreCatalogKey.SubcategoryId : CoreCatalogKey.GroupId;
        return label(CoreCatalogKey.ProductId, form.Fields.GetValueOrDefault(CoreCatalogKey.ProductId)?.Text) + " → " + label(key, form.Fields.GetValueOrDefault(key)?.Text);
    }
    /// <summary>
    /// Returns an empty string when no mismatch is found; callers treat a non-empty string as the
    /// warning to show.
    /// </summary>
    public static string LinkMismatch(CoreCatalogFamily family, CoreCatalogRawForm form, IReadOnlyDictionary<string, string> productCategories, IReadOnlyDictionary<string, string> subcategoryCategories)
    {
        if (family == CoreCatalogFamily.ProductAutoAdd)
        {
            var parent = form.Fields.GetValueOrDefault(CoreCatalogKey.ParentProductId)?.Text;
            var child = form.Fields.GetValueOrDefault(CoreCatalogKey.ChildProductId)?.Text;
            // Automatic addition of a product to itself is rejected once a parent is chosen.
            return parent != null && parent == child ? "Основной и добавляемый товар должны различаться." : "";
        }
        if (family != CoreCatalogFamily.ProductSubcategories) return "";
        var productId = form.Fields.GetValueOrDefault(CoreCatalogKey.ProductId)?.Text;
        var subcategoryId = form.Fields.GetValueOrDefault(CoreCatalogKey.SubcategoryId)?.Text;
        // A warning appears only when both ids are filled in and both categories are known and
        // differ. A missing lookup lets the form through, so the server check
        // subcategory_category_mismatch stays the final guard.
        return productId != null && subcategoryId != null && productCategories.TryGetValue(productId, out var categoryId)
            && subcategoryCategories.TryGetValue(subcategoryId, out var expected) && categoryId != expected
            ? "Подкатегория относится к другой категории. Выберите подходящую подкатегорию или другой товар." : "";
    }
    public static IEnumerable<(string Id, string Name)> EndpointChoices(CoreCatalogKey key, CoreCatalogDetailsSnapshot data, CoreCatalogRawForm raw)
    {
        // Looks up the product currently selected in the form by server id. It is used to narrow
        // the subcategory list.
        var product = data.Products.FirstOrDefault(p => p.Record.ServerId == raw?.Fields.GetValueOrDefault(CoreCatalogKey.ProductId)?.Text);
        return key switch
        {
            CoreCatalogKey.ProductId or CoreCatalogKey.ParentProductId or CoreCatalogKey.ChildProductId => data.Products.Select(p => (p.Record.ServerId, p.Name)),
            CoreCatalogKey.SubcategoryId => data.Subcategories.Where(p => product == null || p.CategoryId == product.CategoryId).Select(p => (p.Record.ServerId, p.Name)),
            CoreCatalogKey.GroupId => data.SizeGroups.Select(p => (p.Record.ServerId, p.Name)),
            CoreCatalogKey.CategoryId => data.Categories.Select(p => (p.Record.ServerId, p.Name)),
            _ => throw new CoreApiException("invalid_catalog_field"),
        };
    }
    /// <summary>
    /// Null values are skipped; a search matches when any remaining value contains it, ignoring
    /// case.
    /// </summary>
    public static bool Matches(string search, params string?[] values) => values.Any(v => v?.Contains(search, StringComparison.CurrentCultureIgnoreCase) == true);
    public static IReadOnlyList<CoreCatalogLinkRow> LinkRows(CoreCatalogDetailsSnapshot data)
    {
        // Link records refer to their endpoints by local id, so lookups are keyed by LocalId,
        // while the rows expose server ids. ToDictionary throws on a duplicate local id, and the
        // indexers below throw if a link points to a record missing from the snapshot.
        var products = data.Products.ToDictionary(p => p.Record.LocalId);
        var subs = data.Subcategories.ToDictionary(p => p.Record.LocalId);
        var groups = data.SizeGroups.ToDictionary(p => p.Record.LocalId);
        // Rows come out in a fixed order: subcategory links, then size-group links, then automatic
        // additions.
        return data.ProductSubcategories.Select(l => new CoreCatalogLinkRow(CoreCatalogFamily.ProductSubcategories, l.Record.ServerId, products[l.ProductId].Record.ServerId, subs[l.SubcategoryId].Record.ServerId, products[l.ProductId].Name + " → " + subs[l.SubcategoryId].Name))
            .Concat(data.ProductSizeGroups.Select(l => new CoreCatalogLinkRow(CoreCatalogFamily.ProductSizeGroupLinks, l.Record.ServerId, products[l.ProductId].Record.ServerId, groups[l.GroupId].Record.ServerId, products[l.ProductId].Name + " → " + groups[l.GroupId].Name)))
            .Concat(data.AutomaticAdditions.Select(l => new CoreCatalogLinkRow(CoreCatalogFamily.ProductAutoAdd, l.Record.ServerId, products[l.ParentId].Record.ServerId, products[l.ChildId].Record.ServerId, products[l.ParentId].Name + " → " + products[l.ChildId].Name + " × " + l.Quantity.ToString("0.###", CultureInfo.GetCultureInfo("ru-RU")))))
            .ToArray();
    }
    /// <summary>
    /// Every one of the six conditions must hold for a selection to be applied to the form.
    /// </summary>
    public static bool CanAcceptSelection(bool current, bool sameBuffer, bool sameForm, bool editable, bool canWrite, bool available) =>
        current && sameBuffer && sameForm && editable && canWrite && available;
    /// <summary>
    /// These three filters hide drafts, copies and stored commands whose family lies outside the
    /// supported range.
    /// </summary>
    public static IReadOnlyList<CoreCatalogDraftView> EnabledDrafts(IEnumerable<CoreCatalogDraftView> values) => values.Where(d => Supported(d.Original.Family)).ToArray();
    public static IReadOnlyList<CoreCatalogCopyView> EnabledCopies(IEnumerable<CoreCatalogCopyView> values) => values.Where(c => Supported(c.Draft.Original.Family)).ToArray();
    public static IReadOnlyList<CoreCatalogStoredCommand> EnabledCommands(IEnumerable<CoreCatalogStoredCommand> commands) => commands.Where(c => Supported(c.Command.Family)).ToArray();
    /// <summary>
    /// Only the sort order of a category gets the special label; the same key elsewhere uses the
    /// general one.
    /// </summary>
    public static string Label(CoreCatalogKey key, CoreCatalogFamily family) => family == CoreCatalogFamily.Categories && key == CoreCatalogKey.SortOrder
        ? CategorySortLabel : Label(key);
    /// <summary>
    /// Any key not listed shows as the generic "Поле".
    /// </summary>
    public static string Label(CoreCatalogKey key) => key switch
    {
        CoreCatalogKey.ParentProductId => "Основной товар",
        CoreCatalogKey.ChildProductId => "Добавляемый товар",
        CoreCatalogKey.Qty => "Количество",
        CoreCatalogKey.Name => "Название",
        CoreCatalogKey.ProductId => "Товар",
        CoreCatalogKey.SubcategoryId => "Подкатегория",
        CoreCatalogKey.GroupId => "Группа размеров",
        CoreCatalogKey.ExtraPrice => "Доплата, руб.",
        CoreCatalogKey.ItemType => "Назначение",
        CoreCatalogKey.SortOrder => "Порядок в списке",
        CoreCatalogKey.CategoryId => "Категория",
        CoreCatalogKey.UnitPrice => "Цена, руб.",
        CoreCatalogKey.CostPrice => "Себестоимость, руб.",
        CoreCatalogKey.Unit => "Единица измерения",
        CoreCatalogKey.Description => "Описание",
        CoreCatalogKey.AutoTaskEnabled => "Создавать задачу",
        CoreCatalogKey.AutoTaskText => "Текст задачи",
        CoreCatalogKey.AutoTaskReminderMinutes => "Напоминание, минут",
        CoreCatalogKey.SalaryDriverAmount => "Начисление водителю, руб.",
        CoreCatalogKey.SalaryBrigadeAmount => "Начисление бригаде, руб.",
        CoreCatalogKey.SalarySanitaryAmount => "Начисление санитару, руб.",
        CoreCatalogKey.SalaryWorkerAmount => "Начисление работнику, руб.",
        CoreCatalogKey.ExcludeFromSalaryPercent => "Не учитывать в процентном начислении",
        CoreCatalogKey.Deleted => "Скрыть товар",
        CoreCatalogKey.CoverUri => "Изображение",
        _ => "Поле",
    };
    /// <summary>
    /// States not listed fall back to a prompt to check the result.
    /// </summary>
    public static string State(CoreCatalogStoredState state) => state switch
    {
        CoreCatalogStoredState.Prepared => "Изменения ожидают отправки",
        CoreCatalogStoredState.Unknown => "Результат отправки пока неизвестен",
        CoreCatalogStoredState.Conflict => "Возник конфликт при сохранении. Проверьте результат или прекратите попытку",
        CoreCatalogStoredState.CancelRequested => "Ожидается прекращение попытки",
        CoreCatalogStoredState.Applied => "Изменения сохранены",
        CoreCatalogStoredState.Cancelled => "Попытка прекращена",
        _ => "Проверьте результат",
    };
    public static string Operation(CoreCatalogOperation value) => value switch
    {
        CoreCatalogOperation.Archive => "Архивирование записи",
        CoreCatalogOperation.Restore => "Восстановление записи",
        CoreCatalogOperation.Put => "Создание товара",
        CoreCatalogOperation.Patch => "Изменение товара",
        _ => "Сохранение записи",
    };
    /// <summary>
    /// Exceptions other than CoreApiException are reported as a failed draft save. Unlisted API
    /// codes get a generic message that the input stays in the form.
    /// </summary>
    public static string Error(Exception error) => error is CoreApiException api ? api.Code switch
    {
        "service_read_only" => "Доступен только просмотр и проверка результатов.",
        "forbidden" or "financial_permission_required" => "Для этого действия недостаточно прав.",
        "catalog_rebind_required" => "Проверьте актуальность перед отправкой.",
        "catalog_base_changed" or "catalog_readback_stale" => "Запись изменилась. Загрузите актуальную версию и проверьте ввод.",
        "draft_frozen" or "catalog_command_unresolved" => "Сначала проверьте результат сохранённой попытки.",
        "catalog_parent_unavailable" => "Выбранная запись больше недоступна или права изменились. Повторите выбор.",
        "catalog_link_exists" => "Такая связь уже существует.",
        "subcategory_category_mismatch" => "Подкатегория относится к другой категории товара.",
        "catalog_parent_not_found" or "catalog_product_not_found" => "Товар или связанная запись больше недоступны. Проверьте выбор.",
        "catalog_no_changes" => "Изменений для отправки нет.",
        _ => "Проверьте поля и доступ. Ввод остаётся в форме.",
    } : "Не удалось сохранить черновик. Ввод остаётся в форме; повторите сохранение.";
    public static string Saved(CoreCatalogReadbackState state) => state switch
    {
        CoreCatalogReadbackState.ArchivedConfirmed => "Запись перемещена в архив.",
        CoreCatalogReadbackState.Unavailable => "Изменения сохранены. Обновить данные пока не удалось.",
        _ => "Изменения сохранены.",
    };
    /// <summary>
    /// validate is awaited on both the success and the failure path. If read throws, the notice
    /// says the changes are saved but the refresh failed. Cancellation is rethrown without calling
    /// validate. If validate throws inside the try, it runs again in the catch, and a second
    /// failure propagates.
    /// </summary>
    public static async Task<string> AppliedNoticeAsync(Func<Task<CoreCatalogReadback>> read, Func<Task> validate)
    {
        try
        {
            var result = await read();
            await validate();
            return Saved(result.State);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            await validate();
            return Saved(CoreCatalogReadbackState.Unavailable);
        }
    }
    public static IReadOnlySet<string> RestorableArchives(IEnumerable<CoreCatalogStoredCommand> commands)
    {
        // Materialised because the list is enumerated again for the unresolved check.
        var all = commands.ToArray();
        // Only applied commands on record families are considered. Per slot, the one with the
        // highest proof version stands for the slot's current state, and Proof is assumed present
        // for applied commands.
        return all.Where(c => c.State == CoreCatalogStoredState.Applied && CoreCatalogWriteSchema.IsRecord(c.Command.Family))
            .GroupBy(c => c.Slot).Select(g => g.OrderByDescending(c => c.Proof!.Version).First())
            .Where(c => c.Command.Operation == CoreCatalogOperation.Archive && c.Proof?.Archived == true &&
                !all.Any(other => other.Slot == c.Slot && other.Unresolved))
            .Select(c => c.Command.CommandId).ToHashSet(StringComparer.Ordinal);
    }
    public static string Group(CoreCatalogKey key)
    {
        // The financial check comes first, so a financial key lands in this group even if it also
        // appears in the lists below.
        if (CoreCatalogWriteSchema.Financial(key)) return "Себестоимость и начисления";
        if (key is CoreCatalogKey.AutoTaskText or CoreCatalogKey.AutoTaskEnabled or CoreCatalogKey.AutoTaskReminderMinutes) return "Задачи";
        return key is CoreCatalogKey.UnitPrice or CoreCatalogKey.Unit or CoreCatalogKey.ExcludeFromSalaryPercent or CoreCatalogKey.ExtraPrice
            ? "Цена и расчёт" : "Основные сведения";
    }
    public static string FieldError(CoreCatalogDraftView view, CoreCatalogKey key, CoreCheckoutRawValue value)
    {
        // An omitted field is never flagged.
        if (value.Presence == CoreCheckoutPresence.Omitted) return "";
        try
        {
            // Parsed with the draft's own family and tenant; only whether it throws matters.
            CoreCatalogWriteSchema.Parse(view.Original.Family, key, value, view.Original.Scope.TenantId);
            return "";
        }
        catch (CoreApiException)
        {
            // The message is chosen by value kind. Only the first two kinds state concrete ranges;
            // other kinds name the field.
            return CoreCatalogWriteSchema.Kind(key) switch
            {
                CoreCatalogValueKind.Quantity => "Введите количество от 0,001 до 1 000 000, не более трёх знаков после запятой.",
                CoreCatalogValueKind.Money => "Введите сумму от 0 до 1 000 000 000, не более двух знаков после запятой.",
                CoreCatalogValueKind.Integer => "Проверьте целое число и допустимый диапазон.",
                _ => "Проверьте поле «" + Label(key) + "».",
            };
        }
    }
    public static IReadOnlyList<CoreCatalogKey> Fields(CoreCatalogDraftView view, bool financial) =>
        view.Original.Family == CoreCatalogFamily.ProductAutoAdd
            ? [CoreCatalogKey.ParentProductId, CoreCatalogKey.ChildProductId, CoreCatalogKey.Qty]
            : IsLink(view.Original.Family)
                ? [CoreCatalogKey.ProductId, view.Original.Family == CoreCatalogFamily.ProductSubcategories ? CoreCatalogKey.SubcategoryId : CoreCatalogKey.GroupId]
                : CoreCatalogWriteSchema.Allowed(view.Original.Family).Where(k => k != CoreCatalogKey.CoverUri && (financial || !CoreCatalogWriteSchema.Financial(k)))
                    .OrderBy(k => Group(k) switch { "Основные сведения" => 0, "Цена и расчёт" => 1, "Задачи" => 2, _ => 3 })
                    .ThenBy(k => (int)k).ToArray();
}
