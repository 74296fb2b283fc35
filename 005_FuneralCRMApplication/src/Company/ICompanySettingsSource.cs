namespace FuneralCRM.Application.Company;

/// <summary>The company's settings documents: its contacts and its review request with the districts' links.</summary>
public interface ICompanySettingsSource : ICompanyContactsSource, IReviewLinksSource
{
}
