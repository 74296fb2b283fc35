namespace FuneralCRM.Domain.Documents;

/// <summary>
/// The company as it appears in the bound DOCX templates.
/// </summary>
public sealed record CompanyDetails(
    string FullName,
    string ShortName,
    string DirectorName,
    string DirectorShortName,
    string Address,
    string BankAccount,
    string BankName,
    string Bik,
    string Unp,
    string Phone,
    /// <summary>Where company documents are signed, e.g. «Минск».</summary>
    string City = "Минск",
    /// <summary>Nominative signer title, e.g. «Директор».</summary>
    string SignerPosition = "Директор",
    /// <summary>Genitive signer title for the «действующего на основании» clause, e.g. «директора».</summary>
    string SignerPositionGenitive = "директора",
    /// <summary>Authority the director acts under, e.g. «Устава», «доверенности».</summary>
    string SignerAuthority = "Устава")
{
    /// <summary>
    /// Fallback requisites; City, signer titles and authority take their parameter defaults.
    /// </summary>
    public static CompanyDetails Default { get; } = new(
        FullName: "Общество с ограниченной ответственностью «Похоронное бюро»",
        ShortName: "ООО «Похоронное бюро»",
        DirectorName: "Иванова Петра Сергеевича",
        DirectorShortName: "П.С. Иванов",
        Address: "Республика Беларусь, 220000 г. Минск, ул. Примерная, 1, помещение 1",
        BankAccount: "BY00XXXX00000000000000000000",
        BankName: "ОАО «Беларусбанк», г. Минск",
        Bik: "AKBBBY2X",
        Unp: "100000000",
        Phone: "8029 000 00 00");

    /// <summary>«в лице директора Иванова Петра Сергеевича, действующего на основании Устава,».</summary>
    public string SignerIntro => DirectorName.Length == 0
        ? string.Empty
        : $"в лице {(SignerPositionGenitive.Length == 0 ? "" : SignerPositionGenitive + " ")}{DirectorName}, действующего на основании {SignerAuthority},";
}

/// <summary>
/// Each image is optional; null means no URL is set.
/// </summary>
public sealed record DocumentAssets(
    string? StampUrl = null,
    string? DirectorSignatureUrl = null,
    string? ClientSignatureUrl = null);
