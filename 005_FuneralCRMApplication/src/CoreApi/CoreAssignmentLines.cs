/*
 * Turns an assignment's service codes and timestamps into Russian display lines. ServiceType trims
 * and upper-cases each code before matching, falling back to a generic work label; Dates emits one
 * line per present timestamp, converted to business time.
 */
namespace FuneralCRM.Application.CoreApi;
using System.Globalization;
public sealed record CoreAssignmentDates(IReadOnlyList<string> ServiceTypes,DateTimeOffset? AssignedAt=null,DateTimeOffset? ScheduledStartAt=null,DateTimeOffset? ScheduledEndAt=null,DateTimeOffset? ConfirmedAt=null,DateTimeOffset? CompletedAt=null);
public static class CoreAssignmentLines
{
    public static string ServiceType(string code)=>(code??"").Trim().ToUpperInvariant()switch{"DRIVER"=>"Водитель","BRIGADE"=>"Бригада","SANITARY"=>"Санитар","WORKER"=>"Рабочий","AGENT"=>"Агент",_=>"Работа"};
    /// <summary>
    /// An empty list gives a whole-order label; ["driver","brigade"] becomes "Водитель + Бригада".
    /// </summary>
    public static string Services(CoreAssignmentDates a)=>a.ServiceTypes.Count==0?"Работы по заказу":string.Join(" + ",a.ServiceTypes.Select(ServiceType));
    public static IReadOnlyList<string> Dates(CoreAssignmentDates a)
    {
        string F(DateTimeOffset at)=>Domain.Time.BusinessTime.ToBusiness(at).ToString("dd.MM.yyyy HH:mm",CultureInfo.InvariantCulture);
        var r=new List<string>();
        if(a.AssignedAt is{ } assigned)r.Add("Назначен: "+F(assigned));
        // The end time is appended only alongside a start; an end without a start is dropped.
        if(a.ScheduledStartAt is{ } start)r.Add("Время работ: "+F(start)+(a.ScheduledEndAt is{ } end?" - "+F(end):""));
        if(a.ConfirmedAt is{ } confirmed)r.Add("Подтверждено: "+F(confirmed));
        if(a.CompletedAt is{ } done)r.Add("Завершено: "+F(done));
        return r;
    }
}
