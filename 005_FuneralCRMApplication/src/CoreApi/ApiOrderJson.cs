/*
 * Works out what the order card shows and which actions it offers. Money is kept in whole cents:
 * the remainder, its color and the payment state all come from the total and the paid amount. Plan
 * reads the checkout value map through a local Text helper, which formats each value, falls back
 * to the raw text when formatting throws, and turns blank strings into null. It then builds titled
 * sections in a fixed order. Status checks compare trimmed codes without regard to case, and the
 * finance and phone checks hand off to CoreOrdersList.
 */
namespace FuneralCRM.Application.CoreApi;

using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

/// <summary>Titled group of rows shown on the order card.</summary>
public sealed record CoreOrderPlanSection(
    string? Title,
    IReadOnlyList<CoreOrderPlanRow> Rows);

/// <summary>Display and command rules for the order card.</summary>
public static class CoreOrderCard
{
    public const string ConfirmText = "Подтвердить"; public const string CompleteText = "Завершить";
    public const string GuideTitle = "Покажет место на кладбище"; public const string RedColor = "#E53935"; public const string GreenColor = "#2E7D32";
    public const string PaymentAmountHeader = "Сумма, руб."; public const string PaymentAmountHint = "Например: 150 или 150,50";
    /// <summary>
    /// IsPaymentMethod matches these codes exactly and case-sensitively, so "cash" is not accepted.
    /// </summary>
    public static readonly IReadOnlyList<(string Code,string Name)> PaymentMethods = new[]{("CASH","Наличные"),("TRANSFER","Перевод"),("TERMINAL","Терминал"),("CARD","Карта"),("OTHER","Другое")};
    public static bool ShowsFinance(IEnumerable<string> permissions) => CoreOrdersList.CanSeeFinancials(permissions);
    public static bool CanSeePhone(string serverRole, IEnumerable<string> permissions) => CoreOrdersList.CanSeePhone(serverRole, permissions);
    /// <summary>
    /// The checked subtraction throws OverflowException instead of wrapping. The result is negative
    /// when more was paid than the total.
    /// </summary>
    public static long Remaining(long totalCents, long paidCents)
    {checked{return totalCents-paidCents;}}
    public static string RemainingText(long totalCents, long paidCents) => FuneralCRM.Domain.Money.Format(Remaining(totalCents,paidCents));
    /// <summary>
    /// Green is used only for an exact zero. For example, total 10000 and paid 12000 gives -2000,
    /// which shows red like any other non-zero remainder.
    /// </summary>
    public static string RemainingColor(long totalCents, long paidCents) => Remaining(totalCents,paidCents) == 0 ? GreenColor : RedColor;
    public static CoreOrderPaymentState PaymentState(long totalCents, long paidCents)
    {
        // Total 10000 with paid 5000 is Partial, and paid 10000 or more is Paid. A zero total, or
        // nothing paid, is Unpaid even if the other value is positive.
        if(totalCents>0 && paidCents>0) return paidCents>=totalCents ? CoreOrderPaymentState.Paid : CoreOrderPaymentState.Partial;
        return CoreOrderPaymentState.Unpaid;
    }
    public static string PaymentStateTitle(CoreOrderPaymentState state) => state switch {CoreOrderPaymentState.Partial=>"Частично",CoreOrderPaymentState.Paid=>"Оплачен",_=>"Не оплачен"};
    public static bool ShowsConfirm(string status) => Is(status, "NEW"); public static bool ShowsComplete(string status) => Is(status, "CONFIRMED");
    public static bool CanSignClient(bool serviceWritable, string serverRole)
    { var role=(serverRole??"").Trim().ToUpperInvariant(); return serviceWritable && role is "OWNER" or "ADMIN" or "MANAGER" or "AGENT" or "EMPLOYEE"; }
    public static bool CanAct(bool serviceWritable, string serverRole, bool hasUnresolvedCommands)
        => serviceWritable && !hasUnresolvedCommands && CanSignClient(serviceWritable, serverRole);
    public static string Title(DateTimeOffset? createdAt,string deceased,string client)=>CoreOrderNumber.Human(createdAt,deceased);
    public static string LineText(decimal quantity,string unit,long unitPriceCents)=>$"{CoreStockProjection.QuantityText(quantity)} {Clean(unit) ?? "шт"} × {FuneralCRM.Domain.Money.Format(unitPriceCents)}";

    /// <summary>Builds the card sections from the order's checkout values.</summary>
    public static IReadOnlyList<CoreOrderPlanSection> Plan(CoreCheckoutFields? fields, bool canSeePhone, string timezone)
    {
        // With null fields the map is empty, so only the always-added sections appear, filled with
        // "—".
        var values = fields?.Fields ?? new Dictionary<CoreCheckoutKey, CoreCheckoutValue>();
        var sections = new List<CoreOrderPlanSection>();
        string? Text(CoreCheckoutKey key)
        {
            // A missing key and a value flagged IsNull both count as absent.
            if (!values.TryGetValue(key, out var value) || value.IsNull) return null;
            // If Display throws InvalidOperationException, the raw Text is shown instead. Either
            // way, blank output becomes null, so no row is added for it.
            try { return Clean(CoreCheckoutPresentation.Display(key, value, timezone)); }
            catch (System.InvalidOperationException) { return Clean(value.Text); }
        }
        // A phone is shown only with canSeePhone, and never when the text contains '*', so an
        // already masked number is dropped too.
        string? Phone(CoreCheckoutKey key) { var text=Text(key); return canSeePhone&&text is not null&&!text.Contains('*') ? text : null; }
        void Row(List<CoreOrderPlanRow> rows,string label,CoreCheckoutKey key){ if(Text(key) is {} text) rows.Add(new(label,text)); }

        var type=Text(CoreCheckoutKey.OrderType); if(type is not null) sections.Add(new(null,new[]{new CoreOrderPlanRow("Тип заказа",type)}));
        // The client section is always added. The name falls back to "—", while the phone and
        // address rows are optional.
        var client=new List<CoreOrderPlanRow>{new("ФИО",Text(CoreCheckoutKey.ClientName)??"—")}; if(Phone(CoreCheckoutKey.ClientPhone) is {} phone) client.Add(new("Телефон",phone));
        // An apartment is appended only when there is an address, for example "Lenina 5, кв. 12".
        // An apartment alone is not shown.
        if(Text(CoreCheckoutKey.Address) is {} address) client.Add(new("Адрес",Text(CoreCheckoutKey.Apartment) is {} apartment ? $"{address}, кв. {apartment}" : address));
        sections.Add(new("Заказчик",client));
        sections.Add(new("Покойный",new[]{new CoreOrderPlanRow("ФИО",Text(CoreCheckoutKey.DeceasedName)??"—"),new("Дата рождения",Text(CoreCheckoutKey.DeceasedBirth)??"—"),new("Дата смерти",Text(CoreCheckoutKey.DeceasedDeath)??"—")}));
        var farewell=new List<CoreOrderPlanRow>{new("Дата/время",Text(CoreCheckoutKey.FarewellAt)??"—")}; if(Text(CoreCheckoutKey.FarewellAddress) is {} where) farewell.Add(new("Адрес прощания",where)); sections.Add(new("Прощание",farewell));
        // The hall section needs the HallNeeded flag to be exactly true and at least one of the
        // name or time to be present.
        if(values.TryGetValue(CoreCheckoutKey.HallNeeded,out var hall)&&hall.Flag==true){var rows=new List<CoreOrderPlanRow>(); if(Text(CoreCheckoutKey.HallName) is {} name) rows.Add(new("Зал",name)); if(Text(CoreCheckoutKey.HallTime) is {} time) rows.Add(new("Начало",time)); if(rows.Count>0)sections.Add(new("Траурный зал",rows));}
        // With both times the row reads "10:00 – 11:00". With only one time, that time is shown by
        // itself.
        var arrival=Text(CoreCheckoutKey.CrematoriumTime); var end=Text(CoreCheckoutKey.CrematoriumTimeEnd); if(arrival!=null || end!=null) sections.Add(new("Крематорий",[new("Прибытие",arrival != null && end != null ? arrival+" – "+end : arrival ?? end)]));

        var funeral=new List<CoreOrderPlanRow>(); Row(funeral,"Дата/время погребения",CoreCheckoutKey.BurialAt); Row(funeral,"Кладбище",CoreCheckoutKey.Cemetery); Row(funeral,"Тип участка",CoreCheckoutKey.GraveType);
        // The grave parts are joined into one row, for example plot 5 and row 3 give "Сектор: 5,
        // Ряд: 3". The row is skipped when all three parts are absent.
        var grave=new List<string>(); if(Text(CoreCheckoutKey.GravePlot) is {} plot) grave.Add("Сектор: "+plot); if(Text(CoreCheckoutKey.GraveRow) is {} row) grave.Add("Ряд: "+row); if(Text(CoreCheckoutKey.GravePlace) is {} place) grave.Add("Участок: "+place); if(grave.Count>0) funeral.Add(new("Участок",string.Join(", ",grave)));
        Row(funeral,"Морг",CoreCheckoutKey.Morgue); Row(funeral,"Размер гроба",CoreCheckoutKey.CoffinSizeText); Row(funeral,"Священник",CoreCheckoutKey.PriestName); Row(funeral,"Адрес выноса",CoreCheckoutKey.PickupAddress); Row(funeral,"Маршрут",CoreCheckoutKey.RouteText);
        // The burial section appears only if at least one of its rows had a value.
        if(funeral.Count>0) sections.Add(new("Погребение",funeral));

        // The guide section uses the same phone masking as the client and is added only when it
        // has rows.
        var wake=new List<CoreOrderPlanRow>(); Row(wake,"ФИО",CoreCheckoutKey.GuideName); if(Phone(CoreCheckoutKey.GuidePhone) is {} guidePhone) wake.Add(new("Телефон",guidePhone)); if(wake.Count>0)sections.Add(new(GuideTitle,wake));
        if(Text(CoreCheckoutKey.Wishes) is {} wishes) sections.Add(new(null,new[]{new CoreOrderPlanRow("Пожелания",wishes)}));
        return sections;
    }

    public static bool IsPaymentMethod(string code) => PaymentMethods.Any(m=>m.Code==code);
    public static bool TryParsePaymentAmount(string? text,out decimal amount)
    {
        amount=0; var t=(text??"").Trim();
        // The pattern allows 1–10 integer digits and an optional 1–2 digit fraction after '.' or
        // ','. So "150,50" passes, while "150,505" and "-5" fail.
        if(!System.Text.RegularExpressions.Regex.IsMatch(t,"^[0-9]{1,10}([.,][0-9]{1,2})?$")) return false;
        // The comma is changed to a point so that invariant-culture parsing accepts both
        // separators.
        var value=decimal.Parse(t.Replace(',','.'),System.Globalization.NumberStyles.AllowDecimalPoint,System.Globalization.CultureInfo.InvariantCulture);
        // Values above zero and up to 1,000,000,000 are accepted. "0" matches the pattern but is
        // rejected here, and amount stays 0 on every failure.
        if(value<=0||value>1000000000m) return false;
        amount=value; return true;
    }
    /// <summary>
    /// A null status never matches. Otherwise the comparison trims the status and ignores case, so
    /// " new" counts as "NEW".
    /// </summary>
    static bool Is(string? status,string code)=>string.Equals(status?.Trim(),code,System.StringComparison.OrdinalIgnoreCase);
    static string? Clean(string? value)=>string.IsNullOrWhiteSpace(value)?null:value.Trim();
}
