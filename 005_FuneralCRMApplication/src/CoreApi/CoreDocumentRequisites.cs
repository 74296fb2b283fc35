namespace FuneralCRM.Application.CoreApi;

/// <summary>Реквизиты стороны для документов заказа: организация, контакты, банк и подписант.</summary>
public sealed record CoreDocumentRequisites(
    string PartyRole,
    string LegalForm,
    string LegalName,
    string Address,
    string Unp,
    string Phone,
    string BankName = "",
    string Iban = "",
    string Bic = "",
    string BankAddress = "",
    string SignerName = "",
    string SignerPosition = "",
    string SignerNameGenitive = "");
