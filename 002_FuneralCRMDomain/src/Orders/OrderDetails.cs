/*
 * Turns raw order records into what an order details screen shows: the tabs a user role gets,
 * money totals and payment status, sorted lists of items, payments, contacts and assignments, a
 * sectioned work plan, and Russian display titles for stored codes. Every method is static and
 * keeps no state. Callers pass records in and get new arrays, records or strings back. Timestamps
 * go through BusinessTime before formatting, amounts are whole long values, and blank text usually
 * shows as a dash. A second class builds order labels, length-capped PDF file names and hashed
 * storage keys from the same created-at and deceased-name data.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using FuneralCRM.Domain.Security;
using FuneralCRM.Domain.Time;

namespace FuneralCRM.Domain.Orders;

public static class OrderDetailsProjection
{
    /// <summary>
    /// Stored status codes. The title and deletion checks compare trimmed values; the title lookup
    /// upper-cases first and the deletion check ignores case.
    /// </summary>
    public const string StatusNew = "NEW";
    public const string StatusConfirmed = "CONFIRMED";
    public const string StatusDone = "DONE";
    public const string StatusDeleted = "DELETED";

    /// <summary>
    /// Null gives false, because null is never equal to the constant; surrounding whitespace and
    /// letter case are ignored.
    /// </summary>
    public static bool IsDeleted(string status) =>
        string.Equals(status?.Trim(), StatusDeleted, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds the tab list in display order. Unknown gets no tabs at all; Worker gets Payments,
    /// Plan and Files; Admin, Manager and Employee get all five. A role not named here gets every
    /// tab except Workers.
    /// </summary>
    public static IReadOnlyList<OrderDetailsTab> AvailableTabs(UserRole role)
    {
        if (role == UserRole.Unknown)
        {
            return [];
        }

        var tabs = new List<OrderDetailsTab>
        {
            OrderDetailsTab.Payments
        };

        if (role != UserRole.Worker)
        {
            tabs.Add(OrderDetailsTab.Items);
        }

        tabs.Add(OrderDetailsTab.Plan);

        if (role is UserRole.Admin or UserRole.Manager or UserRole.Employee)
        {
            tabs.Add(OrderDetailsTab.Workers);
        }

        tabs.Add(OrderDetailsTab.Files);
        return tabs;
    }

    /// <summary>
    /// Plan is in the list for every role except Unknown, so only Unknown falls back to Payments,
    /// even though that role has no tabs.
    /// </summary>
    public static OrderDetailsTab DefaultTab(UserRole role) =>
        AvailableTabs(role).Contains(OrderDetailsTab.Plan)
            ? OrderDetailsTab.Plan
            : OrderDetailsTab.Payments;

    /// <summary>
    /// Any value other than the first four, including Workers, maps to the staff title.
    /// </summary>
    public static string TabTitle(OrderDetailsTab tab) => tab switch
    {
        OrderDetailsTab.Payments => "Платежи",
        OrderDetailsTab.Items => "Позиции",
        OrderDetailsTab.Plan => "План работ",
        OrderDetailsTab.Files => "Файлы",
        _ => "Сотрудники"
    };

    /// <summary>
    /// Combines three sums into one result. Status is Unpaid when the total or the paid sum is zero
    /// or negative, Partial while paid is below total, and Paid otherwise. For example, total 10000
    /// with paid 4000 gives Partial and a remaining 6000. Paid 12000 gives Paid and a remaining
    /// -2000, because that difference is not clamped.
    /// </summary>
    public static OrderFinance Finance(
        OrderRecord order,
        IEnumerable<OrderItemRecord> items,
        IEnumerable<OrderPaymentRecord> payments)
    {
        var total = order.TotalPrice;
        // Each item's cost line is rounded separately before summing, so the result matches the
        // per-line figures rather than rounding one raw product.
        var positions = items.Sum(item => RoundKopecks(item.UnitCost * item.Quantity));
        var paid = payments.Sum(payment => payment.Amount);
        var status = total <= 0 || paid <= 0
            ? OrderPaymentStatus.Unpaid
            : paid < total
                ? OrderPaymentStatus.Partial
                : OrderPaymentStatus.Paid;
        // The fourth value is total minus item costs, floored at zero; the fifth is total minus
        // paid, which can be negative.
        return new OrderFinance(
            total,
            paid,
            positions,
            Math.Max(0, total - positions),
            total - paid,
            status);
    }

    /// <summary>
    /// Uses the selling price, not the cost that Finance sums, rounded half up by RoundKopecks.
    /// </summary>
    public static long Subtotal(OrderItemRecord item) =>
        RoundKopecks(item.UnitPrice * item.Quantity);

    public static IReadOnlyList<OrderItemRecord> OrderedItems(
        IEnumerable<OrderItemRecord> items) =>
        items.OrderBy(item => item.Id).ToArray();

    /// <summary>
    /// CreatedAt alone can tie, so Id breaks ties and makes the order stable across calls.
    /// </summary>
    public static IReadOnlyList<OrderPaymentRecord> OrderedPayments(
        IEnumerable<OrderPaymentRecord> payments) =>
        payments.OrderBy(payment => payment.CreatedAt)
            .ThenBy(payment => payment.Id)
            .ToArray();

    /// <summary>
    /// Overlays local changes on server data by payment Id. A pending payment replaces a remote one
    /// with the same Id and is flagged true. Removed Ids are then dropped whether they came from
    /// remote or pending. The result uses the same CreatedAt-then-Id order as OrderedPayments.
    /// </summary>
    public static IReadOnlyList<OrderPaymentRow> MergePayments(
        IEnumerable<OrderPaymentRecord> remote,
        IEnumerable<OrderPaymentRecord> pending,
        IReadOnlySet<long> removedIds)
    {
        var rows = new Dictionary<long, OrderPaymentRow>();
        foreach (var payment in remote)
        {
            rows[payment.Id] = new OrderPaymentRow(payment, false);
        }

        foreach (var payment in pending)
        {
            rows[payment.Id] = new OrderPaymentRow(payment, true);
        }

        // Removal runs last, so a payment both pending and removed does not appear.
        foreach (var id in removedIds)
        {
            rows.Remove(id);
        }

        return rows.Values
            .OrderBy(row => row.Payment.CreatedAt)
            .ThenBy(row => row.Payment.Id)
            .ToArray();
    }

    public static IReadOnlyList<OrderContactRecord> OrderedContacts(
        IEnumerable<OrderContactRecord> contacts) =>
        contacts.OrderBy(contact => contact.Id).ToArray();

    /// <summary>
    /// Newest assignment first; Id, also descending, breaks ties in AssignedAt.
    /// </summary>
    public static IReadOnlyList<OrderAssignmentRecord> OrderedAssignments(
        IEnumerable<OrderAssignmentRecord> assignments) =>
        assignments.OrderByDescending(assignment => assignment.AssignedAt)
            .ThenByDescending(assignment => assignment.Id)
            .ToArray();

    /// <summary>
    /// Builds the plan screen. The hero subtitle gathers order type, farewell time and cemetery,
    /// and sections follow in fixed order: type, client, deceased, farewell, hall, crematorium,
    /// burial, guide, wishes. Client, deceased and farewell sections always appear, with dashes for
    /// empty values. The other sections appear only when they have at least one field. canSeePhone
    /// decides whether real phone numbers or masks are shown.
    /// </summary>
    public static OrderPlan BuildPlan(OrderRecord order, bool canSeePhone)
    {
        var typeTitle = OrderTypeTitle(order.OrderType);
        var heroLines = new List<string>();
        if (typeTitle is not null)
        {
            heroLines.Add(typeTitle);
        }

        if (order.FarewellAt is { } farewellAt)
        {
            heroLines.Add("Прощание: " + DateTime(farewellAt));
        }

        if (Has(order.Cemetery))
        {
            heroLines.Add(order.Cemetery.Trim());
        }

        var sections = new List<OrderPlanSection>();
        // Untitled section; the renderer gets null as its heading.
        if (typeTitle is not null)
        {
            sections.Add(new OrderPlanSection(null,
            [
                new OrderPlanField(
                    "Тип заказа",
                    typeTitle,
                    OrderPlanFieldKind.Text)
            ]));
        }

        // Client phone falls back to ClientPhoneMasked when it is hidden or blank; the guide phone
        // below has no mask to fall back to.
        var client = new List<OrderPlanField>
        {
            new(
                "ФИО",
                Value(order.ClientName),
                OrderPlanFieldKind.Text),
            Phone(
                "Телефон",
                order.ClientPhone,
                canSeePhone,
                order.ClientPhoneMasked)
        };
        if (Has(order.Address))
        {
            client.Add(new OrderPlanField(
                "Адрес",
                order.Address.Trim(),
                OrderPlanFieldKind.Text));
        }
        sections.Add(new OrderPlanSection("Заказчик", client));

        sections.Add(new OrderPlanSection(
            "Покойный",
            [
                new OrderPlanField(
                    "ФИО",
                    Value(order.DeceasedName),
                    OrderPlanFieldKind.Text),
                new OrderPlanField(
                    "Дата рождения",
                    order.DeceasedBirth is { } birth
                        ? Date(birth)
                        : "—",
                    OrderPlanFieldKind.Text),
                new OrderPlanField(
                    "Дата смерти",
                    order.DeceasedDeath is { } death
                        ? Date(death)
                        : "—",
                    OrderPlanFieldKind.Text)
            ]));

        var farewell = new List<OrderPlanField>
        {
            new(
                "Дата/время",
                order.FarewellAt is { } farewellTime
                    ? DateTime(farewellTime)
                    : "—",
                OrderPlanFieldKind.Text)
        };
        if (Has(order.FarewellAddress))
        {
            farewell.Add(new OrderPlanField(
                "Адрес прощания",
                order.FarewellAddress.Trim(),
                OrderPlanFieldKind.Text));
        }
        sections.Add(new OrderPlanSection("Прощание", farewell));

        // HallNeeded is compared to true, so null counts as not needed. A needed hall with no name
        // and no time adds no section.
        if (order.HallNeeded == true)
        {
            var hall = new List<OrderPlanField>();
            if (Has(order.HallName))
            {
                hall.Add(new OrderPlanField(
                    "Зал",
                    order.HallName.Trim(),
                    OrderPlanFieldKind.Text));
            }
            if (order.HallTime is { } hallTime)
            {
                hall.Add(new OrderPlanField(
                    "Начало",
                    DateTime(hallTime),
                    OrderPlanFieldKind.Text));
            }
            if (hall.Count > 0)
            {
                sections.Add(new OrderPlanSection("Траурный зал", hall));
            }
        }

        // Null when there is no start time, so the crematorium section is skipped entirely.
        var cremationArrival = CrematoriumArrival(
            order.CrematoriumTime,
            order.CrematoriumTimeEnd);
        if (cremationArrival is not null)
        {
            sections.Add(new OrderPlanSection(
                "Крематорий",
                [
                    new OrderPlanField(
                        "Прибытие",
                        cremationArrival,
                        OrderPlanFieldKind.Text)
                ]));
        }
        var burial = new List<OrderPlanField>();
        if (order.BurialAt is { } burialAt)
        {
            burial.Add(new OrderPlanField(
                "Дата/время выноса",
                DateTime(burialAt),
                OrderPlanFieldKind.Text));
        }
        // The cemetery also appears in the hero subtitle; here it is a Navigation field rather
        // than plain text.
        if (Has(order.Cemetery))
        {
            burial.Add(new OrderPlanField(
                "Кладбище",
                order.Cemetery.Trim(),
                OrderPlanFieldKind.Navigation));
        }
        if (GraveTypeTitle(order.GraveType) is { } graveType)
        {
            burial.Add(new OrderPlanField(
                "Тип участка",
                graveType,
                OrderPlanFieldKind.Text));
        }
        // Non-blank grave parts are joined in sector, row, place order, so plot "A" and row "3"
        // give "Сектор: A, Ряд: 3".
        var grave = new List<string>();
        if (Has(order.GravePlot))
        {
            grave.Add("Сектор: " + order.GravePlot.Trim());
        }
        if (Has(order.GraveRow))
        {
            grave.Add("Ряд: " + order.GraveRow.Trim());
        }
        if (Has(order.GravePlace))
        {
            grave.Add("Участок: " + order.GravePlace.Trim());
        }
        if (grave.Count > 0)
        {
            burial.Add(new OrderPlanField(
                "Участок",
                string.Join(", ", grave),
                OrderPlanFieldKind.Text));
        }
        if (Has(order.Morgue))
        {
            burial.Add(new OrderPlanField(
                "Морг",
                order.Morgue.Trim(),
                OrderPlanFieldKind.Text));
        }
        if (Has(order.CoffinSizeText))
        {
            burial.Add(new OrderPlanField(
                "Размер гроба",
                order.CoffinSizeText.Trim(),
                OrderPlanFieldKind.Text));
        }
        if (Has(order.PriestName))
        {
            burial.Add(new OrderPlanField(
                "Священник",
                order.PriestName.Trim(),
                OrderPlanFieldKind.Text));
        }
        if (Has(order.PickupAddress))
        {
            burial.Add(new OrderPlanField(
                "Адрес выноса",
                order.PickupAddress.Trim(),
                OrderPlanFieldKind.Text));
        }
        if (Has(order.RouteText))
        {
            burial.Add(new OrderPlanField(
                "Маршрут",
                order.RouteText.Trim(),
                OrderPlanFieldKind.Text));
        }
        if (burial.Count > 0)
        {
            sections.Add(new OrderPlanSection("Погребение", burial));
        }

        // A section heading with only one of name or phone still appears; the missing one is
        // simply left out.
        if (Has(order.GuideName) || Has(order.GuidePhone))
        {
            var guide = new List<OrderPlanField>();
            if (Has(order.GuideName))
            {
                guide.Add(new OrderPlanField(
                    "ФИО",
                    order.GuideName.Trim(),
                    OrderPlanFieldKind.Text));
            }
            if (Has(order.GuidePhone))
            {
                guide.Add(Phone("Телефон", order.GuidePhone, canSeePhone));
            }
            sections.Add(new OrderPlanSection(
                "Покажет место на кладбище",
                guide));
        }
        if (Has(order.Wishes))
        {
            sections.Add(new OrderPlanSection(
                null,
                [
                    new OrderPlanField(
                        "Пожелания",
                        order.Wishes.Trim(),
                        OrderPlanFieldKind.Text)
                ]));
        }

        // Title preference: deceased name, then client name, then a fixed heading.
        var heroTitle = Has(order.DeceasedName)
            ? order.DeceasedName.Trim()
            : Has(order.ClientName)
                ? order.ClientName.Trim()
                : "План работ";

        var heroSubtitle = heroLines.Count > 0
            ? string.Join(" • ", heroLines)
            : "Рабочая информация по заказу";

        return new OrderPlan(heroTitle, heroSubtitle, sections);
    }

    public static string CardTitle(OrderRecord order) =>
        CardTitle(order.CreatedAt, order.DeceasedName);

    /// <summary>
    /// Two-digit day, slash, two-digit month in business time, then the first space-separated word
    /// of the name. Only the space character splits here, unlike OrderDisplayLabel. A blank name
    /// leaves just the stamp.
    /// </summary>
    public static string CardTitle(
        DateTimeOffset createdAt,
        string deceasedName)
    {
        var stamp = BusinessTime.ToBusiness(createdAt)
            .ToString("dd/MM", CultureInfo.InvariantCulture);
        var surname = (deceasedName ?? string.Empty)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault();
        return Has(surname) ? $"{stamp} {surname}" : stamp;
    }

    /// <summary>
    /// DELETED has no entry, so it and any unknown code come back as the trimmed raw text; null or
    /// blank becomes a dash.
    /// </summary>
    public static string StatusTitle(string status) =>
        status?.Trim().ToUpperInvariant() switch
        {
            StatusNew => "Новый",
            StatusConfirmed => "Подтверждён",
            StatusDone => "Завершён",
            _ => Has(status) ? status.Trim() : "—"
        };

    public static string PaymentStatusTitle(OrderPaymentStatus status) =>
        status switch
        {
            OrderPaymentStatus.Partial => "Частично",
            OrderPaymentStatus.Paid => "Оплачен",
            _ => "Не оплачен"
        };

    public static string PaymentTypeTitle(string type) =>
        type?.Trim().ToUpperInvariant() switch
        {
            "CASH" => "Наличные",
            "TRANSFER" => "Перевод",
            "TERMINAL" => "Терминал",
            _ => Has(type) ? type.Trim() : "—"
        };

    /// <summary>
    /// Unknown codes give null rather than raw text, so BuildPlan can leave out the type line and
    /// section.
    /// </summary>
    public static string? OrderTypeTitle(string orderType) =>
        orderType?.Trim().ToUpperInvariant() switch
        {
            "FUNERAL" => "Похороны",
            "CREMATION" => "Кремация",
            _ => null
        };

    public static string? GraveTypeTitle(string graveType) =>
        graveType?.Trim().ToUpperInvariant() switch
        {
            "NEW_PLACE" => "Новое место",
            "REBURIAL" => "Подзахоронение",
            _ => null
        };

    public static string RelationTitle(string relation) =>
        relation?.Trim().ToUpperInvariant() switch
        {
            "SON" => "Сын",
            "DAUGHTER" => "Дочь",
            "GRANDSON" => "Внук",
            "GRANDDAUGHTER" => "Внучка",
            "SPOUSE" => "Супруг(а)",
            "MOTHER" => "Мать",
            "FATHER" => "Отец",
            "BROTHER" => "Брат",
            "SISTER" => "Сестра",
            "OTHER" => "Другое",
            _ => Has(relation) ? relation.Trim() : "—"
        };

    public static string AssignmentStatusTitle(string status) =>
        status?.Trim().ToUpperInvariant() switch
        {
            "PENDING" => "Ожидает подтверждения",
            "CONFIRMED" => "Подтверждено",
            "COMPLETED" => "Выполнено",
            "REJECTED" => "Отклонено",
            _ => Has(status) ? status.Trim() : "—"
        };

    /// <summary>
    /// Splits a comma list, maps each known code case-insensitively and keeps unknown parts as
    /// trimmed text. "driver, brigade" gives "Водитель + Бригада"; null or empty gives an empty
    /// string.
    /// </summary>
    public static string ServiceTypeTitle(string serviceType) =>
        string.Join(" + ",
            (serviceType ?? string.Empty).Split(
                    ',',
                    StringSplitOptions.RemoveEmptyEntries |
                    StringSplitOptions.TrimEntries)
                .Select(part => part.ToUpperInvariant() switch
                {
                    "DRIVER" => "Водитель",
                    "BRIGADE" => "Бригада",
                    "SANITARY" => "Санитар",
                    "AGENT" => "Агент",
                    "WORKER" => "Рабочий",
                    _ => part
                }));

    /// <summary>
    /// With an end time the result is the full start date and time, a dash, and only the end's time
    /// of day.
    /// </summary>
    public static string? CrematoriumArrival(
        DateTimeOffset? start, DateTimeOffset? end)
    {
        if (start is not { } begin)
        {
            return null;
        }

        if (end is { } finish)
        {
            return DateTime(begin) + " — " + Time(finish);
        }

        return DateTime(begin);
    }

    public static string Money(long kopecks) =>
        Domain.Money.Format(kopecks);

    /// <summary>
    /// A fractional value keeps at least one and up to twelve decimals, so 2.5 gives "2.5". A whole
    /// value is cast to long, so 3.0 gives "3".
    /// </summary>
    public static string Quantity(double value) =>
        value % 1 != 0
            ? value.ToString("0.0###########", CultureInfo.InvariantCulture)
            : ((long) value).ToString(CultureInfo.InvariantCulture);

    public static string DateTime(DateTimeOffset value) =>
        BusinessTime.ToBusiness(value)
            .ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);

    public static string Date(DateTimeOffset value) =>
        BusinessTime.ToBusiness(value)
            .ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

    public static string Time(DateTimeOffset value) =>
        BusinessTime.ToBusiness(value)
            .ToString("HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Three outcomes. With no phone and no mask it is a plain-text dash. When the phone is not
    /// allowed, it shows the mask or "Скрыт" with no fourth argument. Otherwise it shows the real
    /// phone or, failing that, the mask. The value is passed again as the fourth argument only when
    /// PhoneNormalizer does not treat it as a mask.
    /// </summary>
    private static OrderPlanField Phone(
        string label,
        string? phone,
        bool canSeePhone,
        string? masked = null)
    {
        if (!Has(phone) && !Has(masked))
        {
            return new OrderPlanField(
                label,
                "—",
                OrderPlanFieldKind.Text);
        }

        if (!canSeePhone)
        {
            return new OrderPlanField(
                label,
                Has(masked) ? masked.Trim() : "Скрыт",
                OrderPlanFieldKind.Phone);
        }

        // Reaching this line means at least one of phone or mask is non-blank, so masked is not
        // null when phone is blank.
        var value = Has(phone) ? phone.Trim() : masked!.Trim();
        return PhoneNormalizer.IsMask(value)
            ? new OrderPlanField(label, value, OrderPlanFieldKind.Phone)
            : new OrderPlanField(
                label,
                value,
                OrderPlanFieldKind.Phone,
                value);
    }

    /// <summary>
    /// Rounds half up: 12.5 gives 13, 12.4 gives 12, and -0.5 gives 0.
    /// </summary>
    private static long RoundKopecks(double value) =>
        (long) Math.Floor(value + 0.5);

    private static bool Has(string? value) =>
        !string.IsNullOrWhiteSpace(value);

    private static string Value(string? text) =>
        Has(text) ? text.Trim() : "—";
}

/// <summary>
/// Подпись заказа «dd.MM Фамилия».
/// </summary>
public static class OrderDisplayLabel
{
    /// <summary>
    /// Returned by Format when neither a usable date nor a surname is available.
    /// </summary>
    public const string Missing = "Без номера";

    // Явный список покрывает Unicode-пробелы и control-WS.
    static readonly char[] Separators = [
        '\t', '\n', '\v', '\f', '\r', ' ', '\u0085', '\u00A0', '\u1680',
        '\u2000', '\u2001', '\u2002', '\u2003', '\u2004', '\u2005', '\u2006',
        '\u2007', '\u2008', '\u2009', '\u200A', '\u2028', '\u2029', '\u202F',
        '\u205F', '\u3000', '\uFEFF'
    ];

    /// <summary>
    /// Linear search over the explicit list; FileName uses it to replace every whitespace kind that
    /// Format could leave in a label.
    /// </summary>
    public static bool IsSeparator(char c) => Array.IndexOf(Separators, c) >= 0;

    /// <summary>
    /// A null date or default(DateTimeOffset) gives no stamp. The surname is the first token after
    /// splitting on the explicit separator list. Either part alone is returned by itself, and both
    /// are joined by one space.
    /// </summary>
    public static string Format(DateTimeOffset? originalCreatedAt, string? deceasedName)
    {
        var surname = (deceasedName ?? "").Split(Separators,
            StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        var stamp = originalCreatedAt is { } d && d != default
            ? BusinessTime.ToBusiness(d).ToString("dd.MM", CultureInfo.InvariantCulture)
            : null;
        return (stamp, surname) switch
        {
            (null, null) => Missing,
            ({ } s, null) => s,
            (null, { } n) => n,
            ({ } s, { } n) => $"{s} {n}"
        };
    }

    /// <summary>
    /// Replaces separators, control characters and the characters &lt;&gt;:"/\|?* with underscores,
    /// then trims trailing dots and spaces. The space between stamp and surname therefore becomes
    /// "_". The result is prefix, optional "_signed", "_", the label and ".pdf".
    /// </summary>
    public static string FileName(string prefix,
        DateTimeOffset? originalCreatedAt, string? deceasedName, bool signed = false)
    {
        var label = new string(Format(originalCreatedAt, deceasedName)
            .Select(c => IsSeparator(c) || char.IsControl(c) ||
                ("<>:\"/\\|?*").Contains(c) ? '_' : c)
            .ToArray()).TrimEnd('.', ' ');
        // Long labels are cut to at most 127 UTF-8 bytes, then "~" and 12 hex digits of the full
        // label's SHA-256 are added. That is 127 + 1 + 12 = 140 bytes at most, and labels with the
        // same start still get different names.
        if (Encoding.UTF8.GetByteCount(label) > 140)
        {
            var full = label;
            Span<byte> hash = stackalloc byte[32];
            SHA256.HashData(Encoding.UTF8.GetBytes(full), hash);
            var sb = new StringBuilder();
            var bytes = 0;
            // Walking runes rather than chars keeps multi-byte characters and surrogate pairs
            // whole at the cut point.
            foreach (var rune in full.EnumerateRunes())
            {
                if (bytes + rune.Utf8SequenceLength > 127) break;
                sb.Append(rune);
                bytes += rune.Utf8SequenceLength;
            }
            label = sb + "~" + Convert.ToHexString(hash)[..12].ToLowerInvariant();
        }
        return prefix + (signed ? "_signed" : "") + "_" + label + ".pdf";
    }

    /// <summary>
    /// Throws for a null, empty or whitespace id. Otherwise it returns the 64-character lowercase
    /// hex SHA-256 of the id's UTF-8 bytes, so the same id always maps to the same key.
    /// </summary>
    public static string StorageKey(string orderId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(orderId);
        Span<byte> hash = stackalloc byte[32];
        SHA256.HashData(Encoding.UTF8.GetBytes(orderId), hash);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}

/// <summary>
/// Plain text fields for a contact being entered; RelationTitle maps relation codes such as SON or
/// OTHER to display names.
/// </summary>
public sealed record OrderContactDraft(
    string Name,
    string Phone,
    string Relation);
