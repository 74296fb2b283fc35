namespace FuneralCRM.Domain.Tasks;

/// <summary>Tasks list filter. Values are frozen — do not renumber.</summary>
public enum TaskFilter
{
    Active = 0,
    Overdue = 1,
    Done = 2,
    All = 3,
    /// <summary>
    /// New and InProgress were appended after All, so numeric order is not display order.
    /// </summary>
    New = 4,
    InProgress = 5
}
