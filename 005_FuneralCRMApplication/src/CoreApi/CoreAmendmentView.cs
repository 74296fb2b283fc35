
namespace FuneralCRM.Application.CoreApi;

// Binding of an amendment to its server body stamp (If-Match) and publish
// generation; a stored amendment may freeze the command id and draft revision
// so a retry reuses them.
public sealed record CoreAmendmentBinding(long Generation, string Stamp);

/// <summary>
/// Frozen values stay null until a send freezes them, so a retry reuses the same command id and
/// draft revision.
/// </summary>
public sealed record CoreStoredAmendment(CoreOrderAmendmentDraft Draft, CoreAmendmentBinding Binding,
    string? FrozenCommandId = null, long? FrozenDraftRevision = null);

/// <summary>
/// Reason feeds CopyLabel; values other than applied, discarded or reloaded get the generic label.
/// </summary>
public sealed record CoreAmendmentCopy(string Id, CoreOrderAmendmentDraft Draft, string Reason,
    DateTimeOffset CreatedAt, string? CommandId = null);

public sealed record CoreUser(string Id, string Email, string DisplayName);

/// <summary>
/// A stored amendment as one caller may see it; NeedsRebind is set when the draft was bound under
/// another session generation or body stamp.
/// </summary>
public sealed record CoreAmendmentPresentation(CoreAmendmentView View, string? FrozenCommandId, bool NeedsRebind);
