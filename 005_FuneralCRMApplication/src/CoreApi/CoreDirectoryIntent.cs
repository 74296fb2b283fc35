/*
 * Builds and re-checks a stored write command for a cemetery, client or deceased directory entry.
 * Create validates the identifier, method and JSON body shape, then derives the request path, a
 * base64 copy of the body, its SHA-256 hex hash and the base version. New supplies fresh GUIDs and
 * a serialized body, then calls Create. RecoveryBytes wraps the original body with family, entity
 * id and method, and Validate rebuilds a stored record through Create to compare its payload
 * fields and counters.
 */
using System.Text.Json;

namespace FuneralCRM.Application.CoreApi;

public sealed record CoreDirectoryIntent(
    CoreDataScope Scope,
    string Family,
    string EntityId,
    string CommandId,
    string Method,
    string Path,
    string BodyBase64,
    string BodyHash,
    int BaseVersion,
    bool TouchesPhone,
    CoreDirectoryIntentState State,
    int Attempts,
    long Revision,
    DateTimeOffset CreatedAt,
    string? ReceiptJson = null,
    string? RecoveryBodyBase64 = null)
{
    public override string ToString() => $"DirectoryIntent({Family}, {State}, revision {Revision})";
    /// <summary>
    /// Prepared, Unknown, Conflict and CancelRequested count as unresolved; any other state counts
    /// as resolved.
    /// </summary>
    public bool Unresolved => State is CoreDirectoryIntentState.Prepared or CoreDirectoryIntentState.Unknown
        or CoreDirectoryIntentState.Conflict or CoreDirectoryIntentState.CancelRequested;
    public byte[] BodyBytes() => Convert.FromBase64String(BodyBase64);
    public string Domain => Family + "/" + EntityId;

    public static CoreDirectoryIntent Create(CoreDataScope scope, string family, string entityId,
        string commandId, string method, ReadOnlySpan<byte> bytes)
    {
        // The "D" format accepts only the 36-character hyphenated form, so braced or unhyphenated
        // GUIDs are rejected.
        if (!Guid.TryParseExact(commandId, "D", out _)) throw new CoreApiException("invalid_command_id");
        // Dot segments are rejected separately because Uri.EscapeDataString leaves dots unchanged,
        // so "." or ".." would otherwise reach the path as-is.
        if (family == "cemeteries") { CoreSettingsIdentity.Cemetery(entityId); if (entityId == "." || entityId == "..") throw new CoreApiException("invalid_identifier"); }
        else if (family is "clients" or "deceased") CoreOrderIntent.Id(entityId);
        else throw new CoreApiException("invalid_directory_family");
        // Cemeteries accept only POST, while clients and deceased accept only PUT or PATCH.
        if (family == "cemeteries" ? method != "POST" : method is not "PUT" and not "PATCH") throw new CoreApiException("invalid_directory_method");
        // The body must be between 1 and 262,144 bytes (256 KiB).
        if (bytes.Length is > 262_144 or 0) throw new CoreApiException("invalid_command_body");
        using var document = JsonDocument.Parse(bytes.ToArray());
        var root = document.RootElement;
        // The root must hold exactly three distinct names, which must be commandId, version and
        // data, and a duplicate key makes the distinct count differ. The body's commandId must
        // equal the argument, version must be an Int32 from 0 to int.MaxValue - 1, and data must
        // be a non-empty object without repeated keys.
        if (root.ValueKind != JsonValueKind.Object || root.EnumerateObject().Count() != 3 ||
            root.EnumerateObject().Select(p => p.Name).Distinct(StringComparer.Ordinal).Count() != 3 ||
            !root.TryGetProperty("commandId", out var command) || command.ValueKind != JsonValueKind.String ||
            command.GetString() != commandId ||
            !root.TryGetProperty("version", out var version) || version.ValueKind != JsonValueKind.Number ||
            !version.TryGetInt32(out var baseVersion) || baseVersion < 0 || baseVersion == int.MaxValue ||
            !root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object ||
            !data.EnumerateObject().Any() ||
            data.EnumerateObject().Select(p => p.Name).Distinct(StringComparer.Ordinal).Count() !=
            data.EnumerateObject().Count())
            throw new CoreApiException("invalid_command_body");
        // PUT must start at version 0 and PATCH must be at version 1 or above. Any version-0
        // command, including a cemetery POST, also needs a GUID entity id.
        if ((method == "PUT" && baseVersion != 0) ||
            (method == "PATCH" && baseVersion < 1) || (baseVersion == 0 && !Guid.TryParseExact(entityId, "D", out _)))
            throw new CoreApiException("invalid_directory_version");
        // A phone key present even with a null value sets TouchesPhone.
        var touchesPhone = family == "clients" && data.TryGetProperty("phone", out _);
        if (touchesPhone)
        {
            var phone = data.GetProperty("phone");
            // Null is allowed; a string must be "+" followed by 8 to 15 digits with a nonzero
            // first digit, and \z rejects a trailing newline.
            if (phone.ValueKind != JsonValueKind.Null && (phone.ValueKind != JsonValueKind.String ||
                !System.Text.RegularExpressions.Regex.IsMatch(phone.GetString()!, @"^\+[1-9][0-9]{7,14}\z")))
                throw new CoreApiException("invalid_phone");
        }

        var pathFamily = family switch
        {
            "clients" => "directories/clients/",
            "deceased" => "deceased/",
            _ => "settings/cemeteries/"
        };
        var pathIdentifier = Uri.EscapeDataString(entityId);
        // A new intent starts Prepared with 0 attempts, revision 1 and the current UTC time.
        var intent = new CoreDirectoryIntent(scope, family, entityId, commandId, method,
            $"/v1/tenants/{scope.TenantId}/{pathFamily}{pathIdentifier}",
            Convert.ToBase64String(bytes), Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)),
            baseVersion, touchesPhone, CoreDirectoryIntentState.Prepared, 0, 1, DateTimeOffset.UtcNow);
        // The result is discarded; the call makes Create throw when the recovery envelope would
        // exceed its size cap.
        _ = intent.RecoveryBytes();
        return intent;
    }

    public static CoreDirectoryIntent New(CoreDataScope scope, string family, Dictionary<string, object?> data)
    {
        var entity = Guid.NewGuid().ToString();
        var command = Guid.NewGuid().ToString();
        return Create(scope, family, entity, command, family == "cemeteries" ? "POST" : "PUT",
            JsonSerializer.SerializeToUtf8Bytes(new { commandId = command, version = 0, data }));
    }

    public byte[] RecoveryBytes()
    {
        static string Quote(string value)
        {
            var builder = new System.Text.StringBuilder("\"");
            for (var i = 0; i < value.Length; i++)
            {
                var character = value[i];
                if (character is '"' or '\\') builder.Append('\\').Append(character);
                else if (character < ' ' || (char.IsSurrogate(character) && (!char.IsHighSurrogate(character) ||
                    i + 1 >= value.Length || !char.IsLowSurrogate(value[i + 1]))))
                    builder.Append("\\u").Append(((int)character).ToString("x4"));
                else
                {
                    builder.Append(character);
                    // Consumes the low surrogate already checked to follow, so the pair is not
                    // split.
                    if (char.IsHighSurrogate(character)) builder.Append(value[++i]);
                }
            }
            return builder.Append('"').ToString();
        }
        using var stream = new MemoryStream();
        stream.Write(System.Text.Encoding.UTF8.GetBytes("{\"family\":" + Quote(Family) + ",\"entityId\":" +
            Quote(EntityId) + ",\"method\":" + Quote(Method) + ",\"originalBody\":"));
        // The original body is appended raw, so it appears as nested JSON rather than as a string.
        stream.Write(BodyBytes());
        stream.WriteByte((byte)'}');
        // 263,168 is 262,144 plus 1,024, leaving 1 KiB for the envelope fields around the largest
        // allowed body.
        if (stream.Length > 263_168) throw new CoreApiException("invalid_recovery_body");
        return stream.ToArray();
    }

    /// <summary>
    /// Re-checks a stored intent by rebuilding it from its own body; a mismatch, a bad counter or a
    /// recovery body other than the derived one marks the record corrupt.
    /// </summary>
    public void Validate()
    {
        CoreDirectoryIntent rebuilt;
        try { rebuilt = Create(Scope, Family, EntityId, CommandId, Method, BodyBytes()); }
        catch (Exception e) when (e is FormatException or JsonException) { throw new CoreApiException("intent_corrupt"); }
        // Enum.IsDefined catches a numeric state outside the enum. A stored recovery body must
        // equal one freshly derived from the current fields.
        if (!SamePayload(rebuilt) || !Enum.IsDefined(State) || Attempts < 0 || Revision < 1
            || (RecoveryBodyBase64 is not null && RecoveryBodyBase64 != Convert.ToBase64String(RecoveryBytes())))
            throw new CoreApiException("intent_corrupt");
    }

    /// <summary>
    /// State, Attempts, Revision, CreatedAt, the receipt and the recovery body are left out, so a
    /// record that has progressed still matches its rebuild.
    /// </summary>
    public bool SamePayload(CoreDirectoryIntent other) => Scope == other.Scope && Family == other.Family &&
        EntityId == other.EntityId && CommandId == other.CommandId && Method == other.Method && Path == other.Path &&
        BodyBase64 == other.BodyBase64 && BodyHash == other.BodyHash && BaseVersion == other.BaseVersion &&
        TouchesPhone == other.TouchesPhone;
}
public sealed record CoreDirectoryLinkedOrder(long Id, string Title, string Number,
    string StatusTitle, string StatusBackground, string StatusForeground,
    string BurialLine = "Погребение: Не указано");
