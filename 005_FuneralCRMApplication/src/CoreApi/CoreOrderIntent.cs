/*
 * Holds one order command bound for the core API as an immutable record, along with its delivery
 * state. Create and CreateConvert check the identifiers and the JSON body and build a POST path
 * under the scope's tenant. They store the body as base64 with an uppercase hex SHA-256 hash, and
 * start the intent Pending with zero attempts at revision 1. IsConvert, RequestId and Operation
 * recover the command kind from the stored path, and CancellationBytes wraps the original body in
 * a cancel request. Validate rebuilds a stored intent through the same factories, so all of these
 * must stay in step.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FuneralCRM.Application.CoreApi;

public sealed record CoreOrderIntent
{
    /// <summary>
    /// Only keys a convert body may carry; any other top-level property makes ParseBody reject it.
    /// </summary>
    private static readonly string[] ConvertKeys = ["commandId", "version", "orderId", "order", "items"];
    /// <summary>
    /// Group 1 is the tenant and group 2 the request id, whose 1 to 128 letters, digits,
    /// underscores or hyphens match what Id accepts.
    /// </summary>
    private static readonly Regex ConvertPath = new(
        "^/v1/tenants/([^/]+)/dispatch/requests/([A-Za-z0-9_-]{1,128})/convert$",
        RegexOptions.CultureInvariant);

    public CoreOrderIntent(
        CoreDataScope Scope,
        string OrderId,
        string CommandId,
        string Path,
        string Method,
        string BodyBase64,
        string BodyHash,
        int BaseVersion,
        CoreIntentState State,
        int Attempts,
        long Revision,
        DateTimeOffset CreatedAt,
        string? ReceiptJson = null,
        string? LastError = null,
        string? CancelBodyBase64 = null)
    {
        this.Scope = Scope;
        this.OrderId = OrderId;
        this.CommandId = CommandId;
        this.Path = Path;
        this.Method = Method;
        this.BodyBase64 = BodyBase64;
        this.BodyHash = BodyHash;
        this.BaseVersion = BaseVersion;
        this.State = State;
        this.Attempts = Attempts;
        this.Revision = Revision;
        this.CreatedAt = CreatedAt;
        this.ReceiptJson = ReceiptJson;
        this.LastError = LastError;
        this.CancelBodyBase64 = CancelBodyBase64;
    }

    public CoreDataScope Scope { get; init; }
    public string OrderId { get; init; }
    public string CommandId { get; init; }
    public string Path { get; init; }
    public string Method { get; init; }
    // Encoded exactly once at creation.
    public string BodyBase64 { get; init; }
    public string BodyHash { get; init; }
    public int BaseVersion { get; init; }
    public CoreIntentState State { get; init; }
    public int Attempts { get; init; }
    public long Revision { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public string? ReceiptJson { get; init; }
    public string? LastError { get; init; }
    public string? CancelBodyBase64 { get; init; }

    public void Deconstruct(
        out CoreDataScope Scope,
        out string OrderId,
        out string CommandId,
        out string Path,
        out string Method,
        out string BodyBase64,
        out string BodyHash,
        out int BaseVersion,
        out CoreIntentState State,
        out int Attempts,
        out long Revision,
        out DateTimeOffset CreatedAt,
        out string? ReceiptJson,
        out string? LastError,
        out string? CancelBodyBase64)
    {
        Scope = this.Scope;
        OrderId = this.OrderId;
        CommandId = this.CommandId;
        Path = this.Path;
        Method = this.Method;
        BodyBase64 = this.BodyBase64;
        BodyHash = this.BodyHash;
        BaseVersion = this.BaseVersion;
        State = this.State;
        Attempts = this.Attempts;
        Revision = this.Revision;
        CreatedAt = this.CreatedAt;
        ReceiptJson = this.ReceiptJson;
        LastError = this.LastError;
        CancelBodyBase64 = this.CancelBodyBase64;
    }

    public override string ToString() => $"CoreOrderIntent({CommandId}, {State}, revision {Revision})";

    /// <summary>
    /// Pending, Unknown, Conflict and CancelRequested count as unresolved; every other state is
    /// settled.
    /// </summary>
    public bool Unresolved => State is
        CoreIntentState.Pending or CoreIntentState.Unknown or CoreIntentState.Conflict
        or CoreIntentState.CancelRequested;

    public byte[] BodyBytes() => Convert.FromBase64String(BodyBase64);

    /// <summary>
    /// 1 MiB cap on a command body; a quarter of it, 262144 bytes, is the cap on bodies that can be
    /// cancelled.
    /// </summary>
    private const int MaximumOrderCommandBytes = 1024 * 1024;

    public static CoreOrderIntent Create(
        CoreDataScope scope, string orderId, string commandId, string operation,
        ReadOnlySpan<byte> body)
    {
        Id(orderId);
        Id(commandId);
        // Allowed operations are checkout, confirm, complete, payments, or
        // payments/{paymentId}/void such as payments/p1/void; anything else, including extra
        // segments, is rejected.
        if (!Regex.IsMatch(operation, "^(checkout|confirm|complete|payments|payments/[A-Za-z0-9_-]{1,128}/void)$", RegexOptions.CultureInvariant))
            throw new CoreApiException("invalid_command_path");
        // Malformed JSON surfaces as a JsonException from the parser, not as a CoreApiException.
        var expected = ParseBody(body, commandId);
        // New intents always use POST, start Pending with zero attempts at revision 1, and take
        // the current UTC time.
        return new CoreOrderIntent(scope, orderId, commandId,
            $"/v1/tenants/{scope.TenantId}/orders/{orderId}/{operation}",
            "POST",
            Convert.ToBase64String(body),
            Convert.ToHexString(SHA256.HashData(body)),
            expected, CoreIntentState.Pending, 0, 1, DateTimeOffset.UtcNow);
    }

    // A conversion's URL is dispatch/requests/{requestId}/convert; orderId is
    // the new order's identity, not the dispatched request's.
    public static CoreOrderIntent CreateConvert(
        CoreDataScope scope, string orderId, string commandId, string requestId,
        ReadOnlySpan<byte> body)
    {
        Id(orderId); Id(commandId); Id(requestId);
        var expected = ParseBody(body, commandId, orderId);
        return new CoreOrderIntent(scope, orderId, commandId,
            $"/v1/tenants/{scope.TenantId}/dispatch/requests/{requestId}/convert",
            "POST",
            Convert.ToBase64String(body),
            Convert.ToHexString(SHA256.HashData(body)),
            expected, CoreIntentState.Pending, 0, 1, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Returns the body's version, which becomes BaseVersion. It requires a non-empty body of at
    /// most 1 MiB that is an object with no repeated property name, a string commandId equal to the
    /// given one, and an int32 version from 0 to int.MaxValue - 1. Passing convertOrderId adds the
    /// conversion rules.
    /// </summary>
    private static int ParseBody(ReadOnlySpan<byte> body, string commandId, string? convertOrderId = null)
    {
        if (body.Length is 0 or > MaximumOrderCommandBytes)
            throw new CoreApiException("invalid_command_body");
        using var doc = JsonDocument.Parse(body.ToArray());
        var root = doc.RootElement;
        // Duplicate keys are found by comparing the count of distinct names with the count of all
        // names, since TryGetProperty alone would read only one of them.
        if (root.ValueKind != JsonValueKind.Object
            || root.EnumerateObject().Select(p => p.Name).Distinct(StringComparer.Ordinal).Count()
                != root.EnumerateObject().Count()
            || !root.TryGetProperty("commandId", out var body_command)
            || body_command.ValueKind != JsonValueKind.String
            || body_command.GetString() != commandId
            || !root.TryGetProperty("version", out var version)
            || version.ValueKind != JsonValueKind.Number
            || !version.TryGetInt32(out var expected)
            || expected < 0
            || expected == int.MaxValue)
        {
            throw new CoreApiException("invalid_command_body");
        }
        if (convertOrderId is not null)
        {
            // Conversions need a version of at least 1, only ConvertKeys properties, an orderId
            // equal to the new order's id, 1 to 200 items, and an order value that is an object
            // when present.
            if (expected < 1
                || root.EnumerateObject().Any(p => !ConvertKeys.Contains(p.Name))
                || !root.TryGetProperty("orderId", out var bodyOrder)
                || bodyOrder.ValueKind != JsonValueKind.String
                || bodyOrder.GetString() != convertOrderId
                || !root.TryGetProperty("items", out var items)
                || items.ValueKind != JsonValueKind.Array
                || items.GetArrayLength() is < 1 or > 200
                || root.TryGetProperty("order", out var order) && order.ValueKind != JsonValueKind.Object)
            {
                throw new CoreApiException("invalid_command_body");
            }
        }
        return expected;
    }

    /// <summary>
    /// True only when the path is a convert URL whose tenant segment equals Scope.TenantId; a
    /// convert path for another tenant is not a conversion.
    /// </summary>
    public bool IsConvert => ConvertPath.Match(Path) is { Success: true } m && m.Groups[1].Value == Scope.TenantId;

    // Meaningful only where IsConvert holds; null otherwise. The dispatched
    // request's id lives in the URL, not in OrderId.
    public string? RequestId =>
        ConvertPath.Match(Path) is { Success: true } m && m.Groups[1].Value == Scope.TenantId
            ? m.Groups[2].Value
            : null;

    /// <summary>
    /// Conversions count as checkout, as do paths ending in /checkout.
    /// </summary>
    public bool IsCheckout => IsConvert || Path.EndsWith("/checkout", StringComparison.Ordinal);

    /// <summary>
    /// Strips the tenant and order prefix, so /v1/tenants/t1/orders/o1/payments/p1/void yields
    /// payments/p1/void; a path under any other prefix throws intent_corrupt.
    /// </summary>
    public string Operation => IsConvert
        ? "convert"
        : Path.StartsWith($"/v1/tenants/{Scope.TenantId}/orders/{OrderId}/", StringComparison.Ordinal)
            ? Path[$"/v1/tenants/{Scope.TenantId}/orders/{OrderId}/".Length..]
            : throw new CoreApiException("intent_corrupt");

    /// <summary>
    /// Builds the cancel request object with entityId, operation, an optional paymentId and
    /// originalBody from the stored command; conversions cannot be cancelled.
    /// </summary>
    public byte[] CancellationBytes()
    {
        if (IsConvert) throw new CoreApiException("cancel_not_supported");
        var op = Operation;
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("entityId", OrderId);
            // payments becomes payment and payments/{id}/void becomes void with paymentId set to
            // the id, e.g. p1; checkout, confirm and complete pass through unchanged.
            writer.WriteString("operation",
                op == "payments" ? "payment" : op.StartsWith("payments/") ? "void" : op);
            if (op.StartsWith("payments/"))
                writer.WriteString("paymentId", op.Split('/')[1]);
            writer.WritePropertyName("originalBody");
            // The original body is embedded verbatim with validation on, so a body that is not
            // valid JSON throws here.
            writer.WriteRawValue(BodyBytes(), skipInputValidation: false);
            writer.WriteEndObject();
        }
        var bytes = stream.ToArray();
        // The limit is measured on the original body: more than 262144 bytes rejects the
        // cancellation even though the object has already been written.
        if (BodyBytes().Length > MaximumOrderCommandBytes / 4)
            throw new CoreApiException("cancellation_body_too_large");
        return bytes;
    }

    /// <summary>
    /// Identifiers must be 1 to 128 ASCII letters, digits, underscores or hyphens; null and empty
    /// both fail.
    /// </summary>
    public static void Id(string id)
    {
        if (string.IsNullOrEmpty(id) || id.Length > 128 || id.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '_' && c != '-'))
            throw new CoreApiException("invalid_identifier");
    }

    /// <summary>
    /// Re-checks a stored intent by rebuilding it from its own body: a body, path or hash that
    /// Create would not produce, a bad counter or a cancel body that is not the one derived from
    /// the command marks the record corrupt.
    /// </summary>
    public void Validate()
    {
        CoreOrderIntent rebuilt;
        try
        {
            // RequestId is non-null here because it uses the same match as IsConvert. Rule
            // failures inside the factories propagate as their own CoreApiException; only bad
            // base64 or JSON is mapped to intent_corrupt.
            rebuilt = IsConvert
                ? CreateConvert(Scope, OrderId, CommandId, RequestId!, BodyBytes())
                : Create(Scope, OrderId, CommandId, Operation, BodyBytes());
        }
        catch (Exception e) when (e is FormatException or JsonException) { throw new CoreApiException("intent_corrupt"); }
        // SamePayload covers only the command fields, so state, attempts and revision are checked
        // separately. Re-encoding the decoded body also rejects stored base64 that is not in
        // canonical form, and a stored cancel body must equal a freshly built one exactly.
        if (!SamePayload(rebuilt) || !Enum.IsDefined(State) || Attempts < 0 || Revision < 1
            || (CancelBodyBase64 is not null && CancelBodyBase64 != Convert.ToBase64String(CancellationBytes())))
            throw new CoreApiException("intent_corrupt");
    }

    /// <summary>
    /// Compares command identity and content, ignoring State, Attempts, Revision, CreatedAt,
    /// ReceiptJson, LastError and CancelBodyBase64.
    /// </summary>
    public bool SamePayload(CoreOrderIntent other) =>
        Scope == other.Scope && OrderId == other.OrderId && CommandId == other.CommandId
        && Path == other.Path && Method == other.Method && BodyBase64 == other.BodyBase64
        && BodyHash == other.BodyHash && BaseVersion == other.BaseVersion;
}
