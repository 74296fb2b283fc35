/*
 * Turns checkout keys and values into Russian text for the form and for the order summary. Label
 * gives the field caption, Choices lists the code and label pairs of selectable fields, and
 * Display renders a stored value using those pairs and the schema's local date conversion. Groups
 * sets the summary order, which differs from the form sections: passport fields get their own
 * group, and guide fields fall under the last group.
 */
namespace FuneralCRM.Application.CoreApi;

/// <summary>
/// One summary block: a heading plus its keys in display order.
/// </summary>
public sealed record CoreCheckoutGroup(string Title, IReadOnlyList<CoreCheckoutKey> Fields);

/// <summary>Русские подписи полей оформления, значения выборок и группировка сводки.</summary>
public static class CoreCheckoutPresentation
{
    /// <summary>Русские подписи полей оформления. Неизвестный ключ — ошибка схемы.</summary>
    public static string Label(CoreCheckoutKey key) => key switch
    {
        CoreCheckoutKey.ClientName => "Имя заказчика",
        CoreCheckoutKey.ClientPhone => "Телефон заказчика",
        CoreCheckoutKey.Address => "Адрес заказчика",
        CoreCheckoutKey.Apartment => "Квартира",
        CoreCheckoutKey.Comment => "Комментарий",
        CoreCheckoutKey.ClientPassportSeries => "Серия паспорта",
        CoreCheckoutKey.ClientPassportNumber => "Номер паспорта",
        CoreCheckoutKey.ClientPassportIssuedBy => "Кем выдан паспорт",
        CoreCheckoutKey.DeceasedName => "Имя умершего",
        CoreCheckoutKey.DeceasedBirth => "Дата рождения",
        CoreCheckoutKey.DeceasedDeath => "Дата смерти",
        CoreCheckoutKey.OrderType => "Вид обряда",
        CoreCheckoutKey.BenefitHandling => "Оформление пособия",
        CoreCheckoutKey.AgentVisit => "Выезд агента",
        CoreCheckoutKey.Cemetery => "Кладбище",
        CoreCheckoutKey.GravePlot => "Участок",
        CoreCheckoutKey.GraveRow => "Ряд",
        CoreCheckoutKey.GravePlace => "Место",
        CoreCheckoutKey.GraveType => "Вид захоронения",
        CoreCheckoutKey.GraveLat => "Широта места",
        CoreCheckoutKey.GraveLon => "Долгота места",
        CoreCheckoutKey.BurialAt => "Время захоронения",
        CoreCheckoutKey.FarewellAddress => "Адрес прощания",
        CoreCheckoutKey.Morgue => "Морг",
        CoreCheckoutKey.PickupAddress => "Адрес отправления",
        CoreCheckoutKey.RouteText => "Маршрут",
        CoreCheckoutKey.FarewellAt => "Время прощания",
        CoreCheckoutKey.HallNeeded => "Нужен зал",
        CoreCheckoutKey.HallName => "Название зала",
        CoreCheckoutKey.HallTime => "Время в зале",
        CoreCheckoutKey.CrematoriumTime => "Начало в крематории",
        CoreCheckoutKey.CrematoriumTimeEnd => "Окончание в крематории",
        CoreCheckoutKey.PriestRequired => "Нужен священник",
        CoreCheckoutKey.PriestName => "Имя священника",
        CoreCheckoutKey.Wishes => "Пожелания",
        CoreCheckoutKey.CoffinSizeText => "Размер гроба",
        CoreCheckoutKey.GuideName => "Покажет место на кладбище (ФИО)",
        CoreCheckoutKey.GuidePhone => "Покажет место на кладбище (тел.)",
        _ => throw new CoreApiException("invalid_checkout_field"),
    };

    /// <summary>Русские значения выборок: стабильные латинские коды остаются в API.</summary>
    public static IReadOnlyList<(string Code, string Label)> Choices(CoreCheckoutKey key) => CoreCheckoutSchema.Kind(key) switch
    {
        CoreCheckoutKind.Boolean => new[] { ("true", "Да"), ("false", "Нет") },
        _ => key switch
        {
            CoreCheckoutKey.OrderType => new[] { ("FUNERAL", "Похороны"), ("CREMATION", "Кремация") },
            CoreCheckoutKey.BenefitHandling => new[] { ("EXECUTOR", "Оформляет исполнитель"), ("SELF", "Самостоятельно") },
            CoreCheckoutKey.GraveType => new[] { ("NEW_PLACE", "Новое место"), ("REBURIAL", "Подзахоронение") },
            _ => Array.Empty<(string Code, string Label)>(),
        },
    };

    /// <summary>Русское отображение значения при null, true/false, выборках и датах; временной пояс — переменная записи.</summary>
    public static string Display(CoreCheckoutKey key, CoreCheckoutValue value, string timezone)
    {
        // Null is checked before the kind, so a value of any kind without content shows "Не
        // указано".
        if (value.IsNull)
        {
            return "Не указано";
        }
        // Anything other than a true flag, including a missing flag on a non-null value, is shown
        // as "Нет".
        if (value.Kind == CoreCheckoutKind.Boolean)
        {
            return value.Flag == true ? "Да" : "Нет";
        }
        if (value.Kind == CoreCheckoutKind.Number)
        {
            // The number is formatted with the ru-BY culture, so the decimal separator is a comma,
            // e.g. 1234.5 shows as 1234,5; the kind check is relied on for Number having a value.
            return value.Number!.Value.ToString(System.Globalization.CultureInfo.GetCultureInfo("ru-BY"));
        }
        if (value.Kind == CoreCheckoutKind.Choice)
        {
            // The stored Latin code is looked up in Choices, e.g. OrderType "CREMATION" shows
            // "Кремация"; Single throws when no pair, or more than one, matches the code.
            return Choices(key).Single(x => x.Code == value.Text).Label;
        }
        if (value.Kind == CoreCheckoutKind.Instant)
        {
            try
            {
                // Instants are converted to local date text in the record's own time zone, which
                // the caller passes in.
                return CoreCheckoutSchema.LocalDate(value.Text, key, timezone);
            }
            catch (CoreApiException) when (CoreCheckoutSchema.ValidInstant(value.Text))
            {
                // When conversion fails but the text is still a valid instant, the raw text is
                // shown with a note that it is in the record's time zone; other failures
                // propagate.
                return value.Text + " (часовой пояс записи)";
            }
        }
        // Remaining kinds are shown as their text, with null text shown as an empty string.
        return value.Text ?? "";
    }

    /// <summary>Сводка сгруппирована: заказчик, паспорт, умерший, обряд, захоронение, прощание, зал и крематорий, дополнительно.</summary>
    public static IReadOnlyList<CoreCheckoutGroup> Groups { get; } = new[]
    {
        new CoreCheckoutGroup("Заказчик", new[] { CoreCheckoutKey.ClientName, CoreCheckoutKey.ClientPhone, CoreCheckoutKey.Address, CoreCheckoutKey.Apartment, CoreCheckoutKey.Comment }),
        new CoreCheckoutGroup("Паспорт заказчика", new[] { CoreCheckoutKey.ClientPassportSeries, CoreCheckoutKey.ClientPassportNumber, CoreCheckoutKey.ClientPassportIssuedBy }),
        new CoreCheckoutGroup("Умерший", new[] { CoreCheckoutKey.DeceasedName, CoreCheckoutKey.DeceasedBirth, CoreCheckoutKey.DeceasedDeath }),
        new CoreCheckoutGroup("Вид обряда", new[] { CoreCheckoutKey.OrderType, CoreCheckoutKey.BenefitHandling, CoreCheckoutKey.AgentVisit }),
        new CoreCheckoutGroup("Захоронение", new[] { CoreCheckoutKey.Cemetery, CoreCheckoutKey.GravePlot, CoreCheckoutKey.GraveRow, CoreCheckoutKey.GravePlace, CoreCheckoutKey.GraveType, CoreCheckoutKey.GraveLat, CoreCheckoutKey.GraveLon, CoreCheckoutKey.BurialAt }),
        new CoreCheckoutGroup("Прощание и перевозка", new[] { CoreCheckoutKey.FarewellAddress, CoreCheckoutKey.Morgue, CoreCheckoutKey.PickupAddress, CoreCheckoutKey.RouteText, CoreCheckoutKey.FarewellAt }),
        new CoreCheckoutGroup("Зал и крематорий", new[] { CoreCheckoutKey.HallNeeded, CoreCheckoutKey.HallName, CoreCheckoutKey.HallTime, CoreCheckoutKey.CrematoriumTime, CoreCheckoutKey.CrematoriumTimeEnd }),
        new CoreCheckoutGroup("Дополнительно", new[] { CoreCheckoutKey.PriestRequired, CoreCheckoutKey.PriestName, CoreCheckoutKey.Wishes, CoreCheckoutKey.CoffinSizeText, CoreCheckoutKey.GuideName, CoreCheckoutKey.GuidePhone }),
    };
}
