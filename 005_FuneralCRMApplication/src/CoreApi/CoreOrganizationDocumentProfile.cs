/*
 * Validates and builds an organization's document requisites (party details, UNP, optional bank
 * and signer data) for Belarus, both for commands sent to the core API and for profiles read back
 * from it. Create first checks access through Require, then runs Normalize and serializes the
 * cleaned fields together with the expected revision into a private byte payload. Parse checks a
 * response's JSON shape field by field, reads the strings and runs the same Normalize. It rejects
 * any profile whose stored form differs from its normalized form. Receipt checks that a save
 * response advanced the revision by exactly one.
 */
namespace FuneralCRM.Application.CoreApi;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Metrics;
using System.Diagnostics.Tracing;
using System.Globalization;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Cache;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Numerics;
using System.Reflection;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Text.RegularExpressions;
using System.Threading.Channels;

/// <summary>
/// Реквизиты организации как отдельный CRUD-контракт.
/// </summary>
public sealed record CoreOrganizationDocumentProfile(
  int Revision,
  string CountryCode,
  CoreDocumentRequisites Requisites,
  DateTimeOffset CreatedAt
);

/// <summary>
/// Immutable write command: the JSON payload is fixed at construction and only handed out as
/// copies.
/// </summary>
public sealed class CoreDocumentProfileCommand
{
  private readonly byte[] payload;
  public string Scope { get; }
  public int ExpectedRevision { get; }

  CoreDocumentProfileCommand(string scope, int revision, byte[] bytes)
  {
    Scope = scope;
    ExpectedRevision = revision;
    payload = bytes;
  }

  /// <summary>
  /// The collection spread builds a new array, so callers cannot alter the bytes this command
  /// holds.
  /// </summary>
  public byte[] CopyPayload() => [.. payload];

  public static CoreDocumentProfileCommand Create(
    CoreSnapshot snapshot,
    int expectedRevision,
    CoreDocumentRequisites profile,
    Guid? commandId = null
  )
  {
    // Access and write permission are checked before any input validation, so an unauthorized
    // caller gets the access error, not a field error.
    CoreDocumentProfileParser.Require(snapshot, write: true);
    // int.MaxValue is excluded so that the revision a successful save expects back,
    // ExpectedRevision + 1, still fits in an int.
    if (expectedRevision is < 0 or int.MaxValue) {
      throw new CoreApiException("invalid_revision");
    }

    profile = CoreDocumentProfileParser.Normalize(profile);

    var input = new Dictionary<string, string>
    {
      ["partyRole"] = profile.PartyRole,
      ["legalForm"] = profile.LegalForm,
      ["legalName"] = profile.LegalName,
      ["address"] = profile.Address,
      ["unp"] = profile.Unp,
      ["phone"] = profile.Phone
    };

    // Optional fields are sent only when non-empty after normalization; an absent key and an empty
    // value mean the same thing to Parse, which reads a missing key as "".
    foreach (var optional in new[] {
      ("bankName", profile.BankName),
      ("iban", profile.Iban),
      ("bic", profile.Bic),
      ("bankAddress", profile.BankAddress),
      ("signerName", profile.SignerName),
      ("signerPosition", profile.SignerPosition),
      ("signerNameGenitive", profile.SignerNameGenitive)
    }) {
      (string key, string text) = optional;
      if (text.Length > 0) {
        input[key] = text;
      }
    }

    // Web defaults give camelCase names, so the anonymous object's members serialize as commandId,
    // expectedRevision and input; omitting commandId generates a fresh Guid on each call.
    return new CoreDocumentProfileCommand(
      snapshot.Scope,
      expectedRevision,
      JsonSerializer.SerializeToUtf8Bytes(
        new {
          commandId = (commandId ?? Guid.NewGuid()).ToString(),
          expectedRevision,
          input
        },
        new JsonSerializerOptions(JsonSerializerDefaults.Web)
      )
    );
  }
}

public static class CoreDocumentProfileParser
{
  static readonly string[] OptionalFields = [
    "bankName",
    "iban",
    "bic",
    "bankAddress",
    "signerName",
    "signerPosition",
    "signerNameGenitive"
  ];

  /// <summary>
  /// Input-box filter: uppercases, drops everything but letters and digits, and keeps at most 9
  /// characters, e.g. "ab 123-456-7" becomes "AB1234567"; null gives "".
  /// </summary>
  public static string FilterUnpInput(string value) => new([
    .. (value ?? "")
      .ToUpperInvariant()
      .Where(char.IsLetterOrDigit)
      .Take(9)
  ]);

  static CoreApiException Invalid() => new("invalid_document_profile");

  /// <summary>
  /// Read access needs a tenant id in Guid "D" form and an openable context; write access also
  /// needs a writable service whose end date, if set, is still in the future, plus an OWNER or
  /// ADMIN role holding the canManageStaff permission.
  /// </summary>
  public static void Require(CoreSnapshot snapshot, bool write = false)
  {
    if (
      snapshot.TenantId is null
      || !Guid.TryParseExact(snapshot.TenantId, "D", out _)
      || !snapshot.Context.CanOpen
    ) {
      throw new CoreApiException("service_unavailable");
    }

    CoreOrganization organization = snapshot.Context.Organization;
    if (write && (
      !organization.Service.CanWrite
      || organization.Service.EndsAt is { } end && end <= DateTimeOffset.UtcNow
    )) {
      throw new CoreApiException("service_read_only");
    }

    if (
      write
      && (
        organization.Role is not ("OWNER" or "ADMIN")
        || !organization.Perms.Contains("canManageStaff")
      )
    ) {
      throw new CoreApiException("permission_denied", 403);
    }
  }

  /// <summary>
  /// Shared required-text rule: trims, then rejects null, empty, longer than max, or containing any
  /// control character.
  /// </summary>
  static string Text(string? value, int max)
  {
    if (value is null) {
      throw Invalid();
    }

    value = value.Trim();
    if (
      value.Length is 0
      || value.Length > max
      || value.Any(char.IsControl)
    ) {
      throw Invalid();
    }

    return value;
  }

  public static CoreDocumentRequisites Normalize(CoreDocumentRequisites value)
  {
    if (value is null) {
      throw Invalid();
    }

    string role = Text(value.PartyRole, 10);
    if (role is not "contractor") {
      throw Invalid();
    }

    // Whitespace and a set of hyphen and dash characters are stripped before uppercasing, so "190
    // 123-456" becomes "190123456".
    string unp = Regex.Replace(
      Text(value.Unp, 32),
      "[\\s‐‑‒–—−-]+",
      ""
    ).ToUpperInvariant();

    // Each Cyrillic letter in the first string is swapped for the Latin letter at the same
    // position in the second, so a code typed in either alphabet ends up in one spelling.
    unp = new string([
      .. unp.Select(c =>
      {
        int index = "АВСЕНКМОРТ".IndexOf(c);
        return index < 0 ? c : "ABCEHKMOPT"[index];
      })
    ]);
    int[] weights = [29, 23, 19, 17, 13, 7, 5, 3];

    // Accepted forms: two letters from the allowed set followed by 7 digits (no checksum), or 9
    // digits where the weighted sum of the first 8 modulo 11 equals the ninth. Example:
    // "100000007" gives 1×29 = 29 and 29 % 11 = 7, which matches the last digit. When the
    // remainder is 10, no digit can match and the UNP is rejected.
    if (
      !Regex.IsMatch(unp, "^[ABCEHKMOPT]{2}[0-9]{7}$")
      && (
        !Regex.IsMatch(unp, "^[0-9]{9}$")
        || weights.Select((weight, index) => weight * (unp[index] - '0'))
          .Sum() % 11 != unp[8] - '0'
      )
    ) {
      throw Invalid();
    }

    string legalForm = Text(value.LegalForm, 64);
    // The bank and signer rules return error codes rather than throwing, and those codes become
    // the exception text, so callers see specific codes such as invalid_iban.
    string? bankProblem = CoreRequisitesRules.BankError(
      value.BankName,
      value.Iban,
      value.Bic,
      value.BankAddress
    );
    if (bankProblem is not null) {
      throw new CoreApiException(bankProblem);
    }

    string? signerProblem = CoreRequisitesRules.SignerError(
      value.SignerName,
      value.SignerPosition,
      value.SignerNameGenitive
    );
    if (signerProblem is not null) {
      throw new CoreApiException(signerProblem);
    }

    // BankError has already passed, so a non-blank bank name here means name, IBAN and BIC are all
    // present and valid; without a bank name every bank field is stored as "".
    bool hasBank = (value.BankName ?? "").Trim().Length > 0;
    string signerName = CoreRequisitesRules.CollapseSpaces(value.SignerName);

    // The signer position is filled with a default based on legal form only when a signer name
    // exists. Without a name, position and genitive are both stored empty.
    return new CoreDocumentRequisites(
      role,
      legalForm,
      Text(value.LegalName, 300),
      Text(value.Address, 1000),
      unp,
      Text(value.Phone, 64),
      hasBank ? value.BankName.Trim() : "",
      hasBank ? CoreRequisitesRules.NormalizeIban(value.Iban) : "",
      hasBank ? CoreRequisitesRules.NormalizeBic(value.Bic) : "",
      hasBank ? (value.BankAddress ?? "").Trim() : "",
      signerName,
      signerName.Length is 0
        ? ""
        : CoreRequisitesRules.CollapseSpaces(value.SignerPosition) is { Length: > 0 } position
          ? position
          : CoreRequisitesRules.DefaultSignerPosition(legalForm),
      signerName.Length is 0
        ? ""
        : CoreRequisitesRules.CollapseSpaces(value.SignerNameGenitive)
    );
  }

  static void Fields(JsonElement value, params string[] fields)
  {
    Fields(value, fields, []);
  }

  /// <summary>
  /// The object must have no duplicate property names, must include every required field, and may
  /// contain nothing outside the required and optional lists.
  /// </summary>
  static void Fields(
    JsonElement value,
    string[] fields,
    string[] optional
  )
  {
    if (value.ValueKind is not JsonValueKind.Object) {
      throw Invalid();
    }

    string[] names = [..value.EnumerateObject().Select(x => x.Name)];
    if (
      names.Distinct().Count() != names.Length
      || fields.Any(f => !names.Contains(f))
      || names.Any(n =>
        !fields.Contains(n)
        && !optional.Contains(n)
      )
    ) {
      throw Invalid();
    }
  }

  static string ReadOptional(JsonElement value, string key)
  {
    if (!value.TryGetProperty(key, out JsonElement raw)) {
      return "";
    }

    if (raw.ValueKind is not JsonValueKind.String) {
      throw Invalid();
    }

    return raw.GetString()!;
  }

  /// <summary>
  /// GetProperty throws on a missing key, so this is only called after Fields has confirmed the key
  /// exists.
  /// </summary>
  static string Read(JsonElement value, string key)
  {
    if (value.GetProperty(key).ValueKind is not JsonValueKind.String) {
      throw Invalid();
    }

    return value.GetProperty(key).GetString()!;
  }

  /// <summary>
  /// Adding 1L widens to long, so the comparison cannot overflow. A reply to a save at expected
  /// revision 4 must carry exactly 5.
  /// </summary>
  public static int Receipt(JsonElement value, int expectedRevision)
  {
    Fields(value, "revision");
    if (
      value.GetProperty("revision").ValueKind is not JsonValueKind.Number
      || !value.GetProperty("revision").TryGetInt32(out int revision)
      || revision <= 0
      || revision != expectedRevision + 1L
    ) {
      throw Invalid();
    }

    return revision;
  }

  public static CoreOrganizationDocumentProfile? Parse(
    JsonElement value,
    int? requestedRevision = null
  )
  {
    Fields(value, "profile");
    JsonElement raw = value.GetProperty("profile");
    if (raw.ValueKind is JsonValueKind.Null) {
      // A null profile means nothing is saved yet. That is only acceptable when no specific
      // revision was requested.
      return requestedRevision is null ? null : throw Invalid();
    }

    Fields(
      raw,
      [
        "revision",
        "countryCode",
        "partyRole",
        "legalForm",
        "legalName",
        "address",
        "unp",
        "phone",
        "createdAt"
      ],
      OptionalFields
    );
    if (
      raw.GetProperty("revision").ValueKind is not JsonValueKind.Number
      || !raw.GetProperty("revision").TryGetInt32(out int revision)
      || revision <= 0
      || requestedRevision is not null && revision != requestedRevision.Value
    ) {
      throw Invalid();
    }

    if (Read(raw, "countryCode") is not "BY") {
      throw Invalid();
    }

    var parsed = new CoreDocumentRequisites(
      Read(raw, "partyRole"),
      Read(raw, "legalForm"),
      Read(raw, "legalName"),
      Read(raw, "address"),
      Read(raw, "unp"),
      Read(raw, "phone"),
      ReadOptional(raw, "bankName"),
      ReadOptional(raw, "iban"),
      ReadOptional(raw, "bic"),
      ReadOptional(raw, "bankAddress"),
      ReadOptional(raw, "signerName"),
      ReadOptional(raw, "signerPosition"),
      ReadOptional(raw, "signerNameGenitive")
    );

    CoreDocumentRequisites normalized;
    try {
      // Every validation error from Normalize, including bank and signer codes, is collapsed into
      // invalid_document_profile here, because the data came from the server rather than from the
      // user.
      normalized = Normalize(parsed);
    } catch (CoreApiException) {
      throw Invalid();
    }

    // The stored data must already be in normalized form. For example, an untrimmed name or a
    // lowercase IBAN makes the whole profile invalid instead of being silently corrected.
    if (parsed != normalized) {
      throw Invalid();
    }

    // Only UTC timestamps with exactly three fractional digits and a trailing Z are accepted, e.g.
    // 2000-01-01T00:00:00.000Z.
    if (!DateTimeOffset.TryParseExact(
      Read(raw, "createdAt"),
      "yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
      CultureInfo.InvariantCulture,
      DateTimeStyles.AssumeUniversal,
      out var createdAt
    )) {
      throw Invalid();
    }

    return new CoreOrganizationDocumentProfile(
      revision,
      "BY",
      normalized,
      createdAt
    );
  }
}
