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
    InProgress = 5,
    /// <summary>The user's whole task list, as the list screen loads it before its chips narrow it.</summary>
    Mine = 6,
    /// <summary>One order's tasks, as the order screen shows them.</summary>
    ByOrder = 7
}
