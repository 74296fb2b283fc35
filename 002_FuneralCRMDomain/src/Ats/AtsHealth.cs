namespace FuneralCRM.Domain.Ats;

/// <summary>
/// The compact health snapshot of one <c>(tenant, branch)</c> AI Telephony
/// Server (AITS) — the value behind the staff telephony-health panel and the
/// admin AITS summary.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Reachable"/> is about the server itself: false means the health
/// request could not be made at all (offline base URL, transport or timeout
/// failure), and then only <see cref="ErrorMessage"/> matters —
/// <see cref="Components"/> is empty and <see cref="Ok"/> is false. Once
/// <see cref="Reachable"/> is true, the server always sent a real verdict:
/// <see cref="Ok"/> is its overall yes/no and <see cref="Components"/> the
/// per-node detail.
/// </para>
/// <para>
/// This is a pure domain value — the AITS client builds it after
/// calling <c>GET /api/health</c>. A component state the server invents later
/// must still parse into one of these, hence the free-form
/// <see cref="AtsHealthComponent.Status"/>.
/// </para>
/// </remarks>
/// <param name="Reachable">
/// Whether the health request succeeded at all — false on an offline base URL
/// or a transport/timeout failure, in which case <see cref="ErrorMessage"/>
/// says why and no node status exists.
/// </param>
/// <param name="Ok">
/// The server's overall verdict (<c>ok</c> in the health body) — true only
/// when every node it watches is healthy. False with <see cref="Reachable"/>
/// true is a real "the AITS itself is reporting a problem", not a transport
/// failure.
/// </param>
/// <param name="Status">
/// The raw overall <c>status</c> field of the health body — kept because
/// future status values (for example a "degraded" state) can appear before
/// this code is taught about them; <see cref="Ok"/> and each component's own
/// <see cref="AtsHealthComponent.Ok"/> are what the code keys off.
/// </param>
/// <param name="Components">
/// The per-node detail the telephony-health panel renders as a row each — may
/// be empty while <see cref="Ok"/> is false (in-flight polls, node detail not
/// yet available). Always empty when <see cref="Reachable"/> is false.
/// </param>
/// <param name="ErrorMessage">
/// The transport/timeout failure reason — non-null only when
/// <see cref="Reachable"/> is false; null once the server answered, healthy
/// or not (a sick-but-reachable AITS has no transport error, only its own
/// per-node detail).
/// </param>
public sealed record AtsHealth(
    bool Reachable,
    bool Ok,
    string Status,
    IReadOnlyList<AtsHealthComponent> Components,
    string? ErrorMessage = null);
