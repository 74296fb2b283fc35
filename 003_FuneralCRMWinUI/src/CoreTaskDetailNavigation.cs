/*
 * Carries a presentation context and task id for navigating to a task's details.
 */
using FuneralCRM.Application.Presentation;

namespace FuneralCRM.WinUI;

public sealed record CoreTaskDetailNavigation(PresentationContext Context, string TaskId);
