using FuneralCRM.Domain.Documents;

namespace FuneralCRM.Application.Company;

/// <summary>
/// The how-to-print choice, read and written as one thing.
/// </summary>
public interface IDocumentSettingsStore
{
    /// <summary>
    /// Reads the print choice as a single unit.
    /// </summary>
    DocumentPrintSettings Read();

    /// <summary>
    /// Persists one reading as a whole.
    /// </summary>
    void Save(DocumentPrintSettings settings);
}
