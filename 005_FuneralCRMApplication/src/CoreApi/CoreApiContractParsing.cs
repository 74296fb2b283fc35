using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace FuneralCRM.Application.CoreApi;

/// <summary>Telegram configuration read model.</summary>
public sealed record CoreTelegramConfiguration(
    [property: JsonRequired] int Version,
    [property: JsonRequired] bool Enabled,
    [property: JsonRequired] bool BotTokenConfigured,
    [property: JsonRequired] string? AdminsChatId,
    [property: JsonRequired] string? CrewChatId,
    [property: JsonRequired] bool SecretStorageReady)
{
    public static CoreTelegramConfiguration Parse(JsonElement json)
    {
        // The field order here does not matter, but the count must stay equal to the number of
        // distinct names the checks expect.
        string[] names =
        [
            "version", "enabled", "botTokenConfigured",
            "adminsChatId", "crewChatId", "secretStorageReady",
        ];

        // Accepts only an object with exactly these six names, each once, compared
        // case-sensitively. Extra, missing, duplicated or differently cased fields all fail, so a
        // later GetProperty never throws KeyNotFound.
        if (json.ValueKind != JsonValueKind.Object
            || json.EnumerateObject().Count() != names.Length
            || json.EnumerateObject().Select(p => p.Name).Distinct(StringComparer.Ordinal).Count() != names.Length
            || json.EnumerateObject().Any(p => !names.Contains(p.Name, StringComparer.Ordinal)))
        {
            throw new CoreApiException("invalid_receipt");
        }

        // The kind check comes first because TryGetInt32 throws on a non-number. Fractions, values
        // above int32 and negatives all fail here; for example 2147483648 or 1.5 is rejected.
        if (json.GetProperty("version").ValueKind != JsonValueKind.Number
            || !json.GetProperty("version").TryGetInt32(out int version)
            || version < 0)
        {
            throw new CoreApiException("invalid_receipt");
        }

        bool ReadBool(string name)
        {
            JsonElement value = json.GetProperty(name);
            // Strings such as "true" and numbers are rejected; only JSON literals count as
            // booleans.
            if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                throw new CoreApiException("invalid_receipt");
            }

            return value.GetBoolean();
        }

        string? ReadChat(string name)
        {
            JsonElement value = json.GetProperty(name);
            // An explicit null means the chat is unset; the field itself is still required by the
            // object check above.
            if (value.ValueKind == JsonValueKind.Null)
            {
                return null;
            }

            // Telegram supergroup identifiers exceed int32, so CRM stores them as exact bounded
            // decimal text and emits JSON strings. A JSON number would lose identifier text.
            if (value.ValueKind != JsonValueKind.String
                || value.GetString() is not { } text
                || !Regex.IsMatch(text, "^-?[0-9]{1,20}$"))
            {
                throw new CoreApiException("invalid_receipt");
            }

            return text;
        }

        // Arguments follow the record's positional order; the three booleans are adjacent to the
        // chat IDs, so a swap would still compile.
        return new CoreTelegramConfiguration(
            version,
            ReadBool("enabled"),
            ReadBool("botTokenConfigured"),
            ReadChat("adminsChatId"),
            ReadChat("crewChatId"),
            ReadBool("secretStorageReady"));
    }
}

/// <summary>Operator-defined, non-secret Telegram values before they cross the Core API boundary.</summary>
/// <param name="CrewChatId">Only for legacy/full draft validation before a pending write is created.
/// It is never sent to Core for Administrators-only posting and never exposed in client state.</param>
public sealed record CoreTelegramConfigurationDraft(
    bool Enabled,
    string? AdminsChatId,
    string? CrewChatId);

/// <summary>Minimal resumable, exact replay state: no token, thread or Telegram response body.</summary>
/// <param name="BodyHash">SHA-256 of the exact bounded command body so retries cannot mutate it.</param>
/// <param name="SecretMode">absent or present-bounded-v1; "do not change" is modeled separately.</param>
/// <param name="Attempted">The command has been issued.</param>
/// <param name="PreviousBotTokenConfigured">When a new token is expected, distinguish Core's continue-or-apply outcome.</param>
public sealed record CoreTelegramConfigurationPending(
    string CommandId,
    int Version,
    CoreTelegramConfigurationDraft Draft,
    string SecretMode,
    string BodyHash,
    bool Attempted = false,
    bool? PreviousBotTokenConfigured = null);
