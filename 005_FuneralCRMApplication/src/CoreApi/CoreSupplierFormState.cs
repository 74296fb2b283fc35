/*
 * Immutable snapshot of the supplier application form: local field values, the last server copy,
 * an optional journaled submission and its base version. The derived flags decide which actions
 * the UI may offer from these fields.
 */
namespace FuneralCRM.Application.CoreApi;

public sealed record CoreSupplierFormState(
    bool Active,
    bool Busy,
    bool Ready,
    bool ServerChecked,
    CoreSupplierDetails Details,
    CoreSupplierApplication? Server,
    CoreSupplierPending? Pending,
    int BaseVersion,
    bool Dirty,
    string? Error)
{
    public static CoreSupplierFormState Empty => new(false, false, false, false, new CoreSupplierDetails("", "", "", "", ""), null, null, 0, false, null);
    public bool Unresolved => Pending is { Applied: false };
    /// <summary>
    /// Stays false until the server has been checked; a missing server copy counts as version 0, so
    /// any non-zero base version then reads as changed.
    /// </summary>
    public bool VersionChanged => ServerChecked && (Server?.Version ?? 0) != BaseVersion;
    /// <summary>
    /// Editing is allowed only with no application yet, or when its status is "needs_info" or
    /// "rejected", and never while a journaled submission is unapplied.
    /// </summary>
    public bool CanEdit => Active && Ready && !Busy && !Unresolved && ServerChecked && Server?.Status is null or "needs_info" or "rejected";
    public bool CanSubmit => CanEdit && !VersionChanged;
    public bool CanRetry => Active && Ready && !Busy && Unresolved;
    /// <summary>
    /// Offered only when there is something to replace, either unsaved local edits or a server
    /// version that differs from the base.
    /// </summary>
    public bool CanUseServer => Active && Ready && !Busy && !Unresolved && ServerChecked && (Dirty || VersionChanged);
}

/// <summary>
/// The one journaled supplier submission; Applied is set once the server has confirmed it.
/// </summary>
public sealed record CoreSupplierPending(CoreSupplierSubmission Command, bool Applied = false);
