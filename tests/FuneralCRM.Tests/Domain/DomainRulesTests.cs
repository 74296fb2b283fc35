/*
 * Unit tests for pure domain rules that need no server or disk: order-draft validation and
 * resolution, checkout date parsing and form options, Belarusian phone normalisation and masking,
 * cemetery name matching, stock quantity replay and parsing, salary calculation, and outbox
 * payload JSON round-tripping. Each class builds its inputs in memory, calls static rule methods
 * and asserts on the values they return. No state is shared between the classes, and no call order
 * links them.
 */
using FuneralCRM.Domain.Cart;
using FuneralCRM.Domain.Cemeteries;
using FuneralCRM.Domain.Orders;
using FuneralCRM.Domain.Outbox;
using FuneralCRM.Domain.Salary;
using FuneralCRM.Domain.Security;
using FuneralCRM.Domain.Stock;

namespace FuneralCRM.Tests.Domain;

public class OrderDraftRulesTests
{
    /// <summary>
    /// A one-item cart for the tests that want the empty-cart error kept out of the error count.
    /// </summary>
    private static readonly CartItem[] OneItem = [new CartItem(1, "Гроб", 150_000, "шт", "", 1, "", 0)];

    [Fact]
    public void Valid_draft_passes_and_each_fault_is_reported()
    {
        // Only a client name and a phone are set, and together with OneItem that is enough to
        // pass.
        var ok = new OrderDraft(ClientName: "Иванов", ClientPhone: "+375 29 123-45-67");
        Assert.True(OrderDraftRules.Validate(ok, OneItem).IsValid);

        // Three inputs are broken at once: a five-digit phone, a birth value later than the death
        // value (2000 against 1000) and an empty cart. The test expects every fault in Errors, not
        // just the first one found.
        var faults = OrderDraftRules.Validate(
            ok with { ClientPhone = "12345", DeceasedBirth = 2_000, DeceasedDeath = 1_000 },
            []);
        Assert.False(faults.IsValid);
        Assert.Equal(3, faults.Errors.Count);
        // A five-digit phone gets this message, not the not-recognised message that the next test
        // expects for a longer number that cannot be parsed.
        Assert.Contains("Укажите телефон заказчика.", faults.Errors);
    }

    [Fact]
    public void Unparseable_phone_and_contact_phone_are_rejected_but_a_mask_is_kept()
    {
        // The client phone has eight digits and no code, so it cannot normalise. The first
        // contact's phone is already in the form PhoneNormalizer.Mask produces and must be
        // accepted as it is. The second contact's seven-digit number is rejected.
        var draft = new OrderDraft(ClientPhone: "12-34-56-78",
            Contacts: [new OrderContactDraft("Сын", "+375 29 ***-**-67", "SON"), new OrderContactDraft("Дочь", "123-45-67", "DAUGHTER")]);
        var result = OrderDraftRules.Validate(draft, OneItem);
        // Errors keep input order: the client phone comes first, then the bad contact, whose error
        // text includes its label.
        Assert.Equal(2, result.Errors.Count);
        Assert.StartsWith("Телефон заказчика не распознан", result.Errors[0]);
        Assert.Contains("Дочь", result.Errors[1]);
    }

    [Fact]
    public void Cremation_without_urn_burial_clears_the_grave_and_the_guide_falls_back_to_the_client()
    {
        // A cremation with no urn burial, so the cemetery, plot and guide typed on the form must
        // be dropped.
        var draft = new OrderDraft(OrderType: "cremation", Cemetery: "Северное", GravePlot: "12", GuideName: "Гид",
            ClientName: "иВаНоВ иВАН", ClientPhone: " +375291234567 ");
        var resolved = OrderDraftRules.ResolveBurialPlace(draft);
        Assert.Null(resolved.Cemetery);
        Assert.Null(resolved.GuideName);
        Assert.Equal(("Иванов Иван", "+375291234567"), OrderDraftRules.ResolveGuide(resolved));
        var urn = draft with { UrnBurial = true };
        // When the urn is buried nothing is cleared, and the same instance comes back rather than
        // a copy.
        Assert.Same(urn, OrderDraftRules.ResolveBurialPlace(urn));
    }

    [Fact]
    public void Order_round_trips_its_passport_and_contacts_into_a_draft()
    {
        // OrderType is upper case here, while the draft form above uses lower case. This cremation
        // with a cemetery still yields a draft with UrnBurial true.
        var order = new OrderRecord(7, ClientName: "Петров", ClientPassportSeries: "MP", OrderType: "CREMATION", Cemetery: "Северное");
        var draft = OrderDraftRules.FromOrder(order, [new OrderContactRecord(1, 7, "Сын", "+375291234567", "SON")]);
        Assert.Equal("MP", draft.PassportData);
        Assert.True(draft.UrnBurial);
        Assert.Single(draft.Contacts!);
    }
}

public class CheckoutRulesTests
{
    /// <summary>
    /// Treats the DateTime as UTC and returns Unix milliseconds. The parsers receive it as their
    /// converter, so expected and actual values go through the same mapping.
    /// </summary>
    private static long Millis(DateTime value) => new DateTimeOffset(value, TimeSpan.Zero).ToUnixTimeMilliseconds();

    [Fact]
    public void Dates_parse_in_the_form_formats_and_bad_text_is_flagged()
    {
        // Day and month without leading zeros are accepted, in day.month.year order.
        Assert.Equal(Millis(new DateTime(2025, 6, 5)), CheckoutDateRules.ParseDate("5.6.2025", Millis).Value);
        Assert.Equal(Millis(new DateTime(2025, 6, 5, 9, 30, 0)), CheckoutDateRules.ParseDateTime("05.06.2025 9:30", Millis).Value);
        // Whitespace-only text is Empty, which is distinct from a malformed value.
        Assert.Equal(CheckoutDate.Empty, CheckoutDateRules.ParseDate("   ", Millis));
        // Year-first ISO order is not one of the accepted formats.
        Assert.True(CheckoutDateRules.ParseDate("2025-06-05", Millis).IsMalformed);
        // Seconds are not accepted in the time part.
        Assert.True(CheckoutDateRules.ParseDateTime("05.06.2025 09:30:15", Millis).IsMalformed);
    }

    [Fact]
    public void Form_needs_a_client_or_deceased_name_and_offers_the_card_codes()
    {
        // A name made only of spaces does not count as identity, but a deceased name on its own
        // does.
        Assert.False(CheckoutFormRules.HasMinimumIdentity(new OrderDraft(ClientName: " ")));
        Assert.True(CheckoutFormRules.HasMinimumIdentity(new OrderDraft(DeceasedName: "Сидоров")));
        // Options are code and title pairs, and lookups go by the code.
        Assert.Equal("Подзахоронение", CheckoutFormRules.GraveTypes.Single(o => o.Code == "REBURIAL").Title);
        Assert.Contains(CheckoutFormRules.Relations, o => o.Code == "OTHER");
    }
}

public class PhoneNormalizerTests
{
    /// <summary>
    /// Every accepted form becomes +375 followed by nine digits: international with punctuation,
    /// the 00 prefix, the domestic 8 0 prefix, and a bare nine-digit national number. Another
    /// country code and blank text give null.
    /// </summary>
    [Theory]
    [InlineData("+375 (29) 123-45-67", "+375291234567")]
    [InlineData("00375291234567", "+375291234567")]
    [InlineData("8 029 123 45 67", "+375291234567")]
    [InlineData("291234567", "+375291234567")]
    [InlineData("+7 912 345 67 89", null)]
    [InlineData("   ", null)]
    public void Belarusian_numbers_normalise_to_e164(string input, string? expected)
        => Assert.Equal(expected, PhoneNormalizer.NormalizeBY(input));

    [Fact]
    public void A_mask_shows_only_the_last_two_digits_of_a_short_number()
    {
        // A normalised number keeps its country and operator codes and shows only the last two
        // digits.
        Assert.Equal("+375 29 ***-**-67", PhoneNormalizer.Mask("+375291234567"));
        // A seven-digit number has no operator code, so the test only checks that the leading
        // digits are hidden and the last two stay.
        var masked = PhoneNormalizer.Mask("1234567");
        Assert.DoesNotContain("12345", masked);
        Assert.EndsWith("***-**-67", masked);
    }
}

public class CemeterySearchTests
{
    /// <summary>
    /// Both the typed text and the stored name contain the generic word for cemetery, and the match
    /// must still hold.
    /// </summary>
    [Fact]
    public void A_typed_name_that_holds_a_stop_word_matches_the_stored_cemetery()
        => Assert.True(CemeterySearch.MatchesInput(new CemeteryRecord(1, "Северное кладбище", "Минский район"), "Северное кладбище"));
}

public class StockRulesTests
{
    [Fact]
    public void Pending_operations_replay_over_the_remote_quantity()
    {
        // Operations apply in order over the remote 5: Move(3) gives 8, Set(10) replaces that with
        // 10, and Move(-2) ends at 8.
        StockPendingOperation[] pending = [new StockPendingOperation.Move(3), new StockPendingOperation.Set(10), new StockPendingOperation.Move(-2)];
        Assert.Equal(8, StockRules.Effective(5, pending));
    }

    /// <summary>
    /// The Unicode minus sign is accepted, and 100000 is the largest allowed value. 100001, a space
    /// used as a thousands separator, and empty text all give null.
    /// </summary>
    [Theory]
    [InlineData("−5", -5)]
    [InlineData("100000", 100000)]
    [InlineData("100001", null)]
    [InlineData("1 000", null)]
    [InlineData("", null)]
    public void Quantity_text_parses_within_bounds(string text, int? expected)
        => Assert.Equal(expected, StockRules.ParseQuantity(text));
}

public class SalaryRulesTests
{
    /// <summary>
    /// Positional values: a fixed 5000, then two rates that Calculate applies to its third and
    /// fourth arguments, as the formula below shows.
    /// </summary>
    private static readonly SalaryConfig Config = new(1, "BRIGADE", "Бригада", 5_000, 0.1, 0.2, true, DateTimeOffset.UnixEpoch);

    [Fact]
    public void Base_rate_adds_fixed_and_percent_shares_then_the_personal_coefficient()
    {
        // The personal settings set no salary type, so the config's base rate applies and only the
        // coefficient comes from them.
        var calc = SalaryRules.Calculate(new StaffSalarySettings("u1", "Иван", PersonalCoefficient: 1.5), Config, 100_000, 30_000);
        // (5000 + 10000 + 6000) × 1.5
        Assert.Equal(31_500, calc.Amount);
        Assert.Equal(SalaryRules.Base, calc.Kind);
    }

    [Fact]
    public void Personal_settings_win_and_missing_settings_fall_back_to_manual()
    {
        // A personal percent-of-services type overrides the config. 0.25 × 10001 = 2500.25, and
        // the amount ends as the whole number 2500.
        var services = SalaryRules.Calculate(new StaffSalarySettings("u1", "Иван", SalaryTypes.PercentServices, PercentOfServices: 0.25), Config, 10_001, null);
        Assert.Equal((SalaryRules.Personal, 2_500L), (services.Kind, services.Amount));
        // Mixed adds the fixed 1000 to 0.1 × 10000 = 1000, giving 2000. The 0.5 rate adds nothing
        // because the fourth argument is null.
        var mixed = SalaryRules.Calculate(new StaffSalarySettings("u1", "Иван", SalaryTypes.Mixed, 1_000, 0.1, 0.5), Config, 10_000, null);
        Assert.Equal(2_000, mixed.Amount);
        // With no settings and no config the result is Manual with an amount of 0.
        var manual = SalaryRules.Calculate(null, null, 10_000, null);
        Assert.Equal((SalaryRules.Manual, 0L), (manual.Kind, manual.Amount));
    }
}

public class OutboxPayloadJsonTests
{
    [Fact]
    public void Order_upload_keeps_the_kind_of_each_field_and_a_bad_body_reads_as_null()
    {
        // One field of each kind: integer, text, floating number and flag.
        var payload = new OrderUploadPayload(5,
            new Dictionary<string, OutboxFieldValue> { ["total"] = new OutboxFieldValue.Integer(150_000), ["name"] = new OutboxFieldValue.Text("Иванов"), ["lat"] = new OutboxFieldValue.Number(53.9), ["urgent"] = new OutboxFieldValue.Flag(true) },
            [], [], [], []);
        // A round trip must give back the same variant for each field, so an integer does not come
        // back as a floating number.
        var back = OutboxPayloadJson.TryDeserialize<OrderUploadPayload>(OutboxPayloadJson.Serialize(payload))!;
        Assert.Equal(new OutboxFieldValue.Integer(150_000), back.Order["total"]);
        Assert.Equal(new OutboxFieldValue.Flag(true), back.Order["urgent"]);
        // Malformed JSON yields null instead of throwing.
        Assert.Null(OutboxPayloadJson.TryDeserialize<OrderUploadPayload>("{not json"));
    }
}
