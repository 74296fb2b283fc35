/*
 * Declares how core API order commands travel: an authority check against a snapshot, sending an
 * intent, polling a command's status by its id, and cancelling an intent, with each call returning
 * the JSON response element.
 */
using System.Text.Json;

namespace FuneralCRM.Application.CoreApi;

public interface ICoreOrderCommandTransport
{
    Task ValidateAuthorityAsync(CoreSnapshot snapshot, CancellationToken ct);

    Task<JsonElement> SendAsync(CoreSnapshot snapshot, CoreOrderIntent intent, CancellationToken ct);

    Task<JsonElement> StatusAsync(CoreSnapshot snapshot, string commandId, CancellationToken ct);

    // A transport without a cancellation call throws NotSupportedException.
    Task<JsonElement> CancelAsync(CoreSnapshot snapshot, CoreOrderIntent intent, CancellationToken ct) =>
        throw new NotSupportedException();
}
