using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Company;

namespace FuneralCRM.Application.Company;

/// <summary>Owner Telegram chat ids and instructions.</summary>
public interface ICompanyContactsSource
{
    /// <summary>
    /// The settings document is created once on first read if it is missing,
    /// so Android and the console look at the same server-side state.
    /// </summary>
    Task<CompanyContacts> LoadAsync(AuthSession session, CancellationToken cancellationToken);

    /// <summary>
    /// Saves the whole contacts document, replacing the stored one.
    /// </summary>
    Task SaveAsync(AuthSession session, CompanyContacts contacts, CancellationToken cancellationToken);
}
