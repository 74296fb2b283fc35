namespace FuneralCRM.Domain.Company;

/// <summary>Which kind of company asset is being uploaded.</summary>
public enum CompanyAsset { Signature, Stamp }
