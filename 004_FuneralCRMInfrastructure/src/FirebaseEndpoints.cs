namespace FuneralCRM.Infrastructure;

/// <summary>
/// Резолвер хостов Firebase. Если выставлена соответствующая переменная окружения
/// или ключ рядом с EXE в <c>funeralcrm.json</c>, соответствующий
/// продовый URL заменяется на эмуляторный — приложение работает с локально запущенным
/// `firebase emulators:start` без изменения кода. Если переменные отсутствуют,
/// резолвер вернёт продовые хосты.
/// </summary>
public static class FirebaseEndpoints
{
    public const string FirestoreEmulatorHostKey = "FUNERALCRM_FIRESTORE_EMULATOR_HOST";
    public const string AuthEmulatorHostKey = "FUNERALCRM_AUTH_EMULATOR_HOST";
    public const string StorageEmulatorHostKey = "FUNERALCRM_STORAGE_EMULATOR_HOST";

    /// <summary>
    /// Every access re-reads the setting, so an environment variable changed at runtime takes
    /// effect on the next call.
    /// </summary>
    public static string FirestoreProjectsBase
    {
        get
        {
            var host = Emulator(FirestoreEmulatorHostKey);
            return host is null
                ? "https://firestore.googleapis.com/v1/projects"
                : $"http://{host}/v1/projects";
        }
    }

    public static string IdentityToolkitBase
    {
        get
        {
            var host = Emulator(AuthEmulatorHostKey);
            return host is null
                ? "https://identitytoolkit.googleapis.com/v1"
                : $"http://{host}/identitytoolkit.googleapis.com/v1";
        }
    }

    public static string SecureTokenBase
    {
        get
        {
            var host = Emulator(AuthEmulatorHostKey);
            return host is null
                ? "https://securetoken.googleapis.com/v1"
                : $"http://{host}/securetoken.googleapis.com/v1";
        }
    }

    public static string StorageBase
    {
        get
        {
            var host = Emulator(StorageEmulatorHostKey);
            return host is null
                ? "https://firebasestorage.googleapis.com/v0/b"
                : $"http://{host}/v0/b";
        }
    }

    /// <summary>
    /// Only the Firestore key counts here; an Auth or Storage emulator alone leaves this false.
    /// </summary>
    public static bool IsEmulator => Emulator(FirestoreEmulatorHostKey) is not null;

    private static string? Emulator(string key)
    {
        var host = AppSettingsFile.Read(key);
        // Strips the trailing slash so the URLs above don't get a double slash.
        return string.IsNullOrWhiteSpace(host) ? null : host.Trim().TrimEnd('/');
    }
}
