using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using FuneralCRM.Domain.Documents;
using FuneralCRM.Domain.Orders;

namespace FuneralCRM.Application.CoreApi;

// The order documents: who may open them, the menu, the organisation profile and the
// contacts decoding, and the model the renderer takes. No UI and no HTTP here.
public static class CoreOrderDocuments
{
    // The core code of a missing organisation profile.
    public const string ProfileRequired = "organization_profile_required";
    public const string ProfileMessage = "Заполните реквизиты организации: Настройки → Реквизиты";
    public const string SignContractTitle = "Подписать договор";
    public const string SignActTitle = "Подписать акт";
    public const string SignatureNotSavedWarning = "Подпись не сохранена в заказе — документ сформирован с подписью только на этом листе.";
    // The blank form's line.
    private const string Blank = "________________";

    // Long organisational-form name → the short one.
    private static readonly (string Long, string Short)[] Forms =
    [
        ("Общество с ограниченной ответственностью", "ООО"),
        ("Общество с дополнительной ответственностью", "ОДО"),
        ("Закрытое акционерное общество", "ЗАО"),
        ("Открытое акционерное общество", "ОАО"),
        ("Акционерное общество", "АО"),
        ("Частное унитарное предприятие", "ЧУП"),
        ("Унитарное предприятие", "УП"),
        ("Индивидуальный предприниматель", "ИП"),
    ];

    // A document opens only when the order carries a client signature and the role is
    // known; the worker never opens one.
    public static bool CanOpen(JsonElement order, string? serverRole)
    {
        // A missing client signature closes every document, whatever the role.
        if (CoreClientSignatureFlow.ReadOrder(order) == null) return false;
        // The worker is refused by name, trimmed and in any case, before the general check. Any
        // other non-blank role then passes, including one not listed anywhere here.
        if (string.Equals(serverRole?.Trim(), "WORKER", System.StringComparison.OrdinalIgnoreCase)) return false;
        return !string.IsNullOrWhiteSpace(serverRole);
    }

    // The document title, and the short label for the document menu.
    public static string Title(DocumentKind kind) => kind switch
    {
        DocumentKind.Contract => "Договор",
        DocumentKind.Invoice => "Счёт-заказ",
        _ => "Акт выполненных работ",
    };

    /// <summary>
    /// Only the invoice gets a longer menu label. The contract and the act reuse their document
    /// titles.
    /// </summary>
    public static string MenuTitle(DocumentKind kind) =>
        kind == DocumentKind.Invoice ? "Счёт-заказ (официальный бланк)" : Title(kind);

    // The contract is always allowed; the other documents carry prices and need financials.
    public static bool Allowed(DocumentKind kind, bool canSeeFinancials) =>
        kind == DocumentKind.Contract || canSeeFinancials;

    /// <summary>
    /// The menu keeps a fixed order: contract, invoice, act. Without financials it holds the
    /// contract alone.
    /// </summary>
    public static IReadOnlyList<DocumentKind> Menu(bool canSeeFinancials) =>
        new[] { DocumentKind.Contract, DocumentKind.Invoice, DocumentKind.CompletionAct }
            .Where(k => Allowed(k, canSeeFinancials)).ToArray();

    // Which documents a signature signs: the act alone, or the contract — with the invoice
    // when financials are visible.
    public static IReadOnlyList<DocumentKind> SignedSet(bool act, bool canSeeFinancials) => act
        ? [DocumentKind.CompletionAct]
        : canSeeFinancials
            ? [DocumentKind.Contract, DocumentKind.Invoice]
            : [DocumentKind.Contract];

    // --- the organisation profile and the contact persons ---

    // The details a document prints. Legal form, legal name, address, UNP and phone are
    // required; the bank trio is kept only when all three are present.
    public static CoreOrderDocumentProfile? DecodeProfile(JsonElement response)
    {
        // A response without an object under "profile" counts as no profile. Build then turns that
        // into the ProfileRequired failure.
        if (response.ValueKind != JsonValueKind.Object
            || !response.TryGetProperty("profile", out var p) || p.ValueKind != JsonValueKind.Object) return null;
        // A missing key or a non-string value reads as "", so every field below is non-null and
        // trimmed.
        string S(string k) => p.TryGetProperty(k, out var el) && el.ValueKind == JsonValueKind.String
                              ? el.GetString()!.Trim() : "";
        var profile = new CoreOrderDocumentProfile(S("legalForm"), S("legalName"), S("address"),
            S("unp"), S("phone"), S("bankName"), S("iban"), S("bic"),
            S("signerName"), S("signerPosition"), S("signerNameGenitive"));
        // Any empty required field makes the whole profile count as absent. This is the same
        // result as a missing profile, so the operator is sent to fill in the details.
        if (new[] {
                profile.LegalForm, profile.LegalName, profile.Address, profile.Unp, profile.Phone,
            }.Any(string.IsNullOrEmpty)) return null;
        // The bank details are all or nothing. With a bank name and an IBAN but an empty BIC, all
        // three become "", and each prints as the blank line.
        return profile with
        {
            BankName = (profile.BankName.Length == 0 || profile.Iban.Length == 0 || profile.Bic.Length == 0) ? "" : profile.BankName,
            Iban = (profile.BankName.Length == 0 || profile.Iban.Length == 0 || profile.Bic.Length == 0) ? "" : profile.Iban,
            Bic = (profile.BankName.Length == 0 || profile.Iban.Length == 0 || profile.Bic.Length == 0) ? "" : profile.Bic,
        };
    }

    // The short form of a legal form given long or short, in any case and spacing; an
    // unknown form passes through trimmed.
    public static string ShortForm(string legalForm)
    {
        // The match is exact after collapsing whitespace and lowercasing. "  ооо " and "Общество
        // с ограниченной ответственностью" both give «ООО», and the order of Forms does not affect
        // the result.
        var norm = NormForm(legalForm);
        foreach (var (longForm, shortForm) in Forms)
            if (longForm.ToLowerInvariant() == norm || shortForm.ToLowerInvariant() == norm) return shortForm;
        // An unknown form is returned in its original case, not the normalised one.
        return legalForm.Trim();
    }

    // «ИП Name» for the entrepreneur; otherwise the short form and the quoted name.
    public static string CompanyShort(string legalForm, string legalName)
    {
        var form = ShortForm(legalForm);
        var name = legalName.Trim();
        if (form == "ИП") return "ИП " + name;
        // A name that already opens with a quote is left alone so it is not quoted twice. The
        // entrepreneur's name is never quoted.
        var quoted = name.StartsWith('«') || name.StartsWith('"') || name.StartsWith('“') ? name : "«" + name + "»";
        // An empty legal form leaves only the quoted name, with no leading space.
        return form.Length != 0 ? form + " " + quoted : quoted;
    }

    // The IBAN without whitespace, upper-cased, in groups of four.
    public static string GroupIban(string iban)
    {
        // The IBAN is cut into (length + 3) / 4 groups, and the last group may be shorter. "by12
        // abcd 3456 7" gives "BY12 ABCD 3456 7". An empty IBAN gives "".
        var s = new string(iban.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        return string.Join(' ', Enumerable.Range(0, (s.Length + 3) / 4)
            .Select(i => s.Substring(i * 4, Math.Min(4, s.Length - i * 4))));
    }

    // A value whitespace-collapsed and lowercased.
    private static string NormForm(string? v) =>
        string.Join(' ', (v ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();

    // The individual entrepreneur: the one legal form that is not an organisation.
    public static bool IsEntrepreneur(string? legalForm) =>
        NormForm(legalForm) is "ип" or "индивидуальный предприниматель";

    // «ИП» for the entrepreneur, «Директор» for an organisation.
    public static string DefaultPosition(string? legalForm) =>
        IsEntrepreneur(legalForm) ? "ИП" : "Директор";

    // The genitive of «директор»; any other position has none.
    public static string PositionGenitive(string? position) =>
        NormForm(position) == "директор" ? "директора" : "";

    // What the signer acts on: the registration certificate for the entrepreneur, the
    // charter for an organisation.
    public static string Authority(string? legalForm) =>
        IsEntrepreneur(legalForm) ? "свидетельства о государственной регистрации" : "Устава";

    // The printed signer: the stored position if present, else `DefaultPosition`; the
    // genitive position and the authority only when a genitive name is stored. Without a
    // signer name the «Исполнитель» placeholder with the company's short name.
    public static Signer SignerValues(CoreOrderDocumentProfile p, string companyShort)
    {
        var name = p.SignerName.Trim();
        // Without a signer name, the position slot holds «Исполнитель» and the name slot holds the
        // company's short name. The genitive forms and the authority stay empty.
        if (name.Length == 0) return new("Исполнитель", companyShort, "", "", "");
        var position = p.SignerPosition.Trim();
        position = position.Length > 0 ? position : DefaultPosition(p.LegalForm);
        var genitive = p.SignerNameGenitive.Trim();
        // A stored position other than «директор» has no genitive, so it prints empty even when a
        // genitive name is present.
        return new(position, name, genitive, genitive.Length == 0 ? "" : PositionGenitive(position),
            genitive.Length == 0 ? "" : Authority(p.LegalForm));
    }

    // Every value escaped before it reaches the renderer; an empty bank detail prints as
    // the blank line.
    public static CompanyDetails Company(CoreOrderDocumentProfile p)
    {
        // Every profile value goes through the renderer's escaping. The signer's genitive name
        // goes into the «в лице …» clause and the nominative one under the signature.
        static string E(string v) => DocumentRenderer.Escape(v);
        var company = CompanyShort(p.LegalForm, p.LegalName);
        var signer = SignerValues(p, company);
        return new(
            FullName: E((p.LegalForm + " " + p.LegalName).Trim()),
            ShortName: E(company),
            DirectorName: E(signer.NameGenitive),
            DirectorShortName: E(signer.Name),
            Address: E(p.Address),
            BankAccount: E(p.Iban.Length == 0 ? Blank : GroupIban(p.Iban)),
            BankName: E(p.BankName.Length == 0 ? Blank : p.BankName),
            Bik: E(p.Bic.Length == 0 ? Blank : p.Bic),
            Unp: E(p.Unp),
            Phone: E(p.Phone),
            SignerPosition: E(signer.Position),
            SignerPositionGenitive: E(signer.PositionGenitive),
            SignerAuthority: E(signer.Authority));
    }

    // The order's contact persons: each named entry becomes a row numbered from one, an
    // absent relation reading as OTHER.
    public static IReadOnlyList<OrderContactRecord> DecodeContacts(JsonElement response, long orderLocalId)
    {
        // Unlike the profile, a malformed contacts response is an error rather than an empty
        // result.
        if (response.ValueKind != JsonValueKind.Object
            || !response.TryGetProperty("contacts", out var a) || a.ValueKind != JsonValueKind.Array)
            throw new CoreApiException("invalid_response", null);
        var rows = new List<OrderContactRecord>();
        var order = 0;
        foreach (var c in a.EnumerateArray())
        {
            // A blank or non-string value reads as null. So a missing phone stays null, and a
            // missing relation falls back to OTHER.
            string? S(string k) => c.ValueKind == JsonValueKind.Object && c.TryGetProperty(k, out var v)
                && v.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(v.GetString())
                ? v.GetString()!.Trim() : null;
            // A nameless entry is skipped without taking a number, so the rows stay contiguous.
            // Entries A, nameless, B become rows 1 and 2.
            if (S("name") is not { } name) continue;
            rows.Add(new(++order, orderLocalId, name, S("phone"), S("relation") ?? "OTHER", null));
        }
        return rows;
    }

    // --- the model the renderer takes ---

    // Joins a core order with the organisation profile for the renderer, which wants an
    // `OrderRecord` under the local id. The three totals:
    //   — price = the order's totalPrice, else the sum of its lines;
    //   — paid  = the payment snapshot's amount, else the order's prepaidAmount;
    //   — debt  = price − paid.
    // Lines carry no discount, a quantity of one and their line total.
    public static CoreOrderDocumentModel Build(DocumentKind kind, CoreOrderDetailsSnapshot details, long localId,
        CoreOrderDocumentProfile? profile, IReadOnlyList<OrderContactRecord> contacts, bool hasClientSignature,
        // The client's and the deceased's names and the address, used when the order has none.
        string? clientFallback = null, string? deceasedFallback = null, string? addressFallback = null)
    {
        // The profile is checked before the lines, so a missing profile is reported even for an
        // empty order.
        if (profile == null) throw new CoreApiException(ProfileRequired, 404);
        var order = details.Order;
        if (details.Items.Count == 0) throw new CoreApiException("document_order_empty", 422);
        // Only the contract tolerates lines without a SERVICE or PRODUCT type. The invoice and the
        // act split lines by type.
        if (kind != DocumentKind.Contract && details.Items.Any(i => Type(i.ItemType) == null))
            throw new CoreApiException("document_category_type_required", 422);

        // Price: the order's totalPrice, else the sum of its lines.
        var itemSum = details.Items.Sum(i => i.LineTotalCents);
        // totalPrice wins even when it differs from the sum of the lines. With no totalPrice and
        // lines of 1500 and 2500 cents, price is 4000. A payment snapshot of 1000 then gives a
        // debt of 3000. The debt is not clamped, so an overpayment makes it negative.
        var price = order.Cents("totalPrice") ?? itemSum;
        // Paid: the payment snapshot's amount, else the order's prepaidAmount.
        var paidEntry = details.Payments;
        // With neither a snapshot nor a prepaidAmount, paid is 0 and the debt equals the price.
        var paid = paidEntry?.PaidAmountCents ?? order.Cents("prepaidAmount") ?? 0;
        // Debt (остаток): price minus paid.
        var debt = price - paid;

        // Each line's id and position are both its index plus one. The serviceIds below use the
        // same numbering, so the two must stay in step. The unit price is the line total and the
        // quantity is one, so the renderer's product equals the line total.
        var items = details.Items
            .Select((i, n) => new OrderItemRecord(n + 1, localId, n + 1, i.Name + (i.SizeSelection is { } s ? " — " + s.Name : ""),
                i.LineTotalCents, 0, 1, null, null, i.Note))
            .ToArray();

        // The ids of the service lines, numbered as the items are.
        var serviceIds = details.Items
            .Select((i, n) => new { Line = i, Id = n + 1L })
            .Where(x => Type(x.Line.ItemType) == true)
            .Select(x => x.Id)
            .ToHashSet();

        // A blank value becomes null so that the fallbacks passed in can take over.
        string? Text(string k) => string.IsNullOrWhiteSpace(order.Text(k)) ? null : order.Text(k)!.Trim();
        // A timestamp without an offset is read as UTC. An unparsable one becomes null instead of
        // failing the document.
        DateTimeOffset? Timestamp(string k) => Text(k) is { } t
            && DateTimeOffset.TryParse(t, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
            ? d : null;
        // Only JSON true or false count. A string "true", a number or null reads as unknown.
        bool? TriBool(string k) => order.Data.TryGetProperty(k, out var v)
            ? v.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => (bool?)null }
            : null;

        // The positional arguments follow the OrderRecord constructor. A missing creation time
        // becomes default(DateTimeOffset).
        var record = new OrderRecord(
            localId, Text("clientName") ?? clientFallback, Text("clientPhone"),
            Text("address") ?? addressFallback, Text("comment"),
            price, Text("status"), CoreOrderNumber.CreatedAt(order) ?? default,
            null, null, null,
            Text("deceasedName") ?? deceasedFallback, Timestamp("deceasedBirth"), Timestamp("deceasedDeath"),
            null, null, null, null, null, null,
            Text("clientPassportSeries"), Text("clientPassportNumber"), Text("clientPassportIssuedBy"),
            TriBool("agentVisit"), Text("benefitHandling"),
            paid, order.Cents("additionalExpenses") ?? 0,
            null, Timestamp("burialAt"), null, null, false, Text("wishes"),
            null, null, null, null, null, null, null,
            Text("orderType"), null, null, null, null,
            Timestamp("crematoriumTime"), null, Timestamp("completedAt"),
            null, null);

        // Contact persons reach only the contract. The invoice and the act get an empty list.
        return new(record, items, kind == DocumentKind.Contract ? contacts : [], serviceIds,
            Company(profile), price, paid, debt,
            hasClientSignature, CoreOrderNumber.Human(order));
    }

    // Core's line `itemType` → the renderer's: SERVICE is a service, PRODUCT is not, and
    // anything else, the absent key too, is a gate failure rather than a guess.
    private static bool? Type(string? itemType) => itemType?.Trim().ToUpperInvariant() switch
    {
        "SERVICE" => true,
        "PRODUCT" => false,
        _ => null,
    };

    // Renders the model with the given template and assets.
    public static string Render(DocumentKind kind, string template, CoreOrderDocumentModel model,
        DocumentAssets assets, DateTimeOffset now) => DocumentRenderer.Render(kind, template,
            model.Order, model.Items, model.Contacts, model.ServiceIds, assets, now, model.Company,
            model.ContractNumber, true, true);

    // A signature image as a data URI: PNG or JPEG by its magic bytes, up to 8 MiB;
    // anything else is not embedded.
    public static string? DataUri(byte[] bytes)
    {
        // A null, empty or over-8-MiB image is not embedded.
        if (bytes == null || bytes.Length == 0 || bytes.Length > 8 * 1024 * 1024) return null;
        if (CoreClientSignatureFlow.IsPng(bytes)) return "data:image/png;base64," + Convert.ToBase64String(bytes);
        // JPEG is recognised by its first two bytes, FF D8. Any other format returns null.
        return bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8
            ? "data:image/jpeg;base64," + Convert.ToBase64String(bytes) : null;
    }

    // The download's file name by the order's number, or by the local id.
    public static string FileName(DocumentKind kind, CoreRecord order, bool signed) =>
        CoreOrderNumber.FileName(kind switch
        {
            DocumentKind.Contract => "contract", DocumentKind.Invoice => "smeta", _ => "act",
        }, order, signed);

    /// <summary>
    /// This overload names files by local id alone. For example, a signed contract for id 42
    /// becomes "contract_signed_42.pdf". The invoice is called "invoice" here and "smeta" in the
    /// overload above.
    /// </summary>
    public static string FileName(DocumentKind kind, long localId, bool signed) =>
        (kind switch
        {
            DocumentKind.Contract => "contract", DocumentKind.Invoice => "invoice", _ => "act",
        }) + (signed ? "_signed" : "") + "_" + localId.ToString(CultureInfo.InvariantCulture) + ".pdf";

    // What the operator reads in the menu's inline error, by the failure's code.
    public static string Message(Exception e) => (e as CoreApiException)?.Code switch
    {
        ProfileRequired => ProfileMessage,
        "document_order_empty" => "В заказе нет позиций — документ не составить.",
        "document_category_type_required" => "У части позиций не указан тип (товар или услуга) — проверьте категории каталога.",
        "forbidden" or "permission_denied" => "Нет права на документы заказа.",
        _ => "Не удалось подготовить документ. Обновите заказ и повторите.",
    };

    public sealed record Signer(string Position, string Name, string NameGenitive, string PositionGenitive, string Authority);
}
