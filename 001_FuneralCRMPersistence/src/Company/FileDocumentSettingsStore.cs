/*
 * Reads and writes the stamp and director-signature print flags as indented JSON at one path. A
 * missing file, blank text or a null deserialization result gives DocumentPrintSettings.Default. A
 * flag absent from the JSON reads as true. Save writes a .tmp sibling and moves it over the file.
 */
using FuneralCRM.Application.Company;
using FuneralCRM.Domain.Documents;
using System.Text.Json;

namespace FuneralCRM.Persistence.Company;

/// <summary>Хранит настройки печати документов в JSON-файле.</summary>
public sealed class FileDocumentSettingsStore : IDocumentSettingsStore
{
    private static readonly JsonSerializerOptions Format = new() { WriteIndented = true };
    private readonly string _path;

    public FileDocumentSettingsStore(string path) => _path = path;

    public DocumentPrintSettings Read()
    {
        if (!File.Exists(_path)) return DocumentPrintSettings.Default;
        var text = File.ReadAllText(_path);
        if (string.IsNullOrWhiteSpace(text)) return DocumentPrintSettings.Default;
        var stored = JsonSerializer.Deserialize<Stored>(text);
        return stored is null ? DocumentPrintSettings.Default : new(stored.Stamp ?? true, stored.DirectorSignature ?? true);
    }

    public void Save(DocumentPrintSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var folder = Path.GetDirectoryName(_path);
        // GetDirectoryName gives an empty result for a bare file name, so folder creation is
        // skipped and the file goes to the working directory.
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        var temporary = _path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(new Stored(settings.Stamp, settings.DirectorSignature), Format));
        File.Move(temporary, _path, overwrite: true);
    }

    /// <summary>
    /// The flags are nullable so that a property absent from the JSON stays null and Read can
    /// default it to true.
    /// </summary>
    private sealed record Stored(bool? Stamp, bool? DirectorSignature);
}
