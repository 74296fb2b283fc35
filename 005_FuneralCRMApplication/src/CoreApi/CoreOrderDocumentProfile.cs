
/*
 * Carries company identity, bank and signer details for generated order documents in an immutable
 * record whose constructor, init-only properties and Deconstruct share one field order.
 */
namespace FuneralCRM.Application.CoreApi;

/// <summary>
/// Document profile: signer identity, bank details and the legal-form flag
/// used in generated order documents.
/// </summary>
public sealed record CoreOrderDocumentProfile
{
    /// <summary>
    /// The first five values are required. Bank and signer arguments that are left out default to
    /// an empty string rather than null, and nothing is trimmed or validated.
    /// </summary>
    public CoreOrderDocumentProfile(
        string LegalForm,
        string LegalName,
        string Address,
        string Unp,
        string Phone,
        string BankName = "",
        string Iban = "",
        string Bic = "",
        string SignerName = "",
        string SignerPosition = "",
        string SignerNameGenitive = "")
    {
        this.LegalForm = LegalForm;
        this.LegalName = LegalName;
        this.Address = Address;
        this.Unp = Unp;
        this.Phone = Phone;
        this.BankName = BankName;
        this.Iban = Iban;
        this.Bic = Bic;
        this.SignerName = SignerName;
        this.SignerPosition = SignerPosition;
        this.SignerNameGenitive = SignerNameGenitive;
    }

    /// <summary>
    /// All properties are strings, so record equality compares them by value. A with-expression can
    /// replace, say, only the signer fields and keep the rest.
    /// </summary>
    public string LegalForm { get; init; }
    public string LegalName { get; init; }
    public string Address { get; init; }
    public string Unp { get; init; }
    public string Phone { get; init; }
    public string BankName { get; init; }
    public string Iban { get; init; }
    public string Bic { get; init; }
    public string SignerName { get; init; }
    public string SignerPosition { get; init; }
    public string SignerNameGenitive { get; init; }

    /// <summary>
    /// Out parameters follow the constructor's order, so deconstructing returns the eleven values
    /// in the order they were passed in.
    /// </summary>
    public void Deconstruct(
        out string LegalForm,
        out string LegalName,
        out string Address,
        out string Unp,
        out string Phone,
        out string BankName,
        out string Iban,
        out string Bic,
        out string SignerName,
        out string SignerPosition,
        out string SignerNameGenitive)
    {
        LegalForm = this.LegalForm;
        LegalName = this.LegalName;
        Address = this.Address;
        Unp = this.Unp;
        Phone = this.Phone;
        BankName = this.BankName;
        Iban = this.Iban;
        Bic = this.Bic;
        SignerName = this.SignerName;
        SignerPosition = this.SignerPosition;
        SignerNameGenitive = this.SignerNameGenitive;
    }
}
