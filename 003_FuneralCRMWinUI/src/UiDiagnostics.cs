namespace FuneralCRM.WinUI;

/// <summary>
/// The program's diagnostics log: %LOCALAPPDATA%\FuneralPro\ui-diagnostics.log, started afresh on
/// each launch (<see cref="App.OnLaunched"/>). A failed write is dropped, so logging never becomes
/// a second error.
/// </summary>
public static class UiDiagnostics
{
    private static readonly object Gate = new();

    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FuneralPro",
        "ui-diagnostics.log");

    /// <summary>Empties the log and writes its first line.</summary>
    public static void Reset(string message) => Append(message, truncate: true);

    public static void Write(string message) => Append(message, truncate: false);

    private static void Append(string message, bool truncate)
    {
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {message}{Environment.NewLine}";
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                if (truncate) File.WriteAllText(FilePath, line);
                else File.AppendAllText(FilePath, line);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
