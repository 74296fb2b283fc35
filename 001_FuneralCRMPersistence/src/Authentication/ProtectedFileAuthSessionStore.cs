using FuneralCRM.Application.Authentication;

namespace FuneralCRM.Persistence.Authentication;

/// <summary>
/// The signed-in Firebase session in one protected file (tokens included), replaced whole and
/// atomically. A file that cannot be unprotected or read counts as no session and is removed.
/// </summary>
public sealed class ProtectedFileAuthSessionStore(string path, ISessionDataProtector protector) : IAuthSessionStore
{
    private readonly SemaphoreSlim gate = new(1, 1);

    public async Task SaveAsync(AuthSession session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { await LocalFiles.WriteProtectedJsonAsync(path, session, protector, cancellationToken).ConfigureAwait(false); }
        finally { gate.Release(); }
    }

    public async Task<AuthSession?> LoadAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return await LocalFiles.ReadProtectedJsonAsync<AuthSession>(path, protector, cancellationToken).ConfigureAwait(false); }
        finally { gate.Release(); }
    }

    public async Task ClearAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { if (File.Exists(path)) File.Delete(path); }
        finally { gate.Release(); }
    }
}

/// <summary>What the sign-in screen fills in: the UNP and email of the last successful Firebase sign-in.</summary>
public sealed record LoginPreferences(string Unp, string Email);

/// <summary>
/// The file (login-preferences.json under the app-data folder) where the sign-in screen keeps its
/// preferences, as plain JSON; a missing or unreadable file counts as none.
/// </summary>
public sealed class FileLoginPreferencesStore(string path)
{
    public string Path { get; } = path;

    public Task<LoginPreferences?> LoadAsync(CancellationToken cancellationToken) =>
        LocalFiles.ReadJsonAsync<LoginPreferences>(Path, cancellationToken);

    public Task SaveAsync(LoginPreferences preferences, CancellationToken cancellationToken) =>
        LocalFiles.WriteJsonAsync(Path, preferences, cancellationToken);
}
