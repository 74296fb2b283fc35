/*
 * Holds the rules and screen text for a Belarusian organization's optional bank details and
 * contract signer. BankError and SignerError return error codes instead of throwing, which lets
 * Normalize turn them into exceptions and lets Message turn them into user text. The IBAN and BIC
 * helpers normalize spacing and case, check the formats, and check that the IBAN's bank code
 * matches the BIC. SaveFailure maps a failed save to one of three outcomes, and Prefill seeds a
 * blank form from the organization's registration.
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
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Text.RegularExpressions;
using System.Threading.Channels;

/// <summary>
/// Проверка банковских реквизитов и подписанта, тексты сообщений и
/// форматирование для экрана.
/// </summary>
public static class CoreRequisitesRules
{
  public const string DefaultPosition = "Директор";
  public const string EntrepreneurPosition = "ИП";

  public const string PrefillHint =
    "УНП и название подставлены из регистрации организации. Проверьте их и заполните остальные поля.";

  public const string BankOptionalNote =
    "Необязательно. Если заполнить — банк, IBAN и БИК печатаются в договоре, счёте и акте.";

  public const string UnknownMessage =
    "Результат сохранения не подтверждён. Откройте раздел заново и проверьте реквизиты перед повтором.";

  public const string ConflictMessage =
    "Реквизиты изменил другой пользователь. Проверьте текущую редакцию и повторите.";

  static readonly Regex Spaces = new("\\s+");
  /// <summary>
  /// Matches U+0000–U+001F and U+007F only, which is narrower than char.IsControl.
  /// </summary>
  static readonly Regex Control = new("[\\u0000-\\u001f\\u007f]");

  /// <summary>
  /// Null becomes "", and any run of whitespace becomes a single space, e.g. "  Ivan   Petrov "
  /// becomes "Ivan Petrov".
  /// </summary>
  public static string CollapseSpaces(string value) =>
    Spaces.Replace((value ?? "").Trim(), " ");

  /// <summary>
  /// The check runs after collapsing spaces and lowercasing, so "ИП", " ип " and the spelled-out
  /// form with extra spaces all match.
  /// </summary>
  public static bool IsEntrepreneur(string legalForm) =>
    CollapseSpaces(legalForm).ToLowerInvariant() is "ип" or "индивидуальный предприниматель";

  public static string DefaultSignerPosition(string legalForm) =>
    IsEntrepreneur(legalForm) ? EntrepreneurPosition : DefaultPosition;

  public static string SignerPositionHint(string legalForm) =>
    "Если не указать — «" + DefaultSignerPosition(legalForm) + "»";

  /// <summary>
  /// The genitive field is shown when either value is non-blank, so an existing genitive stays
  /// visible even after the name is cleared.
  /// </summary>
  public static bool ShowGenitive(string signerName, string genitive) =>
    !string.IsNullOrWhiteSpace(signerName) || !string.IsNullOrWhiteSpace(genitive);

  public static string NormalizeIban(string value) =>
    Regex.Replace(value ?? "", "[\\s-]+", "").ToUpperInvariant();

  public static string NormalizeBic(string value) =>
    Regex.Replace(value ?? "", "\\s+", "").ToUpperInvariant();

  /// <summary>
  /// Groups the normalized IBAN into blocks of four for display; a 28-character IBAN becomes 7
  /// space-separated groups.
  /// </summary>
  public static string GroupIban(string iban) => string.Join(
    ' ',
    NormalizeIban(iban)
      .Chunk(4)
      .Select(c =>
        new string(c)
      )
  );

  public static bool ValidIban(string raw)
  {
    string value = NormalizeIban(raw);
    // Shape check: BY, 2 check digits, a 4-character bank code, 4 digits, then 16 alphanumerics,
    // 28 characters in all.
    if (!Regex.IsMatch(value, "^BY[0-9]{2}[A-Z0-9]{4}[0-9]{4}[A-Z0-9]{16}$")) {
      return false;
    }

    int mod97 = 0;
    // Standard mod-97 check: the first four characters move to the end, letters become numbers
    // (A=10 … Z=35, since 'A' is 65), and the remainder is built one digit at a time so no
    // big-number type is needed. A valid IBAN leaves remainder 1.
    string rearranged = value[4..] + value[..4];
    for (int i = 0; i < rearranged.Length; i++) {
      char c = rearranged[i];
      // The regex above allows only digits and A–Z, so c >= 'A' picks out exactly the letters.
      string digits = c >= 'A'
        ? ((int)c - 55).ToString(CultureInfo.InvariantCulture)
        : c.ToString();

      for (int j = 0; j < digits.Length; j++) {
        mod97 = (mod97 * 10 + (digits[j] - '0')) % 97;
      }
    }

    return mod97 is 1;
  }

  public static bool ValidBic(string raw) =>
    Regex.IsMatch(NormalizeBic(raw), "^[A-Z]{4}BY[A-Z0-9]{2}(?:[A-Z0-9]{3})?$");

  public static string? BankError(
    string bankName,
    string iban,
    string bic,
    string bankAddress
  )
  {
    // An all-blank bank block is valid and means no bank details. Once any value is present, the
    // name, IBAN and BIC become required.
    string[] values = [bankName ?? "", iban ?? "", bic ?? "", bankAddress ?? ""];
    if (values.All(string.IsNullOrWhiteSpace)) {
      return null;
    }

    if (values.Any(Control.IsMatch)) {
      return "invalid_bank_requisites";
    }

    if (
      string.IsNullOrWhiteSpace(bankName)
      || string.IsNullOrWhiteSpace(iban)
      || string.IsNullOrWhiteSpace(bic)
    ) {
      return "incomplete_bank_requisites";
    }

    // Length limits are applied to the raw IBAN and BIC, before spaces are removed, so heavily
    // spaced input can fail here even when it would be valid once normalized.
    if (bankName.Trim().Length > 300
      || (bankAddress ?? "").Trim().Length > 1000
      || iban.Length > 64
      || bic.Length > 32
    ) {
      return "invalid_bank_requisites";
    }

    if (!ValidIban(iban)) {
      return "invalid_iban";
    }

    if (!ValidBic(bic)) {
      return "invalid_bic";
    }

    // Characters 5–8 of the IBAN must equal the first four of the BIC. For example, a BIC starting
    // ALFA requires an IBAN of the form BYxxALFA….
    return NormalizeIban(iban).Substring(4, 4) != NormalizeBic(bic).Substring(0, 4)
      ? "iban_bic_mismatch"
      : null;
  }

  public static string? SignerError(
    string name,
    string position,
    string genitive
  )
  {
    // Null values are skipped here and treated as empty by CollapseSpaces below.
    if (new[] { name, position, genitive }.Any(x => x is not null && Control.IsMatch(x))) {
      return "invalid_signer";
    }

    string cleanName = CollapseSpaces(name);
    string cleanPosition = CollapseSpaces(position);
    string cleanGenitive = CollapseSpaces(genitive);

    // Length limits apply after collapsing spaces and only to non-empty values; the position has
    // only a maximum of 60 characters.
    if (
      cleanName.Length > 0 && cleanName.Length is < 2 or > 120
      || cleanPosition.Length > 60
      || cleanGenitive.Length > 0 && cleanGenitive.Length is < 2 or > 160
    ) {
      return "invalid_signer";
    }

    if (cleanPosition.Length > 0 && cleanName.Length is 0) {
      return "signer_position_without_name";
    }

    return cleanGenitive.Length > 0 && cleanName.Length is 0
      ? "signer_genitive_without_name"
      : null;
  }

  /// <summary>
  /// Unknown codes, including invalid_document_profile, fall back to the general message about
  /// required fields and the UNP check digit.
  /// </summary>
  public static string Message(string code) => code switch
  {
    "incomplete_bank_requisites" =>
      "Банковские реквизиты заполняются вместе: укажите банк, IBAN и БИК (адрес банка — только вместе с ними).",
    "invalid_iban" =>
      "IBAN указан неверно: нужен белорусский счёт из 28 символов, начинается с BY.",
    "invalid_bic" =>
      "БИК указан неверно: 8 или 11 символов, например ALFABY2X.",
    "iban_bic_mismatch" =>
      "IBAN и БИК относятся к разным банкам: код банка в IBAN (символы 5–8) должен совпадать с началом БИК.",
    "invalid_bank_requisites" =>
      "Банковские реквизиты: слишком длинный текст или недопустимые символы.",
    "invalid_signer" =>
      "Подписант: ФИО — от 2 до 120 символов, должность — до 60, ФИО в родительном падеже — от 2 до 160; без переносов строк и служебных символов.",
    "signer_position_without_name" =>
      "Укажите ФИО руководителя — должность печатается только вместе с ним.",
    "signer_genitive_without_name" =>
      "Укажите ФИО руководителя — «в лице …» печатается только вместе с ним.",
    _ =>
      "Проверьте поля: все обязательны, УНП — 9 цифр с верной контрольной цифрой."
  };

  public static (
    CoreRequisitesSaveOutcome Outcome,
    string Message
  ) SaveFailure(Exception error)
  {
    (CoreMutationOutcome outcome, string classified) =
      CoreMutationFailure.Classify(
        error,
        code => code is null
          ? "Нет прав на изменение реквизитов. Реквизиты не изменены."
          : Message(code)
      );

    switch (outcome) {
      case CoreMutationOutcome.Rejected:
        string message = classified;
        return (CoreRequisitesSaveOutcome.Rejected, message);
      case CoreMutationOutcome.Conflict:
        return (CoreRequisitesSaveOutcome.Conflict, ConflictMessage);
      // Any outcome other than Rejected or Conflict is reported as Unknown, telling the user to
      // reopen the section rather than assume the save failed.
      default:
        return (CoreRequisitesSaveOutcome.Unknown, UnknownMessage);
    }
  }

  public static CoreDocumentRequisites? Prefill(
    CoreOrganizationDocumentProfile? saved,
    CoreOrganization? organization
  )
  {
    // Prefill is only produced when nothing is saved yet and an organization is available.
    if (saved is not null || organization is null) {
      return null;
    }

    // Only digits are kept, and the UNP is used only if exactly 9 remain; for example "12-345"
    // leaves 5 digits and gives "". When neither the UNP nor the name survives, null is returned
    // instead of an empty form.
    string unp = new([.. (organization.Unp ?? "").Where(char.IsDigit)]);
    string unp9 = unp.Length == 9 ? unp : "";
    string name = (organization.TenantName ?? "").Trim();
    if (unp9.Length is 0 && name.Length is 0) {
      return null;
    }

    return new CoreDocumentRequisites(
      "contractor", "", name, "", unp9, "", "", "", "", "", "", "", ""
    );
  }
}
