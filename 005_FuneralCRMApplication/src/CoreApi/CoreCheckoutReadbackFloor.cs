/*
 * Finds the lowest order version a readback may accept. It takes the highest version in this scope
 * and order's confirmed receipts, never below 1. For example, receipts with versions 3 and 5 give
 * 5, and no receipts give 1.
 */
using System.Text.Json;

namespace FuneralCRM.Application.CoreApi;

public static class CoreCheckoutReadbackFloor
{
    public static int Minimum(CoreDataScope scope, string orderId,
        IEnumerable<CoreOrderIntent> intents)
    {
        var minimum = 1;
        foreach (var intent in intents.Where(i => i.Scope == scope && i.OrderId == orderId &&
            i.State == CoreIntentState.Confirmed && i.ReceiptJson is not null))
        {
            using var document = JsonDocument.Parse(intent.ReceiptJson!);
            var root = document.RootElement;
            // The identity comes from orderId, or else from entityId. Any receipt that names
            // another order, or lacks an integer version above its BaseVersion, aborts with
            // invalid_receipt.
            var identity = root.TryGetProperty("orderId", out var order) ? order :
                root.TryGetProperty("entityId", out var entity) ? entity : default;
            if (identity.ValueKind != JsonValueKind.String ||
                identity.GetString() != orderId ||
                !root.TryGetProperty("version", out var version) ||
                !version.TryGetInt32(out var value) || value <= intent.BaseVersion)
                throw new CoreApiException("invalid_receipt");
            minimum = Math.Max(minimum, value);
        }
        return minimum;
    }
}
