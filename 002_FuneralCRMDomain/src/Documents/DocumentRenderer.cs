/*
 * Turns an order and its items, contacts and signature images into the HTML of a contract, an
 * invoice or a completion act by filling a template's {{NAME}} placeholders. Render first applies
 * the shared fills (company, client, deceased, date, total), then the fills for the chosen
 * document kind, and finally deletes any placeholder still left, so a template may hold
 * placeholders that no step fills. Invoice and act totals depend on SplitInvoiceItems, which sorts
 * items into services and products by unit first and by service category second. Money values
 * arrive in kopecks and are printed with ru-RU formatting.
 */
using System.Text.RegularExpressions;
using FuneralCRM.Domain.Orders;
using FuneralCRM.Domain.Time;

namespace FuneralCRM.Domain.Documents;

/// <summary>
/// Fills the company document templates. Every value that could not be captured is printed as a
/// <c>________</c> blank.
/// </summary>
public static partial class DocumentRenderer
{
    /// <summary>
    /// Blank printed for a missing name, address, phone, date or passport issuer: 40 underscores.
    /// </summary>
    private const string LongBlank = "________________________________________";
    /// <summary>
    /// A longer, full-width blank used when the whole passport line or the additional conditions
    /// are empty.
    /// </summary>
    private const string BlankLine = "____________________________________________________________________________________________";

    /// <summary>
    /// Used for the case rules of names and units and for money formatting, so the output does not
    /// depend on the server's culture.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Russian = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>
    /// Genitive month names, indexed by Month - 1: month 3 selects "марта".
    /// </summary>
    private static readonly string[] MonthsGenitive =
    [
        "января", "февраля", "марта", "апреля", "мая", "июня",
        "июля", "августа", "сентября", "октября", "ноября", "декабря",
    ];

    /// <summary>
    /// Entries are matched against the output of NormalizeUnit, so they must be lower case, trimmed
    /// and written with е rather than ё, or they will never match.
    /// </summary>
    private static readonly HashSet<string> PieceUnits = new(StringComparer.Ordinal)
    {
        "шт", "шт.", "штука", "штуки", "штук", "ед", "ед.", "единица", "единицы",
        "комплект", "компл", "компл.",
    };

    /// <summary>
    /// Matched the same way as PieceUnits; a unit in PieceUnits wins because IsInvoiceService
    /// checks that set first.
    /// </summary>
    private static readonly HashSet<string> ServiceUnits = new(StringComparer.Ordinal)
    {
        "усл", "усл.", "услуга", "услуги", "ч", "ч.", "час", "час.", "часа", "часов",
        "км", "км.", "километр", "километра", "километров",
    };

    /// <summary>
    /// Every kind other than Contract and Invoice falls to the act template.
    /// </summary>
    public static string TemplateName(DocumentKind kind) => kind switch
    {
        DocumentKind.Contract => "contract.html",
        DocumentKind.Invoice => "invoice.html",
        _ => "completion_act.html",
    };

    /// <summary>User-facing document title.</summary>
    public static string Title(DocumentKind kind) => kind switch
    {
        DocumentKind.Contract => "Договор",
        DocumentKind.Invoice => "Счёт-заказ",
        _ => "Акт приёмки",
    };

    /// <summary>
    /// The order id is formatted with the invariant culture so no group separators appear: Invoice
    /// and 42 give "invoice_42.pdf".
    /// </summary>
    public static string FileName(DocumentKind kind, long orderId)
        => $"{(kind switch { DocumentKind.Contract => "contract", DocumentKind.Invoice => "invoice", _ => "act" })}_{orderId.ToString(System.Globalization.CultureInfo.InvariantCulture)}.pdf";

    /// <summary>
    /// The file name is built by OrderDisplayLabel from the order's creation time and deceased
    /// name; the prefix is "smeta" for an invoice and "act" for any kind other than Contract.
    /// </summary>
    public static string FileName(DocumentKind kind, FuneralCRM.Domain.Orders.OrderRecord order)
        => OrderDisplayLabel.FileName(
            kind == DocumentKind.Contract ? "contract" : (kind == DocumentKind.Invoice ? "smeta" : "act"),
            order.CreatedAt,
            order.DeceasedName,
            false);

    /// <summary>Documents are rendered from whatever the order holds at request time, so every kind
    /// is always issuable.</summary>
    public static bool IsAvailable(DocumentKind kind, string? status) => true;

    /// <summary>
    /// Fills template for the given kind and returns finished HTML; company falls back to
    /// CompanyDetails.Default and now is used only when the act has no date of its own.
    /// </summary>
    public static string Render(
        DocumentKind kind,
        string template,
        FuneralCRM.Domain.Orders.OrderRecord order,
        IReadOnlyList<FuneralCRM.Domain.Orders.OrderItemRecord> items,
        IReadOnlyList<FuneralCRM.Domain.Orders.OrderContactRecord> contacts,
        IReadOnlySet<long> serviceProductIds,
        DocumentAssets assets,
        DateTimeOffset now,
        CompanyDetails? company = null,
        string? contractNumber = null,
        bool includeActOrderReference = true,
        bool useDisplayCurrencyUnit = true)
    {
        ArgumentNullException.ThrowIfNull(order);
        // An empty template is rejected up front instead of producing an empty document.
        ArgumentException.ThrowIfNullOrEmpty(template);

        var details = company ?? CompanyDetails.Default;
        // The currency headers are renamed before any placeholder is filled, because
        // DisplayCurrencyHeaders only matches the template's exact original markup.
        var html = FillCommon(useDisplayCurrencyUnit ? DisplayCurrencyHeaders(template) : template, order, details, assets, contractNumber);
        // An act template without its own contract number gets an order reference line,
        // inserted right after the </h2> title.
        if (kind == DocumentKind.CompletionAct && includeActOrderReference && !template.Contains("{{CONTRACT_NUMBER}}", StringComparison.Ordinal))
        {
            // Only the first </h2> is used, matched regardless of case; when the filled HTML has
            // none, no reference line is added.
            var headEnd = html.IndexOf("</h2>", StringComparison.OrdinalIgnoreCase);
            if (headEnd >= 0)
            {
                // The inserted number is escaped here because it bypasses the {{CONTRACT_NUMBER}}
                // fill in FillCommon.
                html = html.Insert(headEnd + "</h2>".Length,
                    $"<p class=\"order-reference\" style=\"text-align:center\">Заказ № {Escape(contractNumber ?? OrderDisplayLabel.Format(order.CreatedAt, order.DeceasedName))}</p>");
            }
        }

        // The kind-specific fills run after FillCommon, so a placeholder shared by both steps is
        // taken by FillCommon.
        html = kind switch
        {
            DocumentKind.Contract => FillContract(html, order, contacts, assets),
            DocumentKind.Invoice => FillInvoice(html, order, items, serviceProductIds, assets),
            _ => FillAct(html, order, items, serviceProductIds, assets, now),
        };
        // Removes every placeholder left over, e.g. a {{CONTACTS_BLOCK}} that an invoice template
        // happens to contain becomes empty text.
        return StripUnresolved(html);
    }

    /// <summary>
    /// Renames the BYN column titles and totals of a pristine template to руб.
    /// </summary>
    public static string DisplayCurrencyHeaders(string pristineTemplate)
        => pristineTemplate
            .Replace("<th>СТОИМОСТЬ, BYN</th>", "<th>СТОИМОСТЬ, руб.</th>", StringComparison.Ordinal)
            .Replace("<span style=\"font-weight:normal\">Тарифная стоимость, BYN</span>", "<span style=\"font-weight:normal\">Тарифная стоимость, руб.</span>", StringComparison.Ordinal)
            .Replace("<span style=\"font-weight:normal\">Стоимость, BYN</span>", "<span style=\"font-weight:normal\">Стоимость, руб.</span>", StringComparison.Ordinal)
            .Replace("<th class=\"sum\">BYN</th>", "<th class=\"sum\">руб.</th>", StringComparison.Ordinal)
            .Replace("<td>Всего к оплате стоимость заказа, BYN:</td>", "<td>Всего к оплате стоимость заказа, руб.:</td>", StringComparison.Ordinal);

    /// <summary>
    /// Replaces the placeholders common to all three documents. Order fields are escaped and shown
    /// as blanks when missing, but birth and death dates fall back to empty text instead.
    /// </summary>
    private static string FillCommon(
        string html,
        FuneralCRM.Domain.Orders.OrderRecord order,
        CompanyDetails company,
        DocumentAssets assets,
        string? contractNumber)
    {
        // PersonName returns null for a null or blank name, so the blank is used. ShortName then
        // gets that blank, finds a single part and returns it unchanged.
        var clientName = PersonName(order.ClientName) ?? LongBlank;
        var deceasedName = PersonName(order.DeceasedName) ?? LongBlank;

        return html
            .Replace("{{COMPANY_FULL}}", company.FullName, StringComparison.Ordinal)
            .Replace("{{COMPANY_SHORT}}", company.ShortName, StringComparison.Ordinal)
            .Replace("{{SIGNER_INTRO}}", company.SignerIntro, StringComparison.Ordinal)
            .Replace("{{SIGNER_POSITION}}", company.SignerPosition, StringComparison.Ordinal)
            .Replace("{{SIGNER_AUTHORITY}}", company.SignerAuthority, StringComparison.Ordinal)
            .Replace("{{DIRECTOR_NAME}}", company.DirectorName, StringComparison.Ordinal)
            .Replace("{{DIRECTOR_SHORT}}", company.DirectorShortName, StringComparison.Ordinal)
            .Replace("{{COMPANY_ADDRESS}}", company.Address, StringComparison.Ordinal)
            .Replace("{{BANK_ACCOUNT}}", company.BankAccount, StringComparison.Ordinal)
            .Replace("{{BANK_NAME}}", company.BankName, StringComparison.Ordinal)
            .Replace("{{BIK}}", company.Bik, StringComparison.Ordinal)
            .Replace("{{UNP}}", company.Unp, StringComparison.Ordinal)
            .Replace("{{COMPANY_PHONE}}", company.Phone, StringComparison.Ordinal)
            .Replace("{{STAMP_BLOCK}}", ImageBlock(assets.StampUrl, "doc-stamp"), StringComparison.Ordinal)
            .Replace(
                "{{DIRECTOR_SIGNATURE_BLOCK}}",
                ImageBlock(assets.DirectorSignatureUrl, "doc-director-signature"),
                StringComparison.Ordinal)
            .Replace("{{CONTRACT_NUMBER}}", Escape(contractNumber ?? OrderDisplayLabel.Format(order.CreatedAt, order.DeceasedName)), StringComparison.Ordinal)
            .Replace("{{DATE}}", order.CreatedAt == default ? LongBlank : DocumentDate(order.CreatedAt), StringComparison.Ordinal)
            .Replace("{{CITY}}", company.City, StringComparison.Ordinal)
            .Replace("{{CLIENT_NAME}}", Escape(clientName), StringComparison.Ordinal)
            .Replace("{{CLIENT_NAME_SHORT}}", Escape(ShortName(clientName)), StringComparison.Ordinal)
            .Replace("{{CLIENT_ADDRESS}}", Escape(Or(order.Address, LongBlank)), StringComparison.Ordinal)
            .Replace("{{CLIENT_PHONE}}", Escape(Or(order.ClientPhone, LongBlank)), StringComparison.Ordinal)
            .Replace("{{PASSPORT_LINE}}", PassportLine(order), StringComparison.Ordinal)
            .Replace("{{DECEASED_NAME}}", Escape(deceasedName), StringComparison.Ordinal)
            .Replace("{{DECEASED_BIRTH}}", Date(order.DeceasedBirth), StringComparison.Ordinal)
            .Replace("{{DECEASED_DEATH}}", Date(order.DeceasedDeath), StringComparison.Ordinal)
            .Replace("{{DECEASED_INFO}}", DeceasedInfo(order), StringComparison.Ordinal)
            .Replace("{{TOTAL_AMOUNT}}", Money(order.TotalPrice), StringComparison.Ordinal);
    }

    /// <summary>
    /// Ticks the contract's checkboxes and fills the contacts, conditions and client signature.
    /// </summary>
    private static string FillContract(
        string html,
        FuneralCRM.Domain.Orders.OrderRecord order,
        IReadOnlyList<FuneralCRM.Domain.Orders.OrderContactRecord> contacts,
        DocumentAssets assets)
    {
        // The local named cremation is true for every order type other than "CREMATION", comparing
        // trimmed and case-insensitively; CHECK_FUNERAL takes that value and CHECK_CREMATION takes
        // its negation.
        var cremation = !string.Equals(order.OrderType?.Trim(), "CREMATION", StringComparison.OrdinalIgnoreCase);
        // Normalised so "executor " and "EXECUTOR" match alike; null or any other value leaves
        // both benefit boxes unticked.
        var payer = order.BenefitHandling?.Trim().ToUpperInvariant();

        return html
            .Replace("{{CHECK_FUNERAL}}", Check(cremation), StringComparison.Ordinal)
            .Replace("{{CHECK_CREMATION}}", Check(!cremation), StringComparison.Ordinal)
            .Replace("{{CHECK_AGENT_VISIT}}", Check(order.AgentVisit == true), StringComparison.Ordinal)
            .Replace("{{CHECK_NO_AGENT}}", Check(order.AgentVisit != true), StringComparison.Ordinal)
            .Replace("{{CHECK_BENEFIT_EXECUTOR}}", Check(payer == "EXECUTOR"), StringComparison.Ordinal)
            .Replace("{{CHECK_BENEFIT_SELF}}", Check(payer == "SELF"), StringComparison.Ordinal)
            .Replace("{{CONTACTS_BLOCK}}", ContactsBlock(contacts), StringComparison.Ordinal)
            .Replace(
                "{{ADDITIONAL_CONDITIONS}}",
                AdditionalConditions(order),
                StringComparison.Ordinal)
            .Replace(
                "{{SIGNATURE_BLOCK}}",
                ImageBlock(assets.ClientSignatureUrl, "doc-client-signature"),
                StringComparison.Ordinal);
    }

    /// <summary>
    /// Builds the two-sided item table and the per-side totals; the remaining amount is the order
    /// total minus the prepayment, in kopecks.
    /// </summary>
    private static string FillInvoice(
        string html,
        FuneralCRM.Domain.Orders.OrderRecord order,
        IReadOnlyList<FuneralCRM.Domain.Orders.OrderItemRecord> items,
        IReadOnlySet<long> serviceProductIds,
        DocumentAssets assets)
    {
        var (services, products) = SplitInvoiceItems(items, serviceProductIds);
        return html
            .Replace("{{INVOICE_ROWS}}", InvoiceRows(services, products), StringComparison.Ordinal)
            .Replace("{{SERVICES_TOTAL}}", Money(Total(services)), StringComparison.Ordinal)
            .Replace("{{PRODUCTS_TOTAL}}", Money(Total(products)), StringComparison.Ordinal)
            .Replace("{{PREPAID_AMOUNT}}", Money(order.PrepaidAmount), StringComparison.Ordinal)
            .Replace(
                "{{REMAINING_AMOUNT}}",
                Money(order.TotalPrice - order.PrepaidAmount),
                StringComparison.Ordinal)
            .Replace(
                "{{SIGNATURE_BLOCK}}",
                ImageBlock(assets.ClientSignatureUrl, "doc-client-signature"),
                StringComparison.Ordinal);
    }

    /// <summary>
    /// The act's first section is the order total minus the products, plus the additional expenses.
    /// Example: a total of 150000 kopecks, products of 40000 and expenses of 5000 give 110000 and a
    /// grand total of 115000, printed as 1 100,00 and 1 150,00.
    /// </summary>
    private static string FillAct(
        string html,
        FuneralCRM.Domain.Orders.OrderRecord order,
        IReadOnlyList<FuneralCRM.Domain.Orders.OrderItemRecord> items,
        IReadOnlySet<long> serviceProductIds,
        DocumentAssets assets,
        DateTimeOffset now)
    {
        // The date comes from the order's ceremony or completion fields, or from now when ActDate
        // finds none.
        var completionDate = DocumentDate(ActDate(order) ?? now);
        var (_, products) = SplitInvoiceItems(items, serviceProductIds);
        // Раздел I: итог заказа без товаров; к нему добавляются дополнительные расходы.
        var servicesSection = order.TotalPrice - Total(products);

        return html
            .Replace("{{COMPLETION_DATE}}", completionDate, StringComparison.Ordinal)
            .Replace("{{SERVICES_TOTAL}}", Money(servicesSection), StringComparison.Ordinal)
            .Replace("{{ADDITIONAL_EXPENSES}}", Money(order.AdditionalExpenses), StringComparison.Ordinal)
            .Replace("{{GRAND_TOTAL}}", Money(servicesSection + order.AdditionalExpenses), StringComparison.Ordinal)
            .Replace(
                "{{SIGNATURE_BLOCK}}",
                ImageBlock(assets.ClientSignatureUrl, "doc-client-signature"),
                StringComparison.Ordinal);
    }

    /// <summary>
    /// A piece unit (штука, компл etc.) always makes an item a *product*, a service quantity unit
    /// (час, км, усл) always makes it a *service*; any other unit falls back to whether the product
    /// is in the services category.
    /// </summary>
    public static (IReadOnlyList<FuneralCRM.Domain.Orders.OrderItemRecord> Services, IReadOnlyList<FuneralCRM.Domain.Orders.OrderItemRecord> Products) SplitInvoiceItems(
        IEnumerable<FuneralCRM.Domain.Orders.OrderItemRecord> items,
        IReadOnlySet<long> serviceProductIds)
    {
        // Each list keeps the items' input order, which is the row order in InvoiceRows.
        var services = new List<FuneralCRM.Domain.Orders.OrderItemRecord>();
        var products = new List<FuneralCRM.Domain.Orders.OrderItemRecord>();
        foreach (var item in items)
        {
            if (IsInvoiceService(item, serviceProductIds.Contains(item.ProductId))) services.Add(item);
            else products.Add(item);
        }

        return (services, products);
    }

    /// <summary>
    /// Unit beats category: an item in "Шт." is a product even if its product is in
    /// serviceProductIds, "Час" is a service, and a unit in neither set, including a null one, goes
    /// by category.
    /// </summary>
    private static bool IsInvoiceService(FuneralCRM.Domain.Orders.OrderItemRecord item, bool inServicesCategory)
    {
        // Normalizes the unit case- and whitespace-insensitively, so "  Час " matches "час".
        var unit = NormalizeUnit(item.Unit);
        if (PieceUnits.Contains(unit))
            return false;
        if (ServiceUnits.Contains(unit))
            return true;
        return inServicesCategory;
    }

    /// <summary>
    /// Lower-case + trim + collapse whitespace, with ё mapped to е.
    /// </summary>
    private static string NormalizeUnit(string? raw)
        => WhitespaceRun().Replace((raw ?? string.Empty).Trim().ToLower(Russian).Replace('ё', 'е'), " ");

    /// <summary>
    /// Lays services and products side by side, row i holding the i-th of each. There are at least
    /// 18 rows, e.g. 3 services and 25 products give 25 rows and the services side is padded with
    /// empty cells.
    /// </summary>
    private static string InvoiceRows(
        IReadOnlyList<FuneralCRM.Domain.Orders.OrderItemRecord> services,
        IReadOnlyList<FuneralCRM.Domain.Orders.OrderItemRecord> products)
    {
        var rowCount = Math.Max(18, Math.Max(Math.Max(services.Count, products.Count), 1));
        var builder = new System.Text.StringBuilder();
        for (var index = 0; index < rowCount; index++)
        {
            builder.Append("<tr>");
            AppendInvoiceCell(builder, index, services);
            AppendInvoiceCell(builder, index, products);
            builder.Append("</tr>");
        }

        return builder.ToString();
    }

    /// <summary>
    /// Adds three cells per side: row number, name and line total. Past the end of items, the
    /// number is still printed and the other two cells are left empty, so every row keeps the same
    /// column count.
    /// </summary>
    private static void AppendInvoiceCell(
        System.Text.StringBuilder builder,
        int index,
        IReadOnlyList<FuneralCRM.Domain.Orders.OrderItemRecord> items)
    {
        // The row number is printed even on padding rows, so the numbered grid stays full.
        builder.Append(
            System.Globalization.CultureInfo.InvariantCulture,
            $"<td style=\"text-align:center\">{index + 1}</td>");

        if (index < items.Count)
        {
            var item = items[index];
            builder.Append(
                System.Globalization.CultureInfo.InvariantCulture,
                $"<td>{Escape(item.Name)}</td>");
            builder.Append(
                System.Globalization.CultureInfo.InvariantCulture,
                $"<td style=\"text-align:right\">{Money(LineTotal(item))}</td>");
        }
        else
        {
            builder.Append("<td>&nbsp;</td><td>&nbsp;</td>");
        }
    }

    /// <summary>
    /// The first date after the Unix epoch among the ceremony fields and the completion time,
    /// the crematorium slot first for a cremation order; <see langword="null"/> when none is set.
    /// </summary>
    private static DateTimeOffset? ActDate(FuneralCRM.Domain.Orders.OrderRecord order)
    {
        var cremation = string.Equals(order.OrderType?.Trim(), "CREMATION", StringComparison.OrdinalIgnoreCase);
        var fields = cremation
            ? new DateTimeOffset?[] { order.CrematoriumTime, order.BurialAt, order.CompletedAt }
            : new DateTimeOffset?[] { order.BurialAt, order.CrematoriumTime, order.CompletedAt };
        foreach (var field in fields)
        {
            if (field is { } value && value > DateTimeOffset.UnixEpoch) return value;
        }

        return null;
    }

    /// <summary>
    /// No contacts gives empty text, so the placeholder vanishes with no heading. A missing phone
    /// is printed as "—" and an unknown relation as "другое".
    /// </summary>
    private static string ContactsBlock(IReadOnlyList<FuneralCRM.Domain.Orders.OrderContactRecord> contacts)
    {
        if (contacts.Count == 0)
            return string.Empty;

        var builder = new System.Text.StringBuilder("<p><b>Контактные лица:</b></p>");
        foreach (var contact in contacts)
        {
            builder.Append(
                System.Globalization.CultureInfo.InvariantCulture,
                $"<p>&nbsp;&nbsp;{Escape(contact.Name)} ({RelationRu(contact.Relation)}) — тел.: {Escape(contact.Phone ?? "—")}</p>");
        }

        return builder.ToString();
    }

    /// <summary>
    /// Uses shorter blanks than FillCommon for a missing name or date, and prints the name in bold
    /// above the date range.
    /// </summary>
    private static string DeceasedInfo(FuneralCRM.Domain.Orders.OrderRecord order)
    {
        var name = Escape(PersonName(order.DeceasedName) ?? "__________________________");
        var birth = order.DeceasedBirth is { } birthValue ? Date(birthValue) : "__________";
        var death = order.DeceasedDeath is { } deathValue ? Date(deathValue) : "__________";
        return $"<b>{name}</b><br>{birth} &nbsp;—&nbsp; {death}";
    }

    /// <summary>
    /// A blank URL yields no tag at all, so an unsigned document shows no broken image.
    /// </summary>
    private static string ImageBlock(string url, string cssClass)
        => string.IsNullOrWhiteSpace(url)
            ? string.Empty
            : $"<img src=\"{Escape(url)}\" class=\"{cssClass}\" />";

    /// <summary>
    /// When number and issuer are both empty, the series alone is printed as entered, or the
    /// full-width blank if it is empty too. Otherwise missing parts become blanks: series "AB",
    /// number "1234567" and no issuer give "серия AB № 1234567, выдан: " followed by 40
    /// underscores.
    /// </summary>
    private static string PassportLine(FuneralCRM.Domain.Orders.OrderRecord order)
    {
        var series = order.ClientPassportSeries?.Trim();
        var number = order.ClientPassportNumber?.Trim();
        var issuedBy = order.ClientPassportIssuedBy?.Trim();
        if (string.IsNullOrEmpty(number) && string.IsNullOrEmpty(issuedBy))
        {
            return !string.IsNullOrEmpty(series)
                ? Escape(series)
                : BlankLine;
        }

        return Escape(
            $"серия {Or(series, "______")} № {Or(number, "____________")}, выдан: {Or(issuedBy, LongBlank)}");
    }

    /// <summary>
    /// The wishes are used when present; otherwise the comment is used, and if both are blank the
    /// full-width blank is printed.
    /// </summary>
    private static string AdditionalConditions(FuneralCRM.Domain.Orders.OrderRecord order)
    {
        var text = string.IsNullOrWhiteSpace(order.Wishes) ? order.Comment : order.Wishes;
        return !string.IsNullOrWhiteSpace(text)
            ? Escape(text)
            : BlankLine;
    }

    /// <summary>
    /// HTML entities for a ticked and an empty ballot box.
    /// </summary>
    private static string Check(bool value)
        => value ? "&#9745;" : "&#9744;";

    /// <summary>«15» июня 2025 г. — calendar day, not the order's clock time.</summary>
    public static string DocumentDate(DateTimeOffset value)
    {
        // The day, month and year are read after ToBusiness, and the day is always two digits,
        // e.g. day 5 of month 3 prints as «05» марта followed by the year and "г.".
        var local = value.ToBusiness();
        return $"«{local.ToString("dd", System.Globalization.CultureInfo.InvariantCulture)}» {MonthsGenitive[local.Month - 1]} {local.Year.ToString(System.Globalization.CultureInfo.InvariantCulture)} г.";
    }

    /// <summary>
    /// Dividing by 100m keeps the amount an exact decimal, so 123456 kopecks print as 1 234,56 with
    /// the ru-RU group separator and a comma decimal.
    /// </summary>
    public static string Money(long kopecks)
        => (kopecks / 100m).ToString("N2", Russian);

    /// <summary>Quantities print in the order's own number style — "1", "2.5", "12".</summary>
    public static string Quantity(double value)
        => Math.Round(value, 2, MidpointRounding.AwayFromZero)
            .ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The product is cast to long, so any fraction of a kopeck it carries is cut off, not rounded.
    /// </summary>
    private static long LineTotal(FuneralCRM.Domain.Orders.OrderItemRecord item)
        => (long)(item.UnitPrice * item.Quantity);

    private static long Total(IEnumerable<FuneralCRM.Domain.Orders.OrderItemRecord> items)
        => items.Sum(LineTotal);

    /// <summary>
    /// Null gives empty text rather than a blank; otherwise the value is converted with ToBusiness
    /// and printed as dd.MM.yyyy.
    /// </summary>
    private static string Date(DateTimeOffset? value)
        => value is { } date
            ? date.ToBusiness().ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture)
            : string.Empty;

    /// <summary>"иВаНоВ ИвАн" to "Иванов Иван": separators are kept, every other letter lower-cased.</summary>
    public static string? PersonName(string? raw)
    {
        // Trims and collapses whitespace runs to single spaces; a null or blank name gives null,
        // which callers turn into a blank.
        var normalized = WhitespaceRun().Replace((raw ?? string.Empty).Trim(), " ");
        if (normalized.Length == 0)
            return null;

        // Each space-separated word and each hyphen-separated part is capitalised, so "анна-мария"
        // becomes "Анна-Мария".
        return string.Join(' ', normalized.Split(' ')
            .Select(word => string.Join('-', word.Split('-').Select(Capitalize))));
    }

    /// <summary>И.И. Иванов — the short form used in the signature block.</summary>
    public static string ShortName(string fullName)
    {
        // The first part is taken as the surname: "Surname Name Patronymic" gives "N.P. Surname",
        // two parts give "N. Surname", and parts after the third are ignored.
        var name = PersonName(fullName);
        if (name == null)
            return "________________________";

        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length switch
        {
            >= 3 => $"{parts[1][0]}.{parts[2][0]}. {parts[0]}",
            2 => $"{parts[1][0]}. {parts[0]}",
            _ => parts[0],
        };
    }

    /// <summary>
    /// Matches trimmed, case-insensitively; null and any unknown code give "другое".
    /// </summary>
    public static string RelationRu(string? code) => code?.Trim().ToUpperInvariant() switch
    {
        "SON" => "сын",
        "DAUGHTER" => "дочь",
        "GRANDSON" => "внук",
        "GRANDDAUGHTER" => "внучка",
        "SPOUSE" => "супруг(а)",
        "MOTHER" => "мать",
        "FATHER" => "отец",
        "BROTHER" => "брат",
        "SISTER" => "сестра",
        _ => "другое",
    };

    /// <summary>
    /// The ampersand is replaced first so the entities produced by the later replacements are not
    /// escaped a second time.
    /// </summary>
    public static string Escape(string value)
        => value.Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal)
            .Replace("'", "&#39;", StringComparison.Ordinal);

    /// <summary>
    /// Only upper-case letters, digits and underscores match, so a placeholder written in lower
    /// case is left in the output.
    /// </summary>
    [GeneratedRegex(@"\{\{[A-Z0-9_]+\}\}")]
    private static partial Regex Placeholder();

    private static string StripUnresolved(string html) => Placeholder().Replace(html, string.Empty);

    /// <summary>
    /// An empty part, as between two hyphens, is returned as is, so the hyphens survive the rejoin
    /// in PersonName.
    /// </summary>
    private static string Capitalize(string part)
        => part.Length == 0
            ? part
            : part[..1].ToUpper(Russian) + part[1..].ToLower(Russian);

    /// <summary>
    /// Blank or whitespace counts as missing; a present value is returned trimmed.
    /// </summary>
    private static string Or(string? value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRun();
}
